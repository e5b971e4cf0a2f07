/*
 * Exercises project files on disk: create, open, save, status, access list, dated copies and
 * legacy reads. Each test works in a fresh folder under the test home, so files never collide. The
 * helpers open and save with fixed site, user and machine values and the boolean argument true.
 * Every matrix save writes a Profit factor of 10, which the round-trip test reads back.
 */
using System.Globalization;
using System.Text.Json;
using Xunit;

namespace BrariTor.Tests;

public class ProjectFileTests
{
    private const string Site = "SITE1";
    private const string Owner = "owner@site.test";
    private const string Machine = "machine-1";

    /// <summary>
    /// Creation receives the lowercase site code, while opens pass the upper-case one.
    /// </summary>
    private static Task<string> CreateAsync(string? folder = null) =>
        ProjectFile.CreateAsync(Path.Combine(folder ?? TestHome.NewFolder(), "Tower"), "Tower", "site1", Owner, Machine);

    private static Task<BribevikProject> OpenAsync(string path) => ProjectFile.OpenAsync(path, Site, Owner, true, Machine);

    private static Task<BribevikProject> SaveMatrixAsync(string path, BribevikProject original, BaseRow[] baseRows, MatrixRow[] matrixRows) =>
        ProjectFile.SaveMatrixAsync(path, original, baseRows, matrixRows, [], new CalculationFactors { Profit = 10 }, Site, Owner, true, Machine);

    private static BaseRow Part(string id) => new() { RowId = id, Type = "P", Order = "0001", Item = "1.1", Description = "Wall", Unit = "m2", Quantity = 10 };

    [Fact]
    public async Task CreatedProjectOpensAgainUnencrypted()
    {
        var path = await CreateAsync();

        var project = await OpenAsync(path);

        Assert.EndsWith(".zct", path);
        // A new project is format version 2, which accepts saves, with the creator as the only
        // authorized user and status active. The site code comes back in upper case.
        Assert.Equal(2, project.FormatVersion);
        Assert.Equal("Tower", project.ProjectName);
        Assert.Equal(Site, project.SiteCode);
        Assert.Equal([Owner], project.AuthorizedUsers);
        Assert.Equal("active", project.Status);
    }

    [Fact]
    public async Task SavedUpaTablesAreReadBack()
    {
        var path = await CreateAsync();
        var project = await OpenAsync(path);
        var matrix = new MatrixRow { BaseRowId = "p1", ResourceId = "r1", ResourceType = "Materials", Quantity = 2, Cost = 5, Total = 10 };

        await SaveMatrixAsync(path, project, [Part("p1")], [matrix]);
        var reopened = await OpenAsync(path);

        Assert.Equal("Wall", Assert.Single(reopened.BaseRows!).Description);
        Assert.Equal(10m, Assert.Single(reopened.MatrixRows!).Total);
        Assert.Equal(10m, reopened.CalculationFactors!.Profit);
    }

    [Fact]
    public async Task ClosedProjectIsReadOnlyUntilReopened()
    {
        var path = await CreateAsync();
        // After closing, the copy opened from the file refuses a matrix save with a read-only
        // message. The save that follows reopening uses the project returned by the status save,
        // which the changed-file check accepts.
        await ProjectFile.SaveStatusAsync(path, await OpenAsync(path), "closed", Machine);
        var closed = await OpenAsync(path);

        var refusal = await Assert.ThrowsAsync<InvalidOperationException>(() => SaveMatrixAsync(path, closed, [Part("p1")], []));
        var reopened = await ProjectFile.SaveStatusAsync(path, closed, "active", Machine);
        await SaveMatrixAsync(path, reopened, [Part("p1")], []);

        Assert.Contains("read-only", refusal.Message);
        Assert.Equal("closed", closed.Status);
        Assert.Single((await OpenAsync(path)).BaseRows!);
        // Only known statuses are accepted; "deleted" throws an out-of-range error.
        Assert.Throws<ArgumentOutOfRangeException>(() => ProjectFile.SaveStatusAsync(path, reopened, "deleted", Machine).GetAwaiter().GetResult());
    }

    [Fact]
    public async Task AccessListIsSavedAndReadWithoutOpening()
    {
        var path = await CreateAsync();

        // The stored list is trimmed, lowercased and cleared of blanks and duplicates, in
        // first-seen order. It can be read without opening the project, and a listed user opening
        // with false then gets in.
        await ProjectFile.SaveAuthorizationsAsync(path, await OpenAsync(path), [Owner, " Estimator@Site.test ", "", "estimator@site.test"], Owner, Machine);

        Assert.Equal([Owner, "estimator@site.test"], await ProjectFile.ReadAuthorizedUsersAsync(path, Machine));
        var estimatorView = await ProjectFile.OpenAsync(path, Site, "estimator@site.test", false, Machine);
        Assert.Equal("Tower", estimatorView.ProjectName);
    }

    [Fact]
    public async Task DatedCopyTakesTheNameOfItsFile()
    {
        var path = await ProjectFile.CreateAsync(Path.Combine(TestHome.NewFolder(), "Block A"), "Tower", "site1", Owner, Machine);
        var copyPath = Path.Combine(Path.GetDirectoryName(path)!, ProjectFile.SuggestedCopyFileName(path, new DateTimeOffset(2026, 12, 10, 15, 30, 0, TimeSpan.Zero)));

        ProjectFile.SaveCopy(path, copyPath, Site, Owner, true, Machine, false);

        // A copy is named after its file, keeping the file's case, with the given time written on
        // a 12-hour clock, so 15:30 at zero offset becomes 03-30 pm. The copy's ProjectName also
        // follows the file name. An existing target throws unless the overwrite argument is true.
        Assert.EndsWith("Block A 2026-12-10 03-30 pm.zct", copyPath);
        Assert.Equal("Block A", (await OpenAsync(copyPath)).ProjectName);
        Assert.Throws<IOException>(() => ProjectFile.SaveCopy(path, copyPath, Site, Owner, true, Machine, false));
        ProjectFile.SaveCopy(path, copyPath, Site, Owner, true, Machine, true);
    }

    [Fact]
    public void DatedNamesStayTheSameOnASpanishLanguageMachine()
    {
        var spanish = CultureInfo.GetCultureInfo("es-VE");
        var at = new DateTimeOffset(2026, 1, 5, 10, 0, 0, TimeSpan.Zero);

        var name = TestHome.InCulture(spanish, () => ProjectFile.SuggestedFileName("Casa Azul", at));
        var copy = TestHome.InCulture(spanish, () => ProjectFile.SuggestedCopyFileName(name, at.AddHours(5)));

        // Names keep invariant digits and am/pm under a Spanish culture. A dated name's copy swaps
        // the old stamp for the new one rather than adding a second stamp.
        Assert.Equal("casa azul 2026-01-05 10-00 am.zct", name);
        Assert.Equal("casa azul 2026-01-05 03-00 pm.zct", copy);
    }

    [Fact]
    public async Task CopyIsRefusedOntoItselfWithAnotherExtensionOrForASharedProject()
    {
        var path = await CreateAsync();

        // Copying onto the same path, to a name without the .zct extension, or while
        // CopyRestricted is set each fails with its own exception. The flag is static, so finally
        // resets it to keep it from leaking into later tests.
        Assert.Throws<IOException>(() => ProjectFile.SaveCopy(path, path, Site, Owner, true, Machine, true));
        Assert.Throws<InvalidDataException>(() => ProjectFile.SaveCopy(path, path + ".json", Site, Owner, true, Machine, true));
        ProjectSession.CopyRestricted = true;
        try
        {
            Assert.Throws<UnauthorizedAccessException>(() => ProjectFile.SaveCopy(path, path.Replace("Tower", "Copy"), Site, Owner, true, Machine, true));
        }
        finally { ProjectSession.CopyRestricted = false; }
    }

    [Fact]
    public async Task OpenIsRefusedForAnotherSiteAnEstimatorNotListedOrAWrongExtension()
    {
        var path = await CreateAsync();

        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => ProjectFile.OpenAsync(path, "OTHER", Owner, true, Machine));
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => ProjectFile.OpenAsync(path, Site, "stranger@site.test", false, Machine));
        // The wrong extension is rejected as bad data even though no file exists at that path.
        await Assert.ThrowsAsync<InvalidDataException>(() => ProjectFile.OpenAsync(Path.ChangeExtension(path, ".txt"), Site, Owner, true, Machine));
    }

    [Fact]
    public async Task SaveIsRefusedWhenTheFileChangedSinceItWasOpened()
    {
        var path = await CreateAsync();
        var stale = await OpenAsync(path);
        await SaveMatrixAsync(path, stale, [Part("p1")], []);

        // The second save from the stale copy is refused with a "changed" message, and the file
        // keeps the one row from the first save.
        var refusal = await Assert.ThrowsAsync<InvalidOperationException>(() => SaveMatrixAsync(path, stale, [], []));

        Assert.Contains("changed", refusal.Message);
        Assert.Single((await OpenAsync(path)).BaseRows!);
    }

    [Fact]
    public async Task LegacyBribevikFileOpensReadOnly()
    {
        var path = Path.Combine(TestHome.NewFolder(), "old.bribevik");
        await File.WriteAllTextAsync(path, """
            {"Format":"BrariTor Project","FormatVersion":1,"ProjectName":"Old","SiteCode":"site1","CreatedBy":"Owner@Site.test",
             "CreatedAt":"2020-01-01T00:00:00+00:00","ModifiedAt":"2020-01-01T00:00:00+00:00","Estimates":[],"Resources":[]}
            """);

        // A version-1 .bribevik file opens with IntegrityHash LEGACY and its lowercased creator as
        // the only authorized user. It can't be saved, and no other user can open it.
        var project = await ProjectFile.OpenAsync(path, Site, Owner, false, Machine);

        Assert.Equal(1, project.FormatVersion);
        Assert.Equal("LEGACY", project.IntegrityHash);
        Assert.Equal([Owner], project.AuthorizedUsers);
        Assert.False(ProjectFile.IsEditableVersion(project.FormatVersion));
        await Assert.ThrowsAsync<InvalidOperationException>(() => SaveMatrixAsync(path, project, [], []));
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => ProjectFile.OpenAsync(path, Site, "other@site.test", false, Machine));
    }

    [Fact]
    public async Task LegacyOrderValuesAndSavedRentAreNormalizedOnOpen()
    {
        var path = await CreateAsync();
        var json = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(await File.ReadAllTextAsync(path))!;
        json["BaseRows"] = JsonSerializer.SerializeToElement(new object[]
        {
            new { RowId = "p1", Type = "P", Order = 7, OrderWidth = 4, Unit = "m2", Equipment = 150m },
            new { RowId = "p2", Type = "P", Order = "12", OrderWidth = 3, Unit = "m2" }
        });
        json["MatrixRows"] = JsonSerializer.SerializeToElement(new object[]
        {
            new { BaseRowId = "p1", ResourceType = "Equipments", Total = 100m },
            new { BaseRowId = "p1", ResourceType = "Rent", Total = 50m }
        });
        await File.WriteAllTextAsync(path, JsonSerializer.Serialize(json));

        var rows = (await OpenAsync(path)).BaseRows!;

        // An Order written as the number 7 with width 4 becomes 0007, and the string 12 with width
        // 3 becomes 012.
        Assert.Equal(["0007", "012"], rows.Select(row => row.Order));
        // The stored Equipment of 150 is replaced by the matrix sum of 100, and the Rent line's 50
        // lands in Subcontracts.
        Assert.Equal(100m, rows[0].Equipment);
        Assert.Equal(50m, rows[0].Subcontracts);
    }

    [Fact]
    public void LegacyResourceFieldsAreReadIntoTheirPlaces()
    {
        var legacy = JsonSerializer.SerializeToElement(new { ID_Recurso = 42, Type = "Subcontract", Description = "Crane", Cost = 3.5m });

        var resource = ProjectFile.ReadResource(legacy);

        // The numeric ID_Recurso becomes a string ResourceId and Subcontract is read as Rent.
        // Fields that were mapped leave no additional fields behind.
        Assert.Equal("42", resource.ResourceId);
        Assert.Equal("Rent", resource.ResourceType);
        Assert.Equal(3.5m, resource.Cost);
        Assert.Empty(resource.AdditionalFields!);
    }

    [Fact]
    public async Task ChangedEmailIsCarriedIntoLocalProjects()
    {
        var path = await ProjectFile.CreateAsync(Path.Combine(ProjectFile.ProjectsDirectory, "Shared"), "Shared", Site, "old@site.test", Machine);
        await ProjectFile.SaveAuthorizationsAsync(path, await ProjectFile.OpenAsync(path, Site, "old@site.test", true, Machine), ["old@site.test", "friend@site.test"], "old@site.test", Machine);

        // The old email is matched without case in projects under ProjectsDirectory, and the new
        // one is stored in lowercase as both creator and access entry, keeping its place in the
        // list.
        await ProjectFile.ReplaceUserEmailInLocalProjectsAsync("OLD@site.test", "New@Site.test", Machine);

        var project = await ProjectFile.OpenAsync(path, Site, "new@site.test", false, Machine);
        Assert.Equal("new@site.test", project.CreatedBy);
        Assert.Equal(["new@site.test", "friend@site.test"], project.AuthorizedUsers);
    }
}
