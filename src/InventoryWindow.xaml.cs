/*
 * Builds a read-only resource report from a project's matrix rows, grouping them by resource and
 * summing quantity, days, hours and cost. The constructor copies the project's base and matrix
 * rows, and RefreshInventoryRows then runs BuildInventory, fills the observable collection and
 * refreshes the view. Search text and per-column value filters both feed MatchesFilters, the
 * view's filter predicate. Every change to either refreshes the view and then calls UpdateTotals,
 * which sums only the rows still visible. A navigation button stores its tag in NavigationTarget
 * and closes the window so the caller can read it.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Microsoft.Win32;

namespace BrariTor;

public partial class InventoryWindow : Window
{
    /// <summary>
    /// Backing collection for the grid; RefreshInventoryRows clears it and refills it as a whole.
    /// </summary>
    private readonly ObservableCollection<InventoryRow> rows = new();
    private readonly ICollectionView view;
    /// <summary>
    /// Maps a column's property name to the display texts that column may show; a column with no
    /// entry is unrestricted, and an entry with an empty set hides every row.
    /// </summary>
    private readonly Dictionary<string, HashSet<string>> filters = new(StringComparer.Ordinal);
    /// <summary>
    /// Lowercase, accent-free tokens of the search box; an empty array turns the search test off.
    /// </summary>
    private string[] searchTokens = [];
    private List<BaseRow> baseRows;
    private List<MatrixRow> matrixRows;
    /// <summary>
    /// Sum over all rows, not just the visible ones, so it is the denominator for the filtered %
    /// Total.
    /// </summary>
    private decimal projectTotal;
    private bool readOnly;

    /// <summary>
    /// Stays null unless Navigate_Click closed the window.
    /// </summary>
    public string? NavigationTarget { get; private set; }

    public InventoryWindow(
        BribevikProject project,
        bool readOnly,
        Func<
            IReadOnlyCollection<BaseRow>,
            IReadOnlyCollection<MatrixRow>,
            IReadOnlyCollection<ResourceRow>,
            CalculationFactors,
            Task<BribevikProject>
        > save)
    {
        InitializeComponent();
        // Turns off grid clipboard copying when the session restricts copying.
        if (ProjectSession.CopyRestricted) InventoryGrid.ClipboardCopyMode = DataGridClipboardCopyMode.None;
        GridLayoutStore.Attach(InventoryGrid, "Inventory");
        Title = $"Inventory | {project.ProjectName} | BrariTor";
        ProjectTitleText.Text = project.ProjectName;
        this.readOnly = readOnly;
        // Works on each row's Copy in new lists, and a null list becomes an empty one.
        baseRows = project.BaseRows?.Select(row => row.Copy()).ToList() ?? [];
        matrixRows = project.MatrixRows?.Select(row => row.Copy()).ToList() ?? [];
        view = CollectionViewSource.GetDefaultView(rows);
        // The predicate is set before the grid binds, so the first rows shown are already
        // filtered.
        view.Filter = MatchesFilters;
        InventoryGrid.ItemsSource = view;
        RefreshInventoryRows();
        StatusText.Text = readOnly
            ? "Read-only project. Inventory totals follow the visible filters."
            : "Inventory is a report. Filter the rows to review resource totals; calculations and adjustments are made in UPA.";
    }

    private static IReadOnlyList<InventoryRow> BuildInventory(
        IReadOnlyCollection<BaseRow> baseRows,
        IReadOnlyCollection<MatrixRow> matrixRows)
    {
        // Only base rows whose trimmed Type is "P" in any case and whose RowId is not blank count
        // as parts.
        var baseRowIds = baseRows
            .Where(row => string.Equals(row.Type?.Trim(), "P", StringComparison.OrdinalIgnoreCase))
            .Select(row => row.RowId)
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .ToHashSet(StringComparer.Ordinal);
        var groups = new Dictionary<string, InventoryAccumulator>(StringComparer.OrdinalIgnoreCase);
        foreach (var row in matrixRows)
        {
            // Since && binds tighter than ||, a row is skipped if its description is blank or if
            // it names a base row that is not a part; rows with a blank BaseRowId are still
            // summed.
            if (string.IsNullOrWhiteSpace(row.ResourceDescription)
                || !string.IsNullOrWhiteSpace(row.BaseRowId) && !baseRowIds.Contains(row.BaseRowId))
                continue;
            var key = ResourceKey(row);
            // The first row seen for a key fixes the group's description, unit and type; later
            // rows only add to the sums.
            if (!groups.TryGetValue(key, out var group))
            {
                group = new(
                    key,
                    row.ResourceDescription.Trim(),
                    row.Unit?.Trim() ?? "",
                    row.ResourceType?.Trim() ?? "");
                groups.Add(key, group);
            }
            // A missing amount adds zero.
            group.Quantity += row.Quantity ?? decimal.Zero;
            group.Days += row.Days ?? decimal.Zero;
            group.QuantityHours += row.QuantityHours ?? decimal.Zero;
            group.Total += row.Total ?? decimal.Zero;
            if (!string.IsNullOrWhiteSpace(row.BaseRowId))
                group.PartIds.Add(row.BaseRowId);
        }
        var rows = groups.Values
            .Select(group => new InventoryRow(group.Key, group.Description, group.Unit, group.ResourceType,
                group.PartIds, group.Days, group.Quantity, group.QuantityHours, group.Total))
            .OrderBy(row => row.Description, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();
        var total = rows.Sum(row => row.Total);
        foreach (var row in rows)
            row.PercentOfTotal = total == decimal.Zero ? decimal.Zero : row.Total / total;
        return rows;
    }
    private static string ResourceKey(MatrixRow row) =>
        ResourceKey(row.ResourceId, row.ResourceDescription, row.Unit, row.ResourceType);

    /// <summary>
    /// With a ResourceId the key is "ID:" plus the trimmed, uppercased id (" r1 " gives "ID:R1"),
    /// so description, unit and type are ignored; otherwise the key joins the three uppercased
    /// texts with the U+001F separator after "DESC:".
    /// </summary>
    private static string ResourceKey(string? resourceId, string? description, string? unit, string? resourceType) =>
        !string.IsNullOrWhiteSpace(resourceId)
            ? "ID:" + resourceId.Trim().ToUpperInvariant()
            : "DESC:" + string.Join("\x1F",
                description?.Trim().ToUpperInvariant() ?? "",
                unit?.Trim().ToUpperInvariant() ?? "",
                resourceType?.Trim().ToUpperInvariant() ?? "");

    private void RefreshInventoryRows()
    {
        var derived = BuildInventory(baseRows, matrixRows);
        rows.Clear();
        foreach (var row in derived)
            rows.Add(row);
        // Must be computed before UpdateTotals, which divides by it.
        projectTotal = rows.Sum(row => row.Total);
        view.Refresh();
        UpdateTotals();
    }
    /// <summary>
    /// Each search token must be a prefix of some description token, so "cem ag" matches "Cement,
    /// aggregate". Each column filter must then contain the row's display text, and with no filters
    /// All is true.
    /// </summary>
    private bool MatchesFilters(object item)
    {
        if (item is not InventoryRow row) return false;
        if (searchTokens.Length > 0)
        {
            var descriptionTokens = Tokenize(row.Description);
            if (!searchTokens.All(query => descriptionTokens.Any(token => token.StartsWith(query, StringComparison.Ordinal))))
                return false;
        }
        return filters.All(filter => filter.Value.Contains(ColumnText(row, filter.Key)));
    }

    /// <summary>
    /// Reads the property by name through reflection and formats it as the grid shows it; an
    /// unknown name yields null, which converts to an empty string.
    /// </summary>
    private static string ColumnText(InventoryRow row, string property) =>
        typeof(InventoryRow).GetProperty(property)?.GetValue(row) switch
        {
            decimal value when property == nameof(InventoryRow.PercentOfTotal) => value.ToString("P2", CultureInfo.CurrentCulture),
            decimal value => value.ToString("N2", CultureInfo.CurrentCulture),
            var value => Convert.ToString(value, CultureInfo.CurrentCulture) ?? ""
        };
    private void HeaderFilter_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button || button.Tag is not string property || property.Length == 0) return;
        // Choices come from every row rather than only the visible ones, and texts differing only
        // in case collapse into one.
        var values = rows.Select(row => ColumnText(row, property)).Distinct(StringComparer.CurrentCultureIgnoreCase)
            .OrderBy(value => value, StringComparer.CurrentCultureIgnoreCase).ToArray();
        // With no filter yet for this column, every value starts ticked.
        var selected = filters.TryGetValue(property, out var set)
            ? new HashSet<string>(set, StringComparer.CurrentCultureIgnoreCase)
            : new HashSet<string>(values, StringComparer.CurrentCultureIgnoreCase);
        var menu = new ContextMenu { PlacementTarget = button, MaxHeight = 460 };
        var choices = new List<MenuItem>();
        var selectAll = new MenuItem { Header = "Select all values", StaysOpenOnClick = true };
        selectAll.Click += (_, _) => { foreach (var choice in choices) choice.IsChecked = true; ApplyChecked(); };
        menu.Items.Add(selectAll);
        var clearAll = new MenuItem { Header = "Clear selection", StaysOpenOnClick = true };
        clearAll.Click += (_, _) => { foreach (var choice in choices) choice.IsChecked = false; ApplyChecked(); };
        menu.Items.Add(clearAll);
        menu.Items.Add(new Separator());
        foreach (var value in values)
        {
            var item = new MenuItem
            {
                Header = value.Length == 0 ? "(Blanks)" : value,
                IsCheckable = true,
                IsChecked = selected.Contains(value),
                StaysOpenOnClick = true,
                Tag = value
            };
            item.Click += (_, _) => ApplyChecked();
            choices.Add(item);
            menu.Items.Add(item);
        }
        menu.IsOpen = true;
        // Marks the routed click handled so it goes no further up the element tree.
        e.Handled = true;

        // The ticked values become the column's filter; all of them remove it.
        void ApplyChecked()
        {
            // Ticking every value removes the filter for the column, and clearing the selection
            // leaves an empty set that hides all rows.
            var checkedValues = choices.Where(choice => choice.IsChecked)
                .Select(choice => choice.Tag as string ?? "")
                .ToHashSet(StringComparer.CurrentCultureIgnoreCase);
            if (checkedValues.Count == values.Length) filters.Remove(property);
            else filters[property] = checkedValues;
            RefreshViewAndTotals();
        }
    }
    private void Search_Changed(object sender, TextChangedEventArgs e)
    {
        searchTokens = Tokenize(SearchBox.Text);
        // Guards against the event firing before the constructor has assigned view.
        if (view is not null) RefreshViewAndTotals();
    }
    private void ClearFilters_Click(object sender, RoutedEventArgs e)
    {
        filters.Clear();
        // Clearing the box raises TextChanged, and that resets searchTokens through
        // Search_Changed.
        SearchBox.Clear();
        RefreshViewAndTotals();
    }
    private void RefreshViewAndTotals() { view.Refresh(); UpdateTotals(); }
    private void UpdateTotals()
    {
        // Enumerating the view yields only the rows that pass the filter.
        var visible = view.Cast<InventoryRow>().ToArray();
        var quantity = visible.Sum(row => row.Quantity);
        var days = visible.Sum(row => row.Days);
        var hours = visible.Sum(row => row.QuantityHours);
        var total = visible.Sum(row => row.Total);
        InventorySummaryText.Text = $"Filtered resources: {visible.Length:N0}   |   Days: {days:N2}   |   Quantity: {quantity:N2}   |   Qty (Hr): {hours:N2}   |   Total: {total:N2}";
        TotalLabel.Text = $"TOTAL FILTRADO ({visible.Length:N0})";
        // Distinct part ids across visible rows, so a part shared by two resources counts once.
        TotalPartsText.Text = "Parts: " + visible.SelectMany(row => row.PartIds).Distinct(StringComparer.Ordinal).Count().ToString("N0", CultureInfo.CurrentCulture);
        TotalDaysText.Text = "Days: " + days.ToString("N2", CultureInfo.CurrentCulture);
        TotalQuantityText.Text = "Quantity: " + quantity.ToString("N2", CultureInfo.CurrentCulture);
        TotalHoursText.Text = "Qty (Hr): " + hours.ToString("N2", CultureInfo.CurrentCulture);
        TotalCostText.Text = "Total: " + total.ToString("N2", CultureInfo.CurrentCulture);
        // For example, visible rows totalling 250 in a project totalling 1000 show 25.00%.
        TotalPercentText.Text = "% Total: " + (projectTotal == decimal.Zero ? decimal.Zero : total / projectTotal).ToString("P2", CultureInfo.CurrentCulture);
    }
    private void Navigate_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string target }) return;
        NavigationTarget = target;
        Close();
    }

    private void LogoExit_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// FormD splits accented letters into a base letter plus combining marks, and dropping the
    /// marks turns "Ação" into "acao". Letters and digits are lowercased and kept, and every other
    /// character ends a token, so "Pipe-3/4" gives "pipe", "3", "4".
    /// </summary>
    private static string[] Tokenize(string text)
    {
        var normalized = text.Normalize(NormalizationForm.FormD);
        var result = new List<string>();
        var current = new StringBuilder();
        foreach (var character in normalized)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(character) == UnicodeCategory.NonSpacingMark) continue;
            if (char.IsLetterOrDigit(character)) current.Append(char.ToLowerInvariant(character));
            else if (current.Length > 0) { result.Add(current.ToString()); current.Clear(); }
        }
        if (current.Length > 0) result.Add(current.ToString());
        return [.. result];
    }

    /// <summary>
    /// Mutable running sums for one resource key; its PartIds set keeps each part id once.
    /// </summary>
    private sealed class InventoryAccumulator(string key, string description, string unit, string resourceType)
    {
        public string Key { get; } = key;
        public string Description { get; } = description;
        public string Unit { get; } = unit;
        public string ResourceType { get; } = resourceType;
        public decimal Quantity { get; set; }
        public decimal Days { get; set; }
        public decimal QuantityHours { get; set; }
        public decimal Total { get; set; }
        public HashSet<string> PartIds { get; } = new(StringComparer.Ordinal);
    }
    /// <summary>
    /// Immutable grid item built from an accumulator, except PercentOfTotal, which BuildInventory
    /// sets once all row totals are known.
    /// </summary>
    public sealed class InventoryRow(
        string key,
        string description,
        string unit,
        string resourceType,
        IEnumerable<string> partIds,
        decimal days,
        decimal quantity,
        decimal quantityHours,
        decimal total)
    {
        public string Key { get; } = key;
        public string Description { get; } = description;
        public string Unit { get; } = unit;
        public string ResourceType { get; } = resourceType;
        /// <summary>
        /// Copied into a new ordinal set, so later changes to the accumulator's set do not reach
        /// the row.
        /// </summary>
        internal HashSet<string> PartIds { get; } = partIds.ToHashSet(StringComparer.Ordinal);
        public int PartCount => PartIds.Count;
        public decimal Days { get; } = days;
        public decimal Quantity { get; } = quantity;
        public decimal QuantityHours { get; } = quantityHours;
        public decimal Total { get; } = total;
        public decimal PercentOfTotal { get; set; }
    }
}
