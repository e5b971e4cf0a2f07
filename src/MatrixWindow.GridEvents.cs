using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace BrariTor
{
    public partial class MatrixWindow : Window
    {
        /// <summary>
        /// Scales Days on the visible Matrix rows so that their total (Days, or Quantity × Days
        /// when AdjustByQuantityDays is set) equals the Required Days value. It runs only in
        /// resource navigation, on a writable project, and after pending grid edits have committed.
        /// </summary>
        private void ApplyResourceDays()
        {
            if (!navigationByResource)
            {
                StatusText.Text = "This adjustment is available only in Navigator by Resource.";
                return;
            }
            if (readOnly) { StatusText.Text = "This project is read-only."; return; }
            if (!CommitUpaEdits()) return;
            var byQuantityDays = AdjustByQuantityDays;
            var unitName = byQuantityDays ? "Qty × Days" : "Days";
            // In Quantity × Days mode, rows without a positive Quantity are left out because they
            // add nothing to the total and cannot move it.
            var allVisibleRows = matrixView.OfType<MatrixRow>()
                .Where(row => !byQuantityDays || (row.Quantity is > 0m)).ToArray();
            // Only rows that already have positive Days can be scaled proportionally. Multiplying
            // zero or blank Days by the factor would leave them unchanged.
            var visibleRows = allVisibleRows.Where(row => row.Days is > 0m).ToArray();
            // A negative target is rejected. Zero is allowed and scales every counted row to zero
            // Days.
            if (!ResourceClipboard.TryReadDecimal(RequiredDaysBox.Text.Trim(), CultureInfo.CurrentCulture, out var target) || target < 0)
            {
                StatusText.Text = "Enter a valid Required Days value of zero or greater."; return;
            }
            if (allVisibleRows.Length == 0)
            { StatusText.Text = "No visible Matrix assignments are available for this resource."; return; }
            try
            {
                // The snapshot is taken before any row is touched, so one undo restores the values
                // from before the adjustment.
                PushUndoSnapshot();
                var affectedBaseIds = new HashSet<string>(StringComparer.Ordinal);
                if (visibleRows.Length == 0)
                {
                    // When every visible row has zero or blank Days, the target is spread evenly.
                    // For example, a target of 30 over three rows gives 10 Days each. In Quantity
                    // × Days mode with quantities 2, 3 and 5, the measure is 10, so each row gets
                    // 3 Days and 2×3 + 3×3 + 5×3 = 30.
                    var measure = byQuantityDays ? allVisibleRows.Sum(row => row.Quantity ?? 0) : allVisibleRows.Length;
                    if (measure <= 0)
                    { StatusText.Text = "The visible lines have no quantity to adjust."; return; }
                    var uniformDays = target / measure;
                    foreach (var row in allVisibleRows)
                    {
                        // A row whose Base row cannot be found keeps its old Days and does not
                        // mark any Part for recalculation.
                        var source = baseRows.FirstOrDefault(candidate => candidate.RowId == row.BaseRowId);
                        if (source == null) continue;
                        // Days is set before RecalculateRow so the recalculation works from the
                        // new value. It is set again afterwards so the row keeps exactly the
                        // requested value, whatever the recalculation wrote.
                        row.Days = uniformDays;
                        MatrixCalculator.RecalculateRow(row, source, nameof(MatrixRow.Days));
                        row.Days = uniformDays;
                        if (row.BaseRowId != null) affectedBaseIds.Add(row.BaseRowId);
                    }
                    // Each affected Part is recalculated once, after all of its rows have been
                    // changed.
                    foreach (var item in baseRows.Where(row => row.RowId != null && affectedBaseIds.Contains(row.RowId)))
                    {
                        MatrixCalculator.RecalculateItem(item, matrixRows, factors);
                    }
                    // Pareto values are applied after the Part totals because they are computed
                    // from the Base rows.
                    ParetoCalculator.ApplyToBaseRows(baseRows);
                    changed = true;
                    ClearRequiredDaysAfterApply();
                    MatrixGrid.Items.Refresh(); BaseGrid.Items.Refresh(); UpdateMatrixSummary();
                    StatusText.Text = $"Days were zero or blank. Initialized {allVisibleRows.Length:N0} rows with {uniformDays:N3} Days each ({target:N2} {unitName} total). Adjust individual rows as needed; save UPA to keep the changes.";
                    return;
                }
                var current = visibleRows.Sum(row => AdjustMeasure(row, byQuantityDays));
                // For example, a target of 60 with a current total of 40 gives a factor of 1.5, so
                // a row with 10 Days becomes 15. Rows with zero or blank Days are not in this set
                // and stay as they are.
                var factor = target / current;
                foreach (var row in visibleRows)
                {
                    var source = baseRows.FirstOrDefault(candidate => candidate.RowId == row.BaseRowId);
                    if (source == null) continue;
                    // Days is non-null here because visibleRows keeps only rows with Days above
                    // zero.
                    var adjustedDays = row.Days!.Value * factor;
                    row.Days = adjustedDays;
                    MatrixCalculator.RecalculateRow(row, source, nameof(MatrixRow.Days));
                    row.Days = adjustedDays;
                    if (row.BaseRowId != null) affectedBaseIds.Add(row.BaseRowId);
                }
                foreach (var item in baseRows.Where(row => row.RowId != null && affectedBaseIds.Contains(row.RowId)))
                {
                    MatrixCalculator.RecalculateItem(item, matrixRows, factors);
                }
                ParetoCalculator.ApplyToBaseRows(baseRows);
                changed = true;
                ClearRequiredDaysAfterApply();
                MatrixGrid.Items.Refresh(); BaseGrid.Items.Refresh(); UpdateMatrixSummary();
                StatusText.Text = $"Applied factor {factor:N8} to Days in {visibleRows.Length:N0} visible Matrix row(s), targeting {target:N2} total {unitName}. Affected Parts were recalculated. Save UPA to keep the changes.";
            }
            catch (Exception ex) { StatusText.Text = "Required Days could not be applied. " + ex.Message; }
        }
        /// <summary>
        /// Clears the box and both flags together, so no Required Days entry is left pending after
        /// a successful apply.
        /// </summary>
        private void ClearRequiredDaysAfterApply()
        {
            RequiredDaysBox.Clear();
            requiredDaysPending = false;
            skipNextRequiredDaysLostFocus = false;
        }

        /// <summary>
        /// Cell content does not exist yet while LoadingRow runs, so shading waits until Loaded
        /// priority. The container is checked again at that point because a recycled row may hold a
        /// different item by then.
        /// </summary>
        private void MatrixGrid_LoadingRow(object sender, DataGridRowEventArgs e)
        {
            var container = e.Row;
            Dispatcher.BeginInvoke(() =>
            {
                try { if (container.DataContext is MatrixRow && container.Item is MatrixRow) ShadeMatrixCells(container); }
                catch (InvalidOperationException) { } catch (ArgumentException) { }
            }, System.Windows.Threading.DispatcherPriority.Loaded);
        }

        /// <summary>
        /// The previous row is reshaded to remove its focus colour and the new row to add it. A
        /// null row clears the focus. The second refresh is skipped when the id did not change.
        /// </summary>
        private void SetFocusedMatrixAssignment(MatrixRow? row)
        {
            var previousId = focusedMatrixAssignmentId;
            focusedMatrixAssignmentId = row?.RowId;
            RefreshMatrixRowAppearance(previousId);
            if (!string.Equals(previousId, focusedMatrixAssignmentId, StringComparison.Ordinal))
                RefreshMatrixRowAppearance(focusedMatrixAssignmentId);
        }

        private void RefreshMatrixRowAppearance(string? rowId)
        {
            // Only a row that currently has a container is reshaded. A row scrolled out of view
            // gets its shading from MatrixGrid_LoadingRow when it appears.
            if (string.IsNullOrWhiteSpace(rowId)) return;
            var row = matrixRows.FirstOrDefault(candidate => candidate.RowId == rowId);
            if (row != null && MatrixGrid.ItemContainerGenerator.ContainerFromItem(row) is DataGridRow container)
                ShadeMatrixCells(container);
        }

        /// <summary>
        /// New Matrix rows are set up only under a Part (P). A new row gets a fresh id, the Part's
        /// Item and Order, and the next LineOrder for that Part, which is 1 when the Part has no
        /// rows yet.
        /// </summary>
        private void MatrixGrid_InitializingNewItem(object sender, InitializingNewItemEventArgs e)
        {
            if (readOnly || e.NewItem is not MatrixRow row || activeBase == null ||
                !string.Equals(activeBase.Type?.Trim(), "P", StringComparison.OrdinalIgnoreCase)) return;
            row.RowId = Guid.NewGuid().ToString("N"); row.BaseRowId = activeBase.RowId;
            row.Item = activeBase.Item; row.Order = activeBase.Order;
            row.LineOrder = matrixRows.Where(existing => existing.BaseRowId == activeBase.RowId).Select(existing => existing.LineOrder).DefaultIfEmpty(0).Max() + 1;
        }

        private void MatrixGrid_SelectedCellsChanged(object sender, SelectedCellsChangedEventArgs e)
        {
            // Removed cells are included so deselected cells lose their highlight. Distinct shades
            // each row only once, however many of its cells changed.
            foreach (var item in e.AddedCells.Concat(e.RemovedCells).Select(cell => cell.Item).Distinct())
                if (MatrixGrid.ItemContainerGenerator.ContainerFromItem(item) is DataGridRow container)
                    ShadeMatrixCells(container);
        }

        private void MatrixCurrentCellChanged(object? sender, EventArgs e)
        {
            if (restoringUndo || synchronizingNavigation || suppressMatrixSelectionSync
                || MatrixGrid.CurrentCell.Item is not MatrixRow row) return;
            // Updating the active Base row and the resource focus can move the current cell and
            // raise this handler again. The flag blocks that re-entry, and the finally block
            // clears it even after an exception.
            synchronizingNavigation = true;
            try
            {
                SetFocusedMatrixAssignment(row);
                UpdateActiveBaseFromMatrixRow(row);
                FocusMasterResource(FindMasterResource(row));
            }
            finally { synchronizingNavigation = false; }
        }

        /// <summary>
        /// Returns true when no Matrix cell is being edited. Otherwise the cell is committed before
        /// the row, and the result is false if either commit is refused.
        /// </summary>
        private bool CommitMatrixEditIfNeeded()
        {
            if (MatrixGrid.CurrentCell.Item is not MatrixRow row) return true;
            var column = MatrixGrid.CurrentCell.Column;
            if (column == null || MatrixGrid.ItemContainerGenerator.ContainerFromItem(row) is not DataGridRow container)
                return true;
            if (FindVisualAncestor<DataGridCell>(column.GetCellContent(container))?.IsEditing != true) return true;
            return MatrixGrid.CommitEdit(DataGridEditingUnit.Cell, true)
                && MatrixGrid.CommitEdit(DataGridEditingUnit.Row, true);
        }

        private void ShadeMatrixCells(DataGridRow gridRow)
        {
            if (gridRow.Item is not MatrixRow row) return;
            var resourceType = MatrixCalculator.NormalizeResourceType(row.ResourceType);
            foreach (DataGridColumn column in MatrixGrid.Columns)
            {
                var path = column.SortMemberPath;
                // Grey cells are those that cannot be edited for the row's Resource Type. ManHours
                // and QuantityHours are always grey. A blank type greys the same columns as
                // MATERIALS, and any other type greys only the two hours columns.
                var shaded = path == nameof(MatrixRow.ManHours) || path == nameof(MatrixRow.QuantityHours)
                    || (resourceType == "EQUIPMENTS" || resourceType == "RENTAL"
                        ? path == nameof(MatrixRow.UnitsPerDay) || path == nameof(MatrixRow.MinutesPerUnit)
                        : resourceType == "MATERIALS"
                            ? path == nameof(MatrixRow.HoursPerDay) || path == nameof(MatrixRow.UnitsPerDay)
                                || path == nameof(MatrixRow.MinutesPerUnit) || path == nameof(MatrixRow.Days)
                            : resourceType.Length == 0
                                ? path == nameof(MatrixRow.HoursPerDay) || path == nameof(MatrixRow.UnitsPerDay)
                                    || path == nameof(MatrixRow.MinutesPerUnit) || path == nameof(MatrixRow.Days)
                                : false);
                System.Windows.DependencyObject? element = column.GetCellContent(gridRow);
                // Cell content may contain non-Visual elements, and VisualTreeHelper.GetParent
                // accepts only Visual or Visual3D. Those elements are walked through the logical
                // tree instead.
                while (element != null && element is not DataGridCell)
                    element = element is System.Windows.Media.Visual || element is System.Windows.Media.Media3D.Visual3D
                        ? System.Windows.Media.VisualTreeHelper.GetParent(element) : LogicalTreeHelper.GetParent(element);
                if (element is not DataGridCell cell) continue;
                // The focus colour marks only the editable cells of the focused row. Selection
                // colours a cell whether or not it is grey.
                var focused = row.RowId == focusedMatrixAssignmentId && !shaded;
                cell.Background = cell.IsSelected || focused
                    ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0, 120, 212))
                    : shaded
                        ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(190, 190, 190))
                        : System.Windows.Media.Brushes.Transparent;
                cell.Foreground = cell.IsSelected || focused ? System.Windows.Media.Brushes.White : System.Windows.Media.Brushes.Black;
            }
        }

        private void MoveEnterDown(DataGrid grid, KeyEventArgs e, HashSet<string> editableFields, bool sourceIsTextBox)
        {
            // Reacts only to Enter without modifiers, on a column listed in editableFields.
            if (e.Key != Key.Enter || Keyboard.Modifiers != ModifierKeys.None) return;
            var current = grid.CurrentCell;
            if (current.Item == null || current.Column == null
                || !editableFields.Contains(current.Column.SortMemberPath ?? "")) return;
            if (sourceIsTextBox && e.OriginalSource is not TextBox) return;
            var editedItem = current.Item; var editedColumn = current.Column;
            // Handled is set before committing so the DataGrid's own Enter handling does not move
            // the current cell as well. If the commit fails, the current cell stays where it was.
            e.Handled = true;
            try
            {
                if (!grid.CommitEdit(DataGridEditingUnit.Cell, true) || !grid.CommitEdit(DataGridEditingUnit.Row, true))
                {
                    StatusText.Text = "Correct the highlighted Matrix value before moving to the next row.";
                    return;
                }
            }
            catch (Exception ex) { StatusText.Text = "The Matrix value could not be committed: " + ex.Message; return; }
            // The move waits until ContextIdle so the commit and any refresh it triggers have
            // finished. The item's index is looked up again at that point because the row order
            // may have changed.
            Dispatcher.BeginInvoke(() =>
            {
                try
                {
                    if (!grid.IsLoaded) return;
                    var rows = grid.Items.Cast<object>().ToArray();
                    var index = Array.IndexOf(rows, editedItem);
                    if (index < 0) return;
                    var nextIndex = index + 1;
                    // Rows whose Resource Type cannot edit this column are skipped. The scan stops
                    // at the first item that is not a MatrixRow. On the last row, nothing moves.
                    while (nextIndex < rows.Length && rows[nextIndex] is MatrixRow nextRow &&
                        !CanEditMatrixField(nextRow, editedColumn.SortMemberPath)) nextIndex++;
                    if (nextIndex >= rows.Length) return;
                    var nextItem = rows[nextIndex];
                    var nextCell = new DataGridCellInfo(nextItem, editedColumn);
                    grid.SelectedCells.Clear();
                    grid.CurrentCell = nextCell;
                    grid.SelectedCells.Add(nextCell);
                    grid.ScrollIntoView(nextItem, editedColumn);
                    grid.Focus();
                    // Editing starts in a second dispatch, after the grid has taken focus.
                    // SelectAll lets typing replace the old value.
                    Dispatcher.BeginInvoke(() =>
                    {
                        try
                        {
                            if (!grid.IsLoaded) return;
                            if (grid.CurrentCell.Item is MatrixRow nextMatrixRow &&
                                CanEditMatrixField(nextMatrixRow, editedColumn.SortMemberPath) && grid.BeginEdit())
                            {
                                if (Keyboard.FocusedElement is TextBox textBox) textBox.SelectAll();
                            }
                        }
                        catch (Exception ex) { StatusText.Text = "Could not start editing the next Matrix cell. " + ex.Message; }
                    }, System.Windows.Threading.DispatcherPriority.Input);
                }
                catch (Exception ex) { StatusText.Text = "Could not move to the next Matrix cell. " + ex.Message; }
            }, System.Windows.Threading.DispatcherPriority.ContextIdle);
        }

        private void BaseSearch_Changed(object sender, TextChangedEventArgs e)
        {
            // Pending edits are committed first because a view cannot be refreshed while an edit
            // transaction is open. The handler does nothing while all filters are being cleared.
            if (clearingAllFilters || !CommitUpaEdits()) return;
            baseView?.Refresh();
            matrixView?.Refresh();
            UpdateMatrixSummary();
        }
        private void MatrixSearch_Changed(object sender, TextChangedEventArgs e)
        {
            if (clearingAllFilters || !CommitUpaEdits()) return;
            matrixView?.Refresh();
            if (navigationByResource) baseView?.Refresh();
            UpdateMatrixSummary();
        }
        private void ResourceSearch_Changed(object sender, TextChangedEventArgs e)
        {
            if (!clearingAllFilters && CommitUpaEdits()) resourceView?.Refresh();
        }

        private void BaseGrid_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            var hasSelection = SelectedTableRows<BaseRow>(BaseGrid).Any();
            AddPartMenu.IsEnabled = AddTitleMenu.IsEnabled = !readOnly;
            DeleteBaseRowsMenu.IsEnabled = !readOnly && hasSelection;
        }

        private void ResourcesGrid_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            AddResourceRowMenu.IsEnabled = !readOnly;
            DeleteResourceRowsMenu.IsEnabled = !readOnly && SelectedTableRows<ResourceRow>(ResourcesGrid).Any();
        }

        private void BaseGrid_BeginningEdit(object sender, DataGridBeginningEditEventArgs e)
        {
            // Title (T) rows have no Unit or Quantity. A Part that still has Matrix rows cannot
            // change its Type, because assignments are created only under Parts.
            if (readOnly || e.Row.Item is not BaseRow row) { e.Cancel = true; return; }
            var field = e.Column.SortMemberPath;
            if (e.Column.IsReadOnly || string.IsNullOrWhiteSpace(field)) { e.Cancel = true; return; }
            if (row.Type?.Trim().Equals("T", StringComparison.OrdinalIgnoreCase) == true
                && (field == nameof(BaseRow.Unit) || field == nameof(BaseRow.Quantity)))
            {
                e.Cancel = true; return;
            }
            if (field == nameof(BaseRow.Type))
            {
                if (row.Type?.Trim().Equals("P", StringComparison.OrdinalIgnoreCase) == true
                    && matrixRows.Any(matrix => matrix.BaseRowId == row.RowId))
                {
                    e.Cancel = true;
                    StatusText.Text = "Remove the Matrix resource rows before changing this Part into a Title.";
                    return;
                }
            }
            BeginUpaCellEdit(e);
        }

        private void BaseGrid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            // CellEditEnding fires before the new value reaches the row, so the follow-up work is
            // queued at Background priority. It is skipped if an undo has run or the row has been
            // removed in the meantime.
            if (e.EditAction != DataGridEditAction.Commit || e.Row.Item is not BaseRow row) return;
            var property = e.Column.SortMemberPath;
            Dispatcher.BeginInvoke(() =>
            {
                try
                {
                    if (restoringUndo || !baseRows.Contains(row)) return;
                    // Type is normalized to upper case. Any value other than T, in any case and
                    // with any spacing, becomes P.
                    if (property == nameof(BaseRow.Type))
                        row.Type = string.Equals(row.Type?.Trim(), "T", StringComparison.OrdinalIgnoreCase) ? "T"
                            : string.Equals(row.Type?.Trim(), "P", StringComparison.OrdinalIgnoreCase) ? row.Type!.Trim().ToUpperInvariant() : "P";
                    // Matrix rows copy Item and Order from their Base row, so edits to those
                    // fields are pushed down to them.
                    if (property == nameof(BaseRow.Item))
                        foreach (var matrix in matrixRows.Where(candidate => candidate.BaseRowId == row.RowId)) matrix.Item = row.Item;
                    if (property == nameof(BaseRow.Order))
                        foreach (var matrix in matrixRows.Where(candidate => candidate.BaseRowId == row.RowId)) matrix.Order = row.Order;
                    if (property == nameof(BaseRow.Quantity))
                    {
                        if (string.Equals(row.Type?.Trim(), "P", StringComparison.OrdinalIgnoreCase))
                        {
                            MatrixCalculator.RecalculateItem(row, matrixRows, factors);
                            ParetoCalculator.ApplyToBaseRows(baseRows);
                        }
                    }
                    changed = true;
                    // The open edit must be committed before the views are refreshed.
                    if (!CommitUpaEdits()) return;
                    baseView.Refresh(); matrixView.Refresh(); BaseGrid.Items.Refresh(); MatrixGrid.Items.Refresh();
                    RefreshActiveBase((BaseGrid.CurrentCell.Item as BaseRow) ?? activeBase);
                    StatusText.Text = "Base updated in Matrix. Save Matrix to keep the changes.";
                }
                catch (Exception ex) { StatusText.Text = "Base value could not be applied. " + ex.Message; }
            }, System.Windows.Threading.DispatcherPriority.Background);
        }

        private void AddBasePart_Click(object sender, RoutedEventArgs e) => AddBaseRow("P");
        private void AddBaseTitle_Click(object sender, RoutedEventArgs e) => AddBaseRow("T");
        private void PasteBaseFromExcel_Click(object sender, RoutedEventArgs e)
        {
            try { PasteTable(BaseGrid, true, true, null); }
            catch (Exception ex) { StatusText.Text = "The Excel list could not be pasted. " + ex.Message; }
        }
        private void AddBaseRow(string type)
        {
            if (readOnly || !CommitUpaEdits()) return;
            PushUndoSnapshot();
            // The next Order is the highest numeric Order plus one, with non-numeric values
            // counted as 0, padded to at least four digits. For example, orders "0007" and "A12"
            // give "0008".
            var next = baseRows.Select(row => int.TryParse(row.Order, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : 0).DefaultIfEmpty(0).Max() + 1;
            var row = new BaseRow
            {
                RowId = Guid.NewGuid().ToString("N"),
                Order = next.ToString("D4", CultureInfo.InvariantCulture),
                Item = "",
                Description = type == "T" ? "Title" : "New Part",
                Type = type
            };
            baseRows.Add(row);
            changed = true;
            baseView.Refresh();
            BaseGrid.SelectedItem = row;
            BaseGrid.ScrollIntoView(row);
            BaseGrid.Focus();
            StatusText.Text = "Added a " + type + " row. Edit its cells and save Matrix.";
        }

        private void DeleteBaseRows_Click(object sender, RoutedEventArgs e)
        {
            if (readOnly || !CommitUpaEdits()) return;
            var selected = SelectedTableRows<BaseRow>(BaseGrid).Distinct().ToArray();
            if (selected.Length == 0) return;
            // The assignments of the deleted Base rows are removed as well, so no Matrix row is
            // left pointing at a missing Base row.
            var affectedAssignments = matrixRows.Where(matrix => selected.Any(row => row.RowId == matrix.BaseRowId)).ToArray();
            var prompt = $"Delete {selected.Length:N0} selected Base row(s)";
            if (affectedAssignments.Length > 0) prompt += $" and their {affectedAssignments.Length:N0} assigned Matrix resource row(s)";
            // The default answer is No. The undo snapshot is pushed only after confirmation, so a
            // cancelled delete leaves no undo entry.
            if (MessageBox.Show(this, prompt + "?", "BrariTor", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) return;
            PushUndoSnapshot();
            foreach (var matrix in affectedAssignments) matrixRows.Remove(matrix);
            foreach (var row in selected) baseRows.Remove(row);
            changed = true;
            baseView.Refresh(); matrixView.Refresh();
            // The active row falls back to the first remaining Part, or null when no Part is left.
            RefreshActiveBase(baseRows.FirstOrDefault(row => row.Type?.Trim().Equals("P", StringComparison.OrdinalIgnoreCase) == true));
            StatusText.Text = $"Deleted {selected.Length:N0} Base row(s). Save Matrix to keep the changes.";
        }

        private void ResourcesGrid_InitializingNewItem(object sender, InitializingNewItemEventArgs e)
        {
            if (readOnly || e.NewItem is not ResourceRow row) return;
            row.ResourceId = Guid.NewGuid().ToString("N");
            row.ResourceType = "Materials";
        }

        private void ResourcesGrid_BeginningEdit(object sender, DataGridBeginningEditEventArgs e)
        {
            if (readOnly) { e.Cancel = true; return; }
            BeginUpaCellEdit(e);
        }

        private void ResourcesGrid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            if (e.EditAction != DataGridEditAction.Commit || e.Row.Item is not ResourceRow row) return;
            var property = e.Column.SortMemberPath;
            Dispatcher.BeginInvoke(() =>
            {
                try
                {
                    if (restoringUndo || !resources.Contains(row)) return;
                    // A resource committed without an id gets one here.
                    if (string.IsNullOrWhiteSpace(row.ResourceId)) row.ResourceId = Guid.NewGuid().ToString("N");
                    // Only these four fields call SynchronizeResource. Edits to other columns only
                    // mark the project as changed.
                    if (property is nameof(ResourceRow.Description) or nameof(ResourceRow.Unit)
                        or nameof(ResourceRow.ResourceType) or nameof(ResourceRow.Cost))
                        SynchronizeResource(row);
                    changed = true;
                    if (!CommitUpaEdits()) return;
                    resourceView.Refresh();
                    ResourcesGrid.Items.Refresh();
                    StatusText.Text = "Resources updated in Matrix. Save Matrix to keep the changes.";
                }
                catch (Exception ex) { StatusText.Text = "Resource value could not be applied. " + ex.Message; }
            }, System.Windows.Threading.DispatcherPriority.Background);
        }
    }
}
