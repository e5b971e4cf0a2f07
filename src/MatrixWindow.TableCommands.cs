/*
 * Implements the table commands of the matrix window's Base and Resource grids: pasting clipboard
 * cells, clearing, filling, renumbering Order, sorting and removing identical rows. The commands
 * that change data return early when readOnly is set or CommitUpaEdits fails, and push an undo
 * snapshot only once they know something will change. Cell values are read and written by
 * reflection, treating each column's SortMemberPath as a property name and converting text through
 * ConvertTableValue. Paste, clear, fill and renumber end in FinishTableChanges, which copies
 * edited fields onto matching matrix lines, recalculates the affected Base items and refreshes the
 * views.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace BrariTor;

public partial class MatrixWindow : Window
{
    private void PasteTable(DataGrid grid, bool append, bool itemList = false, string? forcedColumn = null)
    {
        if (readOnly || !CommitUpaEdits()) return;
        var cells = ResourceClipboard.ReadCells(Clipboard.GetText());
        if (cells.Count == 0 || cells.All(line => line.All(string.IsNullOrEmpty))) return;
        var columns = TableColumns(grid);
        if (itemList) columns = new[] { "Item", "Description", "Unit", "Quantity" }.Select(name => columns.First(column => column.SortMemberPath == name)).ToArray();
        // Appends and item lists start at the first column; otherwise pasting starts at the
        // current column, or at the column named by forcedColumn, and a failed lookup (-1) falls
        // back to 0.
        int columnStart = append || itemList ? 0 : Math.Max(0, Array.FindIndex(columns, column => forcedColumn is null ? ReferenceEquals(column, grid.CurrentColumn) : column.SortMemberPath == forcedColumn));
        var rows = grid.Items.Cast<object>().Where(row => row is BaseRow or ResourceRow).ToList();
        // If the current item is not a Base or Resource row, rowStart becomes rows.Count, so the
        // paste adds new rows instead of overwriting.
        int rowStart = append ? rows.Count : rows.IndexOf(grid.CurrentCell.Item); if (rowStart < 0) rowStart = rows.Count;
        List<(object Target, System.Reflection.PropertyInfo Property, object? Value)> updates = []; var added = new List<object>(); var newParts = new List<BaseRow>();
        var selectedCells = grid.SelectedCells.Where(cell => cell.Item is BaseRow or ResourceRow).ToArray();
        // A single copied value with several selected cells in one column is written into every
        // editable selected cell instead of pasting as a block.
        if (!append && forcedColumn is null && cells.Count == 1 && cells[0].Length == 1 && selectedCells.Length > 1 && selectedCells.All(cell => cell.Column == selectedCells[0].Column))
            foreach (var cell in selectedCells.Where(cell => !cell.Column.IsReadOnly)) updates.Add((cell.Item, cell.Item.GetType().GetProperty(cell.Column.SortMemberPath)!, ConvertTableValue(cell.Item, cell.Column.SortMemberPath!, cells[0][0])));
        else {
            // A first line whose first cell matches the start column's header, ignoring case, is
            // treated as a header line and dropped; single-cell lines are never dropped.
            if (cells[0].Length > 1 && string.Equals(cells[0][0], Convert.ToString(columns[columnStart].Header), StringComparison.OrdinalIgnoreCase)) cells.RemoveAt(0);
            for (int rowIndex = 0; rowIndex < cells.Count; rowIndex++)
            {
                object target;
                if (rowStart + rowIndex < rows.Count) target = rows[rowStart + rowIndex];
                else { target = ReferenceEquals(grid, BaseGrid) ? new BaseRow { RowId = Guid.NewGuid().ToString("N"), Type = "P", Order = NextBaseOrder(added.Count(item => item is BaseRow)) } : new ResourceRow { ResourceId = Guid.NewGuid().ToString("N"), ResourceType = "Materials" }; added.Add(target); }
                // Cells that would fall past the last column are ignored.
                for (int columnIndex = 0; columnIndex < cells[rowIndex].Length && columnStart + columnIndex < columns.Length; columnIndex++)
                {
                    var column = columns[columnStart + columnIndex];
                    if (!column.IsReadOnly) updates.Add((target, target.GetType().GetProperty(column.SortMemberPath!)!, ConvertTableValue(target, column.SortMemberPath!, cells[rowIndex][columnIndex])));
                }
                if (itemList && target is BaseRow part) newParts.Add(part);
            }
        }
        // Returning here means an empty or read-only paste leaves no undo step.
        if (updates.Count == 0) return;
        PushUndoSnapshot(); foreach (var update in updates) update.Property.SetValue(update.Target, update.Value);
        int headings = 0;
        foreach (var part in newParts)
        {
            // In an item list, a row with no Unit and no Quantity becomes a title (T) with an
            // uppercase description; other rows become parts (P) in sentence case, so " steel BEAM
            // " becomes "Steel beam".
            bool titleRow = string.IsNullOrWhiteSpace(part.Unit) && part.Quantity is null; part.Type = titleRow ? "T" : "P"; if (titleRow) headings++;
            string? text = part.Description?.Trim();
            if (!string.IsNullOrEmpty(text)) part.Description = titleRow ? text.ToUpper(CultureInfo.CurrentCulture) : char.ToUpper(text[0], CultureInfo.CurrentCulture) + text[1..].ToLower(CultureInfo.CurrentCulture);
        }
        // After an item-list paste that added rows, placeholder Base rows are removed when they
        // are blank or named "New Part" or "Title", have no item, unit or quantity, and no matrix
        // line refers to them.
        if (itemList && added.Count > 0)
            foreach (var row in baseRows.Where(row => !added.Contains(row) && string.IsNullOrWhiteSpace(row.Item) && (string.IsNullOrWhiteSpace(row.Description) || row.Description == "New Part" || row.Description == "Title") && string.IsNullOrWhiteSpace(row.Unit) && !row.Quantity.HasValue && !matrixRows.Any(line => line.BaseRowId == row.RowId)).ToArray())
                baseRows.Remove(row);
        // Added rows are numbered after the highest order among rows still in baseRows, so with a
        // maximum of 0007 they get 0008, 0009 and so on.
        if (itemList) { int next = baseRows.Select(row => int.TryParse(row.Order, out int order) ? order : 0).DefaultIfEmpty().Max(); foreach (var part in added.OfType<BaseRow>()) part.Order = (++next).ToString("D4", CultureInfo.InvariantCulture); }
        // New rows join the collections only after all values are set.
        foreach (var row in added) if (row is BaseRow part) baseRows.Add(part); else resources.Add((ResourceRow)row);
        FinishTableChanges(updates.Select(update => update.Target).Distinct());
        // If the active Base row was among the removed placeholders, the first part row, or null,
        // becomes active.
        if (itemList && activeBase is not null && !baseRows.Contains(activeBase)) RefreshActiveBase(baseRows.FirstOrDefault(row => row.Type?.Trim().Equals("P", StringComparison.OrdinalIgnoreCase) == true));
        if (itemList) StatusText.Text = $"Pasted {newParts.Count} rows: {newParts.Count - headings} parts (P) and {headings} titles (T, bold blue, UPPERCASE). Save UPA to keep them. Ctrl+Z undoes the operation.";
    }
    /// <summary>
    /// Non-numeric orders count as 0 and an empty list gives 0; orders "0003" and "abc" with offset
    /// 2 give "0006".
    /// </summary>
    private string NextBaseOrder(int offset = 0) => (baseRows.Select(row => int.TryParse(row.Order, out int order) ? order : 0).DefaultIfEmpty().Max() + offset + 1).ToString("D4", CultureInfo.InvariantCulture);
    private void FinishTableChanges(IEnumerable<object> rows)
    {
        var changedRows = rows.ToArray();
        // Resource ids are matched without regard to case; resources without an id cannot match
        // any matrix line and are left out.
        var changedResources = changedRows.OfType<ResourceRow>().Where(row => !string.IsNullOrEmpty(row.ResourceId)).ToDictionary(row => row.ResourceId!, StringComparer.OrdinalIgnoreCase);
        var changedBases = changedRows.OfType<BaseRow>().ToDictionary(row => row.RowId!);
        var affected = new HashSet<string>(StringComparer.Ordinal);
        foreach (var line in matrixRows)
        {
            // A changed resource marks the Base row of each matrix line that uses it, because that
            // line's cost feeds the Base item's totals.
            if (line.ResourceId is not null && changedResources.TryGetValue(line.ResourceId, out var resource)) { line.ResourceDescription = resource.Description; line.Unit = resource.Unit; line.ResourceType = resource.ResourceType; line.Cost = resource.Cost; if (line.BaseRowId is not null) affected.Add(line.BaseRowId); }
            if (line.BaseRowId is not null && changedBases.TryGetValue(line.BaseRowId, out var part)) { line.Item = part.Item; line.Order = part.Order; affected.Add(part.RowId!); }
        }
        // Only Base rows reached through a changed resource or a changed part are recalculated.
        foreach (var part in baseRows.Where(row => row.RowId is not null && affected.Contains(row.RowId))) MatrixCalculator.RecalculateItem(part, matrixRows, factors);
        changed = true; baseView.Refresh(); matrixView.Refresh(); resourceView.Refresh(); UpdateMatrixSummary();
        StatusText.Text = "Table changes applied. Save UPA to keep them. Ctrl+Z undoes the operation.";
    }
    private void ClearTableCells(DataGrid grid)
    {
        if (readOnly || !CommitUpaEdits()) return;
        // The Type column is never cleared; every other editable cell is set to null, and a column
        // without a matching property is skipped.
        var cells = grid.SelectedCells.Where(cell => cell.Item is BaseRow or ResourceRow && !cell.Column.IsReadOnly && cell.Column.SortMemberPath != "Type").ToArray();
        if (cells.Length == 0) return;
        PushUndoSnapshot();
        foreach (var cell in cells) cell.Item.GetType().GetProperty(cell.Column.SortMemberPath!)?.SetValue(cell.Item, null);
        FinishTableChanges(cells.Select(cell => cell.Item).Distinct());
    }
    private string? AskTableValue(string title)
    {
        // Builds a small modal dialog with a text box and an Apply button; the text is returned
        // only when Apply closes it.
        var input = new TextBox { Margin = new Thickness(12), MinWidth = 250 };
        var panel = new StackPanel();
        var dialog = new Window { Owner = this, Title = title, Content = panel, SizeToContent = SizeToContent.WidthAndHeight, WindowStartupLocation = WindowStartupLocation.CenterOwner, ResizeMode = ResizeMode.NoResize };
        var apply = new Button { Content = "Apply", IsDefault = true, Margin = new Thickness(12), Padding = new Thickness(12, 4, 12, 4) };
        // Setting DialogResult closes the modal dialog and makes ShowDialog return true; closing
        // it any other way yields null.
        apply.Click += (_, _) => dialog.DialogResult = true;
        panel.Children.Add(input); panel.Children.Add(apply);
        dialog.Loaded += (_, _) => input.Focus();
        return dialog.ShowDialog() == true ? input.Text : null;
    }
    private void FillTableCells(DataGrid grid)
    {
        if (readOnly || !CommitUpaEdits()) return;
        // Pressing Apply with empty text still fills, passing "" to ConvertTableValue; only a
        // cancelled dialog aborts.
        var value = AskTableValue("Fill selected cells with"); if (value is null) return;
        var updates = grid.SelectedCells.Where(cell => cell.Item is BaseRow or ResourceRow && !cell.Column.IsReadOnly)
            .Select(cell => (cell.Item, Property: cell.Item.GetType().GetProperty(cell.Column.SortMemberPath!)!, Value: ConvertTableValue(cell.Item, cell.Column.SortMemberPath!, value)))
            .ToArray();
        if (updates.Length == 0) return; PushUndoSnapshot();
        foreach (var update in updates) update.Property.SetValue(update.Item, update.Value);
        FinishTableChanges(updates.Select(update => update.Item).Distinct());
    }
    private void FillBaseOrder()
    {
        if (readOnly || !CommitUpaEdits()) return;
        var selected = SelectedTableRows<BaseRow>(BaseGrid).ToHashSet();
        // Rows are renumbered in the view's current display order, not in the order they were
        // selected.
        var rows = baseView.OfType<BaseRow>().Where(selected.Contains).ToArray();
        string? first = AskTableValue("Starting Order (1–9999)"); if (first is null) return;
        // The last assigned order must stay at or below 9999: starting at 9998 with three rows
        // would reach 10000 and is rejected.
        if (!int.TryParse(first, out int start) || start < 1 || start + rows.Length - 1 > 9999) throw new InvalidOperationException("Order must be between 0001 and 9999.");
        PushUndoSnapshot();
        for (int index = 0; index < rows.Length; index++) rows[index].Order = (start + index).ToString("D4");
        FinishTableChanges(rows);
    }
    private void SortTable(DataGrid grid, ListSortDirection direction)
    {
        // Sorting changes only the view, so it is allowed in read-only mode and pushes no undo
        // snapshot.
        if (!CommitUpaEdits() || grid.CurrentColumn is null) return;
        var view = ReferenceEquals(grid, BaseGrid) ? baseView : resourceView;
        view.SortDescriptions.Clear(); view.SortDescriptions.Add(new SortDescription(grid.CurrentColumn.SortMemberPath, direction));
        // Only the sorted column shows a sort arrow; the others are reset.
        foreach (var column in grid.Columns) column.SortDirection = ReferenceEquals(column, grid.CurrentColumn) ? direction : null;
    }
    private void RemoveTableDuplicates(DataGrid grid)
    {
        if (readOnly || !CommitUpaEdits()) return;
        var columns = TableColumns(grid);
        // Rows are grouped by the text their visible column values would produce when copied, so
        // only rows equal in every column count as identical; the first in each group is kept.
        var duplicates = grid.Items.Cast<object>().Where(row => row is BaseRow or ResourceRow).ToArray()
            .GroupBy(row => ResourceClipboard.WriteCells([columns.Select(column => Convert.ToString(row.GetType().GetProperty(column.SortMemberPath!)?.GetValue(row), CultureInfo.InvariantCulture) ?? "")]))
            .SelectMany(group => group.Skip(1).Select(row => (Duplicate: row, Original: group.First()))).ToArray();
        if (duplicates.Length == 0) { StatusText.Text = "No identical rows found."; return; }
        PushUndoSnapshot();
        foreach (var pair in duplicates)
        {
            if (pair.Duplicate is ResourceRow used && pair.Original is ResourceRow original)
            {
                // A duplicate resource is merged: matrix lines are pointed at the kept resource,
                // and a "*" in Use carries over before the duplicate is removed.
                foreach (var line in matrixRows.Where(line => line.ResourceId == used.ResourceId)) line.ResourceId = original.ResourceId;
                if (used.Use == "*") original.Use = "*"; resources.Remove(used);
            }
            else if (pair.Duplicate is BaseRow part && !matrixRows.Any(line => line.BaseRowId == part.RowId)) baseRows.Remove(part);
        }
        // No item is recalculated here, because merged resources are identical in every visible
        // field.
        changed = true; baseView.Refresh(); resourceView.Refresh(); matrixView.Refresh(); UpdateMatrixSummary();
        StatusText.Text = "Removed unused identical Base rows or merged duplicate Resources. Ctrl+Z undoes the operation.";
    }
}
