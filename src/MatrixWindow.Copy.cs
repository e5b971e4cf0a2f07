/*
 * Copy and paste handlers for the Matrix, Base and Resources grids, all reporting through
 * StatusText. Matrix cell copy turns the selected cells into a text grid, stores it in
 * matrixClipboard with column and base-row hints, snapshots the touched rows into
 * matrixRowClipboard, and writes the text to the system clipboard. Row paste clones
 * matrixRowClipboard into the active Part with fresh ids and line orders, then recalculates.
 * Table-row and description copies reset the Matrix cell clipboard state, and the header alias map
 * links spreadsheet headings to ResourceRow properties.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace BrariTor;

public partial class MatrixWindow : Window
{
    private void CopyMatrix_Click(object sender, RoutedEventArgs e)
    {
        // Copying may be blocked for the session; the lambda lets DenyCopy show its reason in the
        // status bar.
        if (ProjectSession.DenyCopy(message => StatusText.Text = message))
            return;

        // Only cells whose item is a MatrixRow count, which excludes placeholder rows such as the
        // grid's new-item row; with none selected, the current cell is used instead.
        var selectedCells = MatrixGrid.SelectedCells.Where(cell => cell.Item is MatrixRow).ToArray();
        if (selectedCells.Length == 0 && MatrixGrid.CurrentCell.Item is MatrixRow)
            selectedCells = [MatrixGrid.CurrentCell];

        if (selectedCells.Length == 0)
        {
            StatusText.Text = "Select Matrix cells to copy.";
            return;
        }
        // A cell still in edit mode would otherwise be copied with its old value.
        if (!CommitMatrixEditIfNeeded())
        {
            StatusText.Text = "Finish editing the current Matrix cell before copying.";
            return;
        }

        // Reads the property named by the column's SortMemberPath through reflection; a column
        // with no path, or a path that is not a MatrixRow property, gives "", and values are
        // formatted with the current culture.
        static string CellText(DataGridCellInfo cell) =>
            Convert.ToString(typeof(MatrixRow).GetProperty(cell.Column.SortMemberPath ?? "")?.GetValue(cell.Item),
                CultureInfo.CurrentCulture) ?? "";

        try
        {
            // Maps each row to its position in the sorted and filtered view, so the copy follows
            // screen order rather than storage order; a selected row missing from the view makes
            // the lookup throw, which the outer catch reports.
            var rowOrder = matrixView.OfType<MatrixRow>()
                .Select((row, index) => (row, index))
                .ToDictionary(pair => pair.row, pair => pair.index);
            // DisplayIndex is used so columns the user has reordered are copied in their on-screen
            // order.
            var positions = selectedCells
                .Select(cell => (Row: rowOrder[(MatrixRow)cell.Item], Column: cell.Column.DisplayIndex, Cell: cell))
                .ToArray();
            int firstRow = positions.Min(position => position.Row);
            int lastRow = positions.Max(position => position.Row);
            int firstColumn = positions.Min(position => position.Column);
            int lastColumn = positions.Max(position => position.Column);
            var cellsByPosition = positions.ToDictionary(position => (position.Row, position.Column), position => position.Cell);

            var values = new List<string[]>();
            // A single-column selection is packed with no gaps: cells in view rows 2, 5 and 9 of
            // one column become three lines, not eight.
            bool singleColumn = positions.All(position => position.Column == firstColumn);
            if (singleColumn)
            {
                foreach (var position in positions.OrderBy(position => position.Row))
                    values.Add([CellText(position.Cell)]);
            }
            else
            {
                // Otherwise the bounding rectangle is filled and unselected positions become "":
                // cells at (0,1) and (2,3) give 3 rows of 3 values, 7 of them blank.
                for (int row = firstRow; row <= lastRow; row++)
                {
                    var line = new List<string>();
                    for (int column = firstColumn; column <= lastColumn; column++)
                        line.Add(cellsByPosition.TryGetValue((row, column), out var cell) ? CellText(cell) : "");
                    values.Add(line.ToArray());
                }
            }

            matrixClipboard = values.Select(row => row.ToArray()).ToList();
            hasMatrixCellClipboard = true;
            // The source property is remembered only for a single-column copy; any other shape
            // stores null.
            matrixCellClipboardColumn = singleColumn ? positions[0].Cell.Column.SortMemberPath : null;
            // The base row is remembered only when all copied cells share one BaseRowId under
            // ordinal comparison; mixed rows store null.
            matrixCellClipboardBaseRowId = positions
                .Select(position => ((MatrixRow)position.Cell.Item).BaseRowId)
                .Distinct(StringComparer.Ordinal)
                .Count() == 1
                ? ((MatrixRow)positions[0].Cell.Item).BaseRowId
                : null;

            // The whole rows behind the copied cells are also snapshotted, in view order, so Paste
            // Rows works after a cell copy too.
            var selectedRows = selectedCells.Select(cell => cell.Item).OfType<MatrixRow>().ToHashSet();
            matrixRowClipboard = matrixView.OfType<MatrixRow>()
                .Where(selectedRows.Contains)
                .Select(row => row.Copy())
                .ToList();
            // Clears any earlier resource-description copy so its ids no longer go with the new
            // clipboard content.
            copiedResourceIds.Clear();

            // System clipboard errors are swallowed; the in-window clipboards are already filled,
            // so the status still reports success.
            try
            {
                var text = ResourceClipboard.WriteCells(values);
                var data = new DataObject();
                // The private format lets this window recognise its own data, while plain text
                // serves other applications.
                data.SetData(MatrixClipboardFormat, text);
                data.SetText(text);
                // Passing true asks the clipboard to keep the data after the application exits.
                Clipboard.SetDataObject(data, true);
            }
            catch
            {
            }

            StatusText.Text = $"Copied {selectedCells.Length:N0} Matrix cell(s). Use Paste Cells for values or Paste Rows for complete resource rows.";
        }
        catch (Exception ex)
        {
            StatusText.Text = "Matrix cells could not be copied. " + ex.Message;
        }
    }

    /// <summary>
    /// Any selected cell selects its whole row; rows are taken in view order and copied with
    /// Copy(), and the system clipboard is left untouched.
    /// </summary>
    private void CopyMatrixRows_Click(object sender, RoutedEventArgs e)
    {
        if (!CommitMatrixEditIfNeeded())
        {
            StatusText.Text = "Finish editing the current Matrix cell before copying resource rows.";
            return;
        }

        var selectedRows = MatrixGrid.SelectedCells.Select(cell => cell.Item).OfType<MatrixRow>().ToHashSet();
        if (selectedRows.Count == 0 && MatrixGrid.CurrentCell.Item is MatrixRow currentRow)
            selectedRows.Add(currentRow);

        matrixRowClipboard = matrixView.OfType<MatrixRow>()
            .Where(selectedRows.Contains)
            .Select(row => row.Copy())
            .ToList();
        if (matrixRowClipboard.Count == 0)
        {
            StatusText.Text = "Select one or more complete Matrix resource rows to copy.";
            return;
        }

        StatusText.Text = $"Copied {matrixRowClipboard.Count:N0} complete Matrix resource row(s). Select any destination Part, then choose Paste Rows.";
    }

    private void PasteMatrixRows_Click(object sender, RoutedEventArgs e) => PasteMatrixRowsToActivePart();

    /// <summary>
    /// Guards run in order: read-only, pending edits, navigation mode, an empty clipboard, a
    /// destination that is not a Part, then non-hourly rent rows; the undo snapshot is pushed only
    /// once every guard passes, so a rejected paste leaves no undo entry.
    /// </summary>
    private void PasteMatrixRowsToActivePart()
    {
        if (readOnly)
        {
            StatusText.Text = "This project is read-only.";
            return;
        }
        if (!CommitUpaEdits()) return;
        if (navigationByResource)
        {
            StatusText.Text = "Switch to Navigator by Item and select a destination Part before pasting Matrix rows.";
            return;
        }

        if (matrixRowClipboard.Count == 0)
        {
            StatusText.Text = "Copy complete Matrix resource rows first.";
            return;
        }
        // The Type check trims and ignores case, so " p" counts as a Part.
        if (activeBase is null || !string.Equals(activeBase.Type?.Trim(), "P", StringComparison.OrdinalIgnoreCase))
        {
            StatusText.Text = "Select a Part (P) in Base as the destination for the copied Matrix rows.";
            return;
        }
        if (matrixRowClipboard.Any(row => MatrixCalculator.IsNonHourlyRent(row.ResourceType, row.Unit)))
        {
            StatusText.Text = MatrixCalculator.HourlyRentRequired;
            return;
        }

        PushUndoSnapshot();
        // Starts after the highest LineOrder already in the Part, or 0 when it has none: existing
        // orders 1, 2 and 5 make pasted rows 6, 7 and so on.
        int nextLine = matrixRows.Where(row => row.BaseRowId == activeBase.RowId).Select(row => row.LineOrder).DefaultIfEmpty().Max();
        foreach (var source in matrixRowClipboard)
        {
            var resourceType = MatrixCalculator.NormalizeResourceType(source.ResourceType);
            // Equipment and rental rows take Days from the destination Part; every other type
            // keeps the source row's Days.
            bool usesItemDays = resourceType == "EQUIPMENTS" || resourceType == "RENTAL";
            matrixRows.Add(new MatrixRow
            {
                RowId = Guid.NewGuid().ToString("N"),
                BaseRowId = activeBase.RowId,
                LineOrder = ++nextLine,
                Order = activeBase.Order,
                Item = activeBase.Item,
                ResourceId = source.ResourceId,
                Quantity = source.Quantity,
                ResourceDescription = source.ResourceDescription,
                Unit = source.Unit,
                ResourceType = source.ResourceType,
                HoursPerDay = source.HoursPerDay,
                UnitsPerDay = source.UnitsPerDay,
                MinutesPerUnit = source.MinutesPerUnit,
                Days = usesItemDays ? activeBase.Days : source.Days,
                Cost = source.Cost
            });
        }

        // Recalculation runs before the grids refresh, so the refreshed rows show the new totals.
        RecalculateActiveItem(null, null);
        changed = true;
        MatrixGrid.Items.Refresh();
        BaseGrid.Items.Refresh();
        UpdateMatrixSummary();
        StatusText.Text = $"Pasted {matrixRowClipboard.Count:N0} Matrix resource row(s) into Part {activeBase.Item}. Recalculated; save Matrix to keep the changes.";
    }

    private void CopyBaseRows_Click(object sender, RoutedEventArgs e)
    {
        var selectedSet = SelectedTableRows<BaseRow>(BaseGrid).ToHashSet();
        // Falls back to the current Base row when nothing is selected; rows are then ordered as
        // the view shows them.
        if (selectedSet.Count == 0 && BaseGrid.CurrentItem is BaseRow current) selectedSet.Add(current);
        BaseRow[] rows = baseView.Cast<BaseRow>().Where(selectedSet.Contains).ToArray();
        CopyVisibleRows(BaseGrid, rows);
    }

    private void CopyResources_Click(object sender, RoutedEventArgs e)
    {
        if (!CommitUpaEdits()) return;
        // Unlike Base copy there is no current-row fallback; with no selection CopyVisibleRows
        // returns without a message.
        var selectedSet = SelectedTableRows<ResourceRow>(ResourcesGrid).ToHashSet();
        ResourceRow[] rows = resourceView.OfType<ResourceRow>().Where(selectedSet.Contains).ToArray();
        CopyVisibleRows(ResourcesGrid, rows);
    }

    /// <summary>
    /// Resets the Matrix cell clipboard state but keeps matrixRowClipboard; columns with no
    /// SortMemberPath are skipped and the rest follow display order, giving one text line per row.
    /// </summary>
    private void CopyVisibleRows<T>(DataGrid grid, IReadOnlyCollection<T> rows)
    {
        if (ProjectSession.DenyCopy(message => StatusText.Text = message)) return;
        if (rows.Count == 0) return;
        matrixClipboard?.Clear();
        hasMatrixCellClipboard = false;
        matrixCellClipboardColumn = null;
        matrixCellClipboardBaseRowId = null;
        DataGridColumn[] columns = grid.Columns
            .OrderBy(column => column.DisplayIndex)
            .Where(column => !string.IsNullOrWhiteSpace(column.SortMemberPath))
            .ToArray();
        try
        {
            Clipboard.SetText(ResourceClipboard.WriteCells(rows.Select(row => columns.Select(column => ColumnText(row, column.SortMemberPath)).ToArray())));
            StatusText.Text = $"Copied {rows.Count:N0} selected table row(s).";
        }
        catch (Exception ex)
        {
            StatusText.Text = "Selected rows could not be copied. " + ex.Message;
        }
    }

    /// <summary>
    /// Records the copied ResourceIds in view order, matching the text lines one for one; a null
    /// description is copied as "".
    /// </summary>
    private void CopyResourceDescriptions_Click(object sender, RoutedEventArgs e)
    {
        if (ProjectSession.DenyCopy(message => StatusText.Text = message)) return;
        if (!CommitUpaEdits()) return;
        var selectedSet = SelectedTableRows<ResourceRow>(ResourcesGrid).ToHashSet();
        ResourceRow[] rows = resourceView.OfType<ResourceRow>().Where(selectedSet.Contains).ToArray();
        if (rows.Length == 0) return;
        matrixClipboard?.Clear();
        hasMatrixCellClipboard = false;
        matrixCellClipboardColumn = null;
        matrixCellClipboardBaseRowId = null;
        copiedResourceIds.Clear();
        copiedResourceIds.AddRange(rows.Select(resource => resource.ResourceId));
        try
        {
            Clipboard.SetText(ResourceClipboard.WriteCells(rows.Select(resource => new[] { resource.Description ?? "" })));
            StatusText.Text = $"Copied {rows.Length} resource description(s). Select the target Base item and paste in Matrix.";
        }
        catch (Exception ex)
        {
            StatusText.Text = "Resource descriptions could not be copied. " + ex.Message;
        }
    }

    /// <summary>
    /// Keys are stored in ResourceClipboard.Simplify form, so lookups must simplify a header the
    /// same way; if two names simplify to one key, the later Add wins.
    /// </summary>
    private static Dictionary<string, string> BuildResourceHeaderAliases()
    {
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        void Add(string property, params string[] names)
        {
            foreach (var name in names) map[ResourceClipboard.Simplify(name)] = property;
        }
        Add(nameof(ResourceRow.Description), "description", "descripcion", "resource", "resource description", "recurso", "descripcion del recurso", "nombre");
        Add(nameof(ResourceRow.Unit), "unit", "unidad", "und", "un", "u.m", "um");
        Add(nameof(ResourceRow.Cost), "cost", "costo", "unit cost", "costo unitario", "precio",
            "precio unitario", "price", "rate", "tarifa");
        Add(nameof(ResourceRow.ResourceType), "resource type", "type", "tipo", "tipo de recurso", "clase");
        Add(nameof(ResourceRow.WeeklyRate), "weekly rate", "tarifa semanal", "costo semanal");
        Add(nameof(ResourceRow.FourWeekRate), "4-week rate", "4 week rate", "four week rate",
            "tarifa 4 semanas", "tarifa mensual", "costo mensual");
        Add(nameof(ResourceRow.Family), "family", "familia", "grupo");
        Add(nameof(ResourceRow.Use), "use", "uso");
        Add(nameof(ResourceRow.Trade), "trade", "oficio", "especialidad");
        Add(nameof(ResourceRow.Notes), "notes", "notas", "observaciones", "comentarios");
        return map;
    }
}
