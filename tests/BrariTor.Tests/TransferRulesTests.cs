/*
 * Runs TransferRules against a small in-memory project that has two chapters and four parts, where
 * only p1 carries a matrix cost of 100 (10 × 10). Each test parses a rule through Rule and applies
 * it. Several tests then apply the same rule again to the result, which shows that transfer lines
 * are replaced rather than stacked. Totals reduces the outcome to the grand totals of the parts.
 * One test saves a rule into a project file, reads it back and then follows it.
 */
using System.Globalization;
using Xunit;

namespace BrariTor.Tests;

public class TransferRulesTests
{
    /// <summary>
    /// Item 10.1 sits under the Floors title, so it belongs to that chapter by position but not to
    /// code 1; the tests use it to tell chapter scope and code scope apart.
    /// </summary>
    private static BribevikProject Project(string status = "active", int version = 2) =>
        new("BrariTor Project", version, "Road", "SITE1", "owner@site.test", DateTimeOffset.Now, DateTimeOffset.Now, ["owner@site.test"], [], [], "OK")
        {
            Status = status,
            BaseRows =
            [
                new() { RowId = "t1", Type = "T", Item = "1", Description = "Walls" },
                new() { RowId = "p1", Type = "P", Item = "1.1", Unit = "m2", Quantity = 10 },
                new() { RowId = "p2", Type = "P", Item = "1.2", Unit = "m2", Quantity = 10 },
                new() { RowId = "t2", Type = "T", Item = "2", Description = "Floors" },
                new() { RowId = "p3", Type = "P", Item = "2.1", Unit = "m2", Quantity = 10 },
                new() { RowId = "p4", Type = "P", Item = "10.1", Unit = "m2", Quantity = 10 }
            ],
            MatrixRows = [new() { BaseRowId = "p1", ResourceId = "r1", ResourceType = "Materials", Quantity = 10, Cost = 10 }],
            CalculationFactors = new CalculationFactors()
        };

    /// <summary>
    /// Parsing runs under the invariant culture, so "2.5" means two and a half on any machine. The
    /// same price string fills all three price arguments of Read.
    /// </summary>
    private static TransferRule Rule(TransferKind kind, TransferScope scope, string target = "", string price = "0", string quantity = "1") =>
        TestHome.InCulture(CultureInfo.InvariantCulture, () => TransferRules.Read(kind, scope, target, price, price, price, quantity));

    private static Dictionary<string, decimal?> Totals(BaseRow[] rows) => rows.Where(TransferRules.IsPart).ToDictionary(row => row.RowId!, row => row.GrandTotal);

    [Fact]
    public void KilometerRuleGivesEveryPartOneTransferLineThatIsReplacedOnEachApply()
    {
        var project = Project();
        var rule = Rule(TransferKind.Kilometer, TransferScope.Global, price: "2.5", quantity: "40");

        var first = TransferRules.Apply(project, rule);
        // The first result is fed back in, and the asserts below must hold after this second pass.
        var second = TransferRules.Apply(project with { BaseRows = first.BaseRows, MatrixRows = first.MatrixRows }, rule);

        var transfer = second.MatrixRows.Where(row => row.ResourceId == TransferRules.TransferResourceId).ToArray();
        // Four parts give four lines, not eight, so the second apply replaced the lines from the
        // first pass.
        Assert.Equal(4, transfer.Length);
        Assert.All(transfer, row => Assert.Equal(("Traslado", "Materials", 40m, 2.5m, 100m), (row.ResourceDescription, row.ResourceType, row.Quantity!.Value, row.Cost!.Value, row.Total!.Value)));
        // p1 adds its existing 100 of matrix cost to the transfer line's 40 × 2.5 = 100, giving
        // 200. The other parts have only the transfer line.
        Assert.Equal(new Dictionary<string, decimal?> { ["p1"] = 200m, ["p2"] = 100m, ["p3"] = 100m, ["p4"] = 100m }, Totals(second.BaseRows));
        // The input project's p1 still has no grand total, so Apply returns new rows rather than
        // writing into the project it was given.
        Assert.Null(project.BaseRows![1].GrandTotal);
    }

    [Fact]
    public void PercentRuleTakesTheSubtotalWithoutTheTransferLineForPartsOfACode()
    {
        var project = Project();
        var rule = Rule(TransferKind.CostPercent, TransferScope.Code, "1", price: "10");

        var first = TransferRules.Apply(project, rule);
        var second = TransferRules.Apply(project with { BaseRows = first.BaseRows, MatrixRows = first.MatrixRows }, rule);

        // Code 1 matches items 1.1 and 1.2 but not 10.1. p1 stays at 100 + 10% = 110 after the
        // second apply, so the percent is taken without the earlier transfer line. p2 has no
        // matrix cost and keeps a null total.
        Assert.Equal(new Dictionary<string, decimal?> { ["p1"] = 110m, ["p2"] = null, ["p3"] = null, ["p4"] = null }, Totals(second.BaseRows));
        // p2 still receives a transfer line even though its total stays null.
        Assert.Equal(["p1", "p2"], second.MatrixRows.Where(row => row.ResourceId == TransferRules.TransferResourceId).Select(row => row.BaseRowId));
        Assert.Equal("C", second.BaseRows[1].Pareto);
    }

    [Fact]
    public void UnitRuleReachesOnlyThePartsOfTheChapterByDescriptionOrItem()
    {
        // Chapter matching ignores case, so "floors" finds "Floors". It covers every part up to
        // the next title, which includes p4 with item 10.1.
        var byDescription = TransferRules.Apply(Project(), Rule(TransferKind.Unit, TransferScope.Chapter, "floors", price: "3", quantity: "5"));
        var byItem = TransferRules.Apply(Project(), Rule(TransferKind.Unit, TransferScope.Chapter, "1", price: "3", quantity: "5"));

        Assert.Equal(new Dictionary<string, decimal?> { ["p1"] = 100m, ["p2"] = null, ["p3"] = 15m, ["p4"] = 15m }, Totals(byDescription.BaseRows));
        // Item "1" selects the Walls chapter: 3 × 5 = 15 is added to p1's 100 and becomes p2's
        // whole total.
        Assert.Equal(new Dictionary<string, decimal?> { ["p1"] = 115m, ["p2"] = 15m, ["p3"] = null, ["p4"] = null }, Totals(byItem.BaseRows));
    }

    [Fact]
    public async Task SavedRuleTravelsInTheFileAndIsFollowed()
    {
        var path = await ProjectFile.CreateAsync(Path.Combine(TestHome.NewFolder(), "Road"), "Road", "SITE1", "owner@site.test", "m");
        var opened = await ProjectFile.OpenAsync(path, "SITE1", "owner@site.test", true, "m");
        var project = Project() with { ModifiedAt = opened.ModifiedAt };
        // Save returns party data that holds the rule. That data is then written to the file as
        // the last argument of SaveMatrixAsync.
        var data = TransferRules.Save(project, Rule(TransferKind.Unit, TransferScope.Code, "2.1", price: "4", quantity: "2"));

        await ProjectFile.SaveMatrixAsync(path, opened, project.BaseRows!, project.MatrixRows!, [], new CalculationFactors(), "SITE1", "owner@site.test", true, "m", data);
        var reopened = await ProjectFile.OpenAsync(path, "SITE1", "owner@site.test", true, "m");
        // FollowProject brings no rule of its own. It applies the rule read back from the file,
        // Unit on code 2.1, so p3 gets 4 × 2 = 8.
        var applied = TransferRules.Apply(reopened, Rule(TransferKind.FollowProject, TransferScope.Global));

        Assert.Equal(new TransferRule(TransferKind.Unit, TransferScope.Code, "2.1", 4m, 2m), TransferRules.SavedRule(reopened.ProjectPartyData));
        Assert.Equal(8m, Totals(applied.BaseRows)["p3"]);
    }

    [Fact]
    public void RulesAreRefusedWithAMessageAndNothingChanged()
    {
        var project = Project();

        // Every refusal is an InvalidOperationException. The cases are: following or saving
        // FollowProject without a saved rule, a code or chapter that matches no part, a bad price
        // or quantity, a closed project, and saving into a version 1 project.
        Assert.Contains("no saved transfer rule", Assert.Throws<InvalidOperationException>(() => TransferRules.Apply(project, Rule(TransferKind.FollowProject, TransferScope.Global))).Message);
        Assert.Throws<InvalidOperationException>(() => TransferRules.Save(project, Rule(TransferKind.FollowProject, TransferScope.Global)));
        Assert.Contains("No Part", Assert.Throws<InvalidOperationException>(() => TransferRules.Apply(project, Rule(TransferKind.Unit, TransferScope.Code, "9"))).Message);
        Assert.Throws<InvalidOperationException>(() => TransferRules.Apply(project, Rule(TransferKind.Unit, TransferScope.Chapter, "Roofs")));
        // Text that isn't a number and negative quantities are rejected by Read itself, before any
        // project is involved.
        Assert.Throws<InvalidOperationException>(() => Rule(TransferKind.Kilometer, TransferScope.Global, price: "abc"));
        Assert.Throws<InvalidOperationException>(() => Rule(TransferKind.Unit, TransferScope.Global, quantity: "-1"));
        Assert.Contains("read-only", Assert.Throws<InvalidOperationException>(() => TransferRules.Apply(Project("closed"), Rule(TransferKind.Unit, TransferScope.Global))).Message);
        Assert.Throws<InvalidOperationException>(() => TransferRules.Save(Project(version: 1), Rule(TransferKind.Unit, TransferScope.Global)));
    }
}
