/*
 * Prices matrix rows and rolls them up into their base rows, writing results back into the same
 * objects instead of returning them. RecalculateAll reprices every matrix row that points at a
 * known base row, then totals every base row. RecalculateItem does the same for one base row and
 * passes the user's edited field only to the edited matrix row. Each matrix row's Total falls into
 * one of four buckets by normalized resource type, and zero amounts are stored as null so empty
 * cells stay blank.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrariTor;

// Local cost-calculation engine used by the base-rows grid: resource rows are
// priced first, then each base item's cost buckets are summed and its markups applied.
public static class MatrixCalculator
{
    internal const string HourlyRentRequired =
        "Rent requires Unit = HR. Convert the supplier rate to a cost per hour in Resources.";

    /// <summary>
    /// Maps user spellings to the four bucket keys used by the lookups below. Rent and subcontract
    /// spellings share RENTAL, which feeds the Subcontracts column. Any other value, or null, maps
    /// to no type, and such rows are left unpriced.
    /// </summary>
    public static string NormalizeResourceType(string? value)
    {
        return value?.Trim().ToUpperInvariant() switch
        {
            "LABOR" => "LABOR",
            "MATERIAL" or "MATERIALS" => "MATERIALS",
            "EQUIPMENT" or "EQUIPMENTS" => "EQUIPMENTS",
            "RENT" or "RENTAL" or "RENTALS" or "SUBCONTRACT" or "SUBCONTRACTS" => "RENTAL",
            _ => ""
        };
    }

    public static void RecalculateItem(BaseRow baseRow, IReadOnlyCollection<MatrixRow> matrixRows, CalculationFactors factors,
        MatrixRow? editedRow = null, string? editedField = null)
    {
        // Title rows own no matrix rows to price, but RecalculateBaseRow still runs so that their
        // calculated columns are cleared.
        if (!string.Equals(baseRow.Type?.Trim(), "T", StringComparison.OrdinalIgnoreCase))
        {
            foreach (var matrixRow in matrixRows.Where(row => row.BaseRowId == baseRow.RowId))
                RecalculateRow(matrixRow, baseRow, ReferenceEquals(matrixRow, editedRow) ? editedField : null);
        }

        RecalculateBaseRow(baseRow, matrixRows, factors);
    }

    public static void RecalculateAll(IReadOnlyCollection<BaseRow> baseRows, IReadOnlyCollection<MatrixRow> matrixRows, CalculationFactors factors)
    {
        // Base rows without an id are left out of this index, so their matrix rows are not
        // repriced. A repeated non-blank RowId makes ToDictionary throw.
        var baseRecords = baseRows.Where(row => !string.IsNullOrWhiteSpace(row.RowId))
            .ToDictionary(row => row.RowId, StringComparer.Ordinal);
        foreach (var matrixRow in matrixRows)
        {
            if (matrixRow.BaseRowId is not null && baseRecords.TryGetValue(matrixRow.BaseRowId, out var baseRow))
                RecalculateRow(matrixRow, baseRow);
        }

        // Base rows are totaled only after all matrix rows are priced, because each total sums the
        // matrix rows' Total values.
        foreach (var baseRow in baseRows)
            RecalculateBaseRow(baseRow, matrixRows, factors);
    }

    public static void RecalculateRow(MatrixRow row, BaseRow baseRow, string? editedField = null)
    {
        // The value is cleared on every pass, so the WhenWritingNull setting keeps it out of saved
        // files.
        row.RentalCostPerHour = null;
        var resourceType = NormalizeResourceType(row.ResourceType);
        if (resourceType.Length == 0)
        {
            // A row with no recognized type loses its computed values but keeps what the user
            // entered.
            row.ManHours = row.QuantityHours = row.Total = null;
            return;
        }

        var itemQuantity = row.Quantity;
        var hoursPerDay = row.HoursPerDay;
        var days = row.Days;
        var baseQuantity = baseRow.Quantity;
        var cost = row.Cost;

        if (resourceType == "MATERIALS")
        {
            row.ManHours = row.HoursPerDay = row.UnitsPerDay = row.MinutesPerUnit = row.Days = row.QuantityHours = null;
            // Total is quantity times cost, for example 12 × 3.50 = 42.00. It needs a quantity
            // above zero and a cost of at least zero, otherwise it is null.
            row.Total = Positive(itemQuantity) && NonNegative(cost) ? itemQuantity!.Value * cost!.Value : null;
            return;
        }

        if (resourceType is "EQUIPMENTS" or "RENTAL")
        {
            row.ManHours = row.UnitsPerDay = row.MinutesPerUnit = null;
            if (IsNonHourlyRent(row.ResourceType, row.Unit))
            {
                // Keep only the user's entered days/resource quantity; never synthesize them.
                row.QuantityHours = row.Total = null;
                return;
            }
            // QuantityHours is quantity × hours per day × days, for example 2 × 8 × 5 = 80, and
            // Total is 80 × cost. Zero days is allowed and gives a zero total.
            if (Positive(itemQuantity) && Positive(hoursPerDay) && days is >= 0)
            {
                row.QuantityHours = itemQuantity!.Value * hoursPerDay!.Value * days.Value;
                row.Total = NonNegative(cost) ? row.QuantityHours.Value * cost!.Value : null;
            }
            else
                row.QuantityHours = row.Total = null;
            return;
        }

        // LABOR has three mutually exclusive editable drivers. Editing one clears the others.
        PrepareEditedField(row, editedField);

        // Man-hours per day are crew quantity times hours per day, for example 3 × 8 = 24.
        row.ManHours = Positive(itemQuantity) && Positive(hoursPerDay) ? itemQuantity!.Value * hoursPerDay!.Value : null;
        decimal? unitsPerDay = row.UnitsPerDay;
        decimal? minutesPerUnit = row.MinutesPerUnit;
        days = row.Days;

        // Minutes per unit takes priority when set. At 8 hours a day and 20 minutes a unit, units
        // per day = 8 × 60 / 20 = 24, and a base quantity of 120 gives 120 / 24 = 5 days.
        if (Positive(minutesPerUnit) && Positive(hoursPerDay) && Positive(baseQuantity))
        {
            unitsPerDay = hoursPerDay!.Value * 60m / minutesPerUnit!.Value;
            days = Positive(unitsPerDay) ? baseQuantity!.Value / unitsPerDay!.Value : null;
        }
        else if (Positive(unitsPerDay) && Positive(baseQuantity))
        {
            minutesPerUnit = Positive(hoursPerDay) ? hoursPerDay!.Value * 60m / unitsPerDay!.Value : null;
            days = baseQuantity!.Value / unitsPerDay!.Value;
        }
        else if (days == 0m)
            unitsPerDay = minutesPerUnit = null;
        else if (Positive(days))
        {
            if (Positive(baseQuantity) && Positive(hoursPerDay))
            {
                unitsPerDay = baseQuantity!.Value / days!.Value;
                minutesPerUnit = Positive(unitsPerDay) ? hoursPerDay!.Value * 60m / unitsPerDay!.Value : null;
            }
            else
                unitsPerDay = minutesPerUnit = null;
        }
        else
            unitsPerDay = minutesPerUnit = days = null;

        row.UnitsPerDay = unitsPerDay;
        row.MinutesPerUnit = minutesPerUnit;
        row.Days = days;
        // QuantityHours is man-hours per day times days, for example 24 × 5 = 120, and Total is
        // 120 × cost. Zero days gives a zero total rather than null.
        if (Positive(row.ManHours) && days is >= 0)
        {
            row.QuantityHours = row.ManHours!.Value * days.Value;
            row.Total = NonNegative(cost) ? row.QuantityHours.Value * cost!.Value : null;
        }
        else
            row.QuantityHours = row.Total = null;
    }

    /// <summary>
    /// True only for rent-type rows whose unit is not one of the hour spellings. Equipment rows
    /// never count as non-hourly rent.
    /// </summary>
    internal static bool IsNonHourlyRent(string? type, string? unit)
    {
        return NormalizeResourceType(type) == "RENTAL" && unit?.Trim().ToUpperInvariant() is not ("H" or "HR" or "HRS" or "HOUR" or "HOURS");
    }

    /// <summary>
    /// Clearing the other two labor drivers makes the next RecalculateRow derive them from the one
    /// just edited, instead of following the fixed priority order. Non-labor rows and unrecognized
    /// field names are left unchanged.
    /// </summary>
    public static void PrepareEditedField(MatrixRow row, string? editedField)
    {
        if (NormalizeResourceType(row.ResourceType) != "LABOR")
            return;
        if (editedField == nameof(MatrixRow.UnitsPerDay))
            row.MinutesPerUnit = row.Days = null;
        else if (editedField == nameof(MatrixRow.MinutesPerUnit))
            row.UnitsPerDay = row.Days = null;
        else if (editedField == nameof(MatrixRow.Days))
            row.UnitsPerDay = row.MinutesPerUnit = null;
    }

    internal static void RecalculateBaseRow(BaseRow baseRow, IReadOnlyCollection<MatrixRow> matrixRows, CalculationFactors factors)
    {
        // Title rows, rows without an id and rows without a unit have all calculated columns
        // cleared.
        if (string.Equals(baseRow.Type?.Trim(), "T", StringComparison.OrdinalIgnoreCase) ||
            string.IsNullOrWhiteSpace(baseRow.RowId) || string.IsNullOrWhiteSpace(baseRow.Unit))
        {
            ClearCalculatedBase(baseRow);
            return;
        }

        // A lookup returns an empty group for a missing key, so an absent bucket sums to zero.
        var related = matrixRows.Where(row => row.BaseRowId == baseRow.RowId)
            .ToLookup(row => NormalizeResourceType(row.ResourceType));
        var labor = Sum(related["LABOR"]);
        var materials = Sum(related["MATERIALS"]);
        var equipment = Sum(related["EQUIPMENTS"]);
        var subcontracts = Sum(related["RENTAL"]);
        // Burden and medical expenses apply to labor only, and the other markups apply to the
        // subtotal; each is added once to the grand total, with no compounding. For example, labor
        // 1000, materials 500 and a burden of 50 give a subtotal of 2000, and a profit factor of
        // 10 adds 200.
        var laborBurden = labor * Rate(factors.LaborBurden);
        var subtotal = labor + materials + equipment + subcontracts + laborBurden;
        var contingency = subtotal * Rate(factors.Contingency);
        var administration = subtotal * Rate(factors.Administration);
        var vat = subtotal * Rate(factors.Vat);
        var taxes = subtotal * Rate(factors.Taxes);
        var municipalTaxes = subtotal * Rate(factors.MunicipalTaxes);
        var insurance = subtotal * Rate(factors.Insurance);
        var medicalExpenses = labor * Rate(factors.MedicalExpenses);
        var profit = subtotal * Rate(factors.Profit);
        var grandTotal = subtotal + contingency + administration + vat + taxes + municipalTaxes + insurance + medicalExpenses + profit;
        baseRow.Labor = EmptyIfZero(labor);
        baseRow.Materials = EmptyIfZero(materials);
        baseRow.Equipment = EmptyIfZero(equipment);
        baseRow.Subcontracts = EmptyIfZero(subcontracts);
        baseRow.LaborBurden = EmptyIfZero(laborBurden);
        baseRow.Subtotal = EmptyIfZero(subtotal);
        baseRow.Contingency = EmptyIfZero(contingency);
        baseRow.Administration = EmptyIfZero(administration);
        baseRow.Vat = EmptyIfZero(vat);
        baseRow.Taxes = EmptyIfZero(taxes);
        baseRow.MunicipalTaxes = EmptyIfZero(municipalTaxes);
        baseRow.Insurance = EmptyIfZero(insurance);
        baseRow.MedicalExpenses = EmptyIfZero(medicalExpenses);
        baseRow.Profit = EmptyIfZero(profit);
        baseRow.GrandTotal = EmptyIfZero(grandTotal);
        // For example, a grand total of 2200 over a base quantity of 10 gives 220. Without a
        // positive base quantity, UnitCost is null.
        baseRow.UnitCost = Positive(baseRow.Quantity) ? EmptyIfZero(grandTotal / baseRow.Quantity!.Value) : null;
    }

    /// <summary>
    /// Moves rent costs saved under Equipment into Subcontracts, the bucket RecalculateBaseRow uses
    /// for rent. Only P rows with rent-typed matrix rows are considered.
    /// </summary>
    internal static void ReclassifySavedRentalCosts(IReadOnlyCollection<BaseRow> baseRows, IReadOnlyCollection<MatrixRow> matrixRows)
    {
        var relatedRows = matrixRows.Where(row => !string.IsNullOrWhiteSpace(row.BaseRowId))
            .ToLookup(row => row.BaseRowId!, StringComparer.Ordinal);
        foreach (var baseRow in baseRows)
        {
            if (!string.Equals(baseRow.Type?.Trim(), "P", StringComparison.OrdinalIgnoreCase) ||
                string.IsNullOrWhiteSpace(baseRow.RowId))
                continue;
            var related = relatedRows[baseRow.RowId].ToLookup(row => NormalizeResourceType(row.ResourceType));
            var rental = Sum(related["RENTAL"]);
            if (rental == 0m)
                continue;
            var equipment = Sum(related["EQUIPMENTS"]);
            var subcontracts = 0m;
            // Move the rent cost out of Equipment only when the saved Equipment exactly
            // accounts for equipment plus rent and no subcontract cost is saved. No cost is invented.
            if ((baseRow.Equipment ?? 0m) != equipment + rental || (baseRow.Subcontracts ?? 0m) != subcontracts)
                continue;
            // For example, equipment rows totaling 300, rent rows totaling 200, a saved Equipment
            // of 500 and no Subcontracts become Equipment 300 and Subcontracts 200.
            baseRow.Equipment = EmptyIfZero(equipment);
            baseRow.Subcontracts = EmptyIfZero(subcontracts + rental);
        }
    }

    /// <summary>
    /// Rows without a Total count as zero.
    /// </summary>
    static decimal Sum(IEnumerable<MatrixRow> rows) => rows.Sum(row => row.Total ?? 0m);

    /// <summary>
    /// A factor can be entered as a percent or as a fraction: 15 becomes 0.15, and 0.15 stays 0.15.
    /// A factor of exactly 1 therefore means 1 percent.
    /// </summary>
    internal static decimal Rate(decimal factor)
    {
        return Math.Abs(factor) >= 1m ? factor / 100m : factor;
    }
    /// <summary>
    /// A null value compares false, so a missing value is neither positive nor non-negative.
    /// </summary>
    static bool Positive(decimal? value) => value > 0m;
    static bool NonNegative(decimal? value) => value >= 0m;
    static decimal? EmptyIfZero(decimal value) => value == 0m ? null : value;

    static void ClearCalculatedBase(BaseRow row)
    {
        row.Labor = row.Materials = row.Equipment = row.Subcontracts = null;
        row.LaborBurden = row.Subtotal = row.Contingency = row.Administration = row.Vat = row.Taxes = null;
        row.MunicipalTaxes = row.Insurance = row.MedicalExpenses = row.Profit = row.GrandTotal = row.UnitCost = null;
    }
}

public sealed class MatrixRow
{
    public string? RowId { get; set; }
    public string? BaseRowId { get; set; }
    public int LineOrder { get; set; }
    // Never serialized.
    [System.Text.Json.Serialization.JsonIgnore]
    public string? Order { get; set; }
    public string? Item { get; set; }
    public string? ResourceId { get; set; }
    public decimal? Quantity { get; set; }
    public string? ResourceDescription { get; set; }
    public string? Unit { get; set; }
    public string? ResourceType { get; set; }
    public decimal? ManHours { get; set; }
    public decimal? HoursPerDay { get; set; }
    public decimal? UnitsPerDay { get; set; }
    public decimal? MinutesPerUnit { get; set; }
    public decimal? Days { get; set; }
    public decimal? QuantityHours { get; set; }
    public decimal? Cost { get; set; }
    public decimal? Total { get; set; }
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public decimal? RentalCostPerHour { get; set; }

    /// <summary>
    /// A shallow clone is enough because every member is a string, an int or a nullable decimal.
    /// </summary>
    internal MatrixRow Copy()
    {
        return (MatrixRow)MemberwiseClone();
    }
}
