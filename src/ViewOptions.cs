/*
 * Lists chapter names and builds a filtered copy of a project for display. Titles are always kept.
 * Parts are kept when they fall in the chosen chapters and pass the price view. Matrix lines are
 * kept only for rows that are kept.
 */
namespace BrariTor;

public enum PartView { AllParts, ZeroPriced, ZeroPriceSupplies, PositivePrice }

/// <summary>Narrows the Parts that the queries show. The project itself is never changed.</summary>
public static class ViewOptions
{
    /// <summary>
    /// Chapters are the distinct non-blank Title descriptions, compared without case, and the first
    /// spelling found is the one kept.
    /// </summary>
    public static string[] Chapters(BribevikProject project) =>
        (project.BaseRows ?? []).Where(TransferRules.IsTitle)
            .Select(title => title.Description?.Trim() ?? "").Where(description => description.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();

    public static BribevikProject Narrow(BribevikProject project, PartView view, IReadOnlyCollection<string> chapters)
    {
        var rows = (project.BaseRows ?? []).Select(row => row.Copy()).ToArray();
        var matrix = (project.MatrixRows ?? []).Select(row => row.Copy()).ToArray();
        var linedParts = matrix.Select(line => line.BaseRowId).ToHashSet(StringComparer.Ordinal);
        var inChapters = chapters.Count == 0
            ? rows.Where(TransferRules.IsPart).ToHashSet()
            : TransferRules.PartsUnderTitles(rows, title => chapters.Contains(title.Description?.Trim() ?? "", StringComparer.OrdinalIgnoreCase)).ToHashSet();
        // A missing UnitCost counts as zero for the two zero views but fails PositivePrice.
        // ZeroPriceSupplies also needs at least one matrix line on the Part. Membership in
        // inChapters works by reference, which holds because both sets come from the same copied
        // rows.
        var kept = rows.Where(row => TransferRules.IsTitle(row) || inChapters.Contains(row) && view switch
        {
            PartView.ZeroPriced => (row.UnitCost ?? 0m) == 0m,
            PartView.ZeroPriceSupplies => (row.UnitCost ?? 0m) == 0m && linedParts.Contains(row.RowId),
            PartView.PositivePrice => row.UnitCost > 0m,
            _ => true
        }).ToArray();
        var keptIds = kept.Select(row => row.RowId).ToHashSet(StringComparer.Ordinal);
        return project with { BaseRows = kept, MatrixRows = matrix.Where(line => keptIds.Contains(line.BaseRowId)).ToArray() };
    }
}
