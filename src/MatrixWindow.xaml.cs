/*
 * Loads a project's Base rows, Matrix resource lines and Resource library into three linked grids,
 * and clones resource lines between Base parts. The constructor repairs blank or duplicate
 * identifiers, relinks or drops Matrix lines by their owning Base row, and refreshes Matrix fields
 * from the library. It then binds filtered views to the grids and restores any saved view state.
 * CloneUpaSources copies one part's Matrix lines to its matching parts and records an undo
 * snapshot first. CaptureViewState builds a snapshot of searches, filters and per-grid positions
 * that RestoreViewState can reapply.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

namespace BrariTor;

public partial class MatrixWindow : Window
{
    /// <summary>
    /// A part whose Criterion ends in ".f", such as "Wall A.f", is the source for the key "Wall A".
    /// Its lines are copied to every other part whose trimmed Criterion equals "Wall A", ignoring
    /// case.
    /// </summary>
    private void CloneUpaSources()
    {
        // Pending grid edits must commit first so that the copied lines reflect them; a failed
        // commit cancels the clone.
        if (readOnly || !CommitUpaEdits()) return;
        // s[..^2] strips the ".f". Keeping only groups of one skips keys claimed by two sources,
        // and sources without lines are dropped.
        var plans = baseRows
            .Where(row => row.Type == "P" && (row.Criterion?.Trim().EndsWith(".f", StringComparison.OrdinalIgnoreCase) ?? false))
            .GroupBy(row => { var s = row.Criterion.Trim(); return s[..^2].Trim(); }, StringComparer.OrdinalIgnoreCase)
            .Where(group => group.Key.Length > 0 && group.Count() == 1)
            .Select(group => { var source = group.Single(); return (source, key: group.Key, lines: matrixRows.Where(line => line.BaseRowId == source.RowId).OrderBy(line => line.LineOrder).Select(line => line.Copy()).ToArray()); })
            .Where(plan => plan.lines.Length > 0).ToArray();
        // One non-hourly rent line in any plan aborts the whole clone before the undo snapshot, so
        // nothing is changed.
        if (plans.Any(plan => plan.lines.Any(row => MatrixCalculator.IsNonHourlyRent(row.ResourceType, row.Unit))))
        {
            StatusText.Text = MatrixCalculator.HourlyRentRequired;
            return;
        }
        int cloned = 0;
        // A single snapshot covers every plan, so one undo reverts the whole clone.
        PushUndoSnapshot();
        foreach (var plan in plans)
        {
            // ToArray fixes the destination list before matrixRows is modified. The source itself
            // is excluded by RowId even when its trimmed Criterion equals the key.
            foreach (var destination in baseRows.Reverse().Where(row => row.Type == "P" && row.RowId != plan.source.RowId && string.Equals(row.Criterion?.Trim(), plan.key, StringComparison.OrdinalIgnoreCase)).ToArray())
            {
                // DefaultIfEmpty gives 0 for a part with no lines, so its copies start at
                // LineOrder 1. If the highest existing order is 4, the copies get 5, 6 and so on.
                int order = matrixRows.Where(line => line.BaseRowId == destination.RowId).Select(line => line.LineOrder).DefaultIfEmpty().Max();
                foreach (var source in plan.lines)
                {
                    var copy = source.Copy();
                    // Each copy gets a fresh identity and takes Item and Order from its
                    // destination, keeping the rule that Base owns Item and Order.
                    copy.RowId = Guid.NewGuid().ToString("N");
                    copy.BaseRowId = destination.RowId;
                    copy.Item = destination.Item;
                    copy.Order = destination.Order;
                    copy.LineOrder = ++order;
                    // Quantities carried from the source part are cleared on every copy.
                    copy.Days = copy.QuantityHours = copy.Total = null;
                    // Labor lines also lose their per-unit productivity values.
                    if (MatrixCalculator.NormalizeResourceType(copy.ResourceType) == "LABOR") copy.UnitsPerDay = copy.MinutesPerUnit = null;
                    matrixRows.Add(copy);
                    cloned++;
                }
                destination.MatrixClonePendingReview = true;
            }
            // Once a matching part exists, the ".f" suffix is removed from the source, so a later
            // run no longer treats it as a source.
            if (baseRows.Count(row => row.Type == "P" && row.RowId != plan.source.RowId && string.Equals(row.Criterion?.Trim(), plan.key, StringComparison.OrdinalIgnoreCase)) > 0) plan.source.Criterion = plan.key;
        }
        // The window is marked changed only when at least one line was copied.
        changed |= cloned > 0; baseView.Refresh(); matrixView.Refresh(); UpdateMatrixSummary();
        StatusText.Text = $"Cloned {cloned} resource lines. Empty or ambiguous sources were skipped. Save UPA to keep changes.";
    }
    public string? NavigationTarget { get; private set; }
    public ViewState ViewStateOnClose { get; private set; }
    public string? InitialView { get; set; }
    public string? ReadOnlyReason { get; set; }

    /// <summary>
    /// The save delegate receives the edited tables, factors and party data and returns the saved
    /// project. It is only stored here.
    /// </summary>
    public MatrixWindow(BribevikProject project, bool readOnly, Func<IReadOnlyCollection<BaseRow>, IReadOnlyCollection<MatrixRow>, IReadOnlyCollection<ResourceRow>, CalculationFactors, ProjectPartyData, Task<BribevikProject>> save,
        ViewState? viewState = null, string? filePath = null)
    {
        InitializeComponent();
        // Under copy restriction, clipboard copying is turned off for all three grids and Save As
        // is disabled.
        if (ProjectSession.CopyRestricted)
        {
            foreach (var grid in new[] { BaseGrid, MatrixGrid, ResourcesGrid }) grid.ClipboardCopyMode = DataGridClipboardCopyMode.None;
            SaveAsButton.IsEnabled = false;
        }
        // The grids' ScrollViewers exist only after loading. The totals bars are synced here to
        // follow horizontal scrolling.
        Loaded += delegate
        {
            ApplyTitleTotals(); AlignBaseTotalsBar(); BuildMatrixTotalsBar();
            var scrollViewer = FindVisualChild<ScrollViewer>(BaseGrid);
            if (scrollViewer != null)
            {
                scrollViewer.ScrollChanged += delegate (object _, ScrollChangedEventArgs args)
                {
                    if (args.HorizontalChange != 0) BaseTotalsScroller.ScrollToHorizontalOffset(scrollViewer.HorizontalOffset);
                };
            }
            var matrixScroll = FindVisualChild<ScrollViewer>(MatrixGrid);
            if (matrixScroll != null) matrixScroll.ScrollChanged += delegate (object _, ScrollChangedEventArgs args)
            {
                if (args.HorizontalChange != 0) MatrixTotalsScroller.ScrollToHorizontalOffset(matrixScroll.HorizontalOffset);
            };
            UpdateMatrixSummary();
            if (this.readOnly && ReadOnlyReason != null) StatusText.Text = ReadOnlyReason;
            if (InitialView != null) ApplyViewTab(InitialView);
        };
        GridLayoutStore.Attach(BaseGrid, "Base");
        GridLayoutStore.Attach(MatrixGrid, "Matrix");
        GridLayoutStore.Attach(ResourcesGrid, "Resources");
        this.readOnly = readOnly;
        this.save = save;
        projectFilePath = filePath;
        // The file name is preferred as the title, with the project name as the fallback.
        var title = filePath != null ? Path.GetFileName(filePath) : project.ProjectName;
        Title = $"UPA{(readOnly ? " (READ-ONLY)" : "")} | {title} | BrariTor";
        ProjectTitleText.Text = title;
        // The window takes 80% of the primary screen, with a minimum of 900 by 640.
        Width = Math.Max(900, SystemParameters.PrimaryScreenWidth * 0.80);
        Height = Math.Max(640, SystemParameters.PrimaryScreenHeight * 0.80);
        WindowState = WindowState.Normal;
        factors = project.CalculationFactors?.Copy() ?? new CalculationFactors();
        projectPartyData = project.ProjectPartyData?.Copy() ?? new ProjectPartyData();

        baseRows = new ObservableCollection<BaseRow>((project.BaseRows ?? []).Select(row => row.Copy()));
        ParetoCalculator.ApplyToBaseRows(baseRows);
        // Base ids compare ordinally, so "ab" and "AB" are distinct. Resource ids below ignore
        // case and would treat them as duplicates.
        var usedBaseIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var row in baseRows)
        {
            if (string.IsNullOrWhiteSpace(row.RowId) || !usedBaseIds.Add(row.RowId))
            {
                // Never replace a valid identifier; only blank or duplicated ones get a new value.
                row.RowId = Guid.NewGuid().ToString("N");
                usedBaseIds.Add(row.RowId);
                changed = true;
            }
        }
        resources = new ObservableCollection<ResourceRow>((project.Resources ?? []).Select(ProjectFile.ReadResource));
        var usedResourceIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var row in resources)
        {
            if (string.IsNullOrWhiteSpace(row.ResourceId) || !usedResourceIds.Add(row.ResourceId))
            {
                // ResourceId is the join with Matrix. Preserve valid identifiers;
                // only generate values for blank or duplicated rows.
                row.ResourceId = Guid.NewGuid().ToString("N");
                usedResourceIds.Add(row.ResourceId);
                changed = true;
            }
        }
        // Only Items that name exactly one Base row, ignoring case, are usable for relinking a
        // Matrix line whose BaseRowId is blank.
        var basesByItem = baseRows
            .Where(row => !string.IsNullOrWhiteSpace(row.Item))
            .GroupBy(row => row.Item, StringComparer.OrdinalIgnoreCase)
            .Where(group => group.Count() == 1)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
        // ToDictionary throws on duplicate keys. The loop above made ResourceIds unique under this
        // same comparer.
        var resourcesById = resources.ToDictionary(row => row.ResourceId, StringComparer.OrdinalIgnoreCase);
        matrixRows = new ObservableCollection<MatrixRow>((project.MatrixRows ?? []).Select(row => row.Copy()));
        // Subcontract types are rewritten as Rent before any further checks.
        foreach (var row in matrixRows.Where(line => ProjectFile.IsSubcontractType(line.ResourceType))) row.ResourceType = "Rent";
        var usedMatrixIds = new HashSet<string>(StringComparer.Ordinal);
        var validBaseIds = baseRows.Select(row => row.RowId).ToHashSet(StringComparer.Ordinal);
        var removedOrphans = 0;
        // The loop walks an array copy so that rows can be removed from matrixRows during it.
        foreach (var row in matrixRows.ToArray())
        {
            if (string.IsNullOrWhiteSpace(row.BaseRowId) && row.Item != null && basesByItem.TryGetValue(row.Item, out var matchingBase))
            {
                row.BaseRowId = matchingBase.RowId; changed = true;
            }
            if (row.BaseRowId == null || !validBaseIds.Contains(row.BaseRowId))
            {
                // A Resource must never be left orphaned after its Base item disappears.
                matrixRows.Remove(row); removedOrphans++; changed = true; continue;
            }
            if (string.IsNullOrWhiteSpace(row.RowId) || !usedMatrixIds.Add(row.RowId))
            {
                row.RowId = Guid.NewGuid().ToString("N");
                usedMatrixIds.Add(row.RowId);
                changed = true;
            }
            // First cannot fail here, because BaseRowId was checked against validBaseIds above.
            var ownerBase = baseRows.First(candidate => candidate.RowId == row.BaseRowId);
            if (string.Equals(ownerBase.Type?.Trim(), "T", StringComparison.OrdinalIgnoreCase))
            {
                // A Resource must not be attached to a component title.
                matrixRows.Remove(row); removedOrphans++; changed = true; continue;
            }
            row.Item = ownerBase.Item; row.Order = ownerBase.Order; // Base owns Item + Order
            // Library values overwrite the line's description, unit, type and cost. The window is
            // marked changed only when one of them differed.
            if (row.ResourceId != null && resourcesById.TryGetValue(row.ResourceId, out var library))
            {
                if (row.ResourceDescription != library.Description || row.Unit != library.Unit || row.ResourceType != library.ResourceType || row.Cost != library.Cost) changed = true;
                row.ResourceDescription = library.Description; row.Unit = library.Unit;
                row.ResourceType = library.ResourceType; row.Cost = library.Cost;
            }
        }
        var lineCounters = matrixRows.GroupBy(row => row.BaseRowId, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.Max(row => row.LineOrder));
        foreach (var row in matrixRows.Where(row => row.LineOrder <= 0)) { row.LineOrder = ++lineCounters[row.BaseRowId]; changed = true; }

        baseView = CollectionViewSource.GetDefaultView(baseRows);
        matrixView = CollectionViewSource.GetDefaultView(matrixRows);
        resourceView = CollectionViewSource.GetDefaultView(resources);
        // Each view filters through its own predicate; the Matrix filter is the one that narrows
        // to the active part.
        baseView.Filter = MatchesBaseSearch; matrixView.Filter = MatchesMatrix; resourceView.Filter = MatchesResourceSearch;
        BaseGrid.ItemsSource = baseView; MatrixGrid.ItemsSource = matrixView; ResourcesGrid.ItemsSource = resourceView;
        BaseGrid.IsReadOnly = readOnly; ResourcesGrid.IsReadOnly = readOnly;
        ResourcesGrid.CanUserAddRows = !readOnly; BaseGrid.CanUserAddRows = false;
        // Computed Base columns are matched by SortMemberPath and locked even when the window is
        // editable.
        var baseReadOnlyColumns = new HashSet<string>(StringComparer.Ordinal)
        {
            "Pareto", "Labor", "Materials", "Equipment", "Subcontracts", "LaborBurden",
            "Subtotal", "Contingency", "Administration", "Vat", "Taxes", "MunicipalTaxes",
            "Insurance", "MedicalExpenses", "Profit", "GrandTotal", "UnitCost",
            "WeightPercent", "CumulativePercent"
        };
        // Columns without a SortMemberPath match the empty string and stay editable.
        foreach (var column in BaseGrid.Columns) if (baseReadOnlyColumns.Contains(column.SortMemberPath ?? "")) column.IsReadOnly = true;
        MatrixGrid.IsReadOnly = readOnly; MatrixGrid.CanUserAddRows = !readOnly;
        SaveButton.IsEnabled = PasteBaseFromExcelButton.IsEnabled = !readOnly;
        foreach (var button in new[] { SaveButton, AddResourcesButton, ResourceAddButton, RecalculateItemButton, RecalculateAllButton, FactorsButton }) button.IsEnabled = !readOnly;
        InstallTableCommands();
        navigationByResource = false; UpdateNavigatorButtons();
        // Only one status message is shown, in priority order: read-only, removed orphans,
        // repaired links, then the default hint.
        if (readOnly) StatusText.Text = "Read-only project.";
        else if (removedOrphans > 0) StatusText.Text = $"Removed {removedOrphans} Matrix assignments whose Base item no longer exists. Save Matrix to keep the cleanup.";
        else if (changed) StatusText.Text = "Internal links were prepared. Save Matrix to keep the setup.";
        else StatusText.Text = "All three tables are shown together. Select a Part in Base to view only its Matrix resources; use the navigation buttons to switch tables.";

        // The first part row is selected so that the Matrix grid starts scoped to it.
        var firstPart = baseRows.FirstOrDefault(row => string.Equals(row.Type?.Trim(), "P", StringComparison.OrdinalIgnoreCase));
        if (firstPart is not null) { BaseGrid.SelectedItem = firstPart; RefreshActiveBase(firstPart); }
        if (viewState is not null) RestoreViewState(viewState);
        // A pending restore is consumed once and cleared, so later Loaded events do nothing.
        Loaded += delegate
        {
            if (pendingViewRestore is not { } state) return;
            pendingViewRestore = null;
            // Defer until WPF has completed its own initial item/selection arrange pass;
            // otherwise a saved selected row can still be built but cannot be scrolled into view.
            Dispatcher.BeginInvoke(new Action(() => RestoreGridPositions(state)),
                System.Windows.Threading.DispatcherPriority.Loaded);
        };
    }

    private void TableGrid_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        // Any sender other than the Base and Matrix grids is recorded as Resources.
        lastFocusedGrid = sender == BaseGrid ? "Base" : sender == MatrixGrid ? "Matrix" : "Resources";
    }

    /// <summary>
    /// Active part, resource key, focus, search texts, filters and per-grid state are captured
    /// together so that they can be restored as one.
    /// </summary>
    public ViewState CaptureViewState() => new()
    {
        NavigationByResource = navigationByResource,
        ActiveBaseRowId = activeBase?.RowId,
        ActiveResourceKey = activeResourceKey,
        LastFocusedGrid = lastFocusedGrid,
        BaseSearch = BaseSearchBox.Text,
        MatrixSearch = MatrixSearchBox.Text,
        ResourceSearch = ResourceSearchBox.Text,
        // Deep-copy the selections as well; the window may live for a long time after this snapshot.
        BaseFilters = CopyFilters(baseFilters),
        MatrixFilters = CopyFilters(matrixFilters),
        ResourceFilters = CopyFilters(resourceFilters),
        Base = CaptureGridState(BaseGrid, baseView, row => (row as BaseRow)?.RowId),
        Matrix = CaptureGridState(MatrixGrid, matrixView, row => (row as MatrixRow)?.RowId),
        Resources = CaptureGridState(ResourcesGrid, resourceView, row => (row as ResourceRow)?.ResourceId)
    };

    /// <summary>
    /// Filter sets become arrays in a new dictionary, so later edits to the live filters don't
    /// alter the snapshot.
    /// </summary>
    private static Dictionary<string, string[]> CopyFilters(Dictionary<string, HashSet<string>> source) =>
        source.ToDictionary(pair => pair.Key, pair => pair.Value.ToArray(), StringComparer.Ordinal);

    /// <summary>
    /// The current row falls back from the current cell's item to CurrentItem, then to
    /// SelectedItem, skipping the new-row placeholder at each step.
    /// </summary>
    private static GridViewState CaptureGridState(DataGrid grid, ICollectionView view, Func<object, string?> getId)
    {
        var current = grid.CurrentCell.Item;
        if (current is null || ReferenceEquals(current, CollectionView.NewItemPlaceholder)) current = grid.CurrentItem;
        if (current is null || ReferenceEquals(current, CollectionView.NewItemPlaceholder)) current = grid.SelectedItem;
        var selected = grid.SelectedItem;
        // Capture the row actually at the top of the viewport.
        var topRow = FindVisibleTopRow(grid)?.Item;
        var currentColumn = grid.CurrentCell.Column;
        return new GridViewState
        {
            Sorts = view.SortDescriptions.Select(sort => new SortViewState { Property = sort.PropertyName, Direction = sort.Direction }).ToList(),
            CurrentRowId = getId(current), CurrentColumn = currentColumn is null ? null : ColumnIdentity(currentColumn),
            SelectedRowId = getId(selected), TopRowId = getId(topRow)
        };
    }

    /// <summary>
    /// A column is identified by its SortMemberPath, or by its header text when it has none.
    /// </summary>
    private static string ColumnIdentity(DataGridColumn column) =>
        string.IsNullOrWhiteSpace(column.SortMemberPath) ? Convert.ToString(column.Header, CultureInfo.CurrentCulture) ?? "" : column.SortMemberPath;
}
