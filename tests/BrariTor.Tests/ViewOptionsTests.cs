/*
 * Checks ViewOptions.Narrow and Chapters against one shared project. It has three titles, one of
 * them with an empty description, and three parts whose UnitCost is 5, 0 and unset. Narrow must
 * keep every title under any filter and drop the matrix lines of the parts it removes.
 */
using Xunit;

namespace BrariTor.Tests;

public class ViewOptionsTests
{
    /// <summary>
    /// supplied has no UnitCost and a matrix line without a total, while zero has a UnitCost of 0
    /// and no matrix line.
    /// </summary>
    private static readonly BribevikProject Project =
        new("BrariTor Project", 2, "Road", "SITE1", "owner@site.test", DateTimeOffset.Now, DateTimeOffset.Now, ["owner@site.test"], [], [], "OK")
        {
            BaseRows =
            [
                new() { RowId = "t1", Type = "T", Description = "Walls" },
                new() { RowId = "priced", Type = "P", UnitCost = 5 },
                new() { RowId = "zero", Type = "P", UnitCost = 0 },
                new() { RowId = "t2", Type = "T", Description = "Floors" },
                new() { RowId = "supplied", Type = "P" },
                new() { RowId = "t3", Type = "T", Description = "" }
            ],
            MatrixRows = [new() { BaseRowId = "priced", Total = 5 }, new() { BaseRowId = "supplied" }]
        };

    private static string[] Ids(BribevikProject project) => project.BaseRows!.Select(row => row.RowId!).ToArray();

    [Fact]
    public void EachOptionKeepsItsPartsWithTheTitlesAndTheirMatrixLines()
    {
        Assert.Equal(["t1", "priced", "zero", "t2", "supplied", "t3"], Ids(ViewOptions.Narrow(Project, PartView.AllParts, [])));
        // An unset UnitCost counts as zero-priced, so supplied stays beside zero.
        Assert.Equal(["t1", "zero", "t2", "supplied", "t3"], Ids(ViewOptions.Narrow(Project, PartView.ZeroPriced, [])));
        var supplies = ViewOptions.Narrow(Project, PartView.ZeroPriceSupplies, []);
        // zero drops out here while supplied stays; the two differ in having a matrix line and in
        // UnitCost being 0 rather than unset.
        Assert.Equal(["t1", "t2", "supplied", "t3"], Ids(supplies));
        Assert.Equal(["supplied"], supplies.MatrixRows!.Select(line => line.BaseRowId));
        var positive = ViewOptions.Narrow(Project, PartView.PositivePrice, []);
        Assert.Equal(["t1", "priced", "t2", "t3"], Ids(positive));
        Assert.Equal(["priced"], positive.MatrixRows!.Select(line => line.BaseRowId));
    }

    [Fact]
    public void ChosenChaptersKeepOnlyTheirPartsAndTheProjectIsNotChanged()
    {
        // Chapter names match regardless of case: the parts under Walls go, but every title stays.
        var narrowed = ViewOptions.Narrow(Project, PartView.AllParts, ["floors"]);
        // Editing the result must not reach the shared static project, as the last assertion
        // checks.
        narrowed.BaseRows![0].Description = "Changed";

        // The title with an empty description yields no chapter name.
        Assert.Equal(["Walls", "Floors"], ViewOptions.Chapters(Project));
        Assert.Equal(["t1", "t2", "supplied", "t3"], Ids(narrowed));
        Assert.Equal("Walls", Project.BaseRows![0].Description);
    }
}
