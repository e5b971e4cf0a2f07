/*
 * Filters the Base, Matrix and Resources grids through per-column multi-select menus and clears
 * those filters or the active resource. It also keeps the summary texts, totals bars and
 * required-days factor in step with the rows the Matrix view currently exposes. Column filters are
 * stored as a property name mapped to the set of allowed display texts. UpdateMatrixSummary is the
 * hub: it reads the visible Matrix rows, then calls UpdateResourceDaysFactor, UpdateBaseTotals and
 * UpdateMatrixTotals. Pending grid edits are committed before a filter changes, and a failed
 * commit aborts the change.
 */
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

namespace BrariTor;

/// <summary>
/// Base → Matrix → Resources filtering, search, totals, and the required-days factor.
/// </summary>
public partial class MatrixWindow
{
    /// <summary>
    /// With no active resource it shows a hint. Otherwise it counts distinct non-null BaseRowId
    /// values among the matching Matrix rows: base IDs "A", "A" and null give "used in 1 Parts".
    /// The description falls back to the first match's ResourceDescription when no resource row has
    /// the key.
    /// </summary>
    private void UpdateResourceNavigationLabel()
    {
        if (activeResourceKey == null)
        {
            ActiveItemText.Text = "All resources · select a Matrix assignment or Resource below";
            return;
        }

        var resource = resources.FirstOrDefault(row => ResourceKey(row) == activeResourceKey);
        var matches = matrixRows.Where(MatchesActiveResource).ToArray();
        var baseCount = matches.Select(row => row.BaseRowId).Where(id => id != null).Distinct(StringComparer.Ordinal).Count();
        ActiveItemText.Text = $"{resource?.Description ?? matches.FirstOrDefault()?.ResourceDescription} · used in {baseCount:N0} Parts";
    }

    /// <summary>
    /// Description, unit and type must all be equal after trimming, ignoring case. A null on both
    /// sides counts as equal, but null and "" do not.
    /// </summary>
    private static bool ResourceDescriptorsMatch(MatrixRow assignment, ResourceRow resource) =>
        string.Equals(assignment.ResourceDescription?.Trim(), resource.Description?.Trim(), StringComparison.OrdinalIgnoreCase) &&
        string.Equals(assignment.Unit?.Trim(), resource.Unit?.Trim(), StringComparison.OrdinalIgnoreCase) &&
        string.Equals(assignment.ResourceType?.Trim(), resource.ResourceType?.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Selection events raised while a resource sync, navigation sync or undo restore is running
    /// are ignored, as they are outside resource navigation. The flag stays set during activation
    /// so re-entrant selection events it triggers are dropped, and finally resets it even if
    /// activation throws.
    /// </summary>
    private void ResourcesGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (syncingResourceSelection || synchronizingNavigation || restoringUndo || !navigationByResource ||
            ResourcesGrid.CurrentCell.Item is not ResourceRow row) return;
        synchronizingNavigation = true;
        try { ActivateResourceFromMaster(row); }
        finally { synchronizingNavigation = false; }
    }

    /// <summary>
    /// A row passes only if, for every filter, its property text is in that filter's set. An empty
    /// dictionary passes every row. An unknown property name yields "", so the row passes only when
    /// "" is allowed. Contains uses the set's own comparer.
    /// </summary>
    private static bool MatchesColumnFilters<T>(T row, Dictionary<string, HashSet<string>> filters) =>
        filters.All(filter => filter.Value.Contains(Convert.ToString(typeof(T).GetProperty(filter.Key)?.GetValue(row), CultureInfo.CurrentCulture) ?? ""));

    /// <summary>
    /// Uses the same conversion as MatchesColumnFilters, so the menu values match the texts the
    /// filter compares; null becomes "".
    /// </summary>
    private static string ColumnText<T>(T row, string property) =>
        Convert.ToString(typeof(T).GetProperty(property)?.GetValue(row), CultureInfo.CurrentCulture) ?? "";

    /// <summary>
    /// Each handler passes its own grid's rows, filter dictionary and view.
    /// </summary>
    private void BaseHeaderFilter_Click(object sender, RoutedEventArgs e) => ShowMultiFilter(sender, e, baseRows, baseFilters, baseView);
    private void MatrixHeaderFilter_Click(object sender, RoutedEventArgs e) => ShowMultiFilter(sender, e, matrixRows, matrixFilters, matrixView);
    private void ResourceHeaderFilter_Click(object sender, RoutedEventArgs e) => ShowMultiFilter(sender, e, resources, resourceFilters, resourceView);

    /// <summary>
    /// The button's Tag names the filtered property. The grid is picked by view reference, and any
    /// view other than Base or Matrix maps to ResourcesGrid. If committing the pending cell or row
    /// edit fails, no menu opens.
    /// </summary>
    private void ShowMultiFilter<T>(object sender, RoutedEventArgs e, IEnumerable<T> source, Dictionary<string, HashSet<string>> filters, ICollectionView view)
    {
        if (sender is not Button button || button.Tag is not string property || string.IsNullOrWhiteSpace(property)) return;
        var grid = ReferenceEquals(view, baseView) ? BaseGrid :
            ReferenceEquals(view, matrixView) ? MatrixGrid : ResourcesGrid;
        if (!grid.CommitEdit(DataGridEditingUnit.Cell, true) || !grid.CommitEdit(DataGridEditingUnit.Row, true)) return;

        // Values are de-duplicated and sorted ignoring case; if "abc" and "ABC" both occur, only
        // the first one met is listed.
        var values = source.Select(row => ColumnText(row, property)).Distinct(StringComparer.CurrentCultureIgnoreCase)
            .OrderBy(value => value, StringComparer.CurrentCultureIgnoreCase).ToArray();
        // An unfiltered column opens with every value ticked. A filtered one opens with a copy of
        // its stored set, and that copy only replaces the stored set when UpdateGrid writes it
        // back.
        var selected = filters.TryGetValue(property, out var current)
            ? new HashSet<string>(current, StringComparer.CurrentCultureIgnoreCase)
            : new HashSet<string>(values, StringComparer.CurrentCultureIgnoreCase); // everything
        var menu = new ContextMenu { PlacementTarget = button, MaxHeight = 500 };
        // Holds only the value items, so searching and arrow stepping never touch the search box,
        // the two commands or the separators.
        var choices = new List<MenuItem>();

        // Live-filter search box.
        var searchBox = new TextBox
        {
            Margin = new Thickness(6, 4, 6, 4), Padding = new Thickness(4, 3, 4, 3), Width = 230,
            BorderBrush = new SolidColorBrush(Color.FromRgb(32, 73, 107)), BorderThickness = new Thickness(2),
            ToolTip = "Type to filter — partial match, any position",
        };
        // StaysOpenOnClick keeps the menu open while typing, and the hosting item is not focusable
        // so focus stays in the text box.
        var searchItem = new MenuItem { Header = searchBox, StaysOpenOnClick = true, Focusable = false };
        searchBox.TextChanged += (_, _) =>
        {
            // Matches against the raw value in Tag, not the header, so the "(Blanks)" item, whose
            // Tag is "", stays visible only while the search text is empty.
            var text = searchBox.Text.Trim();
            foreach (var choice in choices)
                choice.Visibility = text.Length == 0 || ((string)choice.Tag).Contains(text, StringComparison.CurrentCultureIgnoreCase)
                    ? Visibility.Visible : Visibility.Collapsed;
        };
        // Typing selects (replaces) a prefilled value first.
        var replacePrefilled = true;
        // While replacePrefilled is set, keys other than navigation and editing keys select the
        // box text so the first character replaces it. The first text input anywhere in the menu
        // also selects it and then clears the flag, so only the first typed character replaces.
        searchBox.PreviewKeyDown += (_, ke) => { if (replacePrefilled && ke.Key is not (Key.Tab or Key.Escape or Key.Enter or Key.Up or Key.Down or Key.PageUp or Key.PageDown or Key.Back or Key.Delete)) searchBox.SelectAll(); };
        menu.PreviewTextInput += (_, _) => { if (replacePrefilled) searchBox.SelectAll(); replacePrefilled = false; };
        // The arrow keys step through the visible values.
        menu.PreviewKeyDown += (_, ke) =>
        {
            // The start index is -1 when focus is not on a value item, so Down begins at the first
            // item and Up finds nothing. Collapsed items are skipped, and stepping stops at either
            // end without wrapping. The key is always handled to suppress the menu's own
            // navigation.
            if (ke.Key is Key.Down or Key.Up)
            {
                var step = ke.Key == Key.Down ? 1 : -1;
                var start = choices.IndexOf(Keyboard.FocusedElement as MenuItem);
                for (var i = start + step; i >= 0 && i < choices.Count; i += step)
                    if (choices[i].Visibility == Visibility.Visible)
                    {
                        choices[i].Focus();
                        break;
                    }
                ke.Handled = true;
            }
        };
        menu.Items.Add(searchItem);
        menu.Items.Add(new Separator());
        // A null sender makes UpdateGrid toggle nothing; once every value is selected the count
        // reaches values.Length and the filter is removed.
        var all = new MenuItem { Header = "Select all values", StaysOpenOnClick = true };
        all.Click += (_, _) =>
        {
            selected.UnionWith(values);
            foreach (var choice in choices) choice.IsChecked = true;
            UpdateGrid(null, new RoutedEventArgs());
        };
        menu.Items.Add(all);
        // After clearing, an empty set is stored as the filter, so no row of this grid passes.
        var clear = new MenuItem { Header = "Clear selection", StaysOpenOnClick = true };
        clear.Click += (_, _) =>
        {
            selected.Clear();
            foreach (var choice in choices) choice.IsChecked = false;
            UpdateGrid(null, new RoutedEventArgs());
        };
        menu.Items.Add(clear);
        menu.Items.Add(new Separator());
        foreach (var value in values)
        {
            // The Tag keeps the raw value for toggling and searching, while the header shows
            // blanks as "(Blanks)".
            var choice = new MenuItem { Header = value.Length == 0 ? "(Blanks)" : value, IsCheckable = true, IsChecked = selected.Contains(value), StaysOpenOnClick = true, Tag = value };
            choice.Click += UpdateGrid;
            choices.Add(choice);
            menu.Items.Add(choice);
        }
        // Focusing and selecting on open lets typing start at once and replace any earlier search
        // text.
        menu.Opened += (_, _) => { searchBox.Focus(); searchBox.SelectAll(); };
        menu.IsOpen = true;
        e.Handled = true;

        // If pending edits cannot be committed, the selected set is left unchanged.
        void UpdateGrid(object? sender, RoutedEventArgs routed)
        {
            if (!CommitUpaEdits()) return;
            // A value item toggles its own value.
            if (sender is MenuItem item && item.Tag is string value)
                if (selected.Contains(value)) selected.Remove(value); else selected.Add(value);
            // The view refresh and status update run later through the menu's dispatcher. With all
            // values selected the filter is dropped, otherwise the live set is stored. With 5
            // values and 4 ticked, the filter keeps 4; ticking the fifth removes it.
            menu.Dispatcher.BeginInvoke(() =>
            {
                if (selected.Count >= values.Length) filters.Remove(property); else filters[property] = selected;
                view.Refresh();
                UpdateMatrixSummary();
                // Only the Base and Matrix totals bars are realigned, and only when one of those
                // two views was refreshed.
                if (ReferenceEquals(view, matrixView) || ReferenceEquals(view, baseView)) { AlignBaseTotalsBar(); AlignMatrixTotalsBar(); }
                // The column caption is found by matching SortMemberPath to the property; without
                // a match the status says "this column".
                var header = Convert.ToString(grid.Columns.FirstOrDefault(column => column.SortMemberPath == property)?.Header, CultureInfo.CurrentCulture);
                var title = string.IsNullOrEmpty(header) ? "this column" : header;
                StatusText.Text = selected.Count >= values.Length
                    ? $"{title} filter cleared."
                    : $"{title} filter: {selected.Count} value(s) selected.";
            });
        }
    }

    private void ClearBaseFilters_Click(object sender, RoutedEventArgs e)
    {
        if (!CommitUpaEdits()) return;
        baseFilters.Clear();
        BaseSearchBox.Clear();
        baseView.Refresh();
        // The Matrix view is refreshed too, so its rows are re-evaluated after the Base filters
        // change.
        matrixView.Refresh();
        UpdateMatrixSummary();
        StatusText.Text = "Base filters and search cleared. Matrix and Resources filters were left unchanged.";
    }

    private void ClearMatrixFilters_Click(object sender, RoutedEventArgs e)
    {
        if (!CommitUpaEdits()) return;
        matrixFilters.Clear();
        MatrixSearchBox.Clear();
        matrixView.Refresh();
        // The Base view is refreshed only in resource navigation mode.
        if (navigationByResource) baseView.Refresh();
        UpdateMatrixSummary();
        StatusText.Text = "Matrix filters and search cleared. Base and Resources filters were left unchanged.";
    }

    private void ClearResourceFilters_Click(object sender, RoutedEventArgs e)
    {
        if (!CommitUpaEdits()) return;
        resourceFilters.Clear();
        ResourceSearchBox.Clear();
        resourceView.Refresh();
        StatusText.Text = "Resources filters and search cleared. Base and Matrix filters were left unchanged.";
    }

    private void ClearActiveResource_Click(object sender, RoutedEventArgs e)
    {
        // This works only in resource navigation mode, after edits commit.
        if (!navigationByResource || !CommitUpaEdits()) return;
        activeResourceKey = null;
        SetFocusedMatrixAssignment(null);
        activeBase = null;
        BaseGrid.UnselectAllCells();
        ResourcesGrid.UnselectAllCells();
        focusedResourceId = null;
        // Suppression is set while the Matrix selection is cleared, so the resulting selection
        // events do not sync back; finally always resets it.
        suppressMatrixSelectionSync = true;
        try { MatrixGrid.UnselectAllCells(); MatrixGrid.SelectedItem = null; MatrixGrid.CurrentItem = null; MatrixGrid.CurrentCell = default; }
        finally { suppressMatrixSelectionSync = false; }
        baseView.Refresh(); matrixView.Refresh(); resourceView.Refresh();
        UpdateNavigatorButtons();
        UpdateResourceNavigationLabel(); UpdateMatrixSummary();
        StatusText.Text = "Resource selection cleared. All Base items and Matrix assignments are visible again.";
    }

    private void UpdateMatrixSummary()
    {
        // Visible rows are those the filtered Matrix view exposes, or none when the view is null.
        // Null Days or Total counts as 0, so totals 10, null and 5.5 give 15.50.
        var visible = matrixView?.OfType<MatrixRow>().ToArray() ?? Array.Empty<MatrixRow>();
        var visibleDays = visible.Sum(row => row.Days ?? 0);
        var visibleTotal = visible.Sum(row => row.Total ?? 0);
        // The project total sums every Matrix row regardless of filters.
        var projectTotal = matrixRows.Sum(row => row.Total ?? 0);

        // Each text element is null-checked before it is written.
        if (LinesChip != null)
            LinesChip.Text = $"{visible.Length:N0}";
        if (DaysChip != null)
            DaysChip.Text = $"{visibleDays:N2}";
        if (ResourceTotalText != null)
            ResourceTotalText.Text = $"{visibleTotal:N2}";
        if (BudgetTotalText != null)
            BudgetTotalText.Text = $"{projectTotal:N2}";

        // Resource mode shows lines and days; otherwise the filtered figures are shown beside the
        // whole project's.
        if (navigationByResource)
        {
            if (MatrixSummaryText != null)
                MatrixSummaryText.Text = $"Filtered Matrix: {visible.Length:N0} lines";
            if (ResourceTotalDaysText != null)
                ResourceTotalDaysText.Text = $"Total Days: {visibleDays:N2}";
        }
        else if (MatrixSummaryText != null)
            MatrixSummaryText.Text = $"Filtered Matrix: {visible.Length:N0} lines · {visibleTotal:N2}   |   Project Matrix: {matrixRows.Count:N0} lines · {projectTotal:N2}";

        // The non-hourly rental count and MatrixCalculator.HourlyRentRequired are appended after
        // either summary form.
        var nonHourlyRentCount = visible.Count(row => MatrixCalculator.IsNonHourlyRent(row.ResourceType, row.Unit));
        if (nonHourlyRentCount > 0 && MatrixSummaryText != null)
            MatrixSummaryText.Text += $"   |   {nonHourlyRentCount:N0} non-hourly rental(s). {MatrixCalculator.HourlyRentRequired}";

        UpdateResourceDaysFactor();
        UpdateBaseTotals();
        UpdateMatrixTotals(visible);
    }

    /// <summary>
    /// Builds a one-way binding to the named property of the given source object, used to make
    /// totals cells follow column widths.
    /// </summary>
    private static Binding WidthOf(object source, string path) => new(path) { Source = source, Mode = BindingMode.OneWay };

    /// <summary>
    /// The bar must hold one row-header cell plus one cell per column in display order. With 8
    /// columns it needs 9 cells; any other count leaves the widths unbound.
    /// </summary>
    private void AlignBaseTotalsBar()
    {
        if (BaseTotalsScroller.Content is not StackPanel panel) return;
        var cells = panel.Children.OfType<FrameworkElement>().ToArray();
        var columns = BaseGrid.Columns.OrderBy(column => column.DisplayIndex).ToArray();
        if (cells.Length != columns.Length + 1) return;
        cells[0].SetBinding(WidthProperty, WidthOf(BaseGrid, "RowHeaderActualWidth"));
        for (var i = 0; i < columns.Length; i++) cells[i + 1].SetBinding(WidthProperty, WidthOf(columns[i], "ActualWidth"));
    }

    /// <summary>
    /// Rebuilds the bar from scratch, one bordered cell per column in display order, each as wide
    /// as its column. The "Order" column holds the label. Columns listed in MatrixTotalColumns get
    /// a caption and a total block registered under their sort path, and "Days" also gets the
    /// Qty×Days line.
    /// </summary>
    private void BuildMatrixTotalsBar()
    {
        MatrixTotalsPanel.Children.Clear();
        matrixTotalCells.Clear();
        var spacer = new Border();
        spacer.SetBinding(WidthProperty, WidthOf(MatrixGrid, "RowHeaderActualWidth"));
        MatrixTotalsPanel.Children.Add(spacer);

        var totalBrush = new SolidColorBrush(Color.FromRgb(127, 200, 232));
        var lineBrush = new SolidColorBrush(Color.FromRgb(28, 63, 90));
        foreach (var column in MatrixGrid.Columns.OrderBy(column => column.DisplayIndex))
        {
            var path = column.SortMemberPath ?? "";
            var stack = new StackPanel();
            var cell = new Border { Padding = new Thickness(4, 2, 4, 2), Child = stack, BorderBrush = lineBrush, BorderThickness = new Thickness(0, 0, 1, 0) };
            cell.SetBinding(WidthProperty, WidthOf(column, "ActualWidth"));
            if (path == "Order")
            {
                matrixTotalsLabel = new TextBlock { Text = "TOTALS", FontSize = 10, FontWeight = FontWeights.Bold, Foreground = totalBrush, VerticalAlignment = VerticalAlignment.Center, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap };
                stack.Children.Add(matrixTotalsLabel);
            }
            else if (MatrixTotalColumns.Contains(path))
            {
                stack.Children.Add(new TextBlock { Text = Convert.ToString(column.Header, CultureInfo.CurrentCulture), FontSize = 9, Foreground = totalBrush, TextAlignment = TextAlignment.Left });
                var total = new TextBlock
                {
                    FontSize = 11, FontWeight = FontWeights.Bold, TextAlignment = TextAlignment.Right,
                    Foreground = path == "Total" ? new SolidColorBrush(Color.FromRgb(255, 224, 102)) : Brushes.White,
                };
                stack.Children.Add(total);
                matrixTotalCells[path] = total;
                if (path == "Days") stack.Children.Add(matrixQtyDaysText = new TextBlock { FontSize = 9, Foreground = totalBrush, TextAlignment = TextAlignment.Right, ToolTip = "Sum of Qty × Days of the visible lines (3 trucks × 100 days = 300)" });
            }
            MatrixTotalsPanel.Children.Add(cell);
        }
    }

    /// <summary>
    /// Returns early until BuildMatrixTotalsBar has registered cells. A registered path that is not
    /// handled below shows "".
    /// </summary>
    private void UpdateMatrixTotals(IReadOnlyCollection<MatrixRow> visible)
    {
        string Show(decimal value) => value.ToString("N2", CultureInfo.CurrentCulture);
        if (matrixTotalCells.Count == 0) return;
        if (matrixTotalsLabel != null) matrixTotalsLabel.Text = $"TOTALS · {visible.Count:N0} lines";
        foreach (var (path, block) in matrixTotalCells)
        {
            block.Text = path switch
            {
                "Quantity" => Show(visible.Sum(row => row.Quantity ?? 0)),
                "ManHours" => Show(visible.Sum(row => row.ManHours ?? 0)),
                "Days" => Show(visible.Sum(row => row.Days ?? 0)),
                "QuantityHours" => Show(visible.Sum(row => row.QuantityHours ?? 0)),
                "Total" => Show(visible.Sum(row => row.Total ?? 0)),
                _ => "",
            };
        }
        // Always uses Qty × Days, whatever basis is chosen in AdjustBasisBox: 3 trucks × 100 days
        // give 300.
        if (matrixQtyDaysText != null) matrixQtyDaysText.Text = "Qty×Days " + Show(visible.Sum(row => AdjustMeasure(row, true)));
    }

    /// <summary>
    /// False when the box is null.
    /// </summary>
    private bool AdjustByQuantityDays => AdjustBasisBox?.SelectedIndex == 1; // 0 = Days, 1 = Qty × Days

    /// <summary>
    /// For Quantity 3 and Days 100 this gives 300 by Qty × Days or 100 by Days, with null parts as
    /// 0.
    /// </summary>
    private static decimal AdjustMeasure(MatrixRow row, bool byQuantityDays) =>
        byQuantityDays ? (row.Quantity ?? 0) * (row.Days ?? 0) : row.Days ?? 0;

    private void AdjustBasis_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (!IsLoaded) return; // also fires while the control is built
        UpdateResourceDaysFactor();
    }

    private void RequiredDays_Changed(object sender, TextChangedEventArgs e)
    {
        // Typing only marks the value pending and refreshes the factor preview; applying waits for
        // Enter or focus loss.
        skipNextRequiredDaysLostFocus = false;
        requiredDaysPending = true;
        UpdateResourceDaysFactor();
    }

    private void RequiredDays_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter is always consumed. When a change is pending it applies once and sets the skip
        // flag, so the focus loss that may follow does not apply again.
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        if (!requiredDaysPending) return;      // nothing pending, skip
        skipNextRequiredDaysLostFocus = true;  // don't run LostFocus again
        ApplyResourceDays();
    }

    private void RequiredDays_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        // The skip flag is consumed by the first focus loss after Enter.
        if (skipNextRequiredDaysLostFocus)
        {
            skipNextRequiredDaysLostFocus = false;
            return;
        }
        if (!requiredDaysPending) return;      // no changes pending - leave the status alone
        ApplyResourceDays();
    }

    private void UpdateResourceDaysFactor()
    {
        // Both texts must exist, or nothing is updated.
        if (ResourceDaysFactorText == null || ResourceTotalDaysText == null) return;
        var visible = matrixView?.OfType<MatrixRow>().ToArray() ?? Array.Empty<MatrixRow>();
        ResourceTotalDaysText.Text = $"Total Days: {visible.Sum(row => row.Days ?? 0):N2}";
        if (DaysChip != null)
            DaysChip.Text = $"{visible.Sum(row => row.Days ?? 0):N2}";

        // The adjustment measure chosen above: Days, or Qty × Days (lines without
        // a quantity are skipped there).
        var byQuantityDays = AdjustByQuantityDays;
        var adjustSum = visible.Sum(row => AdjustMeasure(row, byQuantityDays));
        // In Qty × Days mode only rows with a positive quantity count as adjustable, otherwise
        // every visible row does. This set is used only when the measure sum is not positive.
        var adjust = byQuantityDays ? visible.Where(row => row.Quantity is > 0).ToArray() : visible;

        // Unparsable or negative targets show a dash and clear the chip.
        if (!ResourceClipboard.TryReadDecimal(RequiredDaysBox.Text.Trim(), CultureInfo.CurrentCulture, out var target) || target < 0)
        {
            ResourceDaysFactorText.Text = "Factor: —";
            if (RequiredDaysChip != null)
                RequiredDaysChip.Text = "";
            return;
        }
        // With no positive measure, a factor cannot be formed, so the target is spread evenly. 30
        // days over 4 rows shows "Initial/row: 7.500", and no rows shows a dash.
        if (adjustSum <= 0)
        {
            ResourceDaysFactorText.Text = adjust.Length == 0 ? "Factor: —" : $"Initial/row: {target / adjust.Length:N3}";
            if (RequiredDaysChip != null)
                RequiredDaysChip.Text = $"{target:N2}";
            return;
        }
        // A target of 150 over a measure sum of 100 gives "Factor: 1.50000000".
        var factor = target / adjustSum;
        ResourceDaysFactorText.Text = $"Factor: {factor:N8}";
        if (RequiredDaysChip != null)
            RequiredDaysChip.Text = $"{target:N2}";
    }
}
