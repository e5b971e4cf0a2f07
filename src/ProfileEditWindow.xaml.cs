/*
 * Edits the user's name, phone, email and an optional new password, and checks them here before
 * handing the window to an injected async save delegate. The delegate reads the trimmed values
 * back through the public properties. While it runs, the saving flag disables every button and
 * cancels any close request. Saved becomes true only after a successful result, and from then on
 * Save stays disabled. A failed result or an exception keeps the entered data and shows a red
 * message.
 */
using System.Windows;
using System.Windows.Media;

namespace BrariTor;
public partial class ProfileEditWindow : Window
{
    private readonly Func<ProfileEditWindow, Task<ProfileSaveResult>> saveProfileAsync;
    /// <summary>
    /// True only while the save delegate is being awaited; the Closing handler, Cancel_Click and
    /// Save_Click all read it.
    /// </summary>
    private bool saving;
    public bool Saved { get; private set; }
    public string FullName => NameBox.Text.Trim();
    public string Phone => PhoneBox.Text.Trim();
    public string Email => EmailBox.Text.Trim();
    /// <summary>
    /// Password values are not trimmed, so leading or trailing spaces count toward length and
    /// matching.
    /// </summary>
    public string NewPassword => NewPasswordBox.Password;
    public string ConfirmPassword => ConfirmPasswordBox.Password;
    public ProfileEditWindow(string fullName, string phone, string email, string role,
        Func<ProfileEditWindow, Task<ProfileSaveResult>> saveProfileAsync)
    {
        InitializeComponent();
        this.saveProfileAsync = saveProfileAsync;
        NameBox.Text = fullName;
        PhoneBox.Text = phone;
        EmailBox.Text = email;
        RoleText.Text = role == "owner" ? "Owner · Full access" : "Estimator · Project access assigned by the Owner";
        Closing += (_, args) => { if (saving) args.Cancel = true; };
    }
    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        if (saving || Saved) return;
        if (FullName.Length == 0 || Phone.Length == 0 || !IsValidEmail(Email))
        {
            ShowError("Enter your full name, phone and a valid registered email."); return;
        }
        // An empty new password passes this check and the match check below when the confirmation
        // is also empty, so the delegate can receive an empty NewPassword; one to four characters
        // are rejected.
        if (NewPassword.Length > 0 && NewPassword.Length < 5)
        {
            ShowError("The new password must contain at least 5 characters."); return;
        }
        // The comparison is ordinal, so "Abcde" and "abcde" do not match.
        if (NewPassword != ConfirmPassword)
        {
            ShowError("The two new passwords do not match. Case is significant."); return;
        }
        saving = true;
        SaveButton.IsEnabled = false; BackButton.IsEnabled = false; CancelButton.IsEnabled = false;
        MessageText.Foreground = new SolidColorBrush(Color.FromRgb(82, 102, 115));
        MessageText.Text = "Saving profile. Verifying the change with BRIBEVIK server...";
        try
        {
            var result = await saveProfileAsync(this);
            if (result.Success)
            {
                Saved = true;
                // Only the password boxes are cleared; the name, phone and email stay as saved.
                NewPasswordBox.Clear(); ConfirmPasswordBox.Clear();
                MessageText.Foreground = new SolidColorBrush(Color.FromRgb(20, 112, 75));
                MessageText.Text = "✓ " + result.Message;
                SaveButton.Content = "Saved";
                BackButton.Content = "Back to operations";
                BackButton.Focus();
            }
            else ShowError(result.Message);
        }
        catch
        {
            ShowError("The profile could not be saved. The entered data remain here; check your connection and retry.");
        }
        finally
        {
            // Runs after success, failure or exception, so the buttons always come back; Save
            // stays disabled once Saved is true.
            saving = false;
            BackButton.IsEnabled = true; CancelButton.IsEnabled = true; SaveButton.IsEnabled = !Saved;
        }
    }
    private void ShowError(string message)
    {
        MessageText.Foreground = new SolidColorBrush(Color.FromRgb(170, 45, 45));
        MessageText.Text = message;
    }
    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        if (!saving) Close();
    }
    private static bool IsValidEmail(string email)
    {
        try { return new System.Net.Mail.MailAddress(email).Address.Equals(email, StringComparison.OrdinalIgnoreCase); }
        catch { return false; }
    }
}
