/*
 * Handles the signed-in user's account from the main window: profile edits, switching users,
 * operator management, owner and operator sign-in, and password recovery. Each path reads and
 * writes the same state: the authenticated* fields, the session file and the local credential
 * store. A successful online sign-in writes the login JSON to the session file, encrypted for the
 * current Windows user, and saves the password locally so that a later sign-in can still work
 * offline. Profile saves and ownership transfers rewrite or clear that state. ReturnToAccessAsync
 * tears all of it down and guards against being run twice at once.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;

namespace BrariTor;

public partial class MainWindow : Window
{
    /// <summary>
    /// Returns the outcome as a ProfileSaveResult instead of throwing, so the dialog can show it.
    /// The steps run in order: check the session, read the token, post the edit, interpret the
    /// response, update in-memory state, then sync the local cache.
    /// </summary>
    private async Task<ProfileSaveResult> SaveProfileFromDialogAsync(ProfileEditWindow dialog)
    {
        // Both fields must be set, because later code uses authenticatedRole with the
        // null-forgiving operator and uses authenticatedEmail as the old email.
        if (authenticatedEmail is null || authenticatedRole is null)
            return new ProfileSaveResult(false,
                "The user session is no longer active. Return to access and sign in again.");

        string? token;
        // Any exception from reading the token becomes a failed result, not a crash.
        try { token = await ReadSessionTokenAsync(); }
        catch { return new ProfileSaveResult(false,
            "Could not read the active session. Please sign in again."); }

        // Profile edits are an online, authenticated account operation.
        // Deliberately do not create a new offline password from this form.
        if (string.IsNullOrWhiteSpace(token))
            return new ProfileSaveResult(false,
                "An online authenticated session is required to update the profile. Nothing was changed.");

        // Captured before the request, because authenticatedEmail is overwritten on success. The
        // old value is still needed to migrate local projects and remove the old offline
        // credential.
        string oldEmail = authenticatedEmail;
        try
        {
            using var request = new HttpRequestMessage(
                HttpMethod.Post, "https://costing-service.example/desktop/api/profile.php");
            // The stored session token is sent as a bearer credential. A missing or expired token
            // shows up later as a 401.
            request.Headers.Authorization =
                new AuthenticationHeaderValue("Bearer", token);
            // The anonymous object is serialized with these snake_case names as written. Empty
            // password fields are still sent.
            request.Content = JsonContent.Create(new
            {
                full_name = dialog.FullName,
                phone = dialog.Phone,
                email = dialog.Email,
                new_password = dialog.NewPassword,
                confirm_password = dialog.ConfirmPassword
            });
            using var response = await Http.SendAsync(request);
            string json = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                // A failure can only hide a password change when a new password was entered.
                // Profile-only edits skip the verification attempt.
                bool uncertainPasswordChange = dialog.NewPassword.Length > 0;
                // Searches the raw response body case-insensitively, without parsing it as JSON.
                bool legacyPasswordMessage = json.Contains(
                    "current_password", StringComparison.OrdinalIgnoreCase);

                // Before showing the user a failure, make one independent
                // proof attempt: if the requested NEW password authenticates
                // against the account, treat the save as successful. A legacy
                // current_password message does not independently prove a
                // password change.
                if (uncertainPasswordChange)
                {
                    // A successful verification result is returned unchanged, with its own message
                    // and the state it already updated.
                    var verified = await VerifyPasswordAfterAmbiguousProfileResponseAsync(
                        dialog, oldEmail);
                    if (verified.Success) return verified;
                    // When verification fails, a legacy message gets its own wording. Any other
                    // failure falls through to the general message chain below.
                    if (legacyPasswordMessage)
                        return new ProfileSaveResult(false,
                            "The server returned a legacy password message. The new password could not be independently verified. Check the account via Return to access before trying again.");
                }

                // The checks run in a fixed order: legacy text, then email_in_use, then any
                // mention of "password", then HTTP 401, then the status code. For example, a 401
                // body that mentions "password" gets the password-policy message, and a body
                // containing both "email_in_use" and "password" gets the email message.
                string message = legacyPasswordMessage
                    ? "The server returned a legacy password validation message. The requested profile update was not confirmed; review the account before retrying."
                    : json.Contains("email_in_use", StringComparison.OrdinalIgnoreCase)
                        ? "That email is already registered. Choose a different address; your entries are preserved."
                        : (json.Contains("password", StringComparison.OrdinalIgnoreCase)
                            ? "The server rejected the new password. Case is significant; check its policy and try again."
                            : (response.StatusCode == HttpStatusCode.Unauthorized
                                ? "The session expired or is not authorized. Sign in again before saving."
                                : $"The server rejected the profile update (HTTP {(int)response.StatusCode}). Your entries remain here for correction."));
                return new ProfileSaveResult(false, message);
            }

            // Filled from a cloned element so that it stays valid after the JsonDocument is
            // disposed.
            JsonElement profile;
            try
            {
                using var document = JsonDocument.Parse(json);
                // Clone is required: without it, the element would point into the document's
                // pooled memory, which is released when the using block ends.
                profile = document.RootElement.GetProperty("profile").Clone();
            }
            catch
            {
                // Reached when the body is not valid JSON or has no "profile" property. The
                // request may already have taken effect, hence the warning not to retry at once.
                return new ProfileSaveResult(false,
                    "The server accepted the request but returned an incomplete profile response. Do not retry the password change immediately; verify the login first.");
            }

            // Each field prefers the server's value. A missing property or a JSON null falls back
            // to the old email, or to the dialog's entry for name and phone.
            string updatedEmail = profile.TryGetProperty("email", out var emailElement)
                ? emailElement.GetString() ?? oldEmail
                : oldEmail;
            string updatedFullName = profile.TryGetProperty("full_name", out var nameElement)
                ? nameElement.GetString() ?? dialog.FullName
                : dialog.FullName;
            string updatedPhone = profile.TryGetProperty("phone", out var phoneElement)
                ? phoneElement.GetString() ?? dialog.Phone
                : dialog.Phone;
            // The id is taken only if it is present and fits in an Int32. Otherwise the current
            // user id is kept.
            int updatedUserId = profile.TryGetProperty("id", out var idElement) &&
                idElement.TryGetInt32(out int savedId)
                    ? savedId : authenticatedUserId;
            // In-memory state is updated before the cache step, so a cache failure still leaves
            // the window matching the server.
            authenticatedEmail = updatedEmail;
            authenticatedFullName = updatedFullName;
            authenticatedPhone = updatedPhone;
            authenticatedUserId = updatedUserId;
            // The owner sign-in box follows the owner's new email, so the next owner sign-in
            // starts with it.
            if (authenticatedRole == "owner") OwnerEmailBox.Text = updatedEmail;
            CurrentUserSummaryText.Text =
                $"{authenticatedFullName}  ·  {authenticatedEmail}  ·  {authenticatedPhone}  ·  {(authenticatedRole == "owner" ? "Owner" : "Estimator")}";

            // Cache saving is deliberately best-effort and must not make a
            // confirmed server-side password change look like a failed save.
            try
            {
                // The comparison ignores case, so a change only in letter case does not rewrite
                // projects or move the stored credential.
                if (!string.Equals(oldEmail, updatedEmail, StringComparison.OrdinalIgnoreCase))
                {
                    await ProjectFile.ReplaceUserEmailInLocalProjectsAsync(
                        oldEmail, updatedEmail, machineId);
                    // Removed only after the projects were rewritten. If the email changed but no
                    // new password was given, no credential is saved for the new email below.
                    await LocalCredentialStore.RemoveAsync(oldEmail);
                }
                // The offline credential is refreshed only when a new password was actually
                // entered.
                if (dialog.NewPassword.Length > 0)
                    await LocalCredentialStore.SaveAsync(
                        updatedEmail, authenticatedRole, dialog.NewPassword);
            }
            catch
            {
                // Still a success: the server change is confirmed, and only the local copy is out
                // of step.
                return new ProfileSaveResult(true,
                    "Profile updated on the server. The local offline credential/project cache could not be fully synchronized. Use an online sign-in next time.");
            }

            return new ProfileSaveResult(true,
                "Profile saved successfully. Select Back to operations to continue.");
        }
        catch (HttpRequestException)
        {
            // Transport failure before any response, so nothing is known to have changed.
            return new ProfileSaveResult(false,
                "The BRIBEVIK server could not be reached. Nothing was confirmed; check your connection and try again.");
        }
        catch (TaskCanceledException)
        {
            // HttpClient timeouts also surface as TaskCanceledException, and the request may still
            // have reached the server.
            return new ProfileSaveResult(false,
                "The server did not respond in time. No successful update was confirmed; check the account before retrying.");
        }
        catch
        {
            // Any other exception lands here, including GetString on a profile field that is not a
            // string.
            return new ProfileSaveResult(false,
                "An unexpected error occurred. The profile was not confirmed as saved. Keep the window open and check the connection.");
        }
    }

    /// <summary>
    /// Proves a password change by signing in afresh with the dialog's email and new password. It
    /// accepts the proof only if the login returns the same user id, the same email and a non-empty
    /// session token.
    /// </summary>
    private async Task<ProfileSaveResult> VerifyPasswordAfterAmbiguousProfileResponseAsync(
        ProfileEditWindow dialog, string previousEmail)
    {
        // A user id of zero or less, which ReturnToAccessAsync sets on sign-out, means there is no
        // identity to compare against.
        if (authenticatedUserId <= 0 || string.IsNullOrWhiteSpace(dialog.NewPassword))
            return new ProfileSaveResult(false,
                "The password could not be verified because the account identity is incomplete.");

        try
        {
            // Uses the same request shape as the sign-in handlers: site, email, password and
            // machine id.
            using var verification = await Http.PostAsJsonAsync(
                "https://costing-service.example/desktop/api/login.php",
                new
                {
                    project_site = SiteBox.Text.Trim(),
                    email = dialog.Email,
                    password = dialog.NewPassword,
                    machine_id = machineId
                });
            // A rejected login proves nothing, so the caller falls back to its own failure
            // messages.
            if (!verification.IsSuccessStatusCode)
                return new ProfileSaveResult(false,
                    "The new password was not verified by the server.");

            string json = await verification.Content.ReadAsStringAsync();
            using var document = JsonDocument.Parse(json);
            var login = document.RootElement;
            // The checks short-circuit in order, so each out variable is assigned before it is
            // read. The user id must equal authenticatedUserId, which stops a login to a different
            // account from counting as proof.
            if (!login.TryGetProperty("user_id", out var userIdElement) ||
                !userIdElement.TryGetInt32(out int verifiedUserId) ||
                verifiedUserId != authenticatedUserId ||
                !login.TryGetProperty("email", out var emailElement) ||
                !string.Equals(emailElement.GetString(), dialog.Email,
                    StringComparison.OrdinalIgnoreCase) ||
                !login.TryGetProperty("session", out var session) ||
                !session.TryGetProperty("token", out var token) ||
                string.IsNullOrWhiteSpace(token.GetString()))
            {
                return new ProfileSaveResult(false,
                    "The login response did not prove the identity of the current account.");
            }

            // The fresh login replaces the stored session. It is encrypted with DPAPI under
            // CurrentUser scope, so only the same Windows user can decrypt it.
            Directory.CreateDirectory(DataDirectory);
            await File.WriteAllBytesAsync(SessionFile, ProtectedData.Protect(
                Encoding.UTF8.GetBytes(json), null,
                DataProtectionScope.CurrentUser));

            // Cannot be null here, because the check above compared it with dialog.Email.
            string verifiedEmail = emailElement.GetString()!;
            // Name, phone and role are taken only when they are JSON strings. Otherwise the
            // current values are kept.
            string verifiedFullName = login.TryGetProperty("full_name", out var nameElement) &&
                nameElement.ValueKind == JsonValueKind.String
                    ? (nameElement.GetString() ?? authenticatedFullName)
                    : authenticatedFullName;
            string verifiedPhone = login.TryGetProperty("phone", out var phoneElement) &&
                phoneElement.ValueKind == JsonValueKind.String
                    ? (phoneElement.GetString() ?? authenticatedPhone)
                    : authenticatedPhone;
            // The role can change to whatever the server reports, which then drives the owner-only
            // UI below.
            string verifiedRole = login.TryGetProperty("role", out var roleElement) &&
                roleElement.ValueKind == JsonValueKind.String
                    ? (roleElement.GetString() ?? authenticatedRole!)
                    : authenticatedRole!;
            authenticatedEmail = verifiedEmail;
            authenticatedFullName = verifiedFullName;
            authenticatedPhone = verifiedPhone;
            authenticatedRole = verifiedRole;
            if (authenticatedRole == "owner") OwnerEmailBox.Text = verifiedEmail;
            CurrentUserSummaryText.Text =
                $"{authenticatedFullName}  ·  {authenticatedEmail}  ·  {authenticatedPhone}  ·  {(authenticatedRole == "owner" ? "Owner" : "Estimator")}";

            try
            {
                if (!string.Equals(previousEmail, verifiedEmail,
                    StringComparison.OrdinalIgnoreCase))
                {
                    await ProjectFile.ReplaceUserEmailInLocalProjectsAsync(
                        previousEmail, verifiedEmail, machineId);
                    await LocalCredentialStore.RemoveAsync(previousEmail);
                }
                // Always saved, since the guard at the top ensures the new password is non-empty.
                await LocalCredentialStore.SaveAsync(
                    verifiedEmail, verifiedRole, dialog.NewPassword);
            }
            catch
            {
                // The password change is proven, so a cache failure still counts as success.
                return new ProfileSaveResult(true,
                    "The new password was verified by a fresh login. Local offline credentials or project cache could not be fully refreshed; sign in online next time.");
            }

            // This message is also used when the original failure carried no legacy text.
            return new ProfileSaveResult(true,
                "New password confirmed by a fresh login. A legacy server message was ignored after successful verification.");
        }
        catch
        {
            // Covers a JSON parse failure, a session-file write failure and any transport error
            // during verification.
            return new ProfileSaveResult(false,
                "Unable to independently confirm the new password.");
        }
    }

    private async void SwitchUser_Click(object sender, RoutedEventArgs e)
    {
        // Passing true offers to save a project copy before the session is ended.
        await ReturnToAccessAsync(true);
    }

    /// <summary>
    /// Returns true to continue switching users, or false to keep the current session.
    /// </summary>
    private bool ConfirmProjectCopyBeforeSwitch()
    {
        // Skips the prompt when no project is open or copying is restricted, and lets the switch
        // go ahead.
        if (currentProject is null || currentProjectPath is null ||
            ProjectSession.CopyRestricted)
            return true;

        string name = Path.GetFileName(currentProjectPath);
        var answer = MessageBox.Show(
            $"Save a dated copy of {name} before switching users?\n\n" +
            "Yes: Save a dated copy\nNo: Switch without making another copy\nCancel: Remain in the current session",
            "Switch user — BrariTor", MessageBoxButton.YesNoCancel,
            MessageBoxImage.Question);
        // Cancel keeps the session. No means switch without making a copy.
        if (answer == MessageBoxResult.Cancel) return false;
        if (answer == MessageBoxResult.No) return true;

        var dialog = CreateProjectCopyDialog(
            "Save a dated BRIBEVIK project copy", currentProjectPath);
        // Closing the file dialog without choosing a file also keeps the session.
        if (dialog.ShowDialog(this) != true) return false;
        try
        {
            // Saves the copy with the current site, email, owner flag and machine id.
            ProjectFile.SaveCopy(currentProjectPath, dialog.FileName,
                SiteBox.Text.Trim(), authenticatedEmail, authenticatedRole == "owner", machineId, true);
            // Remembers the chosen folder for the next save dialog.
            RememberProjectSaveDirectory(dialog.FileName);
            return true;
        }
        catch (Exception error)
        {
            MessageBox.Show("The project copy could not be saved: " + error.Message +
                            "\n\nThe current session will remain open.", "BrariTor",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            // A failed copy stops the switch, so the user does not lose the chance to copy.
            return false;
        }
    }

    /// <summary>
    /// Ends the session and shows the sign-in panel. It returns false if a switch is already
    /// running, the copy prompt was cancelled, or the session file could not be deleted.
    /// </summary>
    private async Task<bool> ReturnToAccessAsync(bool offerProjectCopy)
    {
        // Re-entrancy guard: a second call while one is in progress, for example from a double
        // click, does nothing.
        if (switchingUser) return false;
        switchingUser = true;
        try
        {
            // The copy prompt runs before anything is torn down, so cancelling leaves the session
            // fully intact.
            if (offerProjectCopy && !ConfirmProjectCopyBeforeSwitch()) return false;
            try
            {
                // The session file is deleted first. If deletion fails, nothing in memory has been
                // cleared yet, so the user stays consistently signed in.
                if (File.Exists(SessionFile))
                    File.Delete(SessionFile);
            }
            catch (Exception error)
            {
                MessageBox.Show("Could not end the local session: " + error.Message,
                    "BrariTor", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }

            // Remember the project for explicit reopening, but never keep it
            // as the active project for the next user.
            retainedProjectPath = currentProjectPath ?? retainedProjectPath;
            // Clearing identity makes the profile and operator handlers refuse to act. A user id
            // of 0 also makes password verification refuse.
            authenticatedEmail = null;
            authenticatedRole = null;
            authenticatedFullName = "";
            authenticatedPhone = "";
            authenticatedUserId = 0;
            currentProject = null;
            currentProjectPath = null;
            // The restriction belongs to the old user's project and must not carry over to the
            // next user.
            ProjectSession.CopyRestricted = false;
            UpdateActiveProjectDisplay();
            CurrentUserPanel.Visibility = Visibility.Collapsed;
            ViewCommandPanel.Visibility = Visibility.Collapsed;
            ProjectsPanel.Visibility = Visibility.Collapsed;
            TransferRulePanel.Visibility = Visibility.Collapsed;
            ProfilePanel.Visibility = Visibility.Collapsed;
            OperatorManagementPanel.Visibility = Visibility.Collapsed;
            OwnerLoginPanel.Visibility = Visibility.Collapsed;
            OperatorLoginPanel.Visibility = Visibility.Collapsed;
            // Every operation button is disabled until a new sign-in re-enables them. Only the
            // sign-in button stays active.
            NewProjectButton.IsEnabled = false;
            OpenProjectButton.IsEnabled = false;
            ProjectAccessButton.IsEnabled = false;
            ProjectStatusButton.IsEnabled = false;
            ResourcesButton.IsEnabled = false;
            BaseButton.IsEnabled = false;
            MatrixButton.IsEnabled = false;
            InventoryButton.IsEnabled = false;
            TitleReportButton.IsEnabled = false;
            SummaryReportButton.IsEnabled = false;
            ParetoReportButton.IsEnabled = false;
            UpaReportButton.IsEnabled = false;
            ManageOperatorsButton.IsEnabled = false;
            UnifiedSignInButton.IsEnabled = true;
            // Every password box is cleared, so no secret remains visible to the next user.
            UnifiedPasswordBox.Clear();
            OwnerLoginPasswordBox.Clear();
            OperatorLoginPasswordBox.Clear();
            ProfileCurrentPasswordBox.Clear();
            ProfileNewPasswordBox.Clear();
            ProfileConfirmPasswordBox.Clear();
            CurrentUserSummaryText.Text = "";
            WelcomePanel.Visibility = Visibility.Collapsed;
            UpdateLicenseCard();
            ProjectMessage.Text = "";
            HeaderTitle.Text = "Sign in to BrariTor";
            MessageText.Text = "Select a registered user and enter the password.";
            // Awaited before the panel is shown, so the user list is loaded when it becomes
            // visible.
            await LoadUnifiedUsersAsync(true);
            UnifiedLoginPanel.Visibility = Visibility.Visible;
            UnifiedLoginPanel.BringIntoView();
            UnifiedUserBox.Focus();
            return true;
        }
        finally
        {
            // Runs on every exit path, including the early returns, so the guard never stays set.
            switchingUser = false;
        }
    }

    private async void ShowOperators_Click(object sender, RoutedEventArgs e)
    {
        // Opens the full management view. ChangeOwner_Click passes true instead.
        await OpenOperatorManagementAsync(false);
    }

    private async void ChangeOwner_Click(object sender, RoutedEventArgs e)
    {
        await OpenOperatorManagementAsync(true);
    }

    /// <summary>
    /// Shows the operator dialog to a signed-in owner with an online token. After it closes, the
    /// method either ends the session because ownership moved, or refreshes the lists.
    /// </summary>
    private async Task OpenOperatorManagementAsync(bool transferOnly)
    {
        // Returns silently for anyone who is not signed in as owner.
        if (authenticatedRole != "owner" || authenticatedEmail is null) return;
        // A null token means there is no online session, because an offline sign-in writes no
        // session file.
        string? token = await ReadSessionTokenAsync();
        if (token is null)
        {
            MessageBox.Show("Sign in online again before managing operators.", "Operators",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var dialog = new OperatorManagementWindow(
            token, authenticatedEmail, authenticatedFullName, authenticatedPhone, transferOnly)
        { Owner = this };
        // Modal: the code below runs only after the dialog closes.
        dialog.ShowDialog();
        if (dialog.OwnershipTransferred)
        {
            // The old owner loses operations access immediately after a
            // successful transfer. The replacement owner must authenticate
            // afresh and establish an independent session.
            if (!string.IsNullOrWhiteSpace(dialog.NewOwnerEmail))
                OwnerEmailBox.Text = dialog.NewOwnerEmail;
            // No copy prompt here. The message is set afterwards because ReturnToAccessAsync
            // overwrites MessageText with its own prompt.
            await ReturnToAccessAsync(false);
            MessageText.Text =
                "Ownership transferred. Sign in again to continue with the updated role.";
        }
        else
        {
            // Operators may have been added or changed in the dialog, so both lists are reloaded.
            await LoadOperatorsAsync(token);
            await LoadUnifiedUsersAsync(true);
        }
    }

    /// <summary>
    /// Saves the profile from the inline panel. Unlike the dialog path, it trims inputs, reads the
    /// response strictly, and makes no attempt to verify the password.
    /// </summary>
    private async void SaveProfile_Click(object sender, RoutedEventArgs e)
    {
        string? token = await ReadSessionTokenAsync();
        if (token is null || authenticatedEmail is null)
        {
            // Also shown when the user signed in offline, because no session token exists then.
            SetError(ProfileMessage, "Sign in online before editing the profile.");
            return;
        }

        string oldEmail = authenticatedEmail;
        // Lets the catch block tell a failure before server acceptance from a local failure after
        // it.
        var saved = false;
        try
        {
            using var request = new HttpRequestMessage(
                HttpMethod.Post, "https://costing-service.example/desktop/api/profile.php");
            request.Headers.Authorization =
                new AuthenticationHeaderValue("Bearer", token);
            request.Content = JsonContent.Create(new
            {
                full_name = ProfileNameBox.Text.Trim(),
                phone = ProfilePhoneBox.Text.Trim(),
                email = ProfileEmailBox.Text.Trim(),
                new_password = ProfileNewPasswordBox.Password,
                confirm_password = ProfileConfirmPasswordBox.Password
            });
            using var response = await Http.SendAsync(request);
            string json = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                // This search is case-sensitive, unlike the dialog path.
                SetError(ProfileMessage, json.Contains("email_in_use")
                    ? "That email is already registered."
                    : "The profile could not be saved. Check every field.");
                return;
            }

            // Set before parsing, so a malformed success body is reported as saved on the server
            // but not updated locally.
            saved = true;
            using var document = JsonDocument.Parse(json);
            var profile = document.RootElement.GetProperty("profile");
            // GetProperty throws if "email" or "id" is missing, which sends control to the catch
            // block with saved already true.
            authenticatedEmail = profile.GetProperty("email").GetString() ?? oldEmail;
            authenticatedUserId = profile.GetProperty("id").GetInt32();
            // Name and phone are taken from the panel, not from the server response.
            authenticatedFullName = ProfileNameBox.Text.Trim();
            authenticatedPhone = ProfilePhoneBox.Text.Trim();
            if (authenticatedRole == "owner") OwnerEmailBox.Text = authenticatedEmail;
            // A blank phone is shown as "No phone" in the summary line.
            CurrentUserSummaryText.Text = $"{authenticatedFullName}  ·  {authenticatedEmail}  ·  {(string.IsNullOrWhiteSpace(authenticatedPhone) ? "No phone" : authenticatedPhone)}  ·  {(authenticatedRole == "owner" ? "Owner" : "Estimator")}";

            // Keep the offline credential store aligned with the server. If
            // a password changed, the next offline sign-in uses the new
            // password.
            if (!string.Equals(oldEmail, authenticatedEmail,
                StringComparison.OrdinalIgnoreCase))
            {
                await ProjectFile.ReplaceUserEmailInLocalProjectsAsync(
                    oldEmail, authenticatedEmail, machineId);
                await LocalCredentialStore.RemoveAsync(oldEmail);
            }
            // If the role is null, the credential is stored with the role "operator".
            if (ProfileNewPasswordBox.Password.Length > 0)
                await LocalCredentialStore.SaveAsync(
                    authenticatedEmail, authenticatedRole ?? "operator",
                    ProfileNewPasswordBox.Password);

            // The password boxes are cleared only after full success. On failure the entries stay
            // so the user can correct them.
            ProfileCurrentPasswordBox.Clear(); ProfileNewPasswordBox.Clear();
            ProfileConfirmPasswordBox.Clear();
            // A green brush marks success, since SetError is used for failures.
            ProfileMessage.Foreground = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(20, 112, 75));
            ProfileMessage.Text = "✓ Profile saved successfully.";
            // Reloads the user list so the sign-in list shows the updated name or email.
            await LoadUnifiedUsersAsync(true);
        }
        catch
        {
            SetError(ProfileMessage, saved
                ? "The server saved the profile, but this computer could not be fully updated. Use an online sign-in next time."
                : "The server could not be reached. No profile changes were made.");
        }
    }

    /// <summary>
    /// Shows only the first notification in the status text. Any HTTP or parse failure is ignored.
    /// </summary>
    private async Task ShowOwnerNotificationsAsync(string token)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get,
                "https://costing-service.example/desktop/api/notifications.php");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var response = await Http.SendAsync(request);
            // A non-success status is ignored silently.
            if (!response.IsSuccessStatusCode) return;
            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            var rows = document.RootElement.GetProperty("notifications");
            // An empty array leaves MessageText unchanged.
            if (rows.GetArrayLength() > 0)
            {
                var row = rows[0];
                MessageText.Text = $"New project notice: {row.GetProperty("project_name").GetString()} was created by {row.GetProperty("created_by_name").GetString()}. Assign other estimators if needed.";
            }
        }
        catch { /* Notices are non-blocking. */ }
    }

    /// <summary>
    /// Tries to sign in online first. The offline credential is used only when an exception occurs
    /// before the server accepted the login.
    /// </summary>
    private async void OwnerLogin_Click(object sender, RoutedEventArgs e)
    {
        var password = OwnerLoginPasswordBox.Password;
        if (password.Length == 0) { OwnerLoginMessage.Text = "Enter the owner password."; return; }
        OwnerLoginMessage.Text = "Signing in…";
        // Marks that the server accepted the login, so later local errors are not treated as being
        // offline.
        var accepted = false;
        try
        {
            var response = await Http.PostAsJsonAsync("https://costing-service.example/desktop/api/login.php",
                new { project_site = SiteBox.Text.Trim(), email = OwnerEmailBox.Text.Trim(),
                      password, machine_id = machineId });
            string json = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                // The server signals a temporary password through this text in the body, and the
                // user is sent to recovery.
                SetError(OwnerLoginMessage, json.Contains("temporary_password_must_be_changed")
                    ? "This is a provisional password. Choose Forgot password to create your permanent password."
                    : "The password is not valid or this PC is not active.");
                return;
            }
            accepted = true;
            // The full login JSON is stored as the session, encrypted with DPAPI for the current
            // Windows user.
            var encrypted = ProtectedData.Protect(Encoding.UTF8.GetBytes(json),
                null, DataProtectionScope.CurrentUser);
            await File.WriteAllBytesAsync(SessionFile, encrypted);
            // The default LoginUser passed here is built from the typed email and the role
            // "owner".
            var user = ReadLoginUser(json, new LoginUser(0, OwnerEmailBox.Text.Trim(), "", "", "owner"));
            // The credential is stored with the role from the login response, so a later offline
            // owner sign-in works only if that role is "owner".
            await LocalCredentialStore.SaveAsync(
                OwnerEmailBox.Text.Trim(), user.Role, password);
            OwnerLoginPasswordBox.Clear();
            await ApplyAuthenticatedUserAsync(user);
            await RestoreOwnerSessionAsync();
        }
        catch (Exception error)
        {
            // Once the server has accepted, the failure is reported instead of falling back to
            // offline sign-in.
            if (accepted) { SetError(OwnerLoginMessage, SignInNotCompletedMessage + error.Message); return; }
            // No session file is created for an unvalidated local password.
            var localOwner = await LocalCredentialStore.VerifyAsync(
                OwnerEmailBox.Text.Trim(), password);
            // Only a stored credential with the role "owner" opens the owner path offline. A
            // stored operator credential is rejected here.
            if (localOwner?.Role == "owner")
            {
                OwnerLoginPasswordBox.Clear();
                OwnerLoginPanel.Visibility = Visibility.Collapsed;
                await ApplyAuthenticatedUserAsync(LocalUser(localOwner));
                MessageText.Text =
                    "Owner signed in offline. Server administration is unavailable until Internet returns.";
            }
            else
            {
                SetError(OwnerLoginMessage,
                    "The server could not be reached and the offline password was not validated.");
            }
        }
    }

    /// <summary>
    /// Shows the owner panel and hides the operator and management panels, so only one sign-in form
    /// is visible.
    /// </summary>
    private void ShowOwnerLogin_Click(object sender, RoutedEventArgs e)
    {
        OwnerLoginPanel.Visibility = Visibility.Visible;
        OperatorLoginPanel.Visibility = Visibility.Collapsed;
        OperatorManagementPanel.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Operator sign-in, mirroring the owner flow. It also rejects accounts whose role is not
    /// "operator".
    /// </summary>
    private async void OperatorLogin_Click(object sender, RoutedEventArgs e)
    {
        string email = OperatorLoginEmailBox.Text.Trim();
        string password = OperatorLoginPasswordBox.Password;
        // A minimal check: any text containing '@' passes as an email.
        if (!email.Contains('@') || password.Length == 0)
        {
            OperatorLoginMessage.Text = "Enter the operator email and password.";
            return;
        }

        OperatorLoginMessage.Text = "Signing in…";
        var accepted = false;
        try
        {
            using var response = await Http.PostAsJsonAsync(
                "https://costing-service.example/desktop/api/login.php",
                new { project_site = SiteBox.Text.Trim(), email, password,
                      machine_id = machineId });
            if (!response.IsSuccessStatusCode)
            {
                // The body is read only for error text, to detect a temporary password.
                string detail = await response.Content.ReadAsStringAsync();
                SetError(OperatorLoginMessage, detail.Contains("temporary_password_must_be_changed")
                    ? "This is a provisional password. Choose Forgot password to create your permanent password."
                    : "The credentials are not valid, the operator is disabled, or this PC is not active.");
                return;
            }
            accepted = true;
            string payload = await response.Content.ReadAsStringAsync();
            using var result = JsonDocument.Parse(payload);
            // Throws if "role" is missing. Since accepted is already true, that is reported as an
            // incomplete sign-in, not as being offline.
            var role = result.RootElement.GetProperty("role").GetString();
            // An owner account is turned away here before any session or credential is written.
            if (!string.Equals(role, "operator", StringComparison.OrdinalIgnoreCase))
            {
                OperatorLoginMessage.Text = "Use Owner sign in for the owner account.";
                return;
            }
            OperatorLoginPasswordBox.Clear();
            // The session file is written only after the role check has passed.
            await File.WriteAllBytesAsync(SessionFile, ProtectedData.Protect(Encoding.UTF8.GetBytes(payload),
                null, DataProtectionScope.CurrentUser));
            // The role is stored as "operator", matching the offline check below.
            await LocalCredentialStore.SaveAsync(email, "operator", password);
            OperatorLoginPanel.Visibility = Visibility.Collapsed;
            await ApplyAuthenticatedUserAsync(ReadLoginUser(payload, new LoginUser(0, email, "", "", "operator")));
            MessageText.Text = "Operator " + email + " signed in successfully. Local projects are available on this active PC.";
        }
        catch (Exception error)
        {
            if (accepted) { SetError(OperatorLoginMessage, SignInNotCompletedMessage + error.Message); return; }
            // Connectivity is not a BRIBEVIK session. Only a local password that
            // was verified during a previous activation may proceed offline.
            var localOperator = await LocalCredentialStore.VerifyAsync(email, password);
            // Only a stored credential with the role "operator" opens this path offline.
            if (localOperator?.Role == "operator")
            {
                OperatorLoginPasswordBox.Clear();
                OperatorLoginPanel.Visibility = Visibility.Collapsed;
                await ApplyAuthenticatedUserAsync(LocalUser(localOperator));
                MessageText.Text = "Operator " + email + " signed in offline. Authorized local projects are available.";
            }
            else
            {
                SetError(OperatorLoginMessage,
                    "The server could not be reached and the offline password was not validated.");
            }
        }
    }

    /// <summary>
    /// Opens password recovery for the typed owner email, passing the current site and machine id.
    /// </summary>
    private void ForgotOwnerPassword_Click(object sender, RoutedEventArgs e)
    {
        new PasswordRecoveryWindow(SiteBox.Text.Trim(), machineId,
            0, "", "", OwnerEmailBox.Text.Trim()) { Owner = this }.ShowDialog();
    }

    private void ForgotOperatorPassword_Click(object sender, RoutedEventArgs e)
    {
        // Same as the owner version, but pre-filled with the operator email box.
        new PasswordRecoveryWindow(SiteBox.Text.Trim(), machineId,
            0, "", "", OperatorLoginEmailBox.Text.Trim()) { Owner = this }.ShowDialog();
    }
}
