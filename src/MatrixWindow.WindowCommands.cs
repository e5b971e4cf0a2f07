/*
 * Handles the Matrix window's commands: saving and Save As, the close prompt, the factors dialog,
 * deleting or clearing Matrix rows and cells, navigation, and switching the visible pane. Editing
 * commands share one pattern: commit pending UPA edits, push an undo snapshot, change matrixRows
 * or the factors, recalculate the affected Base rows, set changed, then refresh both grids and the
 * summary. The changed, readOnly and closingAfterDecision flags decide whether closing prompts to
 * save. ApplyTitleTotals rolls "P" part rows up into the "T" title rows above them and runs after
 * any factor-driven recalculation.
 */
using System.ComponentModel;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace BrariTor;

public partial class MatrixWindow
{
    /// <summary>
    /// Walks a snapshot of baseRows in order and treats each "T" row as the head of a group running
    /// up to the next "T" row. For example, with rows T, P(100), X, P(150), T, the first title gets
    /// 250 because X is not a "P" row. Types are trimmed and compared case-insensitively.
    /// </summary>
    private void ApplyTitleTotals()
    {
        var rows = baseRows.ToArray();
        for (var index = 0; index < rows.Length; index++)
        {
            var title = rows[index];
            if (!string.Equals(title.Type?.Trim(), "T", StringComparison.OrdinalIgnoreCase)) continue;

            var parts = new List<BaseRow>();
            // next stops at the next title or at the end of the array, so the last title collects
            // every part after it.
            var next = index + 1;
            while (next < rows.Length && !string.Equals(rows[next].Type?.Trim(), "T", StringComparison.OrdinalIgnoreCase))
            {
                if (string.Equals(rows[next].Type?.Trim(), "P", StringComparison.OrdinalIgnoreCase)) parts.Add(rows[next]);
                next++;
            }

            // Every amount is overwritten with the sum of its parts, with null part values counted
            // as 0, so a title with no parts ends up with zeros.
            title.Labor = parts.Sum(part => part.Labor ?? 0m);
            title.Materials = parts.Sum(part => part.Materials ?? 0m);
            title.Equipment = parts.Sum(part => part.Equipment ?? 0m);
            title.Subcontracts = parts.Sum(part => part.Subcontracts ?? 0m);
            title.LaborBurden = parts.Sum(part => part.LaborBurden ?? 0m);
            title.Subtotal = parts.Sum(part => part.Subtotal ?? 0m);
            title.Contingency = parts.Sum(part => part.Contingency ?? 0m);
            title.Administration = parts.Sum(part => part.Administration ?? 0m);
            title.Vat = parts.Sum(part => part.Vat ?? 0m);
            title.Taxes = parts.Sum(part => part.Taxes ?? 0m);
            title.MunicipalTaxes = parts.Sum(part => part.MunicipalTaxes ?? 0m);
            title.Insurance = parts.Sum(part => part.Insurance ?? 0m);
            title.MedicalExpenses = parts.Sum(part => part.MedicalExpenses ?? 0m);
            title.Profit = parts.Sum(part => part.Profit ?? 0m);
            title.GrandTotal = parts.Sum(part => part.GrandTotal ?? 0m);
            title.Days = parts.Sum(part => part.Days ?? 0m);
            // The weight denominator is the grand total of all "P" rows in the project, not just
            // this group. With 250 in this group out of 1000 overall, WeightPercent becomes 0.25;
            // a zero or negative denominator gives 0.
            var totalWeight = baseRows.Where(row => string.Equals(row.Type?.Trim(), "P", StringComparison.OrdinalIgnoreCase)).Sum(row => row.GrandTotal ?? 0m);
            title.WeightPercent = totalWeight > 0 ? (title.GrandTotal ?? 0m) / totalWeight : 0m;
            // Jumps to the row before the next title, so the loop's increment lands on that title
            // and no part row is scanned twice.
            index = next - 1;
        }
        BaseGrid.Items.Refresh();
        UpdateBaseTotals();
    }

    private async void SaveContinue_Click(object sender, RoutedEventArgs e) => await SaveChangesAsync();

    private async void SaveAs_Click(object sender, RoutedEventArgs e)
    {
        // DenyCopy reports its reason through the callback, which shows it in the status bar; when
        // it returns true, Save As stops.
        if (ProjectSession.DenyCopy(message => StatusText.Text = message)) return;
        if (readOnly) { StatusText.Text = "This project is read-only."; return; }
        if (projectFilePath is null) { StatusText.Text = "Save As is not available — project path is unknown."; return; }
        // The current project must be saved successfully before the copy is written, so the copy
        // reflects the latest edits.
        if (!await SaveChangesAsync()) return;

        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Save As — BRIBEVIK Project", Filter = "BRIBEVIK project (*.zct)|*.zct",
            DefaultExt = ProjectFile.CurrentExtension, AddExtension = true,
            InitialDirectory = System.IO.Path.GetDirectoryName(projectFilePath) ?? ProjectFile.ProjectsDirectory,
            FileName = ProjectFile.SuggestedCopyFileName(projectFilePath, DateTimeOffset.Now)
        };
        // A cancelled or closed dialog leaves the status bar unchanged.
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            ProjectFile.SaveCopy(projectFilePath, dialog.FileName, "", "", false, "", true);
            StatusText.Text = "Saved copy as: " + System.IO.Path.GetFileName(dialog.FileName);
        }
        catch (Exception ex) { StatusText.Text = "Save As failed: " + ex.Message; }
    }

    /// <summary>
    /// Unless the close is clean, it is cancelled first and then re-issued after the user decides.
    /// The closingAfterDecision flag lets that second Close pass straight through the first branch.
    /// </summary>
    private async void Window_Closing(object? sender, CancelEventArgs e)
    {
        if (!changed || readOnly || closingAfterDecision)
        {
            ViewStateOnClose = CaptureViewState();
            return;
        }

        // Cancel must be set before the await, because the window reads e.Cancel as soon as this
        // handler yields.
        e.Cancel = true;
        var result = MessageBox.Show(this, "Save Matrix, linked Resources and calculated Base values before closing?",
            "Unsaved Matrix changes", MessageBoxButton.YesNoCancel, MessageBoxImage.Warning);
        if (result == MessageBoxResult.Cancel)
        {
            // Clearing NavigationTarget means a navigation request from Navigate_Click is dropped
            // when the close is abandoned, and also when saving fails.
            NavigationTarget = null;
            return;
        }
        if (result == MessageBoxResult.Yes && !await SaveChangesAsync())
        {
            NavigationTarget = null;
            return;
        }

        closingAfterDecision = true;
        ViewStateOnClose = CaptureViewState();
        Close();
    }

    private void EditFactors_Click(object sender, RoutedEventArgs e)
    {
        // Pending UPA edits must commit first; if they cannot, the dialog is not opened.
        if (readOnly || !CommitUpaEdits()) return;
        var dialog = new ProjectDataWindow(ProjectTitleText.Text, projectPartyData, factors) { Owner = this };
        if (dialog.ShowDialog() != true) return;

        PushUndoSnapshot();
        // The comparison runs before factors is replaced; afterwards both sides would be equal.
        var factorsChanged = !FactorsEqual(factors, dialog.UpdatedFactors);
        projectPartyData = dialog.UpdatedPartyData.Copy();
        factors = dialog.UpdatedFactors.Copy();

        if (factorsChanged)
        {
            // Order matters: items are recalculated from the new factors, then the Pareto step
            // runs on the Base rows, and only then are titles totalled from their updated parts.
            MatrixCalculator.RecalculateAll(baseRows, matrixRows, factors);
            ParetoCalculator.ApplyToBaseRows(baseRows);
            ApplyTitleTotals();
            MatrixGrid.Items.Refresh();
            BaseGrid.Items.Refresh();
            UpdateMatrixSummary();
            StatusText.Text = "Factors and project data updated. All Matrix items were recalculated; save UPA to keep the changes.";
        }
        else
        {
            StatusText.Text = "Owner, contractor and project data updated. Save UPA to keep the changes.";
        }
        // Set on both branches, because party data alone also counts as an unsaved change.
        changed = true;
    }

    /// <summary>
    /// Compares the nine percentage factors by value; a difference in any of them triggers a full
    /// recalculation in EditFactors_Click.
    /// </summary>
    private static bool FactorsEqual(CalculationFactors left, CalculationFactors right) =>
        left.LaborBurden == right.LaborBurden && left.Contingency == right.Contingency
        && left.Administration == right.Administration && left.Vat == right.Vat && left.Taxes == right.Taxes
        && left.MunicipalTaxes == right.MunicipalTaxes && left.Insurance == right.Insurance
        && left.MedicalExpenses == right.MedicalExpenses && left.Profit == right.Profit;

    private void DeleteMatrixRows_Click(object sender, RoutedEventArgs e)
    {
        if (readOnly || !CommitUpaEdits()) return;
        // A row counts once however many of its cells are selected.
        var rows = MatrixGrid.SelectedCells.Select(cell => cell.Item).OfType<MatrixRow>().Distinct().ToArray();
        if (rows.Length == 0) return;
        // Counts distinct parent parts by ordinal BaseRowId, so 5 rows spread across two parts
        // reports "5 … from 2".
        var parts = rows.Select(row => row.BaseRowId).Distinct(StringComparer.Ordinal).Count();
        if (MessageBox.Show(this, $"Delete {rows.Length:N0} complete Matrix row(s) from {parts:N0} selected Part(s)?",
                "Delete Matrix rows", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;

        PushUndoSnapshot();
        foreach (var row in rows) matrixRows.Remove(row);
        // Only the Base rows that owned the removed Matrix rows are recalculated.
        RecalculateAffectedBaseRows(rows);
        changed = true;
        MatrixGrid.Items.Refresh();
        BaseGrid.Items.Refresh();
        UpdateMatrixSummary();
        StatusText.Text = $"Removed {rows.Length} Matrix row(s). Base updated; save Matrix to keep the changes.";
    }

    private void DeleteMatrixCells_Click(object sender, RoutedEventArgs e)
    {
        if (readOnly) return;
        // This filtered set is used only to count cells for the prompt. ClearMatrixCells_Click
        // reads the grid selection again and skips the non-editable cells itself.
        DataGridCellInfo[] selected = MatrixGrid.SelectedCells
            .Where(cell => cell.Item is MatrixRow && IsEditableProperty(cell.Column.SortMemberPath) &&
                CanEditMatrixField((MatrixRow)cell.Item, cell.Column.SortMemberPath))
            .ToArray();

        // When no editable cell is selected, falls back to the current cell if that cell can be
        // edited.
        if (selected.Length == 0 && MatrixGrid.CurrentCell.Item is MatrixRow currentRow &&
            IsEditableProperty(MatrixGrid.CurrentCell.Column?.SortMemberPath) &&
            CanEditMatrixField(currentRow, MatrixGrid.CurrentCell.Column?.SortMemberPath))
        {
            selected = [MatrixGrid.CurrentCell];
        }

        if (selected.Length == 0) return;
        var confirmation = MessageBox.Show(this,
            $"Clear the value from {selected.Length:N0} selected editable Matrix cell(s)? The resource rows will remain.",
            "Delete selected cell values", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (confirmation == MessageBoxResult.Yes) ClearMatrixCells_Click(sender, e);
    }

    private void ClearMatrixRowValues_Click(object sender, RoutedEventArgs e)
    {
        if (readOnly || !CommitUpaEdits()) return;
        var rows = MatrixGrid.SelectedCells.Select(cell => cell.Item).OfType<MatrixRow>().Distinct().ToArray();
        // With nothing selected, falls back to the row under the current item.
        if (rows.Length == 0 && MatrixGrid.CurrentItem is MatrixRow currentRow) rows = [currentRow];
        if (rows.Length == 0) return;

        string[] editableFields = ["Quantity", "HoursPerDay", "UnitsPerDay", "MinutesPerUnit", "Days", "Cost"];
        // Builds a (row, field) pair for each field that CanEditMatrixField allows on each row.
        // Two rows with three editable fields each give six pairs.
        var cells = rows.SelectMany(row => editableFields.Where(field => CanEditMatrixField(row, field))
            .Select(field => (Row: row, Field: field))).ToArray();
        // Checked before the undo snapshot is pushed, so nothing is recorded when there is nothing
        // to clear.
        if (cells.Length == 0)
        {
            StatusText.Text = "The selected Matrix rows have no editable values to clear.";
            return;
        }

        PushUndoSnapshot();
        foreach (var (row, field) in cells) SetMatrixCell(row, field, "");
        RecalculateAffectedBaseRows(rows);
        changed = true;
        MatrixGrid.Items.Refresh();
        BaseGrid.Items.Refresh();
        UpdateMatrixSummary();
        StatusText.Text = $"Cleared editable values in {rows.Length:N0} Matrix row(s). Rows and resource links were kept; save Matrix to keep the changes.";
    }

    private void ExitMatrix_Click(object sender, RoutedEventArgs e) => Close();

    private void LogoExit_Click(object sender, RoutedEventArgs e) => Close();

    private void Navigate_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag holds the destination; buttons without a string Tag do nothing.
        if (sender is not Button { Tag: string target }) return;
        NavigationTarget = target;
        Close();
    }

    private void ViewTab_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: string view }) ApplyViewTab(view);
    }

    private void ApplyViewTab(string view)
    {
        // Disables the tab button for the view being shown.
        TabUPA.IsEnabled = view != "UPA";
        TabBase.IsEnabled = view != "Base";
        TabMatrix.IsEnabled = view != "Matrix";
        TabResources.IsEnabled = view != "Resources";

        // PaneGrid rows 0, 2 and 4 hold the Base, Matrix and Resources panes; rows 1 and 3 are the
        // fixed 6-unit rows between them. A hidden row also gets MinHeight 0, because the minimum
        // would otherwise keep it visible.
        var rows = PaneGrid.RowDefinitions;
        void show(int index, GridLength height, double min) { rows[index].MinHeight = min; rows[index].Height = height; }
        void hide(int index) { rows[index].MinHeight = 0; rows[index].Height = new GridLength(0); }

        switch (view)
        {
            case "Base":
                show(0, new GridLength(1, GridUnitType.Star), 105); hide(1); hide(2); hide(3); hide(4);
                break;
            case "Matrix":
                hide(0); hide(1); show(2, new GridLength(1, GridUnitType.Star), 155); hide(3); hide(4);
                // Opening the Matrix view switches the navigator mode on, unless navigation is
                // currently by resource.
                if (!navigationByResource) SetNavigatorMode(true);
                break;
            case "Resources":
                hide(0); hide(1); hide(2); hide(3); show(4, new GridLength(1, GridUnitType.Star), 125);
                break;
            // Any other value, including "UPA", shows all three panes in a 2:3:2 star ratio.
            default:
                show(0, new GridLength(2, GridUnitType.Star), 105); show(1, new GridLength(6), 0);
                show(2, new GridLength(3, GridUnitType.Star), 155); show(3, new GridLength(6), 0);
                show(4, new GridLength(2, GridUnitType.Star), 125);
                break;
        }
    }

    private void ClearMatrixCells_Click(object sender, RoutedEventArgs e)
    {
        if (readOnly || !CommitUpaEdits()) return;
        DataGridCellInfo[] selected = MatrixGrid.SelectedCells.Where(cell => cell.Item is MatrixRow).ToArray();
        if (selected.Length == 0 && MatrixGrid.CurrentCell.Item is MatrixRow) selected = [MatrixGrid.CurrentCell];
        if (selected.Length == 0) return;

        // Records the history size so the snapshot can be removed again if no cell actually
        // changes.
        var beforeCount = undoHistory.Count;
        PushUndoSnapshot();
        int changedCells = 0, ignoredCells = 0;
        foreach (var cell in selected)
        {
            // A cell is skipped when it is outside a MatrixRow, its column is not an editable
            // property, or the field is locked for that row. Skipped cells are counted for the
            // status message.
            if (cell.Item is not MatrixRow row || !IsEditableProperty(cell.Column.SortMemberPath) ||
                !CanEditMatrixField(row, cell.Column.SortMemberPath)) { ignoredCells++; continue; }
            SetMatrixCell(row, cell.Column.SortMemberPath, "");
            changedCells++;
        }
        if (changedCells == 0)
        {
            // Removes only the entry this call added, which keeps undo free of no-op steps.
            if (undoHistory.Count > beforeCount) undoHistory.RemoveAt(undoHistory.Count - 1);
            StatusText.Text = "No editable Matrix values were selected. Resource descriptions, units and types stay linked to Resources.";
            return;
        }
        // Passes the rows of all selected cells, including the skipped ones, for Base
        // recalculation.
        RecalculateAffectedBaseRows(selected.Select(cell => (MatrixRow)cell.Item));
        changed = true;
        MatrixGrid.Items.Refresh(); BaseGrid.Items.Refresh(); UpdateMatrixSummary();
        StatusText.Text = ignoredCells == 0
            ? $"Cleared {changedCells:N0} selected Matrix cell value(s). Rows were kept; save Matrix to keep the changes."
            : $"Cleared {changedCells:N0} editable cell value(s); kept {ignoredCells:N0} non-editable cell(s) and all rows. Save Matrix to keep the changes.";
    }

}
