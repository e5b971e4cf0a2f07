/*
 * Defines the project document saved as JSON, plus the base-row and factor types that the cost
 * calculator and the title report read and write. The positional record parameters hold the header
 * data, while init-only properties carry optional sections that stay null when a file lacks them.
 * BaseRow and CalculationFactors are mutable classes with shallow Copy methods, so a caller can
 * edit a copy without touching the instance held by the project.
 */
using System.Text.Json.Serialization;

namespace BrariTor;

public sealed record BribevikProject(
    string Format,
    int FormatVersion,
    string ProjectName,
    string SiteCode,
    string CreatedBy,
    DateTimeOffset CreatedAt,
    DateTimeOffset ModifiedAt,
    string[] AuthorizedUsers,
    object[] Estimates,
    object[] Resources,
    string IntegrityHash)
{
    public MatrixRow[]? MatrixRows { get; init; }
    /// <summary>
    /// The title report treats null here as an empty list of rows, which gives a report with only
    /// the placeholder and total rows.
    /// </summary>
    public BaseRow[]? BaseRows { get; init; }
    public CalculationFactors? CalculationFactors { get; init; }
    public ProjectPartyData? ProjectPartyData { get; init; }
    public string? ProjectId { get; init; }
    // Holds the project key: never written into the file.
    [JsonIgnore]
    public ProjectAccess? Access { get; init; }
    /// <summary>
    /// The initializer supplies "active" when the JSON has no Status value, because a missing
    /// property keeps its default after deserialization.
    /// </summary>
    public string Status { get; init; } = "active";
    /// <summary>
    /// Image bytes are handed to ReportBranding.AddLogoToHeading when the title report is built;
    /// System.Text.Json stores a byte array as a base64 string.
    /// </summary>
    public byte[]? ReportLogo { get; init; }
}

public sealed class BaseRow
{
    public string? RowId { get; set; }
    // "P" = part, "T" = title.
    public string? Type { get; set; }
    public string? Order { get; set; }
    public string? Item { get; set; }
    public string? Description { get; set; }
    public string? Unit { get; set; }
    /// <summary>
    /// MatrixCalculator divides this quantity by units per day to get labor days, and divides
    /// GrandTotal by it to get UnitCost; it must be positive for either result.
    /// </summary>
    public decimal? Quantity { get; set; }
    public decimal? Days { get; set; }
    public string? Criterion { get; set; }
    public decimal? Labor { get; set; }
    public decimal? Materials { get; set; }
    public decimal? Equipment { get; set; }
    public decimal? Subcontracts { get; set; }
    public decimal? LaborBurden { get; set; }
    public decimal? Subtotal { get; set; }
    public decimal? Contingency { get; set; }
    public decimal? Administration { get; set; }
    public decimal? Vat { get; set; }
    public decimal? Taxes { get; set; }
    public decimal? MunicipalTaxes { get; set; }
    public decimal? Insurance { get; set; }
    public decimal? MedicalExpenses { get; set; }
    public decimal? Profit { get; set; }
    public decimal? GrandTotal { get; set; }
    public decimal? UnitCost { get; set; }
    public decimal? WeightPercent { get; set; }
    public decimal? CumulativePercent { get; set; }
    public string? Pareto { get; set; }
    /// <summary>
    /// No shown code reads this flag; it is saved with the row and carried by Copy.
    /// </summary>
    public bool MatrixClonePendingReview { get; set; }

    /// <summary>
    /// A shallow clone is enough because every member is a string, a nullable decimal or a bool, so
    /// the copy shares no mutable state with the original.
    /// </summary>
    internal BaseRow Copy()
    {
        return (BaseRow)MemberwiseClone();
    }
}

public sealed class CalculationFactors
{
    public decimal LaborBurden { get; set; }
    public decimal Contingency { get; set; }
    public decimal Administration { get; set; }
    public decimal Vat { get; set; }
    public decimal Taxes { get; set; }
    public decimal MunicipalTaxes { get; set; }
    public decimal Insurance { get; set; }
    public decimal MedicalExpenses { get; set; }
    public decimal Profit { get; set; }

    /// <summary>
    /// Every member is a decimal, so the memberwise clone is fully independent of the original.
    /// </summary>
    internal CalculationFactors Copy()
    {
        return (CalculationFactors)MemberwiseClone();
    }
}
