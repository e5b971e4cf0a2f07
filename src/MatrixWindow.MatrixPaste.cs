/*
 * Pastes clipboard text into the Matrix grid in one of two forms. The first form is one column of
 * cell values copied from the Matrix. The second is lines of resource descriptions that become new
 * resource lines for the active Part. PasteCopiedMatrixColumn checks the copied column and picks
 * destination cells in view order. It checks every destination before any write, takes one undo
 * snapshot, writes through SetMatrixCell, then recalculates and refreshes the grids.
 * TryPasteResourceDescriptions matches each line to exactly one resource by description and passes
 * the matches to AddResourceRows, which appends rows and rolls them back if anything throws. Both
 * paste methods return false for input that does not fit their shape, and true once handled, even
 * when they only report a problem in StatusText.
 */
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace BrariTor;

public partial class MatrixWindow : Window
{
    private bool PasteCopiedMatrixColumn(IReadOnlyList<string[]> values)
    {
        // Each pasted line must be a single cell, so a 3x1 block passes and a 2x2 block is
        // declined.
        if (values.Count == 0 || values.Any(row => row.Length != 1))
        {
            return false;
        }

        // A copied Resource Description column is declined rather than written, because
        // SetMatrixCell only writes the numeric fields listed in IsEditableProperty.
        if (string.Equals(matrixCellClipboardColumn, nameof(MatrixRow.ResourceDescription), StringComparison.Ordinal))
        {
            return false;
        }

        // In Part navigation a Part must be active, and if the copy recorded its Part, that same
        // Part must be active; in resource navigation this check is skipped.
        if (!navigationByResource && (activeBase is null || (matrixCellClipboardBaseRowId is not null && !string.Equals(matrixCellClipboardBaseRowId, activeBase.RowId, StringComparison.Ordinal))))
        {
            StatusText.Text = "Copied Matrix cells can be pasted only into the same Part and column. Use Paste Rows to copy resources to another Part.";
            return true;
        }

        // Only real MatrixRow items count. With nothing selected, the current cell stands in as
        // the sole destination.
        var selectedCells = MatrixGrid.SelectedCells.Where(cell => cell.Item is MatrixRow).ToArray();
        if (selectedCells.Length == 0 && MatrixGrid.CurrentCell.Item is MatrixRow)
        {
            selectedCells = [MatrixGrid.CurrentCell];
        }

        if (selectedCells.Length == 0)
        {
            StatusText.Text = "Select destination cells in the copied Matrix column.";
            return true;
        }

        // The same Part rule applies to each destination row, since a selection can include rows
        // of several Parts.
        if (!navigationByResource && matrixCellClipboardBaseRowId is not null && selectedCells.Any(cell => ((MatrixRow)cell.Item).BaseRowId != matrixCellClipboardBaseRowId))
        {
            StatusText.Text = "Copied cells can be pasted only within the same Part. Use Paste Rows to copy complete resource rows between Parts.";
            return true;
        }

        var property = matrixCellClipboardColumn!;
        var oneColumnSelection = selectedCells.All(cell => string.Equals(cell.Column.SortMemberPath, property, StringComparison.Ordinal));
        // Maps each row to its position in the current view, so cells are filled top to bottom
        // however they were clicked. Rows not found sort last via int.MaxValue.
        var rowOrder = matrixView.OfType<MatrixRow>().Select((row, index) => (row, index)).ToDictionary(pair => pair.row, pair => pair.index);
        var orderedCells = selectedCells.OrderBy(cell => rowOrder.GetValueOrDefault((MatrixRow)cell.Item, int.MaxValue)).ToList();

        // In resource navigation, one Days value pasted into one Days cell fills every visible row
        // whose Days is null or zero. For example, rows with Days 5, null and 0 give two
        // destinations.
        if (navigationByResource && oneColumnSelection && selectedCells.Length == 1 && values.Count == 1 && string.Equals(property, nameof(MatrixRow.Days), StringComparison.Ordinal))
        {
            orderedCells = matrixView.OfType<MatrixRow>().Where(row => !row.Days.HasValue || row.Days.Value == 0m).Select(row => new DataGridCellInfo(row, selectedCells[0].Column)).ToList();
        }

        // One anchor cell with several values fills downward. With 6 rows, an anchor at index 2
        // and 3 values takes rows 2 to 4, while 5 values would need up to index 6 and are refused.
        if (oneColumnSelection && selectedCells.Length == 1 && values.Count > 1 && selectedCells[0].Item is MatrixRow firstRow)
        {
            var rows = matrixView.OfType<MatrixRow>().ToList();
            var first = rows.IndexOf(firstRow);
            if (first < 0 || first + values.Count > rows.Count)
            {
                StatusText.Text = "The copied values extend beyond the rows in this Part.";
                return true;
            }

            orderedCells = rows.Skip(first).Take(values.Count).Select(row => new DataGridCellInfo(row, selectedCells[0].Column)).ToList();
        }

        // Several selected cells that reach outside the copied column are refused outright.
        if (!oneColumnSelection && selectedCells.Length > 1)
        {
            StatusText.Text = "Select cells only in the same column that was copied.";
            return true;
        }

        // A single selected cell outside the copied column falls back to the grid's current cell,
        // which must itself be in the copied column and then acts as the anchor.
        if (!oneColumnSelection)
        {
            var current = MatrixGrid.CurrentCell;
            if (current.Item is not MatrixRow currentRow || current.Column is null || !string.Equals(current.Column.SortMemberPath, property, StringComparison.Ordinal))
            {
                StatusText.Text = "Select a destination cell in the same column that was copied.";
                return true;
            }

            if (values.Count == 1)
            {
                orderedCells = [current];
            }
            else
            {
                var rows = matrixView.OfType<MatrixRow>().ToList();
                var first = rows.IndexOf(currentRow);
                if (first < 0 || first + values.Count > rows.Count)
                {
                    StatusText.Text = "The copied values extend beyond the rows in this Part.";
                    return true;
                }

                orderedCells = rows.Skip(first).Take(values.Count).Select(row => new DataGridCellInfo(row, current.Column)).ToList();
            }
        }

        // One value is copied into every destination; otherwise counts must match exactly, so 3
        // values with 4 cells is refused.
        if (values.Count != 1 && values.Count != orderedCells.Count)
        {
            StatusText.Text = $"Select one destination cell to fill, or select exactly {values.Count:N0} cells in the copied column.";
            return true;
        }

        // Every destination is checked before anything is written, so one non-editable cell leaves
        // all rows untouched.
        var updates = new List<(MatrixRow Row, string Value)>(orderedCells.Count);
        for (var index = 0; index < orderedCells.Count; index++)
        {
            if (orderedCells[index].Item is not MatrixRow row || !CanEditMatrixField(row, property))
            {
                StatusText.Text = "The destination selection contains a cell that cannot be edited for its Resource Type.";
                return true;
            }

            // With a single value index 0 is reused for every cell; otherwise the i-th value goes
            // to the i-th ordered cell.
            updates.Add((row, values[values.Count == 1 ? 0 : index][0]));
        }

        // One snapshot before the loop lets a single undo revert the whole paste.
        PushUndoSnapshot();
        foreach (var update in updates)
        {
            SetMatrixCell(update.Row, property, update.Value);
        }

        // Only the Parts owning the changed rows are recalculated before the grids and summary are
        // refreshed.
        RecalculateAffectedBaseRows(updates.Select(update => update.Row));
        changed = true;
        MatrixGrid.Items.Refresh();
        BaseGrid.Items.Refresh();
        UpdateMatrixSummary();
        StatusText.Text = navigationByResource && property == nameof(MatrixRow.Days) && values.Count == 1
            ? $"Copied the reference Days value into {updates.Count:N0} blank/zero assignment(s) for this visible resource. Review Total Days, then press Enter in Required Days. Save UPA to keep the changes."
            : $"Pasted values into {updates.Count:N0} cell(s) in the copied column. Save Matrix to keep the changes.";
        return true;
    }

    /// <summary>
    /// Writes one field from clipboard text. Names outside the editable list are ignored without
    /// error.
    /// </summary>
    private void SetMatrixCell(MatrixRow row, string property, string value)
    {
        if (!IsEditableProperty(property))
        {
            return;
        }

        // The null-forgiving lookup relies on IsEditableProperty naming only properties of
        // MatrixRow.
        var target = typeof(MatrixRow).GetProperty(property)!;
        var converted = ResourceClipboard.ConvertCell(value, target, property, 1, TableTypes.ResourceTypes);
        // Negative decimals throw InvalidDataException before the value is set. Non-decimal
        // results are not range-checked here.
        if (converted is decimal decimalValue && decimalValue < 0m)
        {
            throw new InvalidDataException(property + " must be zero or positive.");
        }

        target.SetValue(row, converted);
        MatrixCalculator.PrepareEditedField(row, property);
        // A Cost edit also updates the matching resource and re-applies that cost by resource id.
        // When no resource matches, only this row changes.
        if (property == nameof(MatrixRow.Cost))
        {
            var resource = resources.FirstOrDefault(item => item.ResourceId == row.ResourceId);
            if (resource is not null)
            {
                resource.Cost = row.Cost;
                RecalculateResourceCost(row.ResourceId, row.Cost);
            }
        }
    }


    private static bool IsEditableProperty(string property) => property is nameof(MatrixRow.Quantity) or nameof(MatrixRow.HoursPerDay) or nameof(MatrixRow.UnitsPerDay) or nameof(MatrixRow.MinutesPerUnit) or nameof(MatrixRow.Days) or nameof(MatrixRow.Cost);

    /// <summary>
    /// Declines empty input, lines with more than one cell and blank lines.
    /// </summary>
    private bool TryPasteResourceDescriptions(IReadOnlyList<string[]> values)
    {
        if (values.Count == 0 || values.Any(row => row.Length != 1 || string.IsNullOrWhiteSpace(row[0])))
        {
            return false;
        }

        // Groups resources by normalized description, ignoring case, so "Steel  Bar" and "steel
        // bar" share one key and would count as ambiguous.
        var resourcesByDescription = resources
            .Where(resource => !string.IsNullOrWhiteSpace(resource.Description))
            .GroupBy(resource => NormalizeDescription(resource.Description), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.ToArray(), StringComparer.OrdinalIgnoreCase);

        var selected = new List<ResourceRow>(values.Count);
        var missing = new List<string>();
        foreach (var line in values)
        {
            var key = NormalizeDescription(line[0]);
            // Unknown descriptions are collected so all of them can be reported together, but an
            // ambiguous one stops the paste at once.
            if (!resourcesByDescription.TryGetValue(key, out var matches))
            {
                missing.Add(line[0].Trim());
            }
            else if (matches.Length != 1)
            {
                StatusText.Text = $"The resource description '{line[0].Trim()}' matches more than one row in Resources. Use the resource list to choose the correct one.";
                return true;
            }
            else
            {
                selected.Add(matches[0]);
            }
        }

        if (missing.Count > 0)
        {
            // Only reached when some line was not found. If every line parses as a number in the
            // current or invariant culture, the lines are treated as values and declined rather
            // than reported as missing descriptions.
            var isValueRange = values.All(row => ResourceClipboard.TryReadDecimal(row[0].Trim(), System.Globalization.CultureInfo.CurrentCulture, out _) || ResourceClipboard.TryReadDecimal(row[0].Trim(), System.Globalization.CultureInfo.InvariantCulture, out _));
            if (isValueRange)
            {
                return false;
            }

            // The message names at most the first three missing descriptions.
            var example = string.Join("; ", missing.Take(3));
            StatusText.Text = $"Could not find {missing.Count:N0} pasted description(s) in Resources ({example}). Add or correct the resource first.";
            return true;
        }

        AddResourceRows(selected);
        return true;
    }

    /// <summary>
    /// Splitting with a null separator splits on any whitespace, so "  Steel \t bar " becomes
    /// "Steel bar".
    /// </summary>
    private static string NormalizeDescription(string value) => string.Join(" ", value.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));

    /// <summary>
    /// Adds one Matrix line per resource to the active Part, which must have type P and be
    /// editable. The whole batch is rejected if any resource is a non-hourly rent.
    /// </summary>
    private void AddResourceRows(IReadOnlyCollection<ResourceRow> selected)
    {
        if (readOnly || activeBase is null || !string.Equals(activeBase.Type?.Trim(), "P", StringComparison.OrdinalIgnoreCase))
        {
            StatusText.Text = "Select a Part (P) in Base before assigning Resources.";
            return;
        }

        if (selected.Any(resource => MatrixCalculator.IsNonHourlyRent(resource.ResourceType, resource.Unit)))
        {
            StatusText.Text = MatrixCalculator.HourlyRentRequired;
            return;
        }

        // Undo count, changed flag and each resource's Use are saved first so a failure can
        // restore them.
        var beforeCount = undoHistory.Count;
        var wasChanged = changed;
        var oldUse = selected.Select(resource => (resource, resource.Use)).ToArray();
        var added = new List<MatrixRow>(selected.Count);
        PushUndoSnapshot();
        try
        {
            // New lines continue after the Part's highest LineOrder. A Part with no lines starts
            // at 0, so its first new line gets 1.
            var nextLine = matrixRows.Where(row => row.BaseRowId == activeBase.RowId).Select(row => row.LineOrder).DefaultIfEmpty(0).Max();
            foreach (var resource in selected)
            {
                resource.Use = "*";
                // Days is copied from the Part only for LABOR, EQUIPMENTS and RENTAL types; other
                // types start with null Days.
                var row = new MatrixRow
                {
                    RowId = Guid.NewGuid().ToString("N"), BaseRowId = activeBase.RowId, LineOrder = ++nextLine, Order = activeBase.Order,
                    Item = activeBase.Item, ResourceId = resource.ResourceId, ResourceDescription = resource.Description,
                    Unit = resource.Unit, ResourceType = resource.ResourceType, Cost = resource.Cost,
                    Days = MatrixCalculator.NormalizeResourceType(resource.ResourceType) is "LABOR" or "EQUIPMENTS" or "RENTAL" ? activeBase.Days : null
                };
                matrixRows.Add(row);
                added.Add(row);
            }

            RecalculateActiveItem(null, null);
            changed = true;
            MatrixGrid.Items.Refresh();
            BaseGrid.Items.Refresh();
            ResourcesGrid.Items.Refresh();
            UpdateMatrixSummary();
            StatusText.Text = $"Added {selected.Count} resource line(s) to Item {activeBase.Item}. Matrix and Base updated; save UPA to keep the changes.";
        }
        catch (Exception exception)
        {
            // Rollback removes the added rows, restores Use values, drops the snapshot pushed
            // above and restores the changed flag.
            foreach (var row in added)
            {
                matrixRows.Remove(row);
            }

            foreach (var item in oldUse)
            {
                item.resource.Use = item.Use;
            }

            if (undoHistory.Count > beforeCount)
            {
                undoHistory.RemoveAt(undoHistory.Count - 1);
            }

            changed = wasChanged;
            // Recalculates with the rows removed. Errors here are swallowed so that the original
            // exception message is what reaches the status bar.
            try
            {
                MatrixCalculator.RecalculateItem(activeBase, matrixRows, factors, null, null);
                ParetoCalculator.ApplyToBaseRows(baseRows);
            }
            catch { }
            MatrixGrid.Items.Refresh();
            BaseGrid.Items.Refresh();
            ResourcesGrid.Items.Refresh();
            UpdateMatrixSummary();
            StatusText.Text = "Could not add the selected resource(s). No partial rows were kept. Details: " + exception.Message;
        }
    }
}
