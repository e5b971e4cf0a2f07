/*
 * Runs the desktop access wizard, which registers this PC against a licensing server and then
 * signs users in, online or offline. The constructor hashes a machine id, reads the first
 * command-line argument as a pending project file or custom-scheme action, and starts
 * LoadExistingActaAsync once the window loads. Registration is two steps.
 * SendRegistrationCode_Click asks the server to email a code, and Register_Click posts that code
 * and stores the reply as a DPAPI-protected ACTA file. LoadExistingActaAsync reads that file,
 * works out local authorization from its dates and the license cache, then asks the server for
 * status. It falls back to offline sign-in when the server cannot be reached.
 */
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.IO.Compression;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace BrariTor;

/// <summary>
/// Desktop access wizard: first-time registration plus offline authentication.
/// The ACTA is protected locally with Windows DPAPI so it cannot be copied to
/// another PC and then used for authentication.
/// </summary>
public partial class MainWindow : Window
{
    private const string ApiBase = "https://licensing.example/desktop/api/";
    /// <summary>
    /// One client is shared by every request in this window. The 15-second timeout makes a slow
    /// server throw, so the callers' catch blocks treat it as a lost connection.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };
    private static readonly string DataDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrariTor");
    /// <summary>
    /// Holds the registration response body, encrypted with DPAPI for the current Windows user, and
    /// is read back by LoadExistingActaAsync.
    /// </summary>
    private static readonly string ActaFile = Path.Combine(DataDirectory, "acta.dat");
    private static readonly string SessionFile = Path.Combine(DataDirectory, "session.dat");
    /// <summary>
    /// Read through ReadLicenseCache during startup. When present, its state and end date override
    /// the dates in the ACTA.
    /// </summary>
    private static readonly string LicenseCacheFile = Path.Combine(DataDirectory, "license-cache.dat");
    private static readonly string LastProjectSaveDirectoryFile = Path.Combine(DataDirectory, "last-project-folder.txt");
    private readonly string machineId;
    private string authenticatedEmail;
    private string authenticatedRole;
    private int authenticatedUserId;
    private string currentProjectPath;
    private string lastProjectSaveDirectory;
    private string retainedProjectPath;
    private BribevikProject currentProject;
    private MatrixWindow.ViewState retainedUpaViewState;
    private string retainedUpaStateProjectPath;
    private readonly string pendingProjectPath;
    private readonly string pendingProtocolAction;
    private string forwardedProjectPath;
    private const int LicenseAlarmDays = 10;
    private DateTimeOffset licenseUntil;
    private DateTimeOffset? licenseCheckedAt;
    private bool renewalPending;
    private LicenseRequestWindow.Request lastRenewalRequest;
    private DateTimeOffset? lastRenewalRequestedAt;
    private bool licenseAlarmShown;
    private bool allowClose;
    private bool switchingUser;
    public string OwnerEmail => OwnerEmailBox.Text.Trim();
    private string authenticatedFullName = "";
    private string authenticatedPhone = "";
    private string licenseState = "";

    public MainWindow()
    {
        InitializeComponent();
        // The machine id must exist before ProjectKeys.Configure, which receives it along with the
        // session-token reader.
        machineId = CreateMachineId();
        ProjectKeys.Configure(ApiBase, ReadSessionTokenAsync, machineId);
        // Skip(1) drops the process path, so only the first real argument is examined. A path
        // ending in either project extension (any case) becomes pendingProjectPath, and an
        // argument starting with the custom URI scheme becomes pendingProtocolAction.
        var startupArgs = Environment.GetCommandLineArgs().Skip(1).FirstOrDefault();
        pendingProjectPath = !string.IsNullOrWhiteSpace(startupArgs) &&
            (string.Equals(Path.GetExtension(startupArgs), ProjectFile.CurrentExtension, StringComparison.OrdinalIgnoreCase) ||
             string.Equals(Path.GetExtension(startupArgs), ProjectFile.LegacyExtension, StringComparison.OrdinalIgnoreCase))
            ? startupArgs
            : null;
        pendingProtocolAction = startupArgs?.StartsWith("bribevik://", StringComparison.OrdinalIgnoreCase) == true
            ? startupArgs
            : null;
        MachineIdText.Text = machineId;
        VersionLabel.Text = "BRIBEVIK V1 Prueba Real  ·  " +
                            Path.GetFileNameWithoutExtension(Environment.ProcessPath ?? "BRIBEVIK-R096");
        // The ACTA check runs after the window has loaded, so its status and message texts appear
        // on a visible window.
        Loaded += async (_, _) => await LoadExistingActaAsync();
        Closing += MainWindow_Closing;
    }

    private void UnifiedPasswordBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Only Enter is acted on, and the sign-in runs only when the unified button is enabled.
        // Enter therefore respects the same expired-license or missing-owner state as a mouse
        // click.
        if (e.Key != System.Windows.Input.Key.Enter) return;
        // Marking the key handled stops Enter from reaching other handlers once sign-in has been
        // triggered here.
        e.Handled = true;
        if (UnifiedSignInButton.IsEnabled)
            UnifiedLogin_Click(sender, new RoutedEventArgs());
    }

    private void OwnerLoginPasswordBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != System.Windows.Input.Key.Enter)
            return;
        e.Handled = true;
        OwnerLogin_Click(sender, new RoutedEventArgs());
    }

    private void OperatorLoginPasswordBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != System.Windows.Input.Key.Enter)
            return;
        e.Handled = true;
        OperatorLogin_Click(sender, new RoutedEventArgs());
    }
    private void LogoExit_Click(object sender, RoutedEventArgs e) => RequestClose();

    // Derive a stable machine id from the Windows machine GUID.
    private static string CreateMachineId()
    {
        var raw = (Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography",
                       "MachineGuid", null) ?? Environment.MachineName) + "|BRARITOR-V1";
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw)));
    }

    /// <summary>
    /// Builds the sign-in screen from the stored ACTA. It tries recovery when no file exists,
    /// decrypts and parses the file, and derives local authorization. It then queries the server
    /// and shows either the offline, blocked, owner-setup or unified-login state.
    /// </summary>
    private async Task LoadExistingActaAsync()
    {
        if (!File.Exists(ActaFile))
        {
            try
            {
                // With no local file, the server is asked to return this machine's ACTA by machine
                // id. A non-success reply returns quietly and leaves the registration panels in
                // place.
                using var recovery = await Http.PostAsJsonAsync(
                    "https://licensing.example/desktop/api/recover-acta.php",
                    new { machine_id = machineId });
                if (!recovery.IsSuccessStatusCode)
                {
                    return;
                }
                var recoveredRaw = await recovery.Content.ReadAsStringAsync();
                Directory.CreateDirectory(DataDirectory);
                // CurrentUser scope means only the same Windows account on this PC can decrypt the
                // file. A copy taken to another machine fails in Unprotect.
                var recoveredProtected = ProtectedData.Protect(Encoding.UTF8.GetBytes(recoveredRaw), null,
                    DataProtectionScope.CurrentUser);
                await File.WriteAllBytesAsync(ActaFile, recoveredProtected);
            }
            catch
            {
                MessageText.Text = "No local ACTA was found and automatic recovery is unavailable.";
                return;
            }
        }
        try
        {
            var protectedData = await File.ReadAllBytesAsync(ActaFile);
            // If Unprotect or the JSON parse fails, the exception lands in the outer catch, which
            // shows ACTA ERROR.
            var raw = Encoding.UTF8.GetString(ProtectedData.Unprotect(protectedData, null,
                DataProtectionScope.CurrentUser));
            using var document = JsonDocument.Parse(raw);
            var root = document.RootElement;
            // The stored body must have an acta object and a signature string. A missing property
            // throws KeyNotFoundException and ends in the outer catch.
            var acta = root.GetProperty("acta");
            var actaId = acta.GetProperty("acta_id").GetString() ?? string.Empty;
            var signature = root.GetProperty("signature").GetString() ?? string.Empty;
            ActaText.Text = "ACTA: " + actaId;
            HeaderTitle.Text = "Sign in to BrariTor";
            SiteBox.Text = acta.GetProperty("site_code").GetString() ?? string.Empty;
            OwnerEmailBox.Text = acta.GetProperty("owner_email").GetString() ?? string.Empty;
            // An existing ACTA fixes the site and owner email, so those fields become read-only
            // and every registration panel is hidden.
            SiteBox.IsReadOnly = true;
            OwnerEmailBox.IsReadOnly = true;
            AccessKeyBox.IsEnabled = false;
            RegistrationIdentityPanel.Visibility = Visibility.Collapsed;
            RegistrationDataPanel.Visibility = Visibility.Collapsed;
            RegistrationKeyPanel.Visibility = Visibility.Collapsed;
            RegistrationActionPanel.Visibility = Visibility.Collapsed;
            // trial_end is required, and an empty or invalid value throws FormatException.
            // license_end is optional. If it is absent or not a string, localEnd stays at the
            // trial end and null is passed as the license end.
            var localLicensedUntil = DateTimeOffset.Parse(acta.GetProperty("trial_end").GetString() ?? string.Empty);
            var localLicenseEndRaw = acta.TryGetProperty("license_end", out var localLicenseEnd) &&
                                     localLicenseEnd.ValueKind == JsonValueKind.String
                ? localLicenseEnd.GetString()
                : null;
            var localEnd = string.IsNullOrWhiteSpace(localLicenseEndRaw)
                ? localLicensedUntil
                : DateTimeOffset.Parse(localLicenseEndRaw);
            bool locallyAuthorized = LicenseRules.IsLocalAuthorizationValid(
                localLicensedUntil,
                string.IsNullOrWhiteSpace(localLicenseEndRaw) ? null : localEnd,
                DateTimeOffset.Now);

            // The persisted license cache governs offline work and its exact end date.
            var licenseCache = ReadLicenseCache();
            // A cache overrides the ACTA dates. Authorization then needs state ACTIVE or TEMPORARY
            // and the current time at or before ValidUntil, so a cached EXPIRED state denies
            // access even when its date lies in the future.
            if (licenseCache is not null)
            {
                localEnd = licenseCache.ValidUntil;
                locallyAuthorized = licenseCache.State is "ACTIVE" or "TEMPORARY" &&
                    DateTimeOffset.Now <= licenseCache.ValidUntil;
            }

            // Project and register buttons are disabled before the status call. This method does
            // not re-enable them on any path.
            NewProjectButton.IsEnabled = false;
            OpenProjectButton.IsEnabled = false;
            RegisterButton.IsEnabled = false;

            HttpResponseMessage response;
            try
            {
                // The server checks the ACTA id, its signature and the machine id together.
                response = await Http.PostAsJsonAsync("https://licensing.example/desktop/api/status.php",
                    new { acta_id = actaId, signature, machine_id = machineId });
            }
            catch
            {
                // Local authentication remains available during an Internet outage
                // while the already recorded license/trial end is respected.
                licenseState = ReadLicenseCache()?.State is { } cacheState && locallyAuthorized
                    ? cacheState
                    : locallyAuthorized ? "TEMPORARY" : "EXPIRED";
                licenseUntil = localEnd;
                UpdateLicenseCard();
                StatusText.Text = locallyAuthorized ? "OFFLINE" : "EXPIRED";
                MessageText.Text = locallyAuthorized
                    ? $"Offline access authorized until {localEnd:yyyy-MM-dd}. Local projects are available."
                    : "The local authorization has expired. Connect to the Internet to validate the license.";
                OwnerSetupPanel.Visibility = Visibility.Collapsed;
                OwnerLoginPanel.Visibility = Visibility.Collapsed;
                OwnerSignInButton.IsEnabled = locallyAuthorized;
                OperatorSignInButton.IsEnabled = locallyAuthorized;
                UnifiedSignInButton.IsEnabled = locallyAuthorized;
                // Offline, the user list is loaded with false, while the online path passes true.
                // The unified login panel appears only when local authorization holds.
                if (locallyAuthorized)
                {
                    await LoadUnifiedUsersAsync(false);
                    UnifiedLoginPanel.Visibility = Visibility.Visible;
                }
                OperatorManagementPanel.Visibility = Visibility.Collapsed;
                return;
            }

            // A rejected ACTA leaves every login panel hidden, so nobody can sign in.
            if (!response.IsSuccessStatusCode)
            {
                StatusText.Text = "ACTA INVALID";
                MessageText.Text = "The saved ACTA could not be validated by the BRIBEVIK server.";
                NewProjectButton.IsEnabled = false;
                OpenProjectButton.IsEnabled = false;
                return;
            }

            var online = await response.Content.ReadAsStringAsync();
            using var status = JsonDocument.Parse(online);
            // The local end date goes in as a fallback, and the returned state and end date drive
            // the rest of this method.
            var (licResult, validUntil) = await ApplyLicenseStatusAsync(status.RootElement, localEnd);
            // A missing owner_configured counts as false. A non-boolean value makes GetBoolean
            // throw into the outer catch.
            var ownerConfigured = status.RootElement.TryGetProperty("owner_configured", out var owned) &&
                                  owned.GetBoolean();
            // ACTIVE is shown as LICENSED. Every other state is shown as the server sent it.
            StatusText.Text = licResult == "ACTIVE" ? "LICENSED" : licResult;

            // These three states block sign-in completely. SUSPENDED gets a contact message, while
            // EXPIRED and PENDING both get the ended-on-date renewal message.
            if (licResult is "EXPIRED" or "SUSPENDED" or "PENDING")
            {
                MessageText.Text = licResult == "SUSPENDED"
                    ? "This BRIBEVIK license is suspended. Contact BRIBEVIK to reactivate it: info@licensing.example"
                    : $"Your BRIBEVIK license ended on {validUntil.ToLocalTime():MMMM d, yyyy}. Your data is kept safe. Press Request renewal: you can keep working while it is approved.";
                OwnerSetupPanel.Visibility = Visibility.Collapsed;
                OwnerLoginPanel.Visibility = Visibility.Collapsed;
                OperatorLoginPanel.Visibility = Visibility.Collapsed;
                UnifiedLoginPanel.Visibility = Visibility.Collapsed;
                OperatorSignInButton.IsEnabled = UnifiedSignInButton.IsEnabled = OwnerSignInButton.IsEnabled = false;
                return;
            }

            MessageText.Text = ownerConfigured
                ? "This PC and the owner account are registered."
                : "This PC is registered. Create the owner password to continue.";
            // Until an owner password exists, the setup panel is shown and all three sign-in
            // buttons stay disabled.
            OwnerSetupPanel.Visibility = ownerConfigured ? Visibility.Collapsed : Visibility.Visible;
            OwnerSignInButton.IsEnabled = ownerConfigured;
            OperatorSignInButton.IsEnabled = ownerConfigured;
            UnifiedSignInButton.IsEnabled = ownerConfigured;
            if (ownerConfigured)
            {
                OwnerLoginPanel.Visibility = Visibility.Collapsed;
                OperatorLoginPanel.Visibility = Visibility.Collapsed;
                OperatorManagementPanel.Visibility = Visibility.Collapsed;

                await LoadUnifiedUsersAsync(true);
                UnifiedLoginPanel.Visibility = Visibility.Visible;
            }
        }
        catch
        {
            StatusText.Text = "ACTA ERROR";
            MessageText.Text = "The local ACTA could not be opened. Contact BRIBEVIK administration.";
        }
    }

    private async void CheckConnection_Click(object sender, RoutedEventArgs e)
    {
        // The button is disabled during the request and always re-enabled in finally, even when
        // the request throws.
        CheckButton.IsEnabled = false;
        MessageText.Text = "Checking the BRIBEVIK server…";
        try
        {
            using var response = await Http.GetAsync("https://licensing.example/desktop/api/health.php");
            MessageText.Text = response.IsSuccessStatusCode
                ? "Connection successful. The registration service is available."
                : $"The server responded with status {(int)response.StatusCode}.";
        }
        catch
        {
            MessageText.Text = "No connection. Internet access is required for first registration.";
        }
        finally { CheckButton.IsEnabled = true; }
    }

    // Step 1 of registration: ask the server to email a 4-digit code to the
    // address typed above. The code proves ownership of the email inbox.
    private async void SendRegistrationCode_Click(object sender, RoutedEventArgs e)
    {
        var name = RegisterNameBox.Text.Trim();
        var email = OwnerEmailBox.Text.Trim().ToLowerInvariant();
        // This is only a rough format check. "a@b" fails because it has no dot, while "a.b@c"
        // passes and is left to the server to judge.
        if (name.Length == 0 || !email.Contains('@') || !email.Contains('.'))
        {
            MessageText.Text = "Write your name and a valid email.";
            return;
        }

        CheckButton.IsEnabled = false;
        MessageText.Text = "Sending the code to your email…";
        try
        {
            // code_length 4 matches the exactly-four-digits check in Register_Click. The phone is
            // optional and sent trimmed.
            using var response = await Http.PostAsJsonAsync(
                ApiBase + "register-start.php",
                new
                {
                    email,
                    full_name = name,
                    phone = RegisterPhoneBox.Text.Trim(),
                    machine_id = machineId,
                    code_length = 4
                });
            var body = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                MessageText.Text = (int)response.StatusCode switch
                {
                    429 => "Too many attempts. Wait a few minutes and try again.",
                    503 => "The code could not be sent by email right now. Try again in a few minutes.",
                    422 => "Check your name and email.",
                    _ => $"The BRIBEVIK server answered with status {(int)response.StatusCode}."
                };
                return;
            }

            using var document = JsonDocument.Parse(body);
            // existing_site is read only when it is a string. It signals that this email already
            // owns a site, and the message warns that registering moves the license here.
            var existingSite = document.RootElement.TryGetProperty("existing_site", out var ex)
                               && ex.ValueKind == JsonValueKind.String
                ? ex.GetString()
                : null;
            // The code entry and Register button appear only after the server accepts the request.
            RegistrationKeyPanel.Visibility = Visibility.Visible;
            RegisterButton.IsEnabled = true;
            CheckButton.Content = "Send a new code";
            MessageText.Text = existingSite is null
                ? $"Code sent to {email}. Check your inbox (and the spam folder), type the 4 digits and press Register this PC."
                : $"Code sent to {email}. This email already owns the BRIBEVIK site {existingSite}: registering moves your license to this PC and the previous PC stops working.";
            RegisterCodeBox.Focus();
        }
        catch
        {
            MessageText.Text = "No connection. Internet is required to register this PC.";
        }
        finally
        {
            CheckButton.IsEnabled = true;
        }
    }

    // Step 2 of registration: submit the email, the emailed 4-digit code and
    // the machine id. On success the ACTA is stored with Windows DPAPI.
    private async void Register_Click(object sender, RoutedEventArgs e)
    {
        var email = OwnerEmailBox.Text.Trim().ToLowerInvariant();
        // Non-digits are removed before checking the length. "12 34" becomes "1234" and is
        // accepted, while "12a3" becomes "123" and is rejected.
        var code = new string(RegisterCodeBox.Text.Where(char.IsDigit).ToArray());
        if (code.Length != 4)
        {
            MessageText.Text = "Type the 4-digit code sent to your email.";
            return;
        }

        // Disabling Register blocks a second submission while the request is pending. Every
        // failure path re-enables it.
        RegisterButton.IsEnabled = false;
        StatusText.Text = "REGISTERING";
        MessageText.Text = "Registering this computer…";
        try
        {
            using var response = await Http.PostAsJsonAsync(
                ApiBase + "register-verify.php",
                new { email, code, machine_id = machineId });
            var body = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                StatusText.Text = "NOT REGISTERED";
                MessageText.Text = (int)response.StatusCode switch
                {
                    401 => "The code is not correct. Check it and try again.",
                    410 => "The code expired or was used too many times. Press Send a new code.",
                    403 => "This BRIBEVIK site is suspended. Contact BRIBEVIK.",
                    429 => "Too many attempts. Wait a few minutes and try again.",
                    _ => "Registration could not be completed. No local ACTA was created."
                };
                RegisterButton.IsEnabled = true;
                return;
            }

            using var document = JsonDocument.Parse(body);
            // The ACTA id is read before saving, so a body without acta.acta_id throws and nothing
            // is written.
            var actaId = document.RootElement.GetProperty("acta").GetProperty("acta_id").GetString() ?? string.Empty;

            Directory.CreateDirectory(DataDirectory);
            // The whole response is stored, not just the acta object. LoadExistingActaAsync needs
            // both acta and signature from it.
            var stored = ProtectedData.Protect(Encoding.UTF8.GetBytes(body), null,
                DataProtectionScope.CurrentUser);
            await File.WriteAllBytesAsync(ActaFile, stored);
            RegisterCodeBox.Clear();
            ActaText.Text = "ACTA: " + actaId;
            StatusText.Text = "TEMPORARY";
            MessageText.Text = "Registration complete. Now create your password.";

            // The full startup flow runs again. It replaces the TEMPORARY status set above with
            // the server's state and normally shows the owner password setup panel.
            await LoadExistingActaAsync();
        }
        catch
        {
            StatusText.Text = "NOT REGISTERED";
            MessageText.Text = "Registration failed because the server could not be reached. No local ACTA was created.";
            RegisterButton.IsEnabled = true;
        }
    }
}
