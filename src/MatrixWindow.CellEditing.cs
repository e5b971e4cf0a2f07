/*
 * Handles cell editing, undo and clipboard copy for the window's three DataGrids: Base, Matrix and
 * Resources. When a cell edit starts, an undo snapshot is pushed and the row, property and old
 * value are recorded. If the editor closes with the value unchanged, that snapshot is removed
 * again. CommitUpaEdits commits pending cell and row edits in all three grids, and Enter
 * navigation and copying run it first. InstallTableCommands wires current-cell navigation, adds
 * context-menu items to the Base and Resources grids and attaches TableKeyboard. Keyboard and menu
 * commands run through RunTableCommand, which shows any exception in the status bar.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Collections;
using System.Reflection;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace BrariTor;

public partial class MatrixWindow : Window
{
    private readonly ObservableCollection<BaseRow> baseRows;
    private readonly ObservableCollection<MatrixRow> matrixRows;
    private readonly ObservableCollection<ResourceRow> resources;
    private readonly ICollectionView baseView;
    private readonly ICollectionView matrixView;
    private readonly ICollectionView resourceView;
    /// <summary>
    /// Newest snapshot is last; BeginUpaCellEdit takes the last entry right after pushing as the
    /// snapshot for the current edit.
    /// </summary>
    private readonly List<MatrixUndoSnapshot> undoHistory = [];
    private readonly Func<IReadOnlyCollection<BaseRow>, IReadOnlyCollection<MatrixRow>, IReadOnlyCollection<ResourceRow>, CalculationFactors, ProjectPartyData, Task<BribevikProject>> save;
    private readonly bool readOnly;
    private readonly List<string> copiedResourceIds = [];
    /// <summary>
    /// State of the cell edit in progress: set by BeginUpaCellEdit and cleared by
    /// DiscardUnchangedCellSnapshot.
    /// </summary>
    private MatrixUndoSnapshot? cellUndoSnapshot;
    private object? cellUndoRow;
    private PropertyInfo? cellUndoField;
    private object? cellUndoValue;
    private const string MatrixClipboardFormat = "BRIBEVIK.Matrix.Cells.v1";
    private List<string[]>? matrixClipboard;
    private bool hasMatrixCellClipboard;
    private string? matrixCellClipboardColumn, matrixCellClipboardBaseRowId;
    private List<MatrixRow> matrixRowClipboard = [];
    private readonly Dictionary<string, HashSet<string>> baseFilters = [];
    private readonly Dictionary<string, HashSet<string>> matrixFilters = [];
    private readonly Dictionary<string, HashSet<string>> resourceFilters = [];
    private CalculationFactors factors;
    private ProjectPartyData projectPartyData;
    private BaseRow? activeBase;
    private bool changed;
    private bool saving;
    /// <summary>
    /// Set while undo is restored; the CurrentCellChanged handlers ignore changes while it is true.
    /// </summary>
    private bool restoringUndo;
    private bool closingAfterDecision;
    private bool selectingBaseFromMatrix;
    private bool navigationByResource;
    private bool syncingResourceSelection;
    /// <summary>
    /// Guards resource-driven navigation so that cell changes it causes do not start navigation
    /// again.
    /// </summary>
    private bool synchronizingNavigation;
    private bool clearingAllFilters;
    private bool skipNextRequiredDaysLostFocus;
    private bool requiredDaysPending;
    private string? activeResourceKey;
    private string? focusedResourceId;
    private string? focusedMatrixAssignmentId;
    private string? lastFocusedGrid;
    private ViewState? pendingViewRestore;
    private bool suppressMatrixSelectionSync;
    private string? projectFilePath;
    private readonly Dictionary<string, TextBlock> matrixTotalCells = [];
    private TextBlock matrixTotalsLabel = null!, matrixQtyDaysText = null!;

    private void BeginUpaCellEdit(DataGridBeginningEditEventArgs e)
    {
        // WPF enters DataGrid edit mode before it necessarily commits a changed
        // cell.  Keep an undo snapshot of the state before this edit; remove it
        // again if the editor closes with no value change, so Ctrl+Z remains
        // available for the previous segment of editing work.
        PushUndoSnapshot();
        cellUndoSnapshot = undoHistory.LastOrDefault();
        cellUndoRow = e.Row.Item;
        // The property is looked up by the column's SortMemberPath; if no property matches, the
        // field stays null and the snapshot is never discarded as unchanged.
        cellUndoField = cellUndoRow.GetType().GetProperty(e.Column.SortMemberPath);
        cellUndoValue = cellUndoField?.GetValue(cellUndoRow);
    }

    private void DiscardUnchangedCellSnapshot()
    {
        // The snapshot is removed only when the old and current values are equal. A real change
        // keeps it in the history, and the recorded edit state is cleared either way.
        if (cellUndoSnapshot is not null && cellUndoField is not null && cellUndoRow is not null &&
            Equals(cellUndoValue, cellUndoField.GetValue(cellUndoRow)))
            undoHistory.Remove(cellUndoSnapshot);
        cellUndoSnapshot = null;
        cellUndoRow = null;
        cellUndoField = null;
        cellUndoValue = null;
    }

    private void ExistingValuesEditor_Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is not ComboBox combo || combo.Tag is not string property) return;
        // Offers the distinct non-empty values already used in the resource column named by the
        // combo's Tag, compared case-insensitively and sorted. For example, "abc", "ABC" and ""
        // give one entry.
        combo.ItemsSource = resources
            .Select(row => Convert.ToString(typeof(ResourceRow).GetProperty(property)?.GetValue(row)) ?? "")
            .Where(value => value.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(value => value).ToArray();
    }

    private bool CommitUpaEdits()
    {
        try
        {
            foreach (DataGrid grid in new[] { BaseGrid, MatrixGrid, ResourcesGrid })
            {
                // The cell edit is committed before the row edit, and checking stops at the first
                // grid that refuses. Later grids are then left uncommitted and false is returned.
                if (!grid.CommitEdit(DataGridEditingUnit.Cell, true) || !grid.CommitEdit(DataGridEditingUnit.Row, true))
                {
                    StatusText.Text = "Correct the highlighted value before continuing.";
                    return false;
                }
            }
            return true;
        }
        catch (Exception ex) { StatusText.Text = ex.Message; return false; }
    }

    /// <summary>
    /// Combines the rows of selected cells with selected rows, each counted once, so it works in
    /// both cell and row selection.
    /// </summary>
    private static IEnumerable<T> SelectedTableRows<T>(DataGrid grid) where T : class =>
        grid.SelectedCells.Select(cell => cell.Item).OfType<T>().Concat(grid.SelectedItems.OfType<T>()).Distinct();

    private static void KeepTableSelection(DataGrid grid, MouseButtonEventArgs e)
    {
        // A click inside an existing multi-cell selection keeps it; a click elsewhere replaces it
        // with the clicked cell. Marking the event handled stops the grid's own selection change.
        var cell = FindVisualAncestor<DataGridCell>(e.OriginalSource as DependencyObject);
        if (cell is null) return;
        var info = new DataGridCellInfo(cell.DataContext, cell.Column);
        if (!grid.SelectedCells.Contains(info))
        {
            grid.UnselectAllCells(); grid.SelectedCells.Add(info);
        }
        grid.CurrentCell = info;
        e.Handled = true;
    }

    private void InstallTableCommands()
    {
        MatrixGrid.CanUserDeleteRows = ResourcesGrid.CanUserDeleteRows = BaseGrid.CanUserDeleteRows = false;
        // Moving the current cell onto a different base row makes that row the active base, except
        // while undo is being restored or navigation is being synchronized.
        BaseGrid.CurrentCellChanged += (_, _) => { if (!restoringUndo && !synchronizingNavigation && BaseGrid.CurrentCell.Item is BaseRow row && !ReferenceEquals(row, activeBase)) RefreshActiveBase(row); };
        ResourcesGrid.CurrentCellChanged += (_, _) =>
        {
            // The resource grid drives navigation only when navigationByResource is set. The guard
            // flag is reset in finally, even if activation throws.
            if (!syncingResourceSelection && !synchronizingNavigation && !restoringUndo && navigationByResource && ResourcesGrid.CurrentCell.Item is ResourceRow resource)
            {
                synchronizingNavigation = true;
                try { ActivateResourceFromMaster(resource); }
                finally { synchronizingNavigation = false; }
            }
        };
        foreach (DataGrid grid in new[] { BaseGrid, ResourcesGrid })
        {
            var menu = grid.ContextMenu!;
            // Undo and a separator fill positions 0 and 1. Each Add inserts at offset and
            // increments it, so the commands appear in call order under them, and the closing
            // separator follows the last one.
            menu.Items.Insert(0, NewTableCommand("Undo last UPA change", (_, e) => UndoMatrix_Click(grid, e)));
            menu.Items.Insert(1, new Separator());
            int offset = 2;
            void Add(string label, Action action) => menu.Items.Insert(offset++, NewTableCommand(label, (_, _) => RunTableCommand(action)));
            Add("Copy selected cells", () => CopyTableCells(grid, false));
            Add("Copy selected rows", () => CopyTableCells(grid, true));
            Add("Paste cells", () => PasteTable(grid, false, false, null));
            Add("Clear selected cell values", () => ClearTableCells(grid));
            Add("Fill selected cells with…", () => FillTableCells(grid));
            Add("Select all visible cells", grid.SelectAllCells);
            Add("Remove identical rows", () => RemoveTableDuplicates(grid));
            // The Base grid also gets Order filling and cloning; the Resources grid instead gets a
            // cost-only paste.
            if (grid == BaseGrid) { Add("Fill Order for selected rows…", FillBaseOrder); Add("Clone Matrix sources marked .f", CloneUpaSources); }
            else Add("Paste costs from clipboard", () => PasteTable(grid, false, false, "Cost"));
            menu.Items.Insert(offset, new Separator());
            grid.PreviewKeyDown += TableKeyboard;
        }
    }

    private static MenuItem NewTableCommand(string label, RoutedEventHandler handler)
    {
        var item = new MenuItem { Header = label };
        item.Click += handler;
        return item;
    }

    private void RunTableCommand(Action action)
    {
        try { action(); }
        catch (Exception ex) { StatusText.Text = "Operation could not be completed. " + ex.Message; }
    }

    private void TableKeyboard(object sender, KeyEventArgs e)
    {
        if (sender is not DataGrid grid || e.Handled) return;
        // Enter with no modifiers commits and then moves the editor to the same column on the next
        // row. The move is deferred to ContextIdle so the grid finishes its own commit first. The
        // row's index is looked up after the commit, and nothing happens when the row is last or
        // no longer listed.
        if (e.Key == Key.Return && Keyboard.Modifiers == ModifierKeys.None)
        {
            var position = grid.CurrentCell;
            object? item = position.Item; DataGridColumn? column = grid.CurrentColumn;
            e.Handled = true;
            if (column is null || !CommitUpaEdits()) return;
            Dispatcher.BeginInvoke(() =>
            {
                int current = grid.Items.IndexOf(item);
                if (current < 0 || current + 1 >= grid.Items.Count) return;
                object next = grid.Items[current + 1];
                grid.UnselectAllCells(); var nextCell = new DataGridCellInfo(next, column);
                grid.CurrentCell = nextCell; grid.SelectedCells.Add(nextCell);
                grid.ScrollIntoView(next, column); grid.Focus(); grid.BeginEdit();
                if (Keyboard.FocusedElement is TextBox editor) editor.SelectAll();
            }, System.Windows.Threading.DispatcherPriority.ContextIdle);
            return;
        }
        // Other keys pressed inside a TextBox editor are left to the editor.
        if (e.OriginalSource is TextBox) return;
        bool control = Keyboard.Modifiers == ModifierKeys.Control;
        // The key is marked handled first and released at the null check when no command matches,
        // so unmapped keys keep their default behaviour. Shortcuts need exactly Control, so
        // Ctrl+Shift+C is not mapped.
        e.Handled = true;
        Action? action = e.Key switch
        {
            Key.C when control => () => CopyTableCells(grid, false),
            Key.V when control => () => PasteTable(grid, false, false, null),
            Key.A when control => grid.SelectAllCells,
            Key.S when control => () => Save_Click(grid, e),
            Key.Delete when Keyboard.Modifiers == ModifierKeys.None => () => ClearTableCells(grid),
            _ => null
        };
        if (action is null) { e.Handled = false; return; }
        RunTableCommand(action);
    }

    /// <summary>
    /// Only columns bound to a property are used, in on-screen order.
    /// </summary>
    private static DataGridColumn[] TableColumns(DataGrid grid) =>
        [.. grid.Columns.Where(column => !string.IsNullOrEmpty(column.SortMemberPath)).OrderBy(column => column.DisplayIndex)];

    private void CopyTableCells(DataGrid grid, bool completeRows)
    {
        if (ProjectSession.DenyCopy(message => StatusText.Text = message)) return;
        if (!CommitUpaEdits()) return;
        var cells = grid.SelectedCells.ToArray();
        // With nothing selected, the current cell is copied alone.
        if (cells.Length == 0 && grid.CurrentCell.Item is not null && grid.CurrentCell.Column is not null)
            cells = [grid.CurrentCell];
        var rows = cells.Select(cell => cell.Item).ToHashSet();
        // Rows follow the grid's display order. Without completeRows, a row's unselected cells
        // inside the copied columns are written as empty strings, so the block stays rectangular.
        // For example, selecting A1 and B2 copies a 2×2 block with A2 and B1 empty.
        var columns = TableColumns(grid).Where(column => completeRows || cells.Any(cell => cell.Column == column)).ToArray();
        Clipboard.SetText(ResourceClipboard.WriteCells(grid.Items.Cast<object>().Where(rows.Contains).Select(row =>
            columns.Select(column => completeRows || cells.Any(cell => cell.Item == row && cell.Column == column) ?
                Convert.ToString(row.GetType().GetProperty(column.SortMemberPath!)?.GetValue(row), CultureInfo.CurrentCulture) ?? "" : ""))));
        // Clears the Matrix cell, resource id and Matrix row copies so none of them remains marked
        // as the current clipboard content.
        hasMatrixCellClipboard = false;
        copiedResourceIds.Clear();
        matrixRowClipboard.Clear();
        StatusText.Text = "Selected table values copied.";
    }

    private object ConvertTableValue(object row, string property, string value)
    {
        // Throws for a column with no matching property; the commands turn the exception into
        // status text.
        var field = row.GetType().GetProperty(property) ?? throw new InvalidOperationException("Unknown column.");
        if (row is BaseRow baseRow && property == "Type")
        {
            // Type is trimmed and upper-cased, so " t " becomes "T". Converting to a Title is
            // refused while Matrix rows still reference this base row.
            var type = value.Trim().ToUpperInvariant();
            if (type is not ("P" or "T")) throw new InvalidOperationException("Base Type must be P or T.");
            if (type is "T" && matrixRows.Any(line => line.BaseRowId == baseRow.RowId)) throw new InvalidOperationException("Remove assigned Matrix rows before converting a Part to a Title.");
            return type;
        }
        // An integer Order is zero-padded to four digits: 7 becomes "0007", while 12345 stays
        // "12345". Non-numeric text falls through to the general conversion.
        if (row is BaseRow && property == "Order" && int.TryParse(value, out int number)) return number.ToString("D4", CultureInfo.InvariantCulture);
        return ResourceClipboard.ConvertCell(value, field, property, 1, TableTypes.ResourceTypes);
    }
}
