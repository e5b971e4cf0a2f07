/*
 * Handles pasting into the Resources and Matrix grids of the window, and routes Enter, Delete and
 * Ctrl+Z inside them. A Resources paste reads clipboard text through ResourceClipboard and maps
 * its columns to ResourceRow properties, either by a recognized header row or by the visible
 * column order. It converts and checks every row first, then takes one undo snapshot and updates
 * matching resources or adds new ones. A Matrix paste tries several readings in turn: a copied
 * Matrix column, the resources copied earlier, a list of resource descriptions, one value filled
 * down a selected column, and finally a block anchored at the current cell. Every successful paste
 * sets the shared changed flag and refreshes the grids and summary.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace BrariTor;

public partial class MatrixWindow : Window
{
    /// <summary>
    /// Every copied row is converted and checked for a Description before PushUndoSnapshot runs, so
    /// a bad cell or missing Description in any row throws before any resource is touched.
    /// </summary>
    private void PasteFromExcel_Click(object sender, RoutedEventArgs e)
    {
        if (readOnly)
        {
            StatusText.Text = "This project is read-only.";
            return;
        }

        // Commit any pending Resources cell edit first and stop if the commit is refused.
        if (!CommitUpaEdits())
        {
            return;
        }

        string text;
        try
        {
            text = Clipboard.GetText();
        }
        catch (Exception exception)
        {
            ShowPasteProblem("The clipboard could not be read. " + exception.Message);
            return;
        }

        if (string.IsNullOrWhiteSpace(text))
        {
            ShowPasteProblem("Nothing on the clipboard. In Excel select the resource rows, press Ctrl+C and try again.");
            return;
        }

        try
        {
            // Only columns with a SortMemberPath can map to a ResourceRow property. Ordering by
            // DisplayIndex makes the positional mapping follow the order the user sees, even after
            // columns are dragged.
            var columns = ResourcesGrid.Columns
                .OrderBy(column => column.DisplayIndex)
                .Where(column => !string.IsNullOrWhiteSpace(column.SortMemberPath))
                .ToArray();
            // Maps each property to its header text for error messages, falling back to the
            // property name when the header converts to null.
            var columnHeaders = columns.ToDictionary(
                column => column.SortMemberPath!,
                column => Convert.ToString(column.Header, CultureInfo.CurrentCulture) ?? column.SortMemberPath!,
                StringComparer.Ordinal);
            // Rows whose cells are all blank, such as trailing lines, are dropped before the
            // header check and before rows are numbered.
            var rows = ResourceClipboard.ReadCells(text)
                .Where(cells => cells.Any(cell => !string.IsNullOrWhiteSpace(cell)))
                .ToList();
            if (rows.Count == 0)
            {
                ShowPasteProblem("The copied range is empty.");
                return;
            }

            // A header row included in the copy lets the columns be matched by name instead of
            // assuming the copied range has exactly the columns visible in Resources.
            var firstHeaders = rows[0].Select(cell => ResourceHeaderAliases.TryGetValue(ResourceClipboard.Simplify(cell), out var key) ? key : null).ToArray();
            // For example "Description | Unit | Notes" gives [Description, Unit, null], which
            // counts as a header with Notes later reported as unmatched. A first row of data
            // rarely matches two aliases including Description.
            bool hasHeaderRow = firstHeaders.Count(header => header != null) >= 2 && firstHeaders.Contains(nameof(ResourceRow.Description));
            string?[] propertyNames;
            if (hasHeaderRow)
            {
                propertyNames = firstHeaders;
                rows.RemoveAt(0);
                if (rows.Count == 0)
                {
                    ShowPasteProblem("Only the header row was copied.");
                    return;
                }
            }
            else
            {
                // Without a header the mapping is positional, so the widest row may not exceed the
                // mappable columns. Shorter rows leave their trailing properties out. For example,
                // 5 copied columns against 4 Resources columns throws and lists the expected
                // order.
                int maxCellCount = rows.Max(cells => cells.Length);
                if (maxCellCount > columns.Length)
                    throw new InvalidDataException(
                        $"The copied range has {maxCellCount} columns and Resources has {columns.Length}. " +
                        "Copy the header row too (Description, Unit, Cost, Resource Type...) so BRIBEVIK can match the columns, " +
                        "or copy only the columns in this order: " + string.Join(", ", columnHeaders.Values) + ".");
                propertyNames = columns.Select(column => column.SortMemberPath).ToArray();
            }

            // Only a header row can produce null names, so this is zero for positional pastes.
            int unmatchedColumnCount = propertyNames.Count(name => name == null);
            var resourceRows = new List<(int rowNumber, Dictionary<string, object?> values)>();
            for (int rowIndex = 0; rowIndex < rows.Count; rowIndex++)
            {
                string[] cells = rows[rowIndex];
                // Numbers are 1-based over the non-blank copied rows and count the header, so the
                // first data row after a header is row 2. Because blank rows were removed, these
                // may differ from the sheet's own row numbers.
                int rowNumber = rowIndex + 1 + (hasHeaderRow ? 1 : 0);
                var values = new Dictionary<string, object?>(StringComparer.Ordinal);
                // Cells beyond the mapped names are ignored, and properties with no cell are
                // absent from values, so an existing resource keeps them and a new one keeps its
                // defaults.
                for (int columnIndex = 0; columnIndex < cells.Length && columnIndex < propertyNames.Length; columnIndex++)
                {
                    string? propertyName = propertyNames[columnIndex];
                    if (propertyName is null)
                        continue;
                    var property = typeof(ResourceRow).GetProperty(propertyName);
                    // ConvertCell receives the header text and row number so its errors can name
                    // the offending cell, plus the allowed resource types.
                    values[propertyName] = ResourceClipboard.ConvertCell(cells[columnIndex], property, columnHeaders.GetValueOrDefault(propertyName, propertyName), rowNumber, TableTypes.ResourceTypes);
                }

                string? description = values.GetValueOrDefault(nameof(ResourceRow.Description)) as string;
                if (string.IsNullOrWhiteSpace(description))
                    throw new InvalidDataException($"Copied row {rowNumber} has no Description.");
                resourceRows.Add((rowNumber, values));
            }

            // One snapshot covers the whole paste, so a single undo removes all added resources
            // and reverts all updates.
            PushUndoSnapshot();
            int added = 0;
            var updatedResources = new List<ResourceRow>();
            foreach (var (_, values) in resourceRows)
            {
                // The cast cannot fail here because the validation loop only kept rows with a
                // non-blank string Description.
                string description = ((string)values[nameof(ResourceRow.Description)]!).Trim();
                string? unit = values.GetValueOrDefault(nameof(ResourceRow.Unit)) as string;
                // The search includes resources added earlier in this same paste. Two copied rows
                // with equal Description and Unit therefore add one resource and then update it,
                // and the message counts it as both added and updated.
                ResourceRow? resource = FindResourceForPaste(description, unit);
                if (resource is null)
                {
                    // A new resource gets a fresh 32-hex-digit id without hyphens, and every
                    // converted value, nulls included, is assigned.
                    resource = new ResourceRow { ResourceId = Guid.NewGuid().ToString("N") };
                    foreach (var (propertyName, value) in values)
                    {
                        typeof(ResourceRow).GetProperty(propertyName)!.SetValue(resource, value);
                    }
                    resources.Add(resource);
                    added++;
                }
                else
                {
                    // Values converted to null leave the existing property unchanged, so empty
                    // cells do not erase data already in the project.
                    foreach (var (propertyName, value) in values)
                    {
                        if (value is not null)
                            typeof(ResourceRow).GetProperty(propertyName)!.SetValue(resource, value);
                    }
                    // Keeps each resource once, so SynchronizeResource runs once per resource even
                    // when several rows match it.
                    if (!updatedResources.Contains(resource))
                        updatedResources.Add(resource);
                }
            }

            // Rows changed in place must be recalculated too.
            foreach (ResourceRow resource in updatedResources)
                SynchronizeResource(resource);

            // Refreshing the view re-applies filters and sort, which the hidden count below relies
            // on.
            changed = true;
            resourceView.Refresh();
            ResourcesGrid.Items.Refresh();
            UpdateMatrixSummary();

            // A pasted resource that does not survive the current filters and sort would
            // appear to do nothing; say so instead of leaving the grid looking unchanged.
            int hidden = resources.Skip(resources.Count - added).Concat(updatedResources).Distinct().Count(row => !resourceView.Contains(row));
            // Counts every resource in the project, not only the pasted ones, that
            // MatrixCalculator flags as a non-hourly Rent.
            int nonHourlyRents = resources.Count(row => MatrixCalculator.IsNonHourlyRent(row.ResourceType, row.Unit));
            string message = $"{added:N0} new resource(s) added and {updatedResources.Count:N0} existing resource(s) updated" +
                (updatedResources.Count > 0 ? " (Matrix recalculated)." : ".");
            if (unmatchedColumnCount > 0)
                message += $" {unmatchedColumnCount:N0} copied column(s) were not recognized and were ignored.";
            if (hidden > 0)
                message += $" {hidden:N0} resource(s) are hidden by the current filters or search: use Clear filters to see them.";
            if (nonHourlyRents > 0)
                message += $" Note: {nonHourlyRents:N0} Rent resource(s) are not in HR and cannot be added to Matrix.";
            message += " Save to keep the changes.";
            StatusText.Text = message;
            // The same summary goes to the status bar and to a dialog.
            MessageBox.Show(this, message, "Paste from Excel", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception exception)
        {
            // Errors from column mapping, conversion or validation arrive here.
            ShowPasteProblem("Nothing was changed. " + exception.Message);
        }
    }

    /// <summary>Matches a copied resource to an existing one so that copying an Excel sheet that
    /// contains resources already in the project updates them instead of adding duplicates.
    /// A row whose Unit is blank only matches by Description when the match is unambiguous.</summary>
    private ResourceRow? FindResourceForPaste(string description, string? unit)
    {
        // Descriptions match trimmed and case-insensitively. For example, with existing "Cement"
        // rows in "bag" and "kg", a pasted "cement" with Unit "KG " updates the kg row, while a
        // blank Unit finds two candidates and returns null, so a new resource is added.
        ResourceRow[] candidates = resources
            .Where(row => string.Equals(row.Description?.Trim(), description, StringComparison.OrdinalIgnoreCase))
            .ToArray();
        if (string.IsNullOrWhiteSpace(unit))
            return candidates.Length == 1 ? candidates[0] : null;
        return candidates.FirstOrDefault(row => string.Equals(row.Unit?.Trim(), unit.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The status bar gets a fixed prefix, while the dialog shows only the specific message.
    /// </summary>
    private void ShowPasteProblem(string message)
    {
        StatusText.Text = "Resources could not be pasted from Excel. " + message;
        MessageBox.Show(this, message, "Paste from Excel", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    private void MatrixGrid_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // The set names the Matrix fields passed to MoveEnterDown. When it marks the key handled,
        // the window is flagged as changed.
        MoveEnterDown(
            MatrixGrid,
            e,
            new HashSet<string>(StringComparer.Ordinal)
            {
                nameof(MatrixRow.Quantity),
                nameof(MatrixRow.HoursPerDay),
                nameof(MatrixRow.UnitsPerDay),
                nameof(MatrixRow.MinutesPerUnit),
                nameof(MatrixRow.Days),
                nameof(MatrixRow.Cost)
            },
            true);
        if (e.Handled)
        {
            changed = true;
            return;
        }

        // A plain Delete outside a text editor clears the selected Matrix cells. Inside a TextBox
        // it still deletes text.
        if (e.Key == Key.Delete
            && Keyboard.Modifiers == ModifierKeys.None
            && e.OriginalSource is not TextBox)
        {
            e.Handled = true;
            DeleteMatrixCells_Click(sender, e);
        }
    }

    private void ResourcesGrid_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Marking Enter handled during preview stops the DataGrid's own Enter handling while a
        // Resources cell editor is open.
        if (e.Key == Key.Enter && e.OriginalSource is TextBox)
            e.Handled = true;
    }

    private void MatrixWindow_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Only Ctrl+Z is taken, including with extra modifiers such as Shift. A TextBox outside
        // any DataGridCell keeps its own undo untouched.
        if (e.Key != Key.Z
            || (Keyboard.Modifiers & ModifierKeys.Control) != ModifierKeys.Control
            || (e.OriginalSource is TextBox editor && FindVisualAncestor<DataGridCell>(editor) is null))
        {
            return;
        }
        // In a cell editor, text-level undo runs first. The Matrix snapshot undo runs only when
        // the editor has nothing to undo or focus is not in a TextBox.
        if (e.OriginalSource is TextBox textBox && textBox.CanUndo)
        {
            e.Handled = true;
            textBox.Undo();
        }
        else
        {
            e.Handled = true;
            UndoMatrix_Click(sender, e);
        }
    }

    private void PasteMatrix_Click(object sender, RoutedEventArgs e)
    {
        if (readOnly)
        {
            StatusText.Text = "This project is read-only.";
            return;
        }
        // Matrix cells can be pasted only under a Base row whose trimmed Type is "P" in any case,
        // unless navigation is by resource.
        if (!navigationByResource && (activeBase is null || !string.Equals(activeBase.Type?.Trim(), "P", StringComparison.OrdinalIgnoreCase)))
        {
            StatusText.Text = "Select a Part (P) in Base before pasting Matrix cells.";
            return;
        }
        try
        {
            if (!CommitUpaEdits())
            {
                StatusText.Text = "Finish editing the current Matrix cell before pasting.";
                return;
            }
            List<string[]> rows;
            try
            {
                // The internal Matrix clipboard wins, then the custom Matrix format, then plain
                // text. ToArray copies each row so later changes to the pasted rows do not alter
                // the stored clipboard.
                if (hasMatrixCellClipboard)
                    rows = matrixClipboard!.Select(row => row.ToArray()).ToList();
                else
                {
                    var dataObject = Clipboard.GetDataObject();
                    string text = dataObject is not null && dataObject.GetDataPresent(MatrixClipboardFormat)
                        ? dataObject.GetData(MatrixClipboardFormat) as string ?? ""
                        : Clipboard.GetText();
                    rows = string.IsNullOrWhiteSpace(text)
                        ? []
                        : ResourceClipboard.ReadCells(text);
                }
            }
            catch
            {
                // Any clipboard read failure falls back to the internal clipboard, or to no rows.
                rows = matrixClipboard?.Select(row => row.ToArray()).ToList() ?? [];
            }
            if (rows.Count == 0)
            {
                StatusText.Text = "Copy Matrix cells or copy a range from Excel before pasting.";
                return;
            }
            // When PasteCopiedMatrixColumn returns false, the later paste modes are tried.
            if (hasMatrixCellClipboard && matrixCellClipboardColumn is not null && PasteCopiedMatrixColumn(rows))
                return;

            // Copied resources are re-added only when the clipboard is a single column that equals
            // their descriptions exactly and in order. For example, ids for A and B with rows
            // ["A"], ["B"] call AddResourceRows.
            if (copiedResourceIds.Count > 0 && rows.All(row => row.Length == 1))
            {
                var matchingResources = copiedResourceIds.Select(id => resources.FirstOrDefault(resource => resource.ResourceId == id)).Where(resource => resource is not null).Cast<ResourceRow>().ToArray();
                bool sameResources = matchingResources.Length == rows.Count &&
                    matchingResources.Select(resource => resource.Description ?? "").SequenceEqual(rows.Select(row => row[0]), StringComparer.Ordinal);
                if (sameResources)
                {
                    AddResourceRows(matchingResources);
                    return;
                }
            }

            // A range copied from Excel that lists resource descriptions is added to the Matrix rather
            // than pasted into a single cell.
            if (TryPasteResourceDescriptions(rows))
                return;

            // Targets are the selected Matrix cells, or the current cell when nothing is selected.
            var selectedCells = MatrixGrid.SelectedCells.Where(cell => cell.Item is MatrixRow).ToArray();
            if (selectedCells.Length == 0 && MatrixGrid.CurrentCell.Item is MatrixRow)
                selectedCells = [MatrixGrid.CurrentCell];
            bool compatibleCopiedCell = rows.All(row => row.Length == 1);
            bool sameMatrixColumn = selectedCells.Length > 1 &&
                selectedCells.All(cell => cell.Column.SortMemberPath == selectedCells[0].Column.SortMemberPath);
            // Fill mode needs a single-column copy and two or more selected cells in one column.
            // For example, one value with five cells writes it five times, and three values with
            // three cells are written one per cell.
            if (compatibleCopiedCell && sameMatrixColumn && (rows.Count == 1 || rows.Count == selectedCells.Length))
            {
                PushUndoSnapshot();
                string property = selectedCells[0].Column.SortMemberPath!;
                var visibleRows = matrixView.OfType<MatrixRow>().ToList();
                // Cells are ordered by their place in the filtered, sorted view so values follow
                // what is on screen rather than selection order. Cells not in the view go last.
                var visibleOrder = visibleRows.Select((row, index) => (row, index)).ToDictionary(pair => pair.row, pair => pair.index);
                var editableCells = selectedCells.OrderBy(cell => visibleOrder!.GetValueOrDefault(
                    (MatrixRow)cell.Item!,
                    int.MaxValue)).ToArray();
                for (int index = 0; index < editableCells.Length; index++)
                {
                    // Every target must be editable for its row's Resource Type.
                    if (editableCells[index].Item is not MatrixRow row || !CanEditMatrixField(row, property))
                        throw new InvalidDataException("The selected range includes a Matrix cell that cannot be edited for its Resource Type.");
                    SetMatrixCell(row, property, rows[rows.Count == 1 ? 0 : index][0]);
                }
                // Base rows that depend on the changed Matrix rows are recalculated before the
                // grids refresh.
                RecalculateAffectedBaseRows(editableCells.Select(cell => (MatrixRow)cell.Item!));
                changed = true;
                MatrixGrid.Items.Refresh();
                BaseGrid.Items.Refresh();
                UpdateMatrixSummary();
                StatusText.Text = $"Pasted into {editableCells.Length:N0} selected Matrix cell(s). Save Matrix to keep the changes.";
                return;
            }

            // Block mode writes the copied range down the visible rows and right across the
            // display-ordered columns, starting at the current cell.
            var current = MatrixGrid.CurrentItem as MatrixRow;
            var currentColumn = MatrixGrid.CurrentColumn;
            if (current is null || currentColumn is null)
            {
                StatusText.Text = "Select a Matrix cell or copy resources first.";
                return;
            }
            var visible = matrixView.OfType<MatrixRow>().ToList();
            int startRow = visible.IndexOf(current);
            var columns = MatrixGrid.Columns.OrderBy(column => column.DisplayIndex).ToArray();
            int startColumn = Array.IndexOf(columns, currentColumn);
            // All targets are collected and checked before the snapshot. A range that overruns the
            // rows or columns, or hits a non-editable cell, throws with nothing changed. For
            // example, 3-wide rows anchored at the second-to-last column throw.
            var updates = new List<(MatrixRow Row, string Property, string Value)>();
            for (int rowOffset = 0; rowOffset < rows.Count; rowOffset++)
            {
                if (startRow + rowOffset >= visible.Count)
                    throw new InvalidDataException("The pasted range extends beyond the displayed Matrix rows.");
                for (int columnOffset = 0; columnOffset < rows[rowOffset].Length; columnOffset++)
                {
                    if (startColumn + columnOffset >= columns.Length)
                        throw new InvalidDataException("The pasted range extends beyond the last Matrix column.");
                    string property = columns[startColumn + columnOffset].SortMemberPath!;
                    if (!CanEditMatrixField(visible[startRow + rowOffset], property))
                        throw new InvalidDataException("The pasted range includes a Matrix cell that cannot be edited for its Resource Type.");
                    updates.Add((visible[startRow + rowOffset], property, rows[rowOffset][columnOffset]));
                }
            }
            PushUndoSnapshot();
            foreach (var update in updates)
                SetMatrixCell(update.Row, update.Property, update.Value);
            RecalculateAffectedBaseRows(updates.Select(update => update.Row));
            changed = true;
            MatrixGrid.Items.Refresh();
            BaseGrid.Items.Refresh();
            UpdateMatrixSummary();
            // The message counts copied rows, not cells.
            StatusText.Text = $"Pasted {rows.Count} Matrix row(s). Save Matrix to keep the changes.";
        }
        catch (Exception exception)
        {
            // Matrix paste errors go only to the status bar, with no dialog, unlike the Resources
            // paste.
            StatusText.Text = "Matrix could not be pasted. " + exception.Message;
        }
    }
}
