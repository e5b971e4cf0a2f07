/*
 * Ranks rows of type "P" by grand total and marks them A, B or C by their running share of the
 * sum. Calculate only builds the ranked entries; ApplyToBaseRows clears every row's Pareto fields,
 * then writes each entry's values back to its source row.
 */
namespace BrariTor;

/// <summary>
/// One ranked row prepared for the A/B/C Pareto report.
/// SourceRow points back to the base row that receives the calculated values.
/// </summary>
public sealed record ParetoEntry(
    BaseRow SourceRow,
    int Rank,
    string Order,
    string Item,
    string Description,
    decimal Amount,
    decimal WeightPercent,
    decimal CumulativePercent,
    string Code);

public static class ParetoCalculator
{
    public static IReadOnlyList<ParetoEntry> Calculate(IEnumerable<BaseRow> source)
    {
        // Type is matched trimmed and in any case; a null or negative total counts as zero and is
        // dropped, and equal amounts are ordered by Order, then Item.
        var rows = source
            .Where(row => string.Equals(row.Type?.Trim(), "P", StringComparison.OrdinalIgnoreCase))
            .Select(row => new { Row = row, Amount = Math.Max(0m, row.GrandTotal ?? 0m) })
            .Where(entry => entry.Amount > 0m)
            .OrderByDescending(entry => entry.Amount)
            .ThenBy(entry => entry.Row.Order, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(entry => entry.Row.Item, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();

        var total = rows.Sum(entry => entry.Amount);
        // With no positive amounts left there is nothing to rank, and returning here also avoids
        // dividing by zero.
        if (total <= 0m) return Array.Empty<ParetoEntry>();

        var result = new List<ParetoEntry>(rows.Length);
        decimal cumulative = 0m;
        for (var index = 0; index < rows.Length; index++)
        {
            var entry = rows[index];
            // The weight is a fraction, not a percent: for amounts 70, 20 and 10 the weights are
            // 0.70, 0.20 and 0.10 and the running totals are 0.70 (A), 0.90 (B) and 1.00 (C).
            var weight = entry.Amount / total;
            cumulative += weight;
            // The bounds are inclusive, so a running total of exactly 0.80 still gets A.
            var code = cumulative <= 0.80m ? "A" : cumulative <= 0.95m ? "B" : "C";
            result.Add(new ParetoEntry(entry.Row, index + 1, entry.Row.Order ?? "", entry.Row.Item ?? "", entry.Row.Description ?? "", entry.Amount, weight, cumulative, code));
        }

        return result;
    }

    public static void ApplyToBaseRows(IEnumerable<BaseRow> source)
    {
        // The input is read once into an array so the rows cleared here are the same objects that
        // Calculate ranks.
        var rows = source.ToArray();
        foreach (var row in rows)
        {
            // Rows that Calculate skips keep these nulls, so no values remain from an earlier run.
            row.WeightPercent = null;
            row.CumulativePercent = null;
            row.Pareto = null;
        }
        foreach (var entry in Calculate(rows))
        {
            entry.SourceRow.WeightPercent = entry.WeightPercent;
            entry.SourceRow.CumulativePercent = entry.CumulativePercent;
            entry.SourceRow.Pareto = entry.Code;
        }
    }
}
