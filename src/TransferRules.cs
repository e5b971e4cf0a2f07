/*
 * Builds transfer rules from form text, stores them in the project's party data and applies them
 * as one "Traslado" matrix line per matching Part. Save and Apply both refuse read-only projects
 * and rules that match no Part. Apply with FollowProject uses the rule that Save stored. Apply
 * works on copies of the base and matrix rows: it drops the earlier transfer lines of the chosen
 * Parts, adds the new lines, then recalculates every row and the Pareto bands and returns both
 * arrays. The scope can be the whole project, an item code with its sub-items, or the Parts under
 * matching Titles.
 */
using System.Globalization;

namespace BrariTor;

public enum TransferKind { FollowProject, Kilometer, CostPercent, Unit }

public enum TransferScope { Global, Code, Chapter }

/// <summary>A transfer rule: Price is the price per kilometre or unit, or the percent; Quantity the kilometres or units.</summary>
public sealed record TransferRule(TransferKind Kind, TransferScope Scope, string Target, decimal Price, decimal Quantity);

/// <summary>The transfer ("Traslado") line that a rule gives each Part in its scope.</summary>
public static class TransferRules
{
    public const string TransferResourceId = "TRANSFER";
    public const string TransferDescription = "Traslado";

    /// <summary>
    /// Only the fields the kind needs are parsed. CostPercent fixes Quantity at 1, so the line's
    /// cost is the computed percent amount. FollowProject carries zeros because Apply replaces it
    /// with the saved rule. Number rejects unreadable or negative text with a message that names
    /// the field.
    /// </summary>
    public static TransferRule Read(TransferKind kind, TransferScope scope, string target,
        string kilometerPrice, string costPercent, string unitPrice, string quantity) => kind switch
    {
        TransferKind.Kilometer => new(kind, scope, target.Trim(), Number(kilometerPrice, "price per kilometre"), Number(quantity, "kilometres")),
        TransferKind.CostPercent => new(kind, scope, target.Trim(), Number(costPercent, "percent of the subtotal"), 1m),
        TransferKind.Unit => new(kind, scope, target.Trim(), Number(unitPrice, "price per unit"), Number(quantity, "quantity")),
        _ => new(kind, scope, target.Trim(), 0m, 0m)
    };

    /// <summary>
    /// Returns a changed copy of the party data for the caller to store, and leaves the project's
    /// own data untouched. Decimals are written with the invariant culture, so SavedRule parses
    /// them the same way on any machine.
    /// </summary>
    public static ProjectPartyData Save(BribevikProject project, TransferRule rule)
    {
        RefuseReadOnly(project);
        if (rule.Kind == TransferKind.FollowProject)
            throw new InvalidOperationException("Choose a kilometre, percent or unit rule to save it in the project.");
        // The scope check runs against the project's current rows, so a rule can't be saved while
        // no Part matches it.
        if (PartsInScope(project.BaseRows ?? [], rule).Count == 0)
            throw new InvalidOperationException("No Part matches this transfer rule.");
        var data = (project.ProjectPartyData ?? new ProjectPartyData()).Copy();
        data.Values["TRANSFER_KIND"] = rule.Kind.ToString();
        data.Values["TRANSFER_SCOPE"] = rule.Scope.ToString();
        data.Values["TRANSFER_TARGET"] = rule.Target;
        data.Values["TRANSFER_PRICE"] = rule.Price.ToString(CultureInfo.InvariantCulture);
        data.Values["TRANSFER_QUANTITY"] = rule.Quantity.ToString(CultureInfo.InvariantCulture);
        return data;
    }

    /// <summary>
    /// Returns null when the party data is missing, when any stored kind, scope or number fails to
    /// parse, or when the stored kind is FollowProject, so a saved rule can never refer back to
    /// itself.
    /// </summary>
    public static TransferRule? SavedRule(ProjectPartyData? data)
    {
        if (data is null || !Enum.TryParse<TransferKind>(data.Get("TRANSFER_KIND"), out var kind) || kind == TransferKind.FollowProject ||
            !Enum.TryParse<TransferScope>(data.Get("TRANSFER_SCOPE"), out var scope) ||
            !decimal.TryParse(data.Get("TRANSFER_PRICE"), NumberStyles.Number, CultureInfo.InvariantCulture, out var price) ||
            !decimal.TryParse(data.Get("TRANSFER_QUANTITY"), NumberStyles.Number, CultureInfo.InvariantCulture, out var quantity))
            return null;
        return new TransferRule(kind, scope, data.Get("TRANSFER_TARGET"), price, quantity);
    }

    /// <summary>Gives each Part in scope one transfer line, replacing the one it had, and recalculates the rows.</summary>
    public static (BaseRow[] BaseRows, MatrixRow[] MatrixRows) Apply(BribevikProject project, TransferRule rule)
    {
        RefuseReadOnly(project);
        if (rule.Kind == TransferKind.FollowProject)
            rule = SavedRule(project.ProjectPartyData) ?? throw new InvalidOperationException("This project has no saved transfer rule. Choose a rule and save it first.");
        var baseRows = (project.BaseRows ?? []).Select(row => row.Copy()).ToArray();
        var parts = PartsInScope(baseRows, rule);
        if (parts.Count == 0)
            throw new InvalidOperationException("No Part matches this transfer rule.");
        var factors = project.CalculationFactors ?? new CalculationFactors();
        // All earlier TRANSFER lines of the chosen Parts are removed, which keeps one transfer
        // line per Part after Apply. Transfer lines of Parts outside the scope are kept.
        var partIds = parts.Select(part => part.RowId).ToHashSet(StringComparer.Ordinal);
        var matrixRows = (project.MatrixRows ?? []).Select(row => row.Copy())
            .Where(row => !(row.ResourceId == TransferResourceId && partIds.Contains(row.BaseRowId))).ToList();
        foreach (var part in parts)
        {
            var cost = rule.Price;
            if (rule.Kind == TransferKind.CostPercent)
            {
                // The Part is recalculated after its old transfer line has been removed, so the
                // percent is taken on a subtotal without the previous transfer. For example, a
                // subtotal of 2000 at 5 percent gives a cost of 100 with quantity 1.
                MatrixCalculator.RecalculateItem(part, matrixRows, factors);
                cost = (part.Subtotal ?? 0m) * rule.Price / 100m;
            }
            // The new line takes the Part's highest LineOrder plus one. When the Part has no
            // lines, DefaultIfEmpty yields 0, so the line gets LineOrder 1.
            matrixRows.Add(new MatrixRow
            {
                RowId = Guid.NewGuid().ToString("N"),
                BaseRowId = part.RowId,
                LineOrder = matrixRows.Where(row => row.BaseRowId == part.RowId).Select(row => row.LineOrder).DefaultIfEmpty().Max() + 1,
                Order = part.Order,
                Item = part.Item,
                ResourceId = TransferResourceId,
                ResourceDescription = TransferDescription,
                ResourceType = "Materials",
                Unit = rule.Kind switch { TransferKind.Kilometer => "km", TransferKind.CostPercent => "%", _ => "und" },
                Quantity = rule.Quantity,
                Cost = cost
            });
        }
        // The full recalculation runs before the Pareto pass so that the bands use the new grand
        // totals.
        MatrixCalculator.RecalculateAll(baseRows, matrixRows, factors);
        ParetoCalculator.ApplyToBaseRows(baseRows);
        return (baseRows, [.. matrixRows]);
    }

    /// <summary>
    /// Code scope takes a Part whose trimmed item equals the target or starts with the target plus
    /// a dot, ignoring case. A target of 2.1 takes 2.1 and 2.1.3 but not 2.10. Chapter scope takes
    /// the Parts under Titles whose item or description equals the target. An empty target matches
    /// nothing in either of these scopes.
    /// </summary>
    internal static List<BaseRow> PartsInScope(IReadOnlyList<BaseRow> rows, TransferRule rule) => rule.Scope switch
    {
        TransferScope.Code => rows.Where(row => IsPart(row) && rule.Target.Length > 0 && row.Item?.Trim() is { } item &&
            (item.Equals(rule.Target, StringComparison.OrdinalIgnoreCase) || item.StartsWith(rule.Target + ".", StringComparison.OrdinalIgnoreCase))).ToList(),
        TransferScope.Chapter => PartsUnderTitles(rows, title => rule.Target.Length > 0 &&
            (string.Equals(title.Item?.Trim(), rule.Target, StringComparison.OrdinalIgnoreCase) ||
             string.Equals(title.Description?.Trim(), rule.Target, StringComparison.OrdinalIgnoreCase))).ToList(),
        _ => rows.Where(IsPart).ToList()
    };

    /// <summary>The Parts under the chosen Titles: a Title's Parts run to the next Title.</summary>
    internal static IEnumerable<BaseRow> PartsUnderTitles(IEnumerable<BaseRow> rows, Func<BaseRow, bool> isChosenTitle)
    {
        // Parts before the first Title are never returned because chosen starts false. Each Title
        // resets the flag, so a Title that is not chosen ends the run of the one before it.
        var chosen = false;
        foreach (var row in rows)
        {
            if (IsTitle(row)) chosen = isChosenTitle(row);
            else if (chosen && IsPart(row)) yield return row;
        }
    }

    /// <summary>
    /// Type is trimmed and compared without case, so " p " counts as a Part. A null Type is neither
    /// a Part nor a Title.
    /// </summary>
    internal static bool IsPart(BaseRow row) => string.Equals(row.Type?.Trim(), "P", StringComparison.OrdinalIgnoreCase);

    internal static bool IsTitle(BaseRow row) => string.Equals(row.Type?.Trim(), "T", StringComparison.OrdinalIgnoreCase);

    private static void RefuseReadOnly(BribevikProject project)
    {
        // Older format versions are refused, and so is status "closed" in any letter case.
        if (!ProjectFile.IsEditableVersion(project.FormatVersion) || string.Equals(project.Status, "closed", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("This project is read-only.");
    }

    private static decimal Number(string text, string name)
    {
        // Parsing uses the current culture, so typed numbers follow the user's decimal separator.
        if (!ResourceClipboard.TryReadDecimal(text.Trim(), CultureInfo.CurrentCulture, out var value) || value < 0m)
            throw new InvalidOperationException($"Enter a number of zero or more for the {name}.");
        return value;
    }
}
