/*
 * Runs the main window's project commands: it opens the table editors and reports, saves or
 * applies a transfer rule, edits who may access a project, switches the project between active and
 * closed, and offers a dated copy when the window closes. Each handler copies the current path and
 * signed-in email before awaiting. After the await it compares them again, so a late result is not
 * written over a project the user has since switched away from. Saves go through ProjectFile, and
 * the project each save returns replaces currentProject.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace BrariTor;

public partial class MainWindow : Window
{
    /// <summary>
    /// Shared click handler for all eight table and report buttons. The sender chooses the first
    /// table to open, and any sender that matches none of the named buttons falls through to
    /// "Matrix".
    /// </summary>
    private async void ProjectTable_Click(object sender, RoutedEventArgs e)
    {
        if (currentProjectPath is null || this.authenticatedEmail is null) return;
        var authenticatedPath = currentProjectPath;
        var authenticatedEmail = this.authenticatedEmail;
        // The retained view state belongs to one project path. When the path changes it is
        // dropped, so a Matrix window never receives another project's state. A path that differs
        // only in letter case keeps the state.
        if (!string.Equals(retainedUpaStateProjectPath, authenticatedPath, StringComparison.OrdinalIgnoreCase)) { retainedUpaStateProjectPath = authenticatedPath; retainedUpaViewState = null; }
        var isOwner = authenticatedRole == "owner"; var site = SiteBox.Text.Trim();
        var table = sender == UpaReportButton ? "UpaReport" : sender == ParetoReportButton ? "ParetoReport" : sender == SummaryReportButton ? "SummaryReport" : sender == TitleReportButton ? "TitleReport" : sender == BaseButton ? "Base" : sender == ResourcesButton ? "Resources" : sender == InventoryButton ? "Inventory" : "Matrix";
        // All eight buttons stay disabled while the loop runs, so a second click cannot start
        // another chain of dialogs. The finally block turns them back on.
        BaseButton.IsEnabled = ResourcesButton.IsEnabled = MatrixButton.IsEnabled = InventoryButton.IsEnabled = TitleReportButton.IsEnabled = SummaryReportButton.IsEnabled = ParetoReportButton.IsEnabled = UpaReportButton.IsEnabled = false;
        try
        {
            // Each pass shows one window modally and then moves to the table named by that
            // window's navigation target. Report windows and a null target lead to "Project",
            // which ends the loop.
            while (!string.Equals(table, "Project", StringComparison.OrdinalIgnoreCase))
            {
                // The file is reopened on every pass, so the next window sees whatever the
                // previous window saved.
                var project = await ProjectFile.OpenAsync(authenticatedPath, site, authenticatedEmail, isOwner, machineId);
                // If the user changed project or sign-in during the open, the handler quits
                // without touching window state. The finally block still resets the buttons from
                // the current state.
                if (currentProjectPath != authenticatedPath || this.authenticatedEmail != authenticatedEmail) return;
                currentProject = project; SetProjectSession(project); UpdateActiveProjectDisplay();
                var readOnly = !ProjectFile.IsEditableVersion(project.FormatVersion) || string.Equals(project.Status, "closed", StringComparison.OrdinalIgnoreCase);
                var query = ViewOptions.Narrow(project, SelectedPartView, ChapterFilterBox.SelectedItems.Cast<string>().ToArray());
                // When a project is both closed and in an older format, the closed message is
                // shown, because it is checked first.
                var readOnlyReason = string.Equals(project.Status, "closed", StringComparison.OrdinalIgnoreCase) ? "READ-ONLY: this project is CLOSED, so nothing can be added, edited or saved. To work on it, go back to Project and press \"Reopen project\" (Owner)." : !ProjectFile.IsEditableVersion(project.FormatVersion) ? "READ-ONLY: this file was made with an older BRIBEVIK format and can only be viewed." : null;
                Window edit;
                if (table is "Base" or "Resources")
                {
                    // The save callback reassigns the captured local project. A second save from
                    // the same window therefore passes the latest saved project to
                    // SaveMatrixAsync, not the one that was first opened.
                    var target = table; edit = new MatrixWindow(project, readOnly, async (baseRows, matrixRows, resources, factors, partyData) =>
                    {
                        project = await ProjectFile.SaveMatrixAsync(authenticatedPath, project, baseRows, matrixRows, resources, factors, site, authenticatedEmail, isOwner, machineId, partyData);
                        currentProject = project; return project;
                    }, retainedUpaViewState, authenticatedPath) { InitialView = target, ReadOnlyReason = readOnlyReason };
                }
                else if (table == "Inventory")
                    edit = new InventoryWindow(query, readOnly, async (baseRows, matrixRows, resources, factors) =>
                    {
                        // The Inventory save passes null for party data, unlike the Matrix and
                        // Base saves.
                        project = await ProjectFile.SaveMatrixAsync(authenticatedPath, project, baseRows, matrixRows, resources, factors, site, authenticatedEmail, isOwner, machineId, null);
                        currentProject = project; return project;
                    });
                else if (table == "TitleReport")
                    edit = new TitleReportWindow(query);
                else if (table == "SummaryReport")
                    edit = new SummaryReportWindow(query);
                else if (table == "ParetoReport")
                    edit = new ParetoReportWindow(query);
                else if (table == "UpaReport")
                {
                    // If any Matrix row is a non-hourly rent, the report is refused and the
                    // exception goes to the catch, so no window opens. When MatrixRows is null,
                    // the comparison with true is false and the report opens.
                    if (project.MatrixRows?.Any(row => MatrixCalculator.IsNonHourlyRent(row.ResourceType, row.Unit)) == true) throw new InvalidOperationException(MatrixCalculator.HourlyRentRequired);
                    // A read-only project gets a null logo callback, so the report has no way to
                    // save a logo.
                    edit = new UpaReportWindow(query, readOnly ? null : async logo =>
                    {
                        project = await ProjectFile.SaveReportLogoAsync(authenticatedPath, project, logo, site, authenticatedEmail, isOwner, machineId);
                        currentProject = project;
                    });
                }
                else edit = new MatrixWindow(project, readOnly, async (baseRows, matrixRows, resources, factors, partyData) =>
                {
                    project = await ProjectFile.SaveMatrixAsync(authenticatedPath, project, baseRows, matrixRows, resources, factors, site, authenticatedEmail, isOwner, machineId, partyData);
                    currentProject = project; return project;
                }, retainedUpaViewState, authenticatedPath) { ReadOnlyReason = readOnlyReason };
                edit.Owner = this; edit.ShowDialog();
                // A null view state on close leaves the earlier retained state in place.
                if (edit is MatrixWindow matrix && matrix.ViewStateOnClose is not null) retainedUpaViewState = matrix.ViewStateOnClose;
                // Only Matrix and Inventory windows can send the user on to another table. Every
                // other window returns to Project.
                table = (edit is MatrixWindow m ? m.NavigationTarget : edit is InventoryWindow i ? i.NavigationTarget : null) ?? "Project";
            }
        }
        catch (Exception ex) { ProjectMessage.Text = $"{table} could not be opened. {ex.Message}"; }
        finally
        {
            // The buttons are re-enabled from the current fields, not from the copied values, so
            // they stay off if the project was closed or the user signed out meanwhile.
            var unlocked = currentProjectPath is not null && this.authenticatedEmail is not null;
            BaseButton.IsEnabled = ResourcesButton.IsEnabled = MatrixButton.IsEnabled = InventoryButton.IsEnabled = TitleReportButton.IsEnabled = SummaryReportButton.IsEnabled = ParetoReportButton.IsEnabled = UpaReportButton.IsEnabled = unlocked;
        }
    }

    // The view options choose which Parts the queries show; the queries do not change the project.
    private PartView SelectedPartView =>
        ZeroPricedView.IsChecked == true ? PartView.ZeroPriced
        : ZeroPriceSuppliesView.IsChecked == true ? PartView.ZeroPriceSupplies
        : PositivePriceView.IsChecked == true ? PartView.PositivePrice
        : PartView.AllParts;

    /// <summary>
    /// Passing true stores the rule in the project without changing any rows.
    /// </summary>
    private async void SaveTransferRule_Click(object sender, RoutedEventArgs e) => await RunTransferRuleAsync(true);

    /// <summary>
    /// Passing false applies the rule to the rows and saves the recalculated project.
    /// </summary>
    private async void ApplyTransferRule_Click(object sender, RoutedEventArgs e) => await RunTransferRuleAsync(false);

    // Saves the panel's rule in the project, or applies it, as the UPA editor saves the Matrix.
    private async Task RunTransferRuleAsync(bool save)
    {
        if (currentProjectPath is null || authenticatedEmail is null) { ProjectMessage.Text = "Open a project before using the transfer rule."; return; }
        var path = currentProjectPath; var email = authenticatedEmail; var isOwner = authenticatedRole == "owner"; var site = SiteBox.Text.Trim();
        try
        {
            // Unchecked radio groups fall back to FollowProject and Global. Text that cannot be
            // read throws, and the catch shows the error message.
            var rule = TransferRules.Read(
                KilometerTransferRule.IsChecked == true ? TransferKind.Kilometer
                : CostPercentTransferRule.IsChecked == true ? TransferKind.CostPercent
                : UnitTransferRule.IsChecked == true ? TransferKind.Unit : TransferKind.FollowProject,
                CodeTransferScope.IsChecked == true ? TransferScope.Code
                : ChapterTransferScope.IsChecked == true ? TransferScope.Chapter : TransferScope.Global,
                TransferSubtotalCodeBox.Text, TransferKilometerBox.Text, TransferCostPercentBox.Text, TransferUnitPriceBox.Text, TransferQuantityBox.Text);
            // The handler works from a freshly opened file rather than currentProject, so the save
            // starts from what is stored on disk.
            var project = await ProjectFile.OpenAsync(path, site, email, isOwner, machineId);
            // A project with no resources gives an empty array instead of failing.
            var resources = (project.Resources ?? []).Select(ProjectFile.ReadResource).ToArray();
            var factors = project.CalculationFactors ?? new CalculationFactors();
            // On save the rows are written back unchanged, and only the party data returned by
            // TransferRules.Save differs.
            if (save)
                project = await ProjectFile.SaveMatrixAsync(path, project, project.BaseRows ?? [], project.MatrixRows ?? [], resources, factors, site, email, isOwner, machineId, TransferRules.Save(project, rule));
            else
            {
                // On apply, the rows returned by TransferRules.Apply replace the stored ones, and
                // no party data argument is passed.
                var (baseRows, matrixRows) = TransferRules.Apply(project, rule);
                project = await ProjectFile.SaveMatrixAsync(path, project, baseRows, matrixRows, resources, factors, site, email, isOwner, machineId);
            }
            // Only the path is compared here. If the user opened another project, this result is
            // saved to the file but not shown.
            if (currentProjectPath != path) return;
            currentProject = project; SetProjectSession(project); UpdateActiveProjectDisplay();
            ProjectMessage.Text = save ? "Transfer rule saved in the project." : "Transfer applied to the Parts in scope. The project was recalculated and saved.";
        }
        catch (Exception ex) { ProjectMessage.Text = $"Transfer rule not applied. {ex.Message}"; }
    }

    private async void ProjectAccess_Click(object sender, RoutedEventArgs e)
    {
        if (currentProject is null || currentProjectPath is null || !CanManageProject(currentProject)) { ProjectMessage.Text = "Only the project owner or the site Owner can manage access to this project."; return; }
        // Candidates are the active operators in the list plus the active local users whose role
        // is operator, merged without regard to letter case.
        var knownOperators = OperatorsList.Items.OfType<OperatorInfo>().Where(x => x.Status == "active").Select(x => x.Email);
        var addableOperators = (await LocalCredentialStore.ActiveUsersAsync()).Where(x => x.Role == "operator").Select(x => x.Email);
        var candidates = knownOperators.Concat(addableOperators).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        // Current members are the union of AuthorizedUsers and the access members, with duplicates
        // removed regardless of letter case.
        var currentEmails = (currentProject.AuthorizedUsers).Concat(currentProject.Access?.Members ?? []).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        var accessWindow = new ProjectAccessWindow(authenticatedEmail!, candidates, currentEmails) { Owner = this };
        // Closing the dialog without confirming saves nothing.
        if (accessWindow.ShowDialog() != true) return;
        try
        {
            currentProject = await ProjectFile.SaveAuthorizationsAsync(currentProjectPath, currentProject, accessWindow.SelectedEmails, authenticatedEmail!, machineId);
            // The project is reopened after saving, so the session and display reflect the file as
            // stored, not only the saved object.
            currentProject = await ProjectFile.OpenAsync(currentProjectPath, SiteBox.Text.Trim(), authenticatedEmail!, authenticatedRole == "owner", machineId);
            SetProjectSession(currentProject);
            UpdateActiveProjectDisplay();
            // Management rights are checked again against the reloaded project, because the access
            // change may have altered them.
            ProjectAccessButton.IsEnabled = ProjectStatusButton.IsEnabled = CanManageProject(currentProject);
            ProjectMessage.Text = "Project access list saved successfully.";
            // The message depends on whether the saved project ended up in the encrypted format
            // version.
            MessageBox.Show(currentProject.FormatVersion == ProjectFile.EncryptedVersion ? "Access saved on the BRIBEVIK server. Only these emails can open this encrypted project, on any licensed BRIBEVIK site." : "Authorized estimators were saved in the BRIBEVIK project.\n\nThe project is not encrypted yet because the BRIBEVIK server could not be reached.", "BrariTor", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex) { ProjectMessage.Text = $"Project access could not be saved: {ex.Message}"; }
    }

    private async void ProjectStatus_Click(object sender, RoutedEventArgs e)
    {
        if (currentProject is null || currentProjectPath is null || !CanManageProject(currentProject)) { ProjectMessage.Text = "Only the project owner or the site Owner can change the project status."; return; }
        try
        {
            // A closed project becomes active, and any other status, including an unknown one,
            // becomes closed.
            var next = string.Equals(currentProject.Status, "closed", StringComparison.OrdinalIgnoreCase) ? "active" : "closed";
            currentProject = await ProjectFile.SaveStatusAsync(currentProjectPath, currentProject, next, machineId);
            UpdateActiveProjectDisplay();
            // The button label always offers the opposite of the new status.
            ProjectStatusButton.Content = next == "closed" ? "Reopen project" : "Close project";
            ProjectMessage.Text = next == "closed" ? "Project closed. Estimators can now open it in read-only mode." : "Project reopened and active.";
        }
        catch (Exception ex) { ProjectMessage.Text = $"Project status could not be saved: {ex.Message}"; }
    }

    /// <summary>
    /// Close raises MainWindow_Closing, so the dated-copy prompt still applies.
    /// </summary>
    private void RequestClose() => Close();

    /// <summary>
    /// The filter and default extension copy the current file's extension. For example, a project
    /// named job.abc gets the filter "*.abc". The suggested name is built from the current local
    /// time.
    /// </summary>
    private static SaveFileDialog CreateProjectCopyDialog(string title, string projectPath)
    {
        var extension = Path.GetExtension(projectPath);
        return new SaveFileDialog
        {
            Title = title,
            Filter = $"BRIBEVIK project (*{extension})|*{extension}",
            DefaultExt = extension,
            AddExtension = true,
            InitialDirectory = Path.GetDirectoryName(projectPath),
            FileName = ProjectFile.SuggestedCopyFileName(projectPath, DateTimeOffset.Now)
        };
    }

    private void MainWindow_Closing(object? sender, CancelEventArgs e)
    {
        // No prompt appears when closing is already allowed, when no project is open, or when the
        // session forbids copies.
        if (allowClose || currentProject is null || currentProjectPath is null || ProjectSession.CopyRestricted) return;
        // Cancel is set first so that every early return keeps the window open. Only reaching the
        // end lets it close.
        e.Cancel = true;
        var answer = MessageBox.Show(this, $"Save a dated copy of {Path.GetFileName(currentProjectPath)} before leaving BRIBEVIK?\n\nYes: Save As with date and time\nNo: Exit without another copy\nCancel: Return to BRIBEVIK", "Exit BrariTor", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
        if (answer == MessageBoxResult.Cancel) return;
        if (answer == MessageBoxResult.Yes)
        {
            var saveCopy = CreateProjectCopyDialog("Save BRIBEVIK Project As", currentProjectPath);
            // Dismissing the Save As dialog keeps the window open, so the user can choose again.
            if (saveCopy.ShowDialog(this) != true) return;
            // A copy that fails shows a warning and keeps the window open, so the user does not
            // leave without the copy they asked for.
            try { ProjectFile.SaveCopy(currentProjectPath, saveCopy.FileName, SiteBox.Text.Trim(), authenticatedEmail!, authenticatedRole == "owner", machineId, true); RememberProjectSaveDirectory(saveCopy.FileName); }
            catch (Exception ex) { MessageBox.Show(this, $"The project copy could not be saved. {ex.Message}", "BrariTor", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
        }
        // Reached after a copy is saved, or when the user answers No.
        e.Cancel = false;
    }
}
