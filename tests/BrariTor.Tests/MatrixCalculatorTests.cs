/*
 * Fixes the matrix arithmetic with worked numbers: labour drivers, pricing by resource type, the
 * roll-up of lines into base rows with factors, and Pareto bands.
 */
using Xunit;

namespace BrariTor.Tests;

public class MatrixCalculatorTests
{
    private static readonly BaseRow Part = new() { RowId = "p1", Type = "P", Unit = "m2", Quantity = 100 };

    /// <summary>
    /// Two workers at eight hours make 16 man-hours a day. With the Part's 100 m2 and a cost of 5,
    /// these drive every expected value below.
    /// </summary>
    private static MatrixRow Labor() => new() { BaseRowId = "p1", ResourceType = "Labor", Quantity = 2, HoursPerDay = 8, Cost = 5 };

    [Fact]
    public void EditedLaborDriverClearsTheOthersAndSetsTheDays()
    {
        var row = Labor();
        row.UnitsPerDay = 10; row.MinutesPerUnit = 99; row.Days = 99;
        // UnitsPerDay 10 gives 100 / 10 = 10 days and 480 / 10 = 48 minutes per unit. Then 16 × 10
        // = 160 hours and 160 × 5 = 800. The stale 99 values are overwritten.
        MatrixCalculator.RecalculateRow(row, Part, nameof(MatrixRow.UnitsPerDay));
        Assert.Equal((16m, 48m, 10m, 160m, 800m), (row.ManHours!.Value, row.MinutesPerUnit!.Value, row.Days!.Value, row.QuantityHours!.Value, row.Total!.Value));

        row.MinutesPerUnit = 30;
        // 30 minutes per unit gives 480 / 30 = 16 units a day, 100 / 16 = 6.25 days and a total of
        // 16 × 6.25 × 5 = 500.
        MatrixCalculator.RecalculateRow(row, Part, nameof(MatrixRow.MinutesPerUnit));
        Assert.Equal((16m, 6.25m, 500m), (row.UnitsPerDay!.Value, row.Days!.Value, row.Total!.Value));

        row.Days = 4;
        // 4 days gives 100 / 4 = 25 units a day, 480 / 25 = 19.2 minutes per unit and a total of
        // 16 × 4 × 5 = 320.
        MatrixCalculator.RecalculateRow(row, Part, nameof(MatrixRow.Days));
        Assert.Equal((25m, 19.2m, 320m), (row.UnitsPerDay!.Value, row.MinutesPerUnit!.Value, row.Total!.Value));

        row.Days = 0;
        // Zero days clears both drivers and yields a total of 0 instead of a division by zero.
        MatrixCalculator.RecalculateRow(row, Part, nameof(MatrixRow.Days));
        Assert.Equal((null, null, 0m), (row.UnitsPerDay, row.MinutesPerUnit, row.Total!.Value));
    }

    [Fact]
    public void MaterialsEquipmentAndRentArePriced()
    {
        var material = new MatrixRow { ResourceType = "Material", Quantity = 3, Cost = 2.5m, HoursPerDay = 8 };
        var unknown = new MatrixRow { ResourceType = "Other", Quantity = 3, Cost = 2.5m, Total = 7.5m };
        var equipment = new MatrixRow { ResourceType = "Equipments", Quantity = 1, HoursPerDay = 8, Days = 2, Cost = 10 };
        var hourlyRent = new MatrixRow { ResourceType = "Rent", Unit = "hr", Quantity = 1, HoursPerDay = 8, Days = 2, Cost = 10 };
        var dailyRent = new MatrixRow { ResourceType = "Subcontract", Unit = "DAY", Quantity = 1, HoursPerDay = 8, Days = 2, Cost = 10, Total = 7 };

        foreach (var row in new[] { material, unknown, equipment, hourlyRent, dailyRent })
            MatrixCalculator.RecalculateRow(row, Part);

        // A material line is quantity times cost, 3 × 2.5 = 7.5, and loses its HoursPerDay. An
        // unknown type ends with no total even though one was set.
        Assert.Equal((7.5m, null), (material.Total!.Value, material.HoursPerDay));
        Assert.Null(unknown.Total);
        // Equipment and hourly rent are both priced by hours: 1 × 8 × 2 = 16 hours, times 10 gives
        // 160.
        Assert.Equal((16m, 160m), (equipment.QuantityHours!.Value, equipment.Total!.Value));
        Assert.Equal(160m, hourlyRent.Total);
        // A Subcontract line with unit DAY ends with no hours and its preset Total of 7 cleared,
        // while its 2 days are kept.
        Assert.Equal((null, null, 2m), (dailyRent.QuantityHours, dailyRent.Total, dailyRent.Days!.Value));
    }

    [Fact]
    public void BaseRollUpAppliesFactorsGivenAsPercentOrFraction()
    {
        var part = new BaseRow { RowId = "p1", Type = "P", Unit = "m2", Quantity = 10, Labor = 1 };
        var title = new BaseRow { RowId = "t1", Type = "T", Unit = "m2", Labor = 5, GrandTotal = 5 };
        var rows = new[]
        {
            new MatrixRow { BaseRowId = "p1", ResourceType = "Labor", Quantity = 1, HoursPerDay = 10, Days = 1, Cost = 10 },
            new MatrixRow { BaseRowId = "p1", ResourceType = "Materials", Quantity = 5, Cost = 10 },
            new MatrixRow { BaseRowId = "t1", ResourceType = "Materials", Quantity = 5, Cost = 10 }
        };
        // Burden 50 and medical 10 act as percents and profit 0.1 as a fraction. Labour is 1 × 10
        // × 1 × 10 = 100, materials 50, burden 50, subtotal 200, profit 20 and medical 10 percent
        // of labour = 10. That makes 230, or 23 per unit over 10 m2.
        var factors = new CalculationFactors { LaborBurden = 50, Profit = 0.1m, MedicalExpenses = 10 };

        MatrixCalculator.RecalculateAll([title, part], rows, factors);

        Assert.Equal((100m, 50m, 50m, 200m), (part.Labor!.Value, part.Materials!.Value, part.LaborBurden!.Value, part.Subtotal!.Value));
        Assert.Equal((20m, 10m, 230m, 23m), (part.Profit!.Value, part.MedicalExpenses!.Value, part.GrandTotal!.Value, part.UnitCost!.Value));
        Assert.Null(part.Equipment);
        // The Title gets no roll-up: its preset values are cleared even though a matrix line
        // points at it.
        Assert.Null(title.Labor);
        Assert.Null(title.GrandTotal);
    }

    [Fact]
    public void ParetoBandsFollowTheCumulativeShare()
    {
        var rows = new[]
        {
            new BaseRow { Type = "P", Item = "c", GrandTotal = 10 },
            new BaseRow { Type = "T", Item = "t", GrandTotal = 1000 },
            new BaseRow { Type = "P", Item = "a", GrandTotal = 70, Pareto = "X" },
            new BaseRow { Type = "P", Item = "z", GrandTotal = 0, Pareto = "X" },
            new BaseRow { Type = "P", Item = "b", GrandTotal = 20 }
        };

        ParetoCalculator.ApplyToBaseRows(rows);

        // Only Parts with a positive total are ranked: a 70, b 20 and c 10 out of 100 give
        // cumulative 0.7, 0.9 and 1.0, and so bands A, B and C. The Title and the zero-total Part
        // get null, which clears their stale X.
        Assert.Equal(["C", null, "A", null, "B"], rows.Select(row => row.Pareto));
        Assert.Equal((0.7m, 0.9m), (rows[2].CumulativePercent!.Value, rows[4].CumulativePercent!.Value));
        Assert.Equal([1, 2, 3], ParetoCalculator.Calculate(rows).Select(entry => entry.Rank));
    }
}
