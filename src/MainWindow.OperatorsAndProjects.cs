/*
 * Runs the owner's operator management and the project open and create workflows on the main
 * window. Operator changes are validated in the form, posted with the session token as a bearer
 * header, and the list is reloaded after each success. Project files are opened through
 * ProjectFile; a successful open stores the path and project, fills ProjectSession, enables the
 * tool buttons and refreshes the active-project card. Paths can come from the file dialogs, from a
 * second activation, or from a pending or retained path, and each waits for a signed-in user. The
 * last save folder is kept in memory and in a file under DataDirectory.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.IO.Pipes;
using System.Linq;
using System.Security.Cryptography;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Http.Headers;
using System.Diagnostics;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;

namespace BrariTor;

public partial class MainWindow : Window
{
    /// <summary>
    /// Saves the operator form, either as a new operator or as an update to the selected one. The
    /// form is cleared only after the server accepts the request, so a rejected save leaves the
    /// input in place for correction.
    /// </summary>
    private async void CreateOperator_Click(object sender, RoutedEventArgs e)
    {
        var email = OperatorEmailBox.Text.Trim();
        var fullName = OperatorNameBox.Text.Trim();
        var phone = OperatorPhoneBox.Text.Trim();
        var temporaryPassword = OperatorPasswordBox.Password;
        // The save counts as an edit only when the selected row's email matches the typed email,
        // ignoring case. Typing a different email while a row is selected is treated as creating a
        // new operator.
        var editingExistingOperator = OperatorsList.SelectedItem is OperatorInfo selectedOperator &&
            string.Equals(selectedOperator.Email, email, StringComparison.OrdinalIgnoreCase);

        if (temporaryPassword != OperatorPasswordAgainBox.Password)
        {
            OperatorMessage.Text = "Not saved: the two passwords do not match.";
            return;
        }
        // A new operator needs a password of at least 5 characters. An edit may leave the password
        // empty, but any password entered must still be at least 5 characters. For example, an
        // edit with "" passes, while an edit with "abcd" fails.
        if (fullName.Length == 0 || phone.Length == 0 || !email.Contains('@') ||
            (!editingExistingOperator && temporaryPassword.Length < 5) ||
            (temporaryPassword.Length > 0 && temporaryPassword.Length < 5))
        {
            OperatorMessage.Foreground = new SolidColorBrush(Color.FromRgb(170, 45, 45));
            OperatorMessage.Text = "Not saved: enter the name, phone, valid email and matching password of at least 5 characters.";
            return;
        }
        // With no token, nothing is sent; the owner session is restored and the click ends.
        var token = await ReadSessionTokenAsync();
        if (token is null)
        {
            OperatorMessage.Foreground = new SolidColorBrush(Color.FromRgb(170, 45, 45));
            OperatorMessage.Text = "Not saved: the owner session expired. Sign in again.";
            await RestoreOwnerSessionAsync();
            return;
        }
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, "https://costing.example/desktop/api/operators.php");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            // This body has no action field, unlike ApplyOperatorActionAsync, so the server
            // decides from the email whether to create or update.
            request.Content = JsonContent.Create(new
            {
                email,
                full_name = fullName,
                phone,
                temporary_password = temporaryPassword
            });
            using var response = await Http.SendAsync(request);
            if (!response.IsSuccessStatusCode)
            {
                OperatorMessage.Foreground = new SolidColorBrush(Color.FromRgb(170, 45, 45));
                // A 409 Conflict gets its own message; every other failure status shares the
                // generic one.
                OperatorMessage.Text = response.StatusCode == HttpStatusCode.Conflict
                    ? "Not saved: that operator already exists."
                    : "Not saved: the operator could not be created.";
                return;
            }
            OperatorEmailBox.Clear();
            OperatorNameBox.Clear();
            OperatorPhoneBox.Clear();
            OperatorPasswordBox.Clear();
            OperatorPasswordAgainBox.Clear();
            // A 200 OK is reported as an update. Any other success status, such as 201, is
            // reported as a creation.
            var confirmation = response.StatusCode == HttpStatusCode.OK
                ? "Operator profile updated and saved successfully."
                : "Operator created and saved successfully.";
            // LocalCredentialStore.SetActiveAsync is called with false for the email only when a
            // password was sent, so a profile-only edit leaves the local store alone.
            if (temporaryPassword.Length > 0)
                await LocalCredentialStore.SetActiveAsync(email, false);
            OperatorMessage.Foreground = new SolidColorBrush(Color.FromRgb(20, 112, 75));
            OperatorMessage.FontWeight = FontWeights.Bold;
            OperatorMessage.Text = $"✓ {confirmation}";
            // The list is reloaded with the same token before the blocking message box appears.
            await LoadOperatorsAsync(token);
            MessageBox.Show(confirmation, "BrariTor",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch
        {
            // Every exception ends here, whether thrown by sending the request, updating the local
            // store or reloading the list, and each is reported as the server being unreachable.
            OperatorMessage.Foreground = new SolidColorBrush(Color.FromRgb(170, 45, 45));
            OperatorMessage.Text = "Not saved: the server could not be reached.";
        }
    }

    // Loads the selected operator account into the management form without displaying
    // its stored password; the owner must explicitly enter a new temporary password.
    private void OperatorsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A selection cleared to null, as NewOperator_Click does, stops here and leaves the form
        // as it is.
        if (OperatorsList.SelectedItem is not OperatorInfo selected)
            return;
        // The list's placeholder texts become empty fields, so a later save does not send them
        // back as a real name or phone.
        OperatorNameBox.Text = selected.FullName == "Profile incomplete" ? "" : selected.FullName;
        OperatorPhoneBox.Text = selected.Phone == "No phone" ? "" : selected.Phone;
        OperatorEmailBox.Text = selected.Email;
        OperatorPasswordBox.Clear();
        OperatorPasswordAgainBox.Clear();
        OperatorMessage.Foreground = new SolidColorBrush(Color.FromRgb(102, 117, 129));
        OperatorMessage.Text = $"Selected {selected.Email}. Edit the profile, change status, or enter a new password.";
    }

    /// <summary>
    /// Shared by the reset, activate and disable buttons. The action string picks both the request
    /// body and the local credential update that follows a success.
    /// </summary>
    private async Task ApplyOperatorActionAsync(string action, string success, string? password = null)
    {
        if (OperatorsList.SelectedItem is not OperatorInfo selected)
        {
            OperatorMessage.Text = "Select a registered operator first.";
            return;
        }
        // Only reset_password checks the password; a null password counts as length 0 and fails.
        if (action == "reset_password" && (password?.Length ?? 0) < 5)
        {
            OperatorMessage.Text = "Enter a new password of at least 5 characters.";
            return;
        }
        // The password argument comes from the first password box and is compared here with the
        // second box.
        if (action == "reset_password" && password != OperatorPasswordAgainBox.Password)
        {
            OperatorMessage.Text = "The two passwords do not match.";
            return;
        }
        var token = await ReadSessionTokenAsync();
        if (token is null)
        {
            OperatorMessage.Text = "The owner session expired. Sign in again.";
            await RestoreOwnerSessionAsync();
            return;
        }
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, "https://costing.example/desktop/api/operators.php");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            // The status is null for reset_password, so this body carries only the action, user id
            // and temporary password.
            request.Content = JsonContent.Create(new
            {
                action,
                user_id = selected.Id,
                status = action == "set_status_active" ? "active" : action == "set_status_disabled" ? "disabled" : null,
                temporary_password = password
            });
            // Status actions replace the whole body with action "set_status". The status comes
            // from the suffix, so "set_status_active" sends "active" and "set_status_disabled"
            // sends "disabled".
            if (action.StartsWith("set_status_", StringComparison.Ordinal))
                request.Content = JsonContent.Create(new { action = "set_status", user_id = selected.Id, status = action.EndsWith("active") ? "active" : "disabled" });
            using var response = await Http.SendAsync(request);
            if (!response.IsSuccessStatusCode)
            {
                OperatorMessage.Text = "The requested change could not be saved.";
                return;
            }
            // Both password boxes are cleared after any successful action, not only after a reset.
            OperatorPasswordBox.Clear();
            OperatorPasswordAgainBox.Clear();
            // A reset or a disable calls SetActiveAsync with false for the operator's email, and
            // an activate calls it with true.
            if (action == "reset_password")
                await LocalCredentialStore.SetActiveAsync(selected.Email, false);
            if (action == "set_status_disabled")
                await LocalCredentialStore.SetActiveAsync(selected.Email, false);
            if (action == "set_status_active")
                await LocalCredentialStore.SetActiveAsync(selected.Email, true);
            OperatorMessage.Foreground = new SolidColorBrush(Color.FromRgb(20, 112, 75));
            OperatorMessage.Text = $"✓ {success}";
            // The reload uses the same token, and the success dialog shows only after the list is
            // refreshed.
            await LoadOperatorsAsync(token);
            MessageBox.Show(success, "BrariTor",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch
        {
            OperatorMessage.Text = "The server could not be reached. No changes were made.";
        }
    }

    /// <summary>
    /// Only the first box is passed here; ApplyOperatorActionAsync reads the confirmation box
    /// itself.
    /// </summary>
    private async void ResetOperatorPassword_Click(object sender, RoutedEventArgs e)
    {
        await ApplyOperatorActionAsync("reset_password",
            "Operator password reset successfully. Existing sessions were closed.",
            OperatorPasswordBox.Password);
    }

    private async void ActivateOperator_Click(object sender, RoutedEventArgs e) =>
        await ApplyOperatorActionAsync("set_status_active", "Operator activated successfully.");

    private async void DisableOperator_Click(object sender, RoutedEventArgs e) =>
        await ApplyOperatorActionAsync("set_status_disabled", "Operator disabled successfully. Existing sessions were closed.");

    /// <summary>
    /// Clearing the selection makes the next save a new operator, which requires a password.
    /// </summary>
    private void NewOperator_Click(object sender, RoutedEventArgs e)
    {
        OperatorsList.SelectedItem = null;
        OperatorNameBox.Clear(); OperatorPhoneBox.Clear(); OperatorEmailBox.Clear();
        OperatorPasswordBox.Clear(); OperatorPasswordAgainBox.Clear();
    }

    /// <summary>
    /// Only shows a message; no request is sent and the list is unchanged.
    /// </summary>
    private void DeleteOperator_Click(object sender, RoutedEventArgs e) =>
        MessageBox.Show("Operators cannot be deleted. Suspend access instead; historical records must be preserved.", "BrariTor", MessageBoxButton.OK, MessageBoxImage.Information);

    private void TransferOwnership_Click(object sender, RoutedEventArgs e) =>
        OperatorMessage.Text = "Use the Operators command in the signed-in user section to transfer ownership.";

    private void CloseOperators_Click(object sender, RoutedEventArgs e) =>
        OperatorManagementPanel.Visibility = Visibility.Collapsed;

    private void CancelProfile_Click(object sender, RoutedEventArgs e) =>
        ProfilePanel.Visibility = Visibility.Collapsed;

    /// <summary>
    /// Creates a project in a fixed order: sign-in check, name dialog, save dialog, file creation,
    /// remembering the folder, opening the file, then a server notice. Cancelling either dialog
    /// stops before any file is written.
    /// </summary>
    private async void NewProject_Click(object sender, RoutedEventArgs e)
    {
        if (authenticatedEmail is null) { MessageText.Text = "Sign in before creating a project."; return; }
        var dialog = new NewProjectWindow { Owner = this };
        if (dialog.ShowDialog() != true) return;
        try
        {
            // The projects folder is created first so the save dialog can start there.
            Directory.CreateDirectory(ProjectFile.ProjectsDirectory);
            var save = new SaveFileDialog
            {
                Title = "Save BRIBEVIK Project",
                Filter = "BRIBEVIK project (*.zct)|*.zct",
                DefaultExt = ProjectFile.CurrentExtension, AddExtension = true,
                InitialDirectory = ProjectFile.ProjectsDirectory,
                FileName = ProjectFile.SuggestedFileName(dialog.ProjectName, DateTimeOffset.Now)
            };
            if (save.ShowDialog(this) != true) { ProjectMessage.Text = "Project creation cancelled. No file was saved."; return; }
            // The returned path is used from here on, including for remembering the folder and
            // opening the project.
            var path = await ProjectFile.CreateAsync(save.FileName, dialog.ProjectName, SiteBox.Text.Trim(), authenticatedEmail, machineId);
            RememberProjectSaveDirectory(path);
            await OpenProjectPathAsync(path);

            // The notice is sent only after the project has opened. Its failures are swallowed and
            // its response is not checked, so a local project stays created even when the server
            // cannot be told. The request id is a new GUID in "N" form, which is 32 hex digits
            // without dashes.
            var accountToken = await ReadSessionTokenAsync();
            if (accountToken is not null)
            {
                try
                {
                    using var request = new HttpRequestMessage(HttpMethod.Post, "https://costing.example/desktop/api/project-created.php");
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accountToken);
                    request.Content = JsonContent.Create(new { request_id = Guid.NewGuid().ToString("N"), project_name = dialog.ProjectName });
                    await Http.SendAsync(request);
                }
                catch { }
            }
        }
        catch (Exception exception) { ProjectMessage.Text = $"Project could not be created: {exception.Message}"; }
    }

    /// <summary>
    /// Keeps the folder in memory for the open dialog and also stores it in a file, so a later run
    /// can use it.
    /// </summary>
    private void RememberProjectSaveDirectory(string projectPath)
    {
        var directory = Path.GetDirectoryName(projectPath);
        // A path with no folder part, such as a bare root, changes nothing.
        if (string.IsNullOrEmpty(directory)) return;
        lastProjectSaveDirectory = directory;
        // Writing to a uniquely named temporary file and then moving it over the target replaces
        // the stored path in one step. The finally removes the temporary file if the move did not
        // happen.
        var temporaryPath = $"{LastProjectSaveDirectoryFile}.{Guid.NewGuid():N}.tmp";
        try
        {
            Directory.CreateDirectory(DataDirectory);
            try { File.WriteAllText(temporaryPath, directory); File.Move(temporaryPath, LastProjectSaveDirectoryFile, true); }
            finally { File.Delete(temporaryPath); }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Only I/O and access errors are caught and traced, so the new project still opens
            // when saving the folder fails.
            Trace.TraceWarning("Could not persist the last project folder. {0}", exception.Message);
        }
    }

    /// <summary>
    /// Picks the open dialog's start folder in this order: the remembered folder, the projects
    /// folder (created if needed), then Documents on I/O or access errors.
    /// </summary>
    private string GetProjectOpenDirectory()
    {
        try
        {
            // The stored file is read only while nothing is held in memory. A stored folder that
            // no longer exists fails the check below and falls through to the projects folder.
            lastProjectSaveDirectory ??= File.Exists(LastProjectSaveDirectoryFile) ? File.ReadAllText(LastProjectSaveDirectoryFile) : null;
            if (Directory.Exists(lastProjectSaveDirectory)) return lastProjectSaveDirectory;
            return Directory.CreateDirectory(ProjectFile.ProjectsDirectory).FullName;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        }
    }

    private async void OpenProject_Click(object sender, RoutedEventArgs e)
    {
        // The dialog accepts both the current .zct and the older .bribevik extension.
        if (authenticatedEmail is null) { MessageText.Text = "Sign in before opening a project."; return; }
        var dialog = new OpenFileDialog
        {
            Title = "Open BRIBEVIK Project",
            Filter = "BRIBEVIK project (*.zct;*.bribevik)|*.zct;*.bribevik",
            InitialDirectory = GetProjectOpenDirectory()
        };
        if (dialog.ShowDialog(this) != true) return;
        await OpenProjectPathAsync(dialog.FileName);
    }

    /// <summary>
    /// Opens a project file with the current site, the signed-in email, whether the role is
    /// "owner", and the machine id. Any access denial or other error is turned into a message
    /// instead of escaping.
    /// </summary>
    private async Task OpenProjectPathAsync(string path)
    {
        try
        {
            var project = await ProjectFile.OpenAsync(path, SiteBox.Text.Trim(), authenticatedEmail,
                authenticatedRole == "owner", machineId);
            // Window state changes only after OpenAsync succeeds, so a failed open keeps the
            // previous project.
            currentProjectPath = path;
            currentProject = project;
            SetProjectSession(project);
            UpdateActiveProjectDisplay();
            ResourcesButton.IsEnabled = true; BaseButton.IsEnabled = true; MatrixButton.IsEnabled = true;
            InventoryButton.IsEnabled = true;
            TitleReportButton.IsEnabled = true; SummaryReportButton.IsEnabled = true; ParetoReportButton.IsEnabled = true; UpaReportButton.IsEnabled = true;
            // The access and status buttons are enabled together, from the same CanManageProject
            // result.
            ProjectAccessButton.IsEnabled = ProjectStatusButton.IsEnabled = CanManageProject(project);
            // A "closed" status, ignoring case, labels the button "Reopen project" and reports the
            // mode as READ ONLY.
            ProjectStatusButton.Content = string.Equals(project.Status, "closed", StringComparison.OrdinalIgnoreCase) ? "Reopen project" : "Close project";
            var mode = string.Equals(project.Status, "closed", StringComparison.OrdinalIgnoreCase) ? "READ ONLY" : "ACTIVE";
            // With no Access data the file is reported as not yet encrypted. Otherwise a
            // cached-access date and a copy-restriction line are added only when those flags are
            // set.
            var security = project.Access is null
                ? "Not encrypted yet (it will be encrypted on the next save with Internet)"
                : $"Encrypted (V1){(project.Access.FromCache ? $" · offline access until {project.Access.ValidUntil.ToLocalTime():yyyy-MM-dd}" : "")}{(project.Access.CopyRestricted ? $"\nShared by {project.Access.OwnerEmail}: copy, Save As, export and print are disabled." : "")}";
            ProjectMessage.Text = "";
            MessageBox.Show($"Project opened successfully.\n\n{Path.GetFileName(path)}\nMode: {mode}\nSecurity: {security}",
                "BrariTor", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (UnauthorizedAccessException exception)
        {
            ProjectMessage.Text = exception.Message;
            var detail = exception.Message;
            // A denial for the pending path, the one TryOpenPendingProjectAsync opens, lists the
            // permitted users and then closes the window. A denial for any other path only shows
            // the warning.
            if (string.Equals(path, pendingProjectPath, StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    // The list holds the login users with role "owner" plus those whose email is
                    // authorized, ignoring case. Errors while reading the list are ignored, so the
                    // denial is still shown.
                    var authorizedEmails = await ProjectFile.ReadAuthorizedUsersAsync(path, machineId);
                    var users = UnifiedUserBox.Items.OfType<LoginUser>()
                        .Where(user => user.Role == "owner" || authorizedEmails.Contains(user.Email, StringComparer.OrdinalIgnoreCase))
                        .Select(user => user.Display).Distinct().ToArray();
                    if (users.Length > 0) detail += "\n\nAuthorized users:\n• " + string.Join("\n• ", users);
                }
                catch { }
                MessageBox.Show(detail, "Access denied", MessageBoxButton.OK, MessageBoxImage.Warning);
                allowClose = true;
                Close();
                return;
            }
            MessageBox.Show(detail, "Access denied", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        catch (Exception exception) { ProjectMessage.Text = $"Project could not be opened: {exception.Message}"; }
    }

    /// <summary>
    /// Project access data decides when present. Without it, because &amp;&amp; binds tighter than
    /// ??, the result is owner role and format version 2. For example, an owner opening a version 1
    /// file without access data gets false.
    /// </summary>
    private bool CanManageProject(BribevikProject project)
    {
        return project.Access?.CanManage ?? authenticatedRole == "owner" && project.FormatVersion == 2;
    }

    /// <summary>
    /// Copies the current site, user, owner flag and machine id into ProjectSession. Copy
    /// restriction is false when the project has no access data.
    /// </summary>
    private void SetProjectSession(BribevikProject project)
    {
        ProjectSession.Site = SiteBox.Text.Trim();
        ProjectSession.Email = authenticatedEmail ?? "";
        ProjectSession.IsSiteOwner = authenticatedRole == "owner";
        ProjectSession.MachineId = machineId;
        ProjectSession.CopyRestricted = project.Access?.CopyRestricted ?? false;
    }

    // Handles a request from a second shortcut/protocol activation.
    public async void HandleForwardedArgument(string argument)
    {
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        // The target is the last visible owned window, or this window if none is visible. Setting
        // Topmost on and then off brings it to the front without leaving it pinned.
        var targetWindow = OwnedWindows.OfType<Window>().LastOrDefault(window => window.IsVisible) ?? this;
        if (targetWindow.WindowState == WindowState.Minimized) targetWindow.WindowState = WindowState.Normal;
        targetWindow.Activate();
        targetWindow.Topmost = true;
        targetWindow.Topmost = false;
        // Surrounding spaces and quotes are removed; a null or blank argument only focuses the
        // window.
        argument = argument?.Trim().Trim('"');
        if (string.IsNullOrWhiteSpace(argument)) return;

        // Modal project/report workflows remain with their owner window. A second
        // instance may still focus this window, but it cannot create or replace the
        // authenticated project session until that child window has returned.
        if (argument.StartsWith("bribevik://", StringComparison.OrdinalIgnoreCase))
        {
            // A protocol link starts a new project only when a user is signed in, no child window
            // is showing, and the text contains "new" anywhere, ignoring case. Every other link
            // only focuses.
            if (authenticatedEmail is not null && targetWindow == this && argument.Contains("new", StringComparison.OrdinalIgnoreCase))
                NewProject_Click(this, new RoutedEventArgs());
            return;
        }
        var extension = Path.GetExtension(argument);
        // Only existing files with the current or legacy project extension continue; anything else
        // has already been handled by the focusing above.
        if (!File.Exists(argument) || (!string.Equals(extension, ProjectFile.CurrentExtension, StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(extension, ProjectFile.LegacyExtension, StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }
        // The project that is already open is only focused, not opened again.
        if (string.Equals(argument, currentProjectPath, StringComparison.OrdinalIgnoreCase)) return;
        if (targetWindow != this)
        {
            MessageBox.Show(targetWindow, "BRIBEVIK is already open with another project window.\n\nClose it and then open " +
                Path.GetFileName(argument) + ".", "BrariTor", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (authenticatedEmail is null)
        {
            // The path is kept in forwardedProjectPath, and the user is asked to sign in.
            forwardedProjectPath = argument;
            MessageText.Text = $"Sign in to open {Path.GetFileName(argument)}.";
            return;
        }
        await OpenProjectPathAsync(argument);
    }

    /// <summary>
    /// Shows the active project card, or hides it and empties the chapter and transfer lists when
    /// no project is open.
    /// </summary>
    private void UpdateActiveProjectDisplay()
    {
        if (currentProject is null || currentProjectPath is null)
        {
            ActiveProjectCard.Visibility = Visibility.Collapsed;
            ActiveProjectFileText.Text = "";
            ActiveProjectDetailsText.Text = "";
            ActiveProjectFileText.ToolTip = null;
            ChapterFilterPanel.Visibility = Visibility.Collapsed;
            ChapterFilterBox.ItemsSource = TransferSubtotalCodeBox.ItemsSource = null;
            return;
        }

        // With no access data the role is null and falls to the discard arms, so the label comes
        // from the signed-in role. A collaborator is shown as a guest only when copying is
        // restricted.
        var role = currentProject.Access?.Role switch
        {
            "owner" => "Project owner",
            "site_owner" => "Owner",
            "collaborator" when currentProject.Access.CopyRestricted => "Guest collaborator",
            "collaborator" => "Estimator",
            _ when authenticatedRole == "owner" => "Owner",
            _ => "Estimator"
        };
        var mode = string.Equals(currentProject.Status, "closed", StringComparison.OrdinalIgnoreCase)
            ? "READ ONLY"
            : "ACTIVE";
        ActiveProjectFileText.Text = Path.GetFileName(currentProjectPath);
        ActiveProjectFileText.ToolTip = currentProjectPath;
        ActiveProjectDetailsText.Text = $"Project name: {currentProject.ProjectName} · Opened as {role} · {mode}";
        ActiveProjectCard.Visibility = Visibility.Visible;

        // The chapter list and the transfer codes follow the open project; a choice survives a reopen of the same rows.
        var chapters = ViewOptions.Chapters(currentProject);
        // Transfer codes are the trimmed, non-empty, distinct items of the base rows that
        // TransferRules.IsPart accepts, followed by the chapters.
        var codes = (currentProject.BaseRows ?? []).Where(TransferRules.IsPart).Select(row => row.Item?.Trim() ?? "")
            .Where(item => item.Length > 0).Distinct().Concat(chapters).ToArray();
        // A list is reassigned only when its contents change, because reassigning ItemsSource
        // would drop the current choice.
        if (!chapters.SequenceEqual(ChapterFilterBox.ItemsSource as string[] ?? [])) ChapterFilterBox.ItemsSource = chapters;
        if (!codes.SequenceEqual(TransferSubtotalCodeBox.ItemsSource as string[] ?? [])) TransferSubtotalCodeBox.ItemsSource = codes;
        ChapterFilterPanel.Visibility = chapters.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Opens the pending path once a user is signed in, only if no project is open yet and the file
    /// still exists.
    /// </summary>
    private async Task TryOpenPendingProjectAsync()
    {
        if (authenticatedEmail is not null && pendingProjectPath is not null &&
            File.Exists(pendingProjectPath) && currentProjectPath is null)
        {
            await OpenProjectPathAsync(pendingProjectPath);
        }
    }

    private async Task TryReopenRetainedProjectAsync()
    {
        // The field is cleared before the checks, so a retained path is used at most once, even
        // when it is skipped or fails to open.
        var retainedPath = retainedProjectPath;
        retainedProjectPath = null;
        if (authenticatedEmail is null || currentProjectPath is not null ||
            string.IsNullOrWhiteSpace(retainedPath) || !File.Exists(retainedPath)) return;
        await OpenProjectPathAsync(retainedPath);
    }

    /// <summary>
    /// Uses the same red as the operator error messages, and adds bold text.
    /// </summary>
    private static void SetError(TextBlock target, string message)
    {
        target.Foreground = new SolidColorBrush(Color.FromRgb(170, 45, 45));
        target.FontWeight = FontWeights.Bold;
        target.Text = message;
    }
}
