/*
 * Handles the owner account and license side of the main window: creating the owner account from
 * the recovered ACTA, signing a user into the window, and showing and renewing the license. The
 * DPAPI-protected ACTA file supplies the acta id and signature that each server call here sends
 * together with machineId. The owner-setup answer is stored, also DPAPI-protected, in SessionFile,
 * and ReadSessionTokenAsync later takes the session token from it. A status.php answer goes
 * through ApplyLicenseStatusAsync, which writes the offline cache and then fills the license
 * fields through ReadLicenseStatus. UpdateLicenseCard, ShowLicenseAlarm and LicenseStatus_Click
 * read those fields together with the authenticated fields, so who is signed in changes what the
 * card offers.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Linq;
using System.ComponentModel;
using System.Printing;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;

namespace BrariTor;

public partial class MainWindow : Window
{
    /// <summary>
    /// Checks the two passwords and the ACTA file before any network call, so the button is
    /// disabled only once a request is really sent. The created flag separates two kinds of
    /// failure: a server failure lets the user retry, while a local failure after the server has
    /// already made the account leaves the button disabled.
    /// </summary>
    private async void SetupOwner_Click(object sender, RoutedEventArgs e)
    {
        var password = OwnerPasswordBox.Password;
        // Five characters is the minimum; a four-character password stops here with a message and
        // sends nothing.
        if (password.Length < 5)
        {
            OwnerSetupMessage.Text = "Password too short. Use at least 5 characters.";
            return;
        }

        if (password != OwnerPasswordAgainBox.Password)
        {
            OwnerSetupMessage.Text = "The two passwords do not match. Enter them again.";
            return;
        }

        // The ACTA provides the acta id and signature the server requires, so without the file no
        // request can be built.
        if (!File.Exists(ActaFile))
        {
            OwnerSetupMessage.Text = "The ACTA must be recovered before creating the owner account.";
            return;
        }

        SetupOwnerButton.IsEnabled = false;
        OwnerSetupMessage.Text = "Creating the owner account…";
        var created = false;
        try
        {
            // The ACTA is protected for the current Windows user, so Unprotect throws for another
            // user or a damaged file; because created is still false, the catch reports this as a
            // connection problem.
            var encryptedActa = await File.ReadAllBytesAsync(ActaFile);
            var actaJson = Encoding.UTF8.GetString(ProtectedData.Unprotect(
                encryptedActa,
                null,
                DataProtectionScope.CurrentUser));
            using var actaDocument = JsonDocument.Parse(actaJson);
            var actaRoot = actaDocument.RootElement;
            // A missing acta, acta_id or signature property throws here, and a JSON null becomes
            // an empty string.
            var actaId = actaRoot.GetProperty("acta").GetProperty("acta_id").GetString() ?? string.Empty;
            var actaSignature = actaRoot.GetProperty("signature").GetString() ?? string.Empty;

            var response = await Http.PostAsJsonAsync(
                "https://service.example/desktop/api/owner-setup.php",
                new
                {
                    acta_id = actaId,
                    signature = actaSignature,
                    machine_id = machineId,
                    password
                },
                cancellationToken: CancellationToken.None);
            // The body is read before the status check because, on success, this whole JSON text
            // becomes the session file.
            var json = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                // 409 Conflict means an owner already exists; every other failure status gets the
                // generic retry message.
                OwnerSetupMessage.Text = response.StatusCode == HttpStatusCode.Conflict
                    ? "The owner account is already configured."
                    : "The owner account could not be created. Check the connection and try again.";
                SetupOwnerButton.IsEnabled = true;
                return;
            }

            // Set before any local write, so an exception in the steps below is reported as a
            // half-finished setup rather than as a server failure.
            created = true;
            var encrypted = ProtectedData.Protect(
                Encoding.UTF8.GetBytes(json),
                null,
                DataProtectionScope.CurrentUser);
            // The full setup response is saved encrypted for the current user;
            // ReadSessionTokenAsync later reads session.token out of it.
            await File.WriteAllBytesAsync(SessionFile, encrypted, CancellationToken.None);
            // The email saved here comes from the email box, even though the response email is
            // preferred for the signed-in user below.
            await LocalCredentialStore.SaveAsync(OwnerEmailBox.Text.Trim(), "owner", password);
            OwnerPasswordBox.Clear();
            OwnerPasswordAgainBox.Clear();
            OwnerSetupPanel.Visibility = Visibility.Collapsed;

            using var setup = JsonDocument.Parse(json);
            var setupRoot = setup.RootElement;
            // Server values win over typed ones: an empty or non-string email in the response
            // falls back to the email box, and the name falls back the same way to the
            // registration name box.
            var ownerEmail = JsonString("email") is { Length: > 0 } responseEmail
                ? responseEmail
                : OwnerEmailBox.Text.Trim();
            var fullName = JsonString("full_name") is { Length: > 0 } responseName
                ? responseName
                : RegisterNameBox.Text.Trim();
            // A missing or non-numeric user_id becomes 0, and phone is null when the response has
            // no string phone.
            await ApplyAuthenticatedUserAsync(new LoginUser(
                setupRoot.TryGetProperty("user_id", out var setupUserId) && setupUserId.ValueKind == JsonValueKind.Number
                    ? setupUserId.GetInt32()
                    : 0,
                ownerEmail,
                fullName,
                JsonString("phone"),
                "owner"));
            // The ACTA JSON decrypted at the start supplies the welcome panel's site code and
            // license line.
            ShowWelcome(fullName, ownerEmail, actaJson);

            // Local helper over the setup root. It returns null, not an empty string, for absent
            // or non-string properties, which the Length > 0 patterns above treat as missing.
            string? JsonString(string name) =>
                setupRoot.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
                    ? value.GetString()
                    : null;
        }
        catch (Exception error)
        {
            // Example: a successful server answer followed by a disk error on the session file
            // shows the restart message and keeps the button disabled, whereas a failure before
            // any response leaves created false and re-enables it.
            OwnerSetupMessage.Text = created
                ? "The owner account was created, but this PC could not finish the setup: " + error.Message + " Restart BrariTor and sign in as Owner."
                : "The server could not be reached. Check the Internet connection and try again.";
            SetupOwnerButton.IsEnabled = !created;
        }
    }

    // Owner session and operator management.

    private async Task<string?> ReadSessionTokenAsync()
    {
        // Returns null when there is no session file, when it cannot be decrypted, or when it
        // lacks session.token; callers treat null as having no owner session.
        if (!File.Exists(SessionFile))
        {
            return null;
        }

        try
        {
            var encrypted = await File.ReadAllBytesAsync(SessionFile);
            var decrypted = ProtectedData.Unprotect(encrypted, null, DataProtectionScope.CurrentUser);
            using var document = JsonDocument.Parse(Encoding.UTF8.GetString(decrypted));
            return document.RootElement
                .GetProperty("session")
                .GetProperty("token")
                .GetString();
        }
        catch
        {
            // Any failure, including a file protected for another Windows user, is treated the
            // same as a missing session.
            return null;
        }
    }

    /// <summary>
    /// Decrypts the ACTA the same way SetupOwner_Click does, but leaves exceptions to the caller;
    /// both callers here wrap it in try/catch, so an unreadable ACTA ends up as an offline or
    /// not-sent result.
    /// </summary>
    private async Task<(string ActaId, string ActaSignature)> ReadActaIdentityAsync()
    {
        var encryptedActa = await File.ReadAllBytesAsync(ActaFile);
        var actaJson = Encoding.UTF8.GetString(ProtectedData.Unprotect(
            encryptedActa,
            null,
            DataProtectionScope.CurrentUser));
        using var actaDocument = JsonDocument.Parse(actaJson);
        var actaRoot = actaDocument.RootElement;
        return (actaRoot.GetProperty("acta").GetProperty("acta_id").GetString() ?? "", actaRoot.GetProperty("signature").GetString() ?? "");
    }

    private async Task RestoreOwnerSessionAsync()
    {
        // The stored token counts only if LoadOperatorsAsync accepts it; with no token that call
        // is skipped by the short-circuit. Either way the owner login panel comes back and
        // operator management is disabled.
        var token = await ReadSessionTokenAsync();
        if (token == null || !await LoadOperatorsAsync(token))
        {
            OwnerLoginPanel.Visibility = Visibility.Visible;
            OperatorManagementPanel.Visibility = Visibility.Collapsed;
            OwnerSignInButton.IsEnabled = true;
            ManageOperatorsButton.IsEnabled = false;
            return;
        }

        OwnerLoginPanel.Visibility = Visibility.Collapsed;
        OperatorManagementPanel.Visibility = Visibility.Visible;
        // The owner identity here comes from the email box, not from the session file, and only
        // the email and role fields are set.
        authenticatedEmail = OwnerEmailBox.Text.Trim().ToLowerInvariant();
        authenticatedRole = "owner";
        NewProjectButton.IsEnabled = true;
        OpenProjectButton.IsEnabled = true;
        // Runs after the role is set and the project buttons are enabled; the sign-in buttons
        // switch only after it returns.
        await TryOpenPendingProjectAsync();
        OwnerSignInButton.IsEnabled = false;
        ManageOperatorsButton.IsEnabled = true;
    }

    private async void ShowUnifiedLogin_Click(object sender, RoutedEventArgs e)
    {
        // Reloads the user list, trying the server, before the panel is shown, so the combo box is
        // current.
        await LoadUnifiedUsersAsync(tryServer: true);
        UnifiedLoginPanel.Visibility = Visibility.Visible;
        UnifiedLoginPanel.BringIntoView();
    }

    private void UnifiedUserBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A cleared selection empties the email box instead of leaving the previous user's
        // address.
        UnifiedEmailBox.Text = (UnifiedUserBox.SelectedItem as LoginUser)?.Email ?? "";
    }

    /// <summary>
    /// Copies one status answer into the license fields and redraws the card. pending_renewal
    /// counts only when it is the JSON literal true. The last request is cleared first, so an
    /// answer without a renewal_request object removes an old request from the card.
    /// </summary>
    private void ReadLicenseStatus(JsonElement root, string status, DateTimeOffset validUntil)
    {
        licenseState = status;
        licenseUntil = validUntil;
        licenseCheckedAt = DateTimeOffset.Now;
        renewalPending = root.TryGetProperty("pending_renewal", out var pending) && pending.ValueKind == JsonValueKind.True;

        lastRenewalRequest = null;
        lastRenewalRequestedAt = null;
        if (root.TryGetProperty("renewal_request", out var request) && request.ValueKind == JsonValueKind.Object)
        {
            // Missing or non-numeric months default to 12.
            var months = request.TryGetProperty("months", out var m) && m.ValueKind == JsonValueKind.Number ? m.GetInt32() : 12;
            lastRenewalRequest = new LicenseRequestWindow.Request(months,
                JsonString("full_name"), JsonString("company"),
                JsonString("phone"), JsonString("tax_id"),
                JsonString("country"), JsonString("notes"));
            // An absent or unparsable created_at leaves the request date null, and the card note
            // then omits its date.
            if (DateTimeOffset.TryParse(JsonString("created_at"), out var created))
            {
                lastRenewalRequestedAt = created;
            }
        }
        UpdateLicenseCard();

        // Called only inside the branch above, where request holds the renewal_request object;
        // missing or non-string fields become empty strings.
        string JsonString(string name) =>
            request.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
                ? value.GetString() ?? ""
                : "";
    }

    private bool IsSignedInOwner => authenticatedEmail != null && authenticatedRole == "owner";

    /// <summary>
    /// Ceiling rounds part days up, so 2.1 days left gives 3 and 0.5 gives 1. A past end date gives
    /// zero or a negative value, which callers clamp with Math.Max.
    /// </summary>
    private int LicenseDaysLeft => (int)Math.Ceiling((licenseUntil - DateTimeOffset.Now).TotalDays);

    private void UpdateLicenseCard()
    {
        // An empty state means no status has been read, so the card stays hidden.
        if (string.IsNullOrEmpty(licenseState))
        {
            LicenseCard.Visibility = Visibility.Collapsed;
            return;
        }

        // EXPIRED and PENDING count as expired whatever the date, and any state counts as expired
        // once the end date has passed, for example ACTIVE with an end date of yesterday.
        var expired = licenseState is "EXPIRED" or "PENDING" || licenseUntil < DateTimeOffset.Now;
        var daysLeft = Math.Max(0, LicenseDaysLeft);
        var status = licenseState switch
        {
            "ACTIVE" => "Licensed",
            "TEMPORARY" => "Temporary",
            "SUSPENDED" => "Suspended",
            _ => "Expired"
        };
        // SUSPENDED keeps its own title even after the end date; other expired states and unknown
        // states show Expired.
        LicenseCardTitle.Text = "License: " + (expired && licenseState != "SUSPENDED" ? "Expired" : status);
        LicenseCardDetail.Text = licenseState == "SUSPENDED"
            ? "Contact BRIBEVIK to reactivate it: support@service.example"
            : expired
                ? $"Ended on {licenseUntil.ToLocalTime():MMMM d, yyyy}"
                : $"Ends {licenseUntil.ToLocalTime():MMMM d, yyyy}   ·   {daysLeft} day{(daysLeft == 1 ? "" : "s")} left";

        // Color: red when expired, suspended or within 5 days, amber within 15 days, green afterwards.
        var level = licenseState == "SUSPENDED" || expired ? 0 : daysLeft <= 5 ? 0 : daysLeft <= 15 ? 1 : 2;
        // Worked example: ACTIVE with 10 days left is neither expired nor within 5 days, so it
        // gets level 1 and the amber pair; 16 days gives level 2 and 3 days gives level 0.
        LicenseCard.Background = new SolidColorBrush(level == 0
            ? Color.FromRgb(252, 226, 222) : level == 1 ? Color.FromRgb(255, 244, 216) : Color.FromRgb(232, 243, 238));
        LicenseCard.BorderBrush = new SolidColorBrush(level == 0
            ? Color.FromRgb(170, 45, 45) : level == 1 ? Color.FromRgb(198, 138, 22) : Color.FromRgb(28, 101, 81));

        // The note needs both the pending flag and a parsed request, so pending_renewal without a
        // renewal_request object shows no note.
        if (renewalPending && lastRenewalRequest is { } pendingRequest)
        {
            LicenseCardNote.Text = $"Renewal requested: {pendingRequest.Months} month{(pendingRequest.Months == 1 ? "" : "s")}"
                + (lastRenewalRequestedAt is { } pendingAt ? $" on {pendingAt.ToLocalTime():MMMM d}" : "")
                + ". Status TEMPORARY until BRIBEVIK confirms the payment; then it changes to LICENSED with the same date.";
            LicenseCardNote.Visibility = Visibility.Visible;
        }
        else
        {
            LicenseCardNote.Visibility = Visibility.Collapsed;
        }

        // A pending request can be edited; without a login an expired license
        // still offers the renewal request.
        RequestRenewalButton.Content = renewalPending ? "Edit my request" : "Request renewal";
        var signedIn = authenticatedEmail != null;
        LicenseStatusButton.Visibility = signedIn ? Visibility.Visible : Visibility.Collapsed;
        // The renewal button is hidden when the license is suspended. Otherwise it appears for a
        // signed-in owner at any time, or with nobody signed in once the license is expired; a
        // signed-in estimator never sees it.
        RequestRenewalButton.Visibility = licenseState != "SUSPENDED"
            && (IsSignedInOwner || !signedIn && expired) ? Visibility.Visible : Visibility.Collapsed;
        LicenseCard.Visibility = Visibility.Visible;
    }

    private void ShowLicenseAlarm()
    {
        // Shown only to a signed-in owner, only for ACTIVE or TEMPORARY licenses, only when no
        // renewal is pending, and not again once licenseAlarmShown is set.
        if (licenseAlarmShown || renewalPending || !IsSignedInOwner || licenseState is not ("ACTIVE" or "TEMPORARY"))
        {
            return;
        }
        var daysLeft = LicenseDaysLeft;
        // More days left than LicenseAlarmDays means no warning yet. The flag is set only when the
        // box is actually shown, so a later call closer to the end can still show it.
        if (daysLeft > LicenseAlarmDays)
        {
            return;
        }
        licenseAlarmShown = true;
        if (MessageBox.Show(
            this,
            $"Your BRIBEVIK license ends in {Math.Max(0, daysLeft)} day{(daysLeft == 1 ? "" : "s")} ({licenseUntil.ToLocalTime():MMMM d, yyyy}).\n\n"
            + "Request the renewal now? You receive the new period right away (status TEMPORARY until the payment is confirmed).",
            "BRIBEVIK license",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning) == MessageBoxResult.Yes)
        {
            // Calls the renewal handler directly, so a Yes leads to the same dialog and server
            // request as the button.
            RequestRenewal_Click(this, new RoutedEventArgs());
        }
    }

    private void LicenseStatus_Click(object sender, RoutedEventArgs e)
    {
        // ACTIVE is shown as LICENSED and any unknown state as EXPIRED; the date lines use
        // licenseUntil even when no status has been read.
        var status = licenseState switch
        {
            "ACTIVE" => "LICENSED",
            "TEMPORARY" => "TEMPORARY",
            "SUSPENDED" => "SUSPENDED",
            _ => "EXPIRED"
        };
        var pending = renewalPending && lastRenewalRequest is { } request
            ? $"\nRenewal request:   {request.Months} month(s), waiting for approval"
            : "";
        // When licenseCheckedAt is null, the last-check line reads offline.
        MessageBox.Show(
            this,
            $"BRIBEVIK site:   {SiteBox.Text.Trim()}\n"
            + $"Owner:   {OwnerEmailBox.Text.Trim()}\n"
            + $"This computer:   registered and active\n\n"
            + $"License:   {status}\n"
            + $"Valid until:   {licenseUntil.ToLocalTime():MMMM d, yyyy}\n"
            + $"Days left:   {Math.Max(0, LicenseDaysLeft)}{pending}\n\n"
            + $"Last check with the BRIBEVIK server:   {licenseCheckedAt?.ToString("yyyy-MM-dd HH:mm") ?? "offline"}",
            "BRIBEVIK license status",
            MessageBoxButton.OK,
            MessageBoxImage.Information);
    }

    private async void RequestRenewal_Click(object sender, RoutedEventArgs e)
    {
        // The dialog is prefilled with the last request and asks for the owner password. Closing
        // it without confirming, or getting no Result, sends nothing.
        var window = new LicenseRequestWindow(OwnerEmailBox.Text.Trim(), lastRenewalRequest, renewalPending, requireOwnerPassword: true)
        { Owner = this };
        if (window.ShowDialog() != true || window.Result is not { } request)
        {
            return;
        }
        // Captured before the request because ValidateLicenseAsync below changes renewalPending;
        // the flag chooses between the "updated" and "pending" wording of the final message.
        var updating = renewalPending;
        try
        {
            var (actaId, signature) = await ReadActaIdentityAsync();
            using var response = await Http.PostAsJsonAsync(ApiBase + "renewal-request.php", new
            {
                acta_id = actaId, signature, machine_id = machineId, owner_password = window.OwnerPassword,
                months = request.Months, full_name = request.FullName, company = request.Company,
                phone = request.Phone, tax_id = request.TaxId, country = request.Country, notes = request.Notes
            });
            if (!response.IsSuccessStatusCode)
            {
                // 401 means the server rejected the owner password; other failures get a generic
                // message, and the license is not revalidated.
                MessageBox.Show(this, response.StatusCode == HttpStatusCode.Unauthorized
                    ? "The Owner password is not correct. The renewal request was not sent."
                    : "BRIBEVIK did not accept the renewal request. Try again later.", "BRIBEVIK license", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
        }
        catch
        {
            // Any exception, including an unreadable ACTA, is reported as the server being
            // unreachable.
            MessageBox.Show(this, "The BRIBEVIK server could not be reached. The renewal request was not sent.", "BRIBEVIK license", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Refresh the panel: now it shows the pending request.
        await ValidateLicenseAsync();
        // An approximate end date: the revalidated licenseUntil plus the requested months, so 12
        // months lands on the same day one year after the current end.
        var started = licenseUntil.AddMonths(request.Months);
        MessageBox.Show(
            this,
            (updating ? "The current request was updated.\n\n" : "The request is already pending for processing.\n\n")
            + $"Requested months:   {request.Months}\n"
            + $"License period:   {licenseUntil.ToLocalTime():MMMM d} to about {started.ToLocalTime():MMMM d, yyyy}\n\n"
            + $"BRIBEVIK received the renewal request. After it confirms the payment, the license changes to LICENSED with the same validity dates.",
            "Renewal requested",
            MessageBoxButton.OK,
            MessageBoxImage.Information);
    }

    // --- License cache (DPAPI). ---

    private sealed partial record LicenseCache(string State, DateTimeOffset ValidUntil);

    // The status.php check of LoadExistingActaAsync, for a license that changed during the session.
    private async Task ValidateLicenseAsync()
    {
        // Non-success statuses and any exception leave the current fields untouched. The current
        // licenseUntil is passed as the fallback, so an answer without a parsable valid_until
        // keeps the known end date.
        try
        {
            var (actaId, signature) = await ReadActaIdentityAsync();
            using var response = await Http.PostAsJsonAsync(ApiBase + "status.php",
                new { acta_id = actaId, signature, machine_id = machineId });
            if (!response.IsSuccessStatusCode)
            {
                return;
            }
            using var status = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            await ApplyLicenseStatusAsync(status.RootElement, licenseUntil);
        }
        catch
        {
            // Offline: the license card keeps the last known state.
        }
    }

    // Keeps a status.php answer: the license cache for offline work, then the license card.
    private async Task<(string Status, DateTimeOffset ValidUntil)> ApplyLicenseStatusAsync(JsonElement root, DateTimeOffset fallbackEnd)
    {
        // A missing status property throws. A JSON null status becomes UNKNOWN, which the card
        // shows as Expired. The cache is written before the fields are set.
        var licResult = root.GetProperty("status").GetString() ?? "UNKNOWN";
        // A null or unparsable valid_until fails TryParse, and fallbackEnd is used instead.
        var validUntil = root.TryGetProperty("valid_until", out var validUntilElement) &&
                         DateTimeOffset.TryParse(validUntilElement.GetString(), out var parsedUntil)
            ? parsedUntil
            : fallbackEnd;
        await SaveLicenseCacheAsync(licResult, validUntil);
        ReadLicenseStatus(root, licResult, validUntil);
        return (licResult, validUntil);
    }

    /// <summary>
    /// Synchronous read of the offline copy. Any failure, such as a file protected for another
    /// Windows user or JSON that does not match the record, returns null as if no cache existed.
    /// </summary>
    private static LicenseCache? ReadLicenseCache()
    {
        try
        {
            return File.Exists(LicenseCacheFile)
                ? JsonSerializer.Deserialize<LicenseCache>(ProtectedData.Unprotect(File.ReadAllBytes(LicenseCacheFile), null, DataProtectionScope.CurrentUser))
                : null;
        }
        catch
        {
            return null;
        }
    }

    private static async Task SaveLicenseCacheAsync(string state, DateTimeOffset validUntil)
    {
        try
        {
            // Creates the data directory before the first write into it. Only I/O, access and
            // DPAPI errors are swallowed; other exceptions reach the caller.
            Directory.CreateDirectory(DataDirectory);
            var encrypted = ProtectedData.Protect(
                JsonSerializer.SerializeToUtf8Bytes(new LicenseCache(state, validUntil)),
                null,
                DataProtectionScope.CurrentUser);
            await File.WriteAllBytesAsync(LicenseCacheFile, encrypted);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or CryptographicException)
        {
            // The cache is only an offline fallback; the in-memory state stays valid.
        }
    }

    private void ShowWelcome(string fullName, string email, string actaJson)
    {
        // The site code starts from the site box and the license text starts as TEMPORARY; both
        // are replaced by ACTA values when present, and a non-empty license_end wins over
        // trial_end.
        var siteCode = SiteBox.Text.Trim();
        var license = "TEMPORARY";
        try
        {
            using var document = JsonDocument.Parse(actaJson);
            var acta = document.RootElement.GetProperty("acta");
            if (acta.TryGetProperty("site_code", out var actaSite) && actaSite.GetString() is { Length: > 0 } actaSiteText)
            {
                siteCode = actaSiteText;
            }
            var licenseEnd = acta.TryGetProperty("license_end", out var end) && end.ValueKind == JsonValueKind.String ? end.GetString() : null;
            if (!string.IsNullOrWhiteSpace(licenseEnd))
            {
                // DateTimeOffset.Parse throws FormatException for a bad license_end, and the catch
                // below then keeps the TEMPORARY default.
                license = $"ACTIVE · valid until {DateTimeOffset.Parse(licenseEnd).ToLocalTime():MMMM d, yyyy}";
            }
            else if (acta.TryGetProperty("trial_end", out var end2) && DateTimeOffset.TryParse(end2.GetString(), out var trialEnd))
            {
                license = $"TEMPORARY · valid until {trialEnd.ToLocalTime():MMMM d, yyyy}";
            }
        }
        catch (Exception exception) when (exception is JsonException or KeyNotFoundException or FormatException)
        {
            // Keep the defaults when the ACTA cannot be read.
        }

        WelcomeTitle.Text = "Welcome to BRIBEVIK, " + (string.IsNullOrWhiteSpace(fullName) ? email : fullName) + "!";
        // The phone comes from the registration box, not from the setup response.
        WelcomeSummary.Text = $"Name:   {fullName}\nEmail:   {email}\nPhone:   {(string.IsNullOrWhiteSpace(RegisterPhoneBox.Text.Trim() ) ? "—" : RegisterPhoneBox.Text.Trim())}\nBRIBEVIK site:   {siteCode}\nThis computer:   registered and active\nLicense:   {license}";
        WelcomePanel.Visibility = Visibility.Visible;
        MessageText.Text = "Your account is ready.";
    }

    private async Task ApplyAuthenticatedUserAsync(LoginUser user)
    {
        // The authenticated fields are set first because UpdateLicenseCard and ShowLicenseAlarm at
        // the end read them. The email is lower-cased, and an empty full name falls back to the
        // email.
        authenticatedUserId = user.Id;
        authenticatedEmail = user.Email.ToLowerInvariant();
        authenticatedRole = user.Role;
        authenticatedFullName = string.IsNullOrWhiteSpace(user.FullName) ? user.Email : user.FullName;
        authenticatedPhone = user.Phone;
        UnifiedPasswordBox.Clear();
        UnifiedLoginPanel.Visibility = Visibility.Collapsed;
        UnifiedSignInButton.IsEnabled = false;
        CurrentUserPanel.Visibility = Visibility.Visible;
        // Any role other than owner is labelled Estimator.
        CurrentUserSummaryText.Text = $"{authenticatedFullName}  ·  {authenticatedEmail}  ·  {(string.IsNullOrWhiteSpace(authenticatedPhone) ? "No phone" : authenticatedPhone)}  ·  {(user.Role == "owner" ? "Owner" : "Estimator")}";
        CurrentUserOperatorsButton.Visibility = user.Role == "owner" ? Visibility.Visible : Visibility.Collapsed;
        CurrentUserChangeOwnerButton.Visibility = user.Role == "owner" ? Visibility.Visible : Visibility.Collapsed;
        ViewCommandPanel.Visibility = Visibility.Visible;
        ProfilePanel.Visibility = Visibility.Collapsed;
        ProfileNameBox.Text = user.FullName;
        ProfilePhoneBox.Text = user.Phone;
        ProfileEmailBox.Text = user.Email;
        ProfileRoleText.Text = user.Role == "owner"
            ? "Signed in as Owner · Full access"
            : "Signed in as Estimator · Project permissions are assigned by the owner";
        ProjectsPanel.Visibility = Visibility.Visible;
        TransferRulePanel.Visibility = Visibility.Visible;
        NewProjectButton.IsEnabled = true;
        OpenProjectButton.IsEnabled = true;

        var token = await ReadSessionTokenAsync();
        // Operator data and owner notifications need both the owner role and a readable session
        // token; an owner without a session file gets operator management disabled.
        if (user.Role == "owner" && token != null)
        {
            await LoadOperatorsAsync(token);
            // The operator panel stays collapsed after loading, and ManageOperatorsButton is
            // enabled to open it.
            OperatorManagementPanel.Visibility = Visibility.Collapsed;
            ManageOperatorsButton.IsEnabled = true;
            await ShowOwnerNotificationsAsync(token);
        }
        else
        {
            OperatorManagementPanel.Visibility = Visibility.Collapsed;
            ManageOperatorsButton.IsEnabled = false;
        }

        HeaderTitle.Text = "BrariTor";
        MessageText.Text = user.Role == "owner"
            ? "Owner access confirmed."
            : "Estimator access confirmed. Only authorized projects can be opened.";
        // Projects are reopened before the license card refresh and the alarm, so any modal
        // license warning appears after them.
        await TryOpenPendingProjectAsync();
        await TryReopenRetainedProjectAsync();
        UpdateLicenseCard();
        ShowLicenseAlarm();
        // A file forwarded by a second start of the application.
        if (forwardedProjectPath is { } forwarded && currentProjectPath == null)
        {
            // Cleared before opening, so the forwarded path is used only once.
            forwardedProjectPath = null;
            await OpenProjectPathAsync(forwarded);
        }
        // A pending protocol request to create a new project.
        if (pendingProtocolAction?.Contains("new", StringComparison.OrdinalIgnoreCase) == true)
        {
            // Any action text containing "new", in any letter case, starts a new project.
            NewProject_Click(this, new RoutedEventArgs());
        }
    }

    private async void ForgotUnifiedPassword_Click(object sender, RoutedEventArgs e)
    {
        // Recovery needs a chosen user. After a completed recovery the list is reloaded, and the
        // user is found again by id rather than by the old object.
        var selected = UnifiedUserBox.SelectedItem as LoginUser;
        if (selected is null)
        {
            SetError(UnifiedLoginMessage, "Select your user name first.");
            return;
        }

        var recovery = new PasswordRecoveryWindow(SiteBox.Text.Trim(), machineId, selected.Id, selected.FullName, selected.Phone, selected.Email)
        {
            Owner = this
        };
        recovery.ShowDialog();
        if (!recovery.Completed)
        {
            return;
        }

        await LoadUnifiedUsersAsync(tryServer: true);
        var user = UnifiedUserBox.Items.OfType<LoginUser>().FirstOrDefault(item => item.Id == recovery.UserId);
        if (user is not null)
        {
            UnifiedUserBox.SelectedItem = user;
        }
        // Green text marks success here, unlike SetError on the failure path above.
        UnifiedLoginMessage.Foreground = new SolidColorBrush(Color.FromRgb(20, 112, 75));
        UnifiedLoginMessage.Text = "✓ Password updated. Enter the new password to sign in.";
        UnifiedPasswordBox.Focus();
    }

    private async void EditProfile_Click(object sender, RoutedEventArgs e)
    {
        // Needs both an email and a role; with no one signed in, nothing opens.
        if (authenticatedEmail == null || authenticatedRole == null)
        {
            return;
        }

        // SaveProfileFromDialogAsync is handed to the dialog as its save callback, so the dialog
        // does the saving; this handler only reloads the user list when the dialog reports Saved.
        var window = new ProfileEditWindow(authenticatedFullName, authenticatedPhone, authenticatedEmail, authenticatedRole, SaveProfileFromDialogAsync)
        {
            Owner = this
        };
        window.ShowDialog();
        if (!window.Saved)
        {
            return;
        }

        await LoadUnifiedUsersAsync(tryServer: true);
    }
}
