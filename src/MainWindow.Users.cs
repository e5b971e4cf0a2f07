/*
 * Builds the sign-in lists for the desktop window from a remote portal and from the offline
 * credential store. LoadOperatorsAsync fills the operator management list using a bearer token.
 * LoadUnifiedUsersAsync and ShowOperatorLogin both post the machine's identity to the same user
 * endpoint and fall back on, or merge with, local credentials. When a project is pending, its
 * authorized-user list filters who may appear, and owners always pass that filter.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Collections.Generic;
using Microsoft.Win32;

namespace BrariTor;

public partial class MainWindow : Window
{
    private sealed partial record LicenseCache;

    private sealed record LoginUser(int Id, string Email, string FullName, string Phone, string Role)
    {
        /// <summary>
        /// For example, FullName "Ana Ruiz" with Role "operator" displays as "Ana Ruiz — operator".
        /// </summary>
        public string Display => $"{FullName} — {Role}";
    }

    // A user known only from the offline credential store.
    private static LoginUser LocalUser(LocalCredentialStore.LocalCredential credential) =>
        new(0, credential.Email, credential.Role == "owner" ? "Owner" : credential.Email, "", credential.Role);

    private sealed record OperatorInfo(int Id, string Email, string FullName, string Phone, string Status, bool HasPassword)
    {
        public string DisplayName => string.IsNullOrWhiteSpace(FullName) ? Email : $"{FullName} ({Email})";
        public string NameAndPhone => $"{FullName}  ·  Phone: {(string.IsNullOrWhiteSpace(Phone) ? "not recorded" : Phone)}";
    }

    /// <summary>
    /// Returns false when sending throws or the status is not a success, and in that case the list
    /// keeps its previous items. Parsing and missing-property errors are not caught here.
    /// </summary>
    private async Task<bool> LoadOperatorsAsync(string token)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, "https://portal.example/desktop/api/operators.php");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        HttpResponseMessage response;
        try
        {
            response = await Http.SendAsync(request);
        }
        catch
        {
            return false;
        }
        if (!response.IsSuccessStatusCode)
            return false;

        using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        // The list is cleared only after a successful response, so a failed call never empties the
        // current view.
        OperatorsList.Items.Clear();
        foreach (var op in doc.RootElement.GetProperty("operators").EnumerateArray())
        {
            // A null or absent full_name becomes "Profile incomplete" and a null or absent phone
            // becomes "No phone", so OperatorInfo never shows those as blank.
            string fullName = op.TryGetProperty("full_name", out var nameElement) && nameElement.ValueKind != JsonValueKind.Null
                ? nameElement.GetString()
                : "Profile incomplete";
            string phone = op.TryGetProperty("phone", out var phoneElement) && phoneElement.ValueKind != JsonValueKind.Null
                ? phoneElement.GetString()
                : "No phone";
            OperatorsList.Items.Add(new OperatorInfo(
                op.GetProperty("id").GetInt32(),
                op.GetProperty("email").GetString() ?? "",
                fullName ?? "",
                phone ?? "",
                op.GetProperty("status").GetString() ?? "",
                op.TryGetProperty("has_password", out var hasPassword) && hasPassword.GetInt32() != 0));
        }

        // The placeholder is a plain string rather than an OperatorInfo, so code that reads items
        // must not assume the record type.
        if (OperatorsList.Items.Count == 0)
            OperatorsList.Items.Add("No operators registered yet.");
        return true;
    }

    private async Task LoadUnifiedUsersAsync(bool tryServer)
    {
        UnifiedUserBox.Items.Clear();
        // A null set means there is no project filter, so every user is listed.
        HashSet<string> authorized = null;
        if (pendingProjectPath != null && File.Exists(pendingProjectPath))
        {
            try
            {
                var users = await ProjectFile.ReadAuthorizedUsersAsync(pendingProjectPath, machineId);
                authorized = users.ToHashSet(StringComparer.OrdinalIgnoreCase);
            }
            catch
            {
                // If the project file cannot be read, the set is empty, so only owners pass the
                // filter below.
                authorized = new HashSet<string>();
            }
        }

        // Server errors of any kind are swallowed, and control goes on to the local fallback.
        if (tryServer)
        {
            try
            {
                var (actaId, actaSignature) = await ReadActaIdentityAsync();
                using var response = await Http.PostAsJsonAsync("https://portal.example/desktop/api/users-for-login.php",
                    new { email = actaId, token = actaSignature, machine_id = machineId });
                if (response.IsSuccessStatusCode)
                {
                    using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
                    foreach (var item in doc.RootElement.GetProperty("users").EnumerateArray())
                    {
                        var user = new LoginUser(
                            item.TryGetProperty("id", out var idElement) ? idElement.GetInt32() : 0,
                            item.GetProperty("email").GetString() ?? "",
                            item.TryGetProperty("full_name", out var nameElement) && nameElement.ValueKind != JsonValueKind.Null
                                ? nameElement.GetString() ?? ""
                                : "",
                            item.TryGetProperty("phone", out var phoneElement) && phoneElement.ValueKind != JsonValueKind.Null
                                ? phoneElement.GetString() ?? ""
                                : "",
                            item.GetProperty("role").GetString() ?? "operator");
                        if (authorized == null || user.Role == "owner" || authorized.Contains(user.Email))
                            UnifiedUserBox.Items.Add(user);
                    }
                }
            }
            catch
            {
            }
        }

        // Local credentials are used whenever the list is still empty. That includes the case
        // where the server answered but every user was filtered out.
        if (UnifiedUserBox.Items.Count == 0)
        {
            foreach (var credential in await LocalCredentialStore.ActiveUsersAsync())
            {
                if (authorized == null || credential.Role == "owner" || authorized.Contains(credential.Email))
                    UnifiedUserBox.Items.Add(LocalUser(credential));
            }
        }

        // Clearing the selection and both input boxes means that no earlier user or password
        // carries over into the refreshed list.
        UnifiedUserBox.SelectedIndex = -1;
        UnifiedEmailBox.Clear();
        UnifiedPasswordBox.Clear();
        UnifiedLoginMessage.Text = UnifiedUserBox.Items.Count == 0
            ? (pendingProjectPath == null
                ? "No active registered users are available on this PC."
                : "No authorized registered users are available for this project.")
            : (pendingProjectPath == null
                ? "Select your user and enter the password."
                : "Only users authorized for this project are listed.");
    }

    /// <summary>
    /// As an async void event handler, any exception thrown outside the try block reaches the
    /// dispatcher rather than a caller.
    /// </summary>
    private async void ShowOperatorLogin(object sender, RoutedEventArgs e)
    {
        OperatorLoginPanel.Visibility = Visibility.Visible;
        OwnerLoginPanel.Visibility = Visibility.Collapsed;
        OperatorManagementPanel.Visibility = Visibility.Collapsed;
        OperatorLoginEmailBox.Items.Clear();

        var localUsers = await LocalCredentialStore.ActiveUsersAsync();
        // The set ignores case, so the same operator from the local store and from the server is
        // listed once.
        var emails = localUsers
            .Where(x => x.Role == "operator")
            .Select(x => x.Email)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        try
        {
            var (actaId, actaSignature) = await ReadActaIdentityAsync();
            using var response = await Http.PostAsJsonAsync("https://portal.example/desktop/api/users-for-login.php",
                new { email = actaId, token = actaSignature, machine_id = machineId });
            if (response.IsSuccessStatusCode)
            {
                using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
                foreach (var item in doc.RootElement.GetProperty("users").EnumerateArray())
                {
                    // Only entries whose role is exactly "operator" are added, and owners are left
                    // out of this list.
                    if (item.GetProperty("role").GetString() == "operator")
                        emails.Add(item.GetProperty("email").GetString() ?? "");
                }
            }
        }
        catch
        {
        }

        // Empty emails, such as those from a null server value, are dropped. The rest are sorted
        // in the default string order before the first one is preselected.
        foreach (var operatorEmail in emails.Where(x => x.Length > 0).OrderBy(x => x))
            OperatorLoginEmailBox.Items.Add(operatorEmail);

        if (OperatorLoginEmailBox.Items.Count > 0)
            OperatorLoginEmailBox.SelectedIndex = 0;
    }
}
