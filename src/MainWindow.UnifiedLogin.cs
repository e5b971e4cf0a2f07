/*
 * Signs a user in by posting the selected user's email, the entered password, the site text and a
 * machine id to a login endpoint, then builds the signed-in user from the JSON answer. On success,
 * the raw answer is encrypted for the current Windows user and written to the session file. The
 * email, role and password are saved to the local credential store before the user is applied. If
 * the request fails before the server accepts, the credentials are checked against that store
 * instead, and the user signs in offline with the stored role.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows;
namespace BrariTor;
public partial class MainWindow
{
    // ===== Unified login flow =====
    // After the user picks a team and a user, we ask the backend to verify the
    // (email, password). The role comes from the server's answer, not from the
    // clicked user.

    private async void UnifiedLogin_Click(object sender, RoutedEventArgs e)
    {
        // The selected item must be a LoginUser and the password must be non-empty; otherwise
        // nothing is sent.
        if (UnifiedUserBox.SelectedItem is not LoginUser selected
            || UnifiedPasswordBox.Password.Length == 0)
        {
            SetError(UnifiedLoginMessage, "Select your user name and enter the password.");
            return;
        }

        var password = UnifiedPasswordBox.Password;
        UnifiedLoginMessage.Text = "Signing in…";

        // Set only after a success status, so the catch can tell a network failure from a failure
        // in a later local step.
        var accepted = false;
        try
        {
            using var response = await Http.PostAsJsonAsync("https://costing.example/desktop/api/login.php", new
            {
                site = SiteBox.Text.Trim(),
                email = selected.Email,
                password,
                machine_id = machineId
            });
            var text = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                // Error codes are matched by ordinal substring in this order, and the first match
                // wins; any other failure body gets the generic message.
                SetError(UnifiedLoginMessage, text.Contains("temporary_password_must_be_changed", StringComparison.Ordinal)
                    ? "Use Forgot password to replace the provisional password."
                    : text.Contains("license_expired", StringComparison.Ordinal)
                        ? "Your BRIBEVIK license has ended. Renew it to continue: info@costing.example"
                        : text.Contains("license_suspended", StringComparison.Ordinal)
                            ? "This BRIBEVIK license is suspended. Contact info@costing.example"
                            : "The password is not valid or this user is not active.");
                return;
            }

            accepted = true;
            var authenticatedUser = ReadLoginUser(text, selected);

            // Ensures the folder exists so the session write does not throw on a first run; it is
            // a no-op if the folder already exists.
            Directory.CreateDirectory(DataDirectory);
            // CurrentUser scope means only the same Windows account can decrypt the stored answer.
            await File.WriteAllBytesAsync(
                SessionFile,
                ProtectedData.Protect(
                    Encoding.UTF8.GetBytes(text),
                    null,
                    DataProtectionScope.CurrentUser));
            await LocalCredentialStore.SaveAsync(authenticatedUser.Email, authenticatedUser.Role, password);
            await ApplyAuthenticatedUserAsync(authenticatedUser);
        }
        catch (Exception error)
        {
            // Once the server has accepted, a failure in parsing, writing or applying is reported
            // instead of retrying offline.
            if (accepted) { SetError(UnifiedLoginMessage, SignInNotCompletedMessage + error.Message); return; }
            // Server unreachable: verify against the offline credential store.
            var offlineMatch = await LocalCredentialStore.VerifyAsync(selected.Email, password);
            if (offlineMatch is null)
            {
                SetError(UnifiedLoginMessage,
                    "The server is unavailable and the offline password was not validated.");
                return;
            }

            // Every other field comes from the clicked user; only Role is taken from the stored
            // credential.
            await ApplyAuthenticatedUserAsync(selected with { Role = offlineMatch.Role });
            MessageText.Text = $"{selected.Display} signed in offline. Server changes are unavailable.";
        }
    }

    // Said when the server accepted a sign-in and a later step on this PC failed.
    private const string SignInNotCompletedMessage = "BRIBEVIK accepted the password, but the sign-in could not be completed on this PC: ";

    // The signed-in user from a login answer; what the answer leaves out is kept from the selected user.
    private static LoginUser ReadLoginUser(string text, LoginUser selected)
    {
        // A malformed answer or a missing required property throws here, which the caller reports
        // as a sign-in not completed.
        using var document = JsonDocument.Parse(text);
        var root = document.RootElement;
        // user_id, email and role are required; full_name and phone are optional. For example,
        // "phone": null or an absent phone keeps selected.Phone.
        return selected with
        {
            Id = root.GetProperty("user_id").GetInt32(),
            Email = root.GetProperty("email").GetString() ?? selected.Email,
            FullName = root.TryGetProperty("full_name", out var fullName) && fullName.ValueKind != JsonValueKind.Null
                ? fullName.GetString() ?? selected.FullName
                : selected.FullName,
            Phone = root.TryGetProperty("phone", out var phone) && phone.ValueKind != JsonValueKind.Null
                ? phone.GetString() ?? selected.Phone
                : selected.Phone,
            // Role from server-side verification — never re-derived from the
            // clicked user.
            Role = root.GetProperty("role").GetString() ?? selected.Role
        };
    }
}
