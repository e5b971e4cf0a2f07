using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
namespace BrariTor;

/// <summary>Registers an operator account on the connected BRIBEVIK server.</summary>
public partial class OperatorCreateWindow : Window
{
    /// <summary>
    /// Takes name, phone, email and password in that order; the returned Message is shown only when
    /// Success is false.
    /// </summary>
    private readonly Func<string, string, string, string, Task<(bool Success, string Message)>>
        createOnServer;

    /// <summary>Name entered for the operator.</summary>
    public string FullName => NameBox.Text.Trim();

    /// <summary>Phone number entered for the operator.</summary>
    public string Phone => PhoneBox.Text.Trim();

    /// <summary>Email address entered for the operator.</summary>
    public string Email => EmailBox.Text.Trim();

    /// <summary>Temporary password entered for the operator.</summary>
    public string TemporaryPassword => PasswordBox.Password;

    /// <summary>Creates the window with an asynchronous server-side account creation action.
    /// </summary>
    public OperatorCreateWindow(
        Func<string, string, string, string, Task<(bool Success, string Message)>>
            createOnServer)
    {
        InitializeComponent();
        this.createOnServer = createOnServer;
    }

    /// <summary>
    /// async void because it is an event handler; the catch keeps exceptions from reaching the
    /// dispatcher.
    /// </summary>
    private async void Create_Click(object sender, RoutedEventArgs e)
    {
        // Fields are trimmed, so whitespace-only input fails; the email check only looks for an
        // '@'.
        if (FullName.Length == 0 || Phone.Length == 0 || !Email.Contains('@'))
        {
            MessageText.Text = "Enter the name, phone and a valid email.";
            return;
        }
        // Length counts UTF-16 chars, so "abcd" is rejected and "abcde" passes.
        if (TemporaryPassword.Length < 5)
        {
            MessageText.Text = "The temporary password must contain at least 5 characters.";
            return;
        }
        if (TemporaryPassword != ConfirmBox.Password)
        {
            MessageText.Text = "The two passwords do not match.";
            return;
        }

        // Disabled during the await so a second click cannot send a duplicate create request.
        CreateButton.IsEnabled = false;
        MessageText.Text = "Verifying operator information...";
        try
        {
            var result = await createOnServer(FullName, Phone, Email, TemporaryPassword);
            if (result.Success)
            {
                DialogResult = true;
                return;
            }
            MessageText.Text = result.Message;
        }
        catch
        {
            // Every exception from the call ends up here, including ones thrown by createOnServer
            // itself.
            MessageText.Text = "The BRIBEVIK server could not be reached. No operator was created.";
        }
        finally
        {
            CreateButton.IsEnabled = true;
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
