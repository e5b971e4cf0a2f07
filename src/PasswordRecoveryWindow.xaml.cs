/*
 * Runs a two-step password recovery for one user. When the window loads, it asks the server to
 * email a provisional password. Change_Click then sends that password with a new one and, on
 * success, stores the new credentials locally. The user id, site code and machine id fixed in the
 * constructor go with every request, and all calls share one static HttpClient. Completed tells
 * the opener whether the server accepted the change, and it can be true even when the local save
 * failed.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace BrariTor;

public partial class PasswordRecoveryWindow : Window
{
    private readonly string siteCode;
    private readonly string machineId;
    private readonly int userId;
    /// <summary>
    /// Static, so every window reuses one client. A request longer than 15 seconds throws and is
    /// reported as the server being unreachable.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    public bool Completed { get; private set; }
    public int UserId => userId;

    public PasswordRecoveryWindow(string siteCode, string machineId, int userId, string fullName, string phone, string email)
    {
        InitializeComponent();
        this.siteCode = siteCode;
        this.machineId = machineId;
        this.userId = userId;
        // A blank name or phone gets display text, but the email stays as given because it is
        // validated and sent.
        FullNameBox.Text = string.IsNullOrWhiteSpace(fullName) ? "Registered user" : fullName;
        PhoneBox.Text = string.IsNullOrWhiteSpace(phone) ? "Registered contact" : phone;
        EmailBox.Text = email;
        // The request starts on Loaded, so its status messages appear in a window that is already
        // shown.
        Loaded += PasswordRecoveryWindow_Loaded;
    }

    private async void PasswordRecoveryWindow_Loaded(object sender, RoutedEventArgs e)
    {
        if (userId <= 0)
        {
            RequestError("Select the registered user first so BRIBEVIK can send the provisional password automatically.");
            return;
        }
        await RequestTemporaryPasswordAsync();
    }

    private async Task RequestTemporaryPasswordAsync()
    {
        string email = EmailBox.Text.Trim();
        if (userId <= 0)
        {
            RequestError("Connect to the Internet and select the registered user again.");
            return;
        }
        if (!IsValidEmail(email))
        {
            RequestError("The registered email is not valid.");
            return;
        }

        RequestMessageText.Foreground = new SolidColorBrush(Color.FromRgb(82, 102, 115));
        RequestMessageText.Text = "Sending provisional password…";
        try
        {
            using var response = await Http.PostAsJsonAsync(
                "https://bribevik.example/desktop/api/request-password-reset.php",
                new { userId, siteCode, email, machineId });

            // A 429 response is handled before the body is read and reported as a request made too
            // recently.
            if (response.StatusCode == HttpStatusCode.TooManyRequests)
            {
                RequestError("Already sent. Wait five minutes before requesting another email and review the inbox or Spam folder.");
                return;
            }

            string raw = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                // The error body is searched for the text invalid_email rather than parsed as
                // JSON. Any other failure gets a generic message.
                RequestError(raw.Contains("invalid_email") ? "The registered email is not valid." : "The provisional password could not be sent automatically. Try again later.");
                return;
            }

            RequestSuccess("A provisional password was requested automatically. Check the registered email address and, if necessary, the Spam folder.");
        }
        catch
        {
            RequestError("The BRIBEVIK server could not be reached.");
        }
    }

    private async void Change_Click(object sender, RoutedEventArgs e)
    {
        string email = EmailBox.Text.Trim();
        string provisional = TemporaryBox.Password;
        string newPassword = NewPasswordBox.Password;

        // The checks run in order and stop at the first failure. For example, a four-character new
        // password is rejected before the confirmation is compared.
        if (userId <= 0) { ChangeError("Connect to the Internet and select the registered user again."); return; }
        if (!IsValidEmail(email)) { ChangeError("The registered email is not valid."); return; }
        if (provisional.Length == 0) { ChangeError("Enter the provisional password sent by email."); return; }
        if (newPassword.Length < 5) { ChangeError("Use at least 5 characters."); return; }
        if (newPassword != ConfirmBox.Password) { ChangeError("The passwords do not match."); return; }

        // Set once the server has accepted the change, so the catch can tell a later failure (bad
        // JSON, local save) from a network failure.
        var changed = false;
        try
        {
            using var response = await Http.PostAsJsonAsync(
                "https://bribevik.example/desktop/api/change-temporary-password.php",
                new { userId, siteCode, email, temporaryPassword = provisional, newPassword, machineId });

            string raw = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                ChangeError(raw.Contains("recovery_expired") ? "The provisional password expired. Request a new one." :
                    raw.Contains("recovery_email_mismatch") ? "The registered email does not match the recovery request." :
                    "The provisional password is invalid or has already been used.");
                return;
            }

            changed = true;
            using var document = JsonDocument.Parse(raw);
            // A missing or null role falls back to operator, and a missing email falls back to the
            // one entered. A non-string value makes GetString throw, which reaches the catch with
            // changed true.
            string role = document.RootElement.TryGetProperty("role", out var roleElement) ? roleElement.GetString() ?? "operator" : "operator";
            string savedEmail = document.RootElement.TryGetProperty("email", out var emailElement) ? emailElement.GetString() ?? email : email;
            await LocalCredentialStore.SaveAsync(savedEmail, role, newPassword);

            Completed = true;
            ChangeSuccess("Password saved. Select Back to sign in.");
            TemporaryBox.Clear();
            NewPasswordBox.Clear();
            ConfirmBox.Clear();
            // Disabling the button also blocks the Enter shortcut, since ConfirmBox_KeyDown checks
            // IsEnabled.
            SavePasswordButton.IsEnabled = false;
            RecoveryExitButton.Content = "Back to sign in";
            RecoveryExitButton.Focus();
        }
        catch
        {
            // The server-side password has already changed, so completion is still reported and a
            // second submit is blocked.
            if (changed) { Completed = true; SavePasswordButton.IsEnabled = false; }
            ChangeError(changed
                ? "BRIBEVIK changed the password, but it could not be saved on this computer. Sign in online with the new password."
                : "The BRIBEVIK server could not be reached.");
        }
    }

    private void RequestError(string text)
    {
        RequestMessageText.Foreground = new SolidColorBrush(Color.FromRgb(170, 45, 45));
        RequestMessageText.Text = text;
    }

    private void RequestSuccess(string text)
    {
        RequestMessageText.Foreground = new SolidColorBrush(Color.FromRgb(20, 112, 75));
        RequestMessageText.Text = "✓ " + text;
    }

    private void ChangeError(string text)
    {
        ChangeMessageText.Foreground = new SolidColorBrush(Color.FromRgb(170, 45, 45));
        ChangeMessageText.Text = text;
    }

    private void ChangeSuccess(string text)
    {
        ChangeMessageText.Foreground = new SolidColorBrush(Color.FromRgb(20, 112, 75));
        ChangeMessageText.Text = "✓ " + text;
    }

    private void ConfirmBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || !SavePasswordButton.IsEnabled) return;
        e.Handled = true;
        // Reuses the click handler; because it is async void, it runs on without being awaited.
        Change_Click(SavePasswordButton, new RoutedEventArgs());
    }

    private void Exit_Click(object sender, RoutedEventArgs e) => Close();

    private static bool IsValidEmail(string email)
    {
        try { return new System.Net.Mail.MailAddress(email).Address.Equals(email, StringComparison.OrdinalIgnoreCase); }
        catch { return false; }
    }
}
