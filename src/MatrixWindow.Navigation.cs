/*
 * Restores and navigates the three linked grids of the Matrix window (base rows, matrix
 * assignments and resources), and keeps a bounded undo history for them. RestoreViewState copies
 * saved flags, filters, searches and sorts into the window, refreshes the views and stores the
 * state as pendingViewRestore. RestoreGridPositions then scrolls, selects and focuses rows. The
 * filter predicates read navigationByResource, activeBase, activeResourceKey and
 * focusedResourceId, so those fields must be set before the views are refreshed. Navigation code
 * raises synchronizingNavigation, syncingResourceSelection or suppressMatrixSelectionSync around
 * programmatic selection changes and resets them in finally blocks.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace BrariTor;

public partial class MatrixWindow : Window
{
    /// <summary>
    /// Picks the topmost generated row that is still at least partly visible. It drops the new-item
    /// placeholder and any row whose bottom edge (top plus ActualHeight) lies above the grid's top.
    /// For example, a row at Top -10 with height 24 still counts, but one at Top -30 does not.
    /// Returns null when no rows are generated.
    /// </summary>
    private static DataGridRow? FindVisibleTopRow(DataGrid grid) =>
        FindVisualChildren<DataGridRow>(grid)
            .Where(row => row.IsVisible && row.Item is not null && row.Item != CollectionView.NewItemPlaceholder)
            .Select(row => (Row: row, Top: row.TranslatePoint(new Point(0, 0), grid).Y))
            .Where(candidate => candidate.Top + candidate.Row.ActualHeight > 0)
            .OrderBy(candidate => candidate.Top)
            .Select(candidate => candidate.Row)
            .FirstOrDefault();

    /// <summary>
    /// Returns the first descendant of type T in the order FindVisualChildren yields them, or null
    /// when there is none.
    /// </summary>
    private static T? FindVisualChild<T>(DependencyObject parent) where T : DependencyObject =>
        FindVisualChildren<T>(parent).FirstOrDefault();

    /// <summary>
    /// Applies a saved view state without scrolling or setting current cells. Those steps belong to
    /// RestoreGridPositions, and pendingViewRestore keeps the state for that later step.
    /// </summary>
    private void RestoreViewState(ViewState state)
    {
        navigationByResource = state.NavigationByResource;
        activeResourceKey = state.ActiveResourceKey;
        lastFocusedGrid = state.LastFocusedGrid;
        // If the saved base row no longer exists, item mode falls back to the first base row whose
        // trimmed Type is "P"; resource mode leaves activeBase null.
        activeBase = baseRows.FirstOrDefault(row => row.RowId == state.ActiveBaseRowId);
        if (activeBase is null && !navigationByResource)
            activeBase = baseRows.FirstOrDefault(row => string.Equals(row.Type?.Trim(), "P", StringComparison.OrdinalIgnoreCase));
        // Filters and search texts are set before the views refresh, so the refreshes apply the
        // restored values.
        ReplaceFilters(baseFilters, state.BaseFilters);
        ReplaceFilters(matrixFilters, state.MatrixFilters);
        ReplaceFilters(resourceFilters, state.ResourceFilters);
        BaseSearchBox.Text = state.BaseSearch ?? "";
        MatrixSearchBox.Text = state.MatrixSearch ?? "";
        ResourceSearchBox.Text = state.ResourceSearch ?? "";
        RestoreSorts(BaseGrid, baseView, state.Base);
        RestoreSorts(MatrixGrid, matrixView, state.Matrix);
        RestoreSorts(ResourcesGrid, resourceView, state.Resources);
        UpdateNavigatorButtons();
        // Adding rows and resources is allowed only in item mode on an editable project, the same
        // rule SetNavigatorMode applies.
        MatrixGrid.CanUserAddRows = !readOnly && !navigationByResource;
        AddResourcesButton.IsEnabled = ResourceAddButton.IsEnabled = !readOnly && !navigationByResource;
        baseView.Refresh();
        matrixView.Refresh();
        resourceView.Refresh();
        // Selection falls back to activeBase when the saved selected row is gone, and is cleared
        // if the filters hide the chosen row.
        var selectedBase = baseRows.FirstOrDefault(row => row.RowId == state.Base.SelectedRowId) ?? activeBase;
        BaseGrid.SelectedItem = selectedBase is not null && baseView.Contains(selectedBase) ? selectedBase : null;
        var selectedResource = resources.FirstOrDefault(row => row.ResourceId == state.Resources.SelectedRowId);
        focusedResourceId = selectedResource?.ResourceId;
        // The flag marks this resource selection change as programmatic; finally resets it even if
        // setting SelectedItem throws.
        syncingResourceSelection = true;
        try
        {
            ResourcesGrid.SelectedItem = selectedResource is not null && resourceView.Contains(selectedResource) ? selectedResource : null;
        }
        finally
        {
            syncingResourceSelection = false;
        }
        UpdateResourceNavigationLabel();
        UpdateMatrixSummary();
        pendingViewRestore = state;
    }

    /// <summary>
    /// Rebuilds each filter set as case-insensitive under the current culture. A null value array
    /// yields an empty set for that column key rather than dropping the key.
    /// </summary>
    private static void ReplaceFilters(Dictionary<string, HashSet<string>> target, Dictionary<string, string[]> source)
    {
        target.Clear();
        foreach (var entry in source)
            target[entry.Key] = new HashSet<string>(entry.Value ?? [], StringComparer.CurrentCultureIgnoreCase);
    }

    /// <summary>
    /// Clears every sort and column arrow, then reapplies the saved sorts in order, so the first
    /// entry becomes the primary key. Entries with a blank property are skipped. A property with no
    /// column of that SortMemberPath still sorts the view but shows no arrow.
    /// </summary>
    private static void RestoreSorts(DataGrid grid, ICollectionView view, GridViewState state)
    {
        view.SortDescriptions.Clear();
        foreach (var column in grid.Columns)
            column.SortDirection = null;
        foreach (var sort in state.Sorts ?? new List<SortViewState>())
        {
            if (string.IsNullOrWhiteSpace(sort.Property)) continue;
            view.SortDescriptions.Add(new SortDescription(sort.Property, sort.Direction));
            var column = grid.Columns.FirstOrDefault(candidate => candidate.SortMemberPath == sort.Property);
            if (column is not null) column.SortDirection = sort.Direction;
        }
    }

    /// <summary>
    /// Works only on rows the already refreshed views contain. An unknown or missing
    /// LastFocusedGrid focuses the Matrix grid in resource mode and the Base grid otherwise.
    /// </summary>
    private void RestoreGridPositions(ViewState state)
    {
        RestoreGridPosition(BaseGrid, baseView, state.Base, id => baseRows.FirstOrDefault(item => item.RowId == id));
        RestoreGridPosition(MatrixGrid, matrixView, state.Matrix, id => matrixRows.FirstOrDefault(item => item.RowId == id));
        RestoreGridPosition(ResourcesGrid, resourceView, state.Resources, id => resources.FirstOrDefault(item => item.ResourceId == id));
        var focusGrid = state.LastFocusedGrid switch
        {
            "Base" => BaseGrid,
            "Resources" => ResourcesGrid,
            "Matrix" => MatrixGrid,
            _ => navigationByResource ? MatrixGrid : BaseGrid,
        };
        focusGrid.Focus();
    }

    /// <summary>
    /// Each saved id is resolved through findRow and used only if the filtered view still contains
    /// that row. The current row falls back to the selected row. The saved column, matched through
    /// ColumnIdentity, falls back to the first column. With no columns, the current cell is left
    /// unchanged.
    /// </summary>
    private static void RestoreGridPosition(DataGrid grid, ICollectionView view, GridViewState state, Func<string, object?> findRow)
    {
        var topRow = findRow(state.TopRowId);
        if (topRow is not null && view.Contains(topRow))
            grid.ScrollIntoView(topRow);
        var selectedRow = findRow(state.SelectedRowId);
        if (selectedRow is not null && view.Contains(selectedRow))
            grid.SelectedItem = selectedRow;
        var currentRow = findRow(state.CurrentRowId) ?? selectedRow;
        if (currentRow is null || !view.Contains(currentRow)) return;
        var column = grid.Columns.FirstOrDefault(candidate => ColumnIdentity(candidate) == state.CurrentColumn) ?? grid.Columns.FirstOrDefault();
        if (column is null) return;
        grid.CurrentItem = currentRow;
        grid.CurrentCell = new DataGridCellInfo(currentRow, column);
        // In cell selection mode, SelectedItem alone does not mark the current cell, so the cell
        // selection is replaced by that single cell.
        if (grid.SelectionUnit == DataGridSelectionUnit.CellOrRowHeader)
        {
            grid.UnselectAllCells();
            grid.SelectedCells.Add(new DataGridCellInfo(currentRow, column));
        }
        // Scrolls again only when the current row has no generated container; otherwise the
        // earlier top-row scroll stands.
        if (grid.ItemContainerGenerator.ContainerFromItem(currentRow) is null)
            grid.ScrollIntoView(currentRow);
    }

    /// <summary>
    /// Stores copies, made through Copy, of all rows, factors and party data, taken before an edit.
    /// DiscardUnchangedCellSnapshot runs even when nothing is recorded. No snapshot is taken for
    /// read-only projects or while an undo is being applied. Past 50 entries the oldest is dropped,
    /// so the 51st push removes entry 0.
    /// </summary>
    private void PushUndoSnapshot()
    {
        DiscardUnchangedCellSnapshot();
        if (readOnly || restoringUndo) return;
        undoHistory.Add(new MatrixUndoSnapshot(
            baseRows.Select(row => row.Copy()).ToArray(),
            matrixRows.Select(row => row.Copy()).ToArray(),
            resources.Select(row => row.Copy()).ToArray(),
            factors.Copy(),
            projectPartyData.Copy()));
        if (undoHistory.Count > 50) undoHistory.RemoveAt(0);
    }

    /// <summary>
    /// Restores the newest snapshot into the live collections. Pending cell and row edits are
    /// cancelled first, so old editor values are not committed into the restored rows.
    /// restoringUndo stays set for the whole operation, so PushUndoSnapshot records nothing
    /// meanwhile.
    /// </summary>
    private void UndoMatrix_Click(object sender, RoutedEventArgs e)
    {
        DiscardUnchangedCellSnapshot();
        if (readOnly || undoHistory.Count == 0)
        {
            StatusText.Text = readOnly ? "This project is read-only." : "There are no Matrix changes to undo.";
            return;
        }
        restoringUndo = true;
        foreach (var grid in new[] { BaseGrid, MatrixGrid, ResourcesGrid })
        {
            grid.CancelEdit(DataGridEditingUnit.Cell);
            grid.CancelEdit(DataGridEditingUnit.Row);
        }
        // Rows are copied again rather than added directly, so the stored snapshot stays
        // unchanged. The snapshot leaves the history only after the restore succeeds; a failure
        // keeps it for another attempt.
        var snapshot = undoHistory[^1];
        try
        {
            var activeId = activeBase?.RowId;
            baseRows.Clear();
            foreach (var row in snapshot.BaseRows) baseRows.Add(row.Copy());
            matrixRows.Clear();
            foreach (var row in snapshot.MatrixRows) matrixRows.Add(row.Copy());
            resources.Clear();
            foreach (var row in snapshot.Resources) resources.Add(row.Copy());
            factors = snapshot.Factors.Copy();
            projectPartyData = snapshot.PartyData.Copy();
            // The active base is looked up again by id because the restored rows are new objects.
            // It becomes null if that id is absent from the snapshot.
            activeBase = baseRows.FirstOrDefault(row => row.RowId == activeId);
            BaseGrid.SelectedItem = activeBase;
            baseView.Refresh();
            matrixView.Refresh();
            resourceView.Refresh();
            MatrixGrid.Items.Refresh();
            BaseGrid.Items.Refresh();
            ResourcesGrid.Items.Refresh();
            UpdateMatrixSummary();
            undoHistory.RemoveAt(undoHistory.Count - 1);
            // The window is flagged as changed because the restored values exist only in memory
            // until the Matrix is saved.
            changed = true;
            StatusText.Text = $"Undid the last Matrix change. {undoHistory.Count:N0} undo step(s) remain; save Matrix to keep the restored values.";
        }
        catch (Exception ex)
        {
            StatusText.Text = "The last Matrix change could not be undone. " + ex.Message;
        }
        finally
        {
            restoringUndo = false;
        }
    }

    /// <summary>
    /// A base row matches when its Order text passes the base search and the row passes the base
    /// column filters.
    /// </summary>
    private bool MatchesBaseCriteria(BaseRow row) =>
        TokenSearch.Matches(BaseSearchBox.Text, row.Order ?? "") && MatchesColumnFilters(row, baseFilters);

    /// <summary>
    /// In resource mode with an active resource, a base row also needs at least one of its own
    /// assignments that matches that resource and passes the matrix search and filters. This way
    /// the base list shows only items that use the resource.
    /// </summary>
    private bool MatchesBaseSearch(object item)
    {
        if (item is not BaseRow row || !MatchesBaseCriteria(row)) return false;
        if (!navigationByResource || activeResourceKey is null) return true;
        return matrixRows.Any(assignment => assignment.BaseRowId == row.RowId && MatchesActiveResource(assignment) && MatchesMatrixCriteria(assignment));
    }

    /// <summary>
    /// The new-row placeholder appears only in item mode with an active base of type "P". A real
    /// assignment must belong to an existing "P" base row that passes both the base and the matrix
    /// criteria. Resource mode then narrows by the active resource (or shows all when none is set),
    /// and item mode shows only the active base's rows.
    /// </summary>
    private bool MatchesMatrix(object item)
    {
        if (item == CollectionView.NewItemPlaceholder)
            return !navigationByResource && activeBase is not null && string.Equals(activeBase.Type?.Trim(), "P", StringComparison.OrdinalIgnoreCase);
        if (item is not MatrixRow row)
            return false;
        var ownerBase = baseRows.FirstOrDefault(candidate => candidate.RowId == row.BaseRowId);
        if (ownerBase is null || !string.Equals(ownerBase.Type?.Trim(), "P", StringComparison.OrdinalIgnoreCase) || !MatchesBaseCriteria(ownerBase) || !MatchesMatrixCriteria(row)) return false;
        if (navigationByResource)
            return activeResourceKey is null || MatchesActiveResource(row);
        return activeBase is not null && string.Equals(ownerBase.RowId, activeBase.RowId, StringComparison.Ordinal);
    }

    /// <summary>
    /// The matrix search text is matched against order, description, unit and type joined by
    /// spaces.
    /// </summary>
    private bool MatchesMatrixCriteria(MatrixRow row) =>
        TokenSearch.Matches(MatrixSearchBox.Text, $"{row.Order} {row.ResourceDescription} {row.Unit} {row.ResourceType}") && MatchesColumnFilters(row, matrixFilters);

    /// <summary>
    /// The focused resource and, in resource mode, the active resource stay visible regardless of
    /// the search and column filters, so the selected row does not vanish from the grid.
    /// </summary>
    private bool MatchesResourceSearch(object item)
    {
        if (item is not ResourceRow resource) return false;
        if (!string.IsNullOrWhiteSpace(focusedResourceId) && string.Equals(resource.ResourceId, focusedResourceId, StringComparison.OrdinalIgnoreCase))
            return true;
        if (navigationByResource && activeResourceKey is not null && ResourceKey(resource) == activeResourceKey)
            return true;
        return TokenSearch.Matches(ResourceSearchBox.Text, $"{resource.Description} {resource.Unit} {resource.ResourceType} {resource.Family} {resource.Trade} {resource.Level}") && MatchesColumnFilters(resource, resourceFilters);
    }

    private static string ResourceKey(MatrixRow row) => ResourceKey(row.ResourceId, row.ResourceDescription, row.Unit, row.ResourceType);

    private static string ResourceKey(ResourceRow row) => ResourceKey(row.ResourceId, row.Description, row.Unit, row.ResourceType);

    /// <summary>
    /// Builds a case-insensitive identity in which a non-blank id wins; for example, " r12 " gives
    /// "ID:R12". Otherwise the trimmed upper-case description, unit and type are joined with the
    /// U+001F unit separator, which keeps the field boundaries distinct.
    /// </summary>
    private static string ResourceKey(string? resourceId, string? description, string? unit, string? type)
    {
        if (!string.IsNullOrWhiteSpace(resourceId))
            return "ID:" + resourceId.Trim().ToUpperInvariant();
        return "DESC:" + string.Join("\u001F", description?.Trim().ToUpperInvariant() ?? "", unit?.Trim().ToUpperInvariant() ?? "", type?.Trim().ToUpperInvariant() ?? "");
    }

    /// <summary>
    /// A direct key match is enough. Otherwise the row is compared with the master resource whose
    /// key is active: first by id when both have one, and then by trimmed description, unit and
    /// type, ignoring case. So an assignment with a missing or different id can still match on its
    /// descriptors.
    /// </summary>
    private bool MatchesActiveResource(MatrixRow row)
    {
        if (ResourceKey(row) == activeResourceKey) return true;
        var active = resources.FirstOrDefault(resource => ResourceKey(resource) == activeResourceKey);
        if (active is null) return false;
        if (!string.IsNullOrWhiteSpace(row.ResourceId) && !string.IsNullOrWhiteSpace(active.ResourceId) && string.Equals(row.ResourceId, active.ResourceId, StringComparison.OrdinalIgnoreCase))
            return true;
        return string.Equals(row.ResourceDescription?.Trim(), active.Description?.Trim(), StringComparison.OrdinalIgnoreCase)
            && string.Equals(row.Unit?.Trim(), active.Unit?.Trim(), StringComparison.OrdinalIgnoreCase)
            && string.Equals(row.ResourceType?.Trim(), active.ResourceType?.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The button's Tag selects the mode: any string other than "Resource" means item mode, and a
    /// non-string Tag does nothing.
    /// </summary>
    private void NavigatorMode_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string mode }) return;
        SetNavigatorMode(mode.Equals("Resource", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Re-entering the current mode is how all filters, searches and selections get cleared.
    /// </summary>
    private void ClearAllFilters_Click(object sender, RoutedEventArgs e) => SetNavigatorMode(navigationByResource);

    /// <summary>
    /// Returns early when pending edits fail to commit. Item mode keeps the current base cell's
    /// row, or the active base, if its type is "P"; otherwise it uses the first "P" row. The three
    /// flags mark the clearing and refreshing that follow as programmatic. They are reset in
    /// finally before the buttons, labels and summary are updated.
    /// </summary>
    private void SetNavigatorMode(bool byResource)
    {
        if (!CommitUpaEdits()) return;
        var item = BaseGrid.CurrentCell.Item as BaseRow ?? activeBase;
        if (item is null || !string.Equals(item.Type?.Trim(), "P", StringComparison.OrdinalIgnoreCase))
            item = baseRows.FirstOrDefault(row => string.Equals(row.Type?.Trim(), "P", StringComparison.OrdinalIgnoreCase));
        clearingAllFilters = true;
        synchronizingNavigation = true;
        suppressMatrixSelectionSync = true;
        try
        {
            navigationByResource = byResource;
            baseFilters.Clear();
            matrixFilters.Clear();
            resourceFilters.Clear();
            BaseSearchBox.Clear();
            MatrixSearchBox.Clear();
            ResourceSearchBox.Clear();
            activeResourceKey = null;
            focusedResourceId = null;
            SetFocusedMatrixAssignment(null);
            activeBase = byResource ? null : item;
            foreach (var grid in new[] { MatrixGrid, ResourcesGrid })
            {
                grid.UnselectAllCells();
                grid.SelectedItem = null;
                grid.CurrentCell = default;
                grid.CurrentItem = null;
            }
            BaseGrid.UnselectAllCells();
            MatrixGrid.CanUserAddRows = !byResource && !readOnly;
            AddResourcesButton.IsEnabled = ResourceAddButton.IsEnabled = !byResource && !readOnly;
            baseView.Refresh();
            matrixView.Refresh();
            resourceView.Refresh();
            if (!byResource && item is not null)
            {
                // The chosen item becomes the current and selected cell in the first column and is
                // scrolled into view.
                var cell = new DataGridCellInfo(item, BaseGrid.Columns[0]);
                BaseGrid.CurrentCell = cell;
                BaseGrid.SelectedCells.Add(cell);
                BaseGrid.ScrollIntoView(item);
            }
        }
        finally
        {
            suppressMatrixSelectionSync = false;
            synchronizingNavigation = false;
            clearingAllFilters = false;
        }
        UpdateNavigatorButtons();
        if (byResource) ActiveItemText.Text = "All resources · select a Matrix assignment or Resource below";
        else RefreshActiveBase(item);
        UpdateMatrixSummary();
        StatusText.Text = "All Base, Matrix and Resources filters and searches cleared. " + (byResource ? "Navigator by Resource: all assignments are available." : "Navigator by Item: Matrix shows the active Part resources.");
    }

    /// <summary>
    /// Highlights the button whose Tag matches the current mode, and shows the required-days and
    /// resource-total controls only in resource mode. New brushes are created on every call.
    /// </summary>
    private void UpdateNavigatorButtons()
    {
        var activeBackground = new SolidColorBrush(Color.FromRgb(34, 139, 67));
        var inactiveBackground = new SolidColorBrush(Color.FromRgb(226, 234, 240));
        foreach (var button in new[] { NavigateByItemButton, MatrixNavigateByResourceButton })
        {
            var active = button.Tag as string == (navigationByResource ? "Resource" : "Item");
            button.Background = active ? activeBackground : inactiveBackground;
            button.Foreground = active ? Brushes.White : new SolidColorBrush(Color.FromRgb(32, 73, 107));
            button.FontWeight = FontWeights.Bold;
            button.BorderBrush = active ? new SolidColorBrush(Color.FromRgb(20, 100, 45)) : new SolidColorBrush(Color.FromRgb(150, 170, 185));
            button.BorderThickness = new Thickness(active ? 2 : 1);
        }
        ClearActiveResourceButton.Visibility = navigationByResource && activeResourceKey is not null ? Visibility.Visible : Visibility.Collapsed;
        var resourceDaysVisibility = navigationByResource ? Visibility.Visible : Visibility.Collapsed;
        ResourceTotalDaysText.Visibility = RequiredDaysLabel.Visibility = RequiredDaysBox.Visibility = ResourceDaysFactorText.Visibility = resourceDaysVisibility;
        if (RequiredDaysChipBorder is not null) RequiredDaysChipBorder.Visibility = resourceDaysVisibility;
        if (ResourceTotalChipBorder is not null) ResourceTotalChipBorder.Visibility = resourceDaysVisibility;
        UpdateResourceDaysFactor();
    }

    /// <summary>
    /// Ignored during another navigation or an undo. The flag it sets also blocks nested calls
    /// raised by the selection changes it makes.
    /// </summary>
    private void ActivateResourceFromMatrix(MatrixRow row)
    {
        if (synchronizingNavigation || restoringUndo) return;
        synchronizingNavigation = true;
        try
        {
            SetFocusedMatrixAssignment(row);
            UpdateActiveBaseFromMatrixRow(row);
            FocusMasterResource(FindMasterResource(row));
        }
        finally
        {
            synchronizingNavigation = false;
        }
    }

    /// <summary>
    /// The active resource is set before refreshing because the filters read it. The first
    /// assignment left in the filtered, sorted matrix view then becomes the focused and current
    /// cell, and its base becomes active. With no matching assignment, the focused assignment is
    /// set to none.
    /// </summary>
    private void ActivateResourceFromMaster(ResourceRow resource)
    {
        activeResourceKey = ResourceKey(resource);
        focusedResourceId = resource.ResourceId;
        baseView.Refresh();
        matrixView.Refresh();
        resourceView.Refresh();
        FocusMasterResource(resource);
        var row = matrixView.OfType<MatrixRow>().FirstOrDefault();
        SetFocusedMatrixAssignment(row);
        if (row is not null)
        {
            UpdateActiveBaseFromMatrixRow(row);
            var column = MatrixGrid.Columns.FirstOrDefault();
            if (column is not null)
            {
                var cell = new DataGridCellInfo(row, column);
                MatrixGrid.CurrentItem = row;
                MatrixGrid.CurrentCell = cell;
                MatrixGrid.SelectedCells.Clear();
                MatrixGrid.SelectedCells.Add(cell);
                MatrixGrid.ScrollIntoView(row, column);
            }
        }
        UpdateNavigatorButtons();
        UpdateResourceNavigationLabel();
        UpdateMatrixSummary();
    }

    /// <summary>
    /// Prefers a case-insensitive id match. Otherwise it returns the first resource whose
    /// descriptors match through ResourceDescriptorsMatch, or null.
    /// </summary>
    private ResourceRow? FindMasterResource(MatrixRow assignment)
    {
        if (!string.IsNullOrWhiteSpace(assignment.ResourceId)
            && resources.FirstOrDefault(resource => string.Equals(resource.ResourceId, assignment.ResourceId, StringComparison.OrdinalIgnoreCase)) is { } byId)
            return byId;
        return resources.FirstOrDefault(resource => ResourceDescriptorsMatch(assignment, resource));
    }

    /// <summary>
    /// focusedResourceId is set first, so the refresh done when the resource is filtered out lets
    /// MatchesResourceSearch admit it. The current cell is replaced only when it differs. Scrolling
    /// happens only once the row is in the view.
    /// </summary>
    private void FocusMasterResource(ResourceRow? resource)
    {
        if (resource is null) return;
        focusedResourceId = resource.ResourceId;
        syncingResourceSelection = true;
        try
        {
            if (!resourceView.Contains(resource)) resourceView.Refresh();
            if (ResourcesGrid.CurrentCell.Item != resource)
            {
                ResourcesGrid.UnselectAllCells();
                var cell = new DataGridCellInfo(resource, ResourcesGrid.Columns[0]);
                ResourcesGrid.CurrentCell = cell;
                ResourcesGrid.SelectedCells.Add(cell);
            }
            if (resourceView.Contains(resource)) ResourcesGrid.ScrollIntoView(resource);
        }
        finally
        {
            syncingResourceSelection = false;
        }
    }
}
