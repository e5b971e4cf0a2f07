/*
 * Covers reading and converting clipboard cells, word search and licence dates. Conversions run
 * under the invariant culture with row 2 and four allowed resource types, so the results and
 * messages don't depend on the machine's culture.
 */
using System.Globalization;
using Xunit;

namespace BrariTor.Tests;

public class RulesTests
{
    private static readonly string[] ResourceTypes = ["Labor", "Materials", "Equipments", "Rent"];

    private static object? Convert(string cell, string field) => TestHome.InCulture(CultureInfo.InvariantCulture,
        () => ResourceClipboard.ConvertCell(cell, typeof(ResourceRow).GetProperty(field)!, field, 2, ResourceTypes));

    [Fact]
    public void ClipboardCellsKeepQuotedTabsNewlinesAndQuotes()
    {
        // Quoted cells may hold tabs, newlines and doubled quotes, and WriteCells output plus a
        // final line break reads back to the same cells. An unclosed quote, or text after a
        // closing quote, is refused.
        var rows = ResourceClipboard.ReadCells("\"a\tb\"\t\"say \"\"hi\"\"\"\r\n\"two\nlines\"\tx\r\n");

        Assert.Equal([["a\tb", "say \"hi\""], ["two\nlines", "x"]], rows);
        Assert.Equal(rows, ResourceClipboard.ReadCells(ResourceClipboard.WriteCells(rows) + "\r\n"));
        Assert.Throws<InvalidDataException>(() => ResourceClipboard.ReadCells("\"open\tcell"));
        Assert.Throws<InvalidDataException>(() => ResourceClipboard.ReadCells("\"closed\"tail"));
    }

    [Fact]
    public void ClipboardResourceTypesAreMatchedByTheirNames()
    {
        // Names are trimmed and compared without case, and the Spanish names map to Labor and
        // Rent. An unknown name fails with a message that gives row 2.
        Assert.Equal("Labor", Convert(" Mano de Obra ", nameof(ResourceRow.ResourceType)));
        Assert.Equal("Rent", Convert("Subcontratos", nameof(ResourceRow.ResourceType)));
        Assert.Equal("Equipments", Convert("equipments", nameof(ResourceRow.ResourceType)));
        var refusal = Assert.Throws<InvalidDataException>(() => Convert("Tools", nameof(ResourceRow.ResourceType)));
        Assert.Contains("row 2", refusal.Message);
    }

    [Fact]
    public void ClipboardNumbersAcceptSpanishAndCurrencyMarks()
    {
        // Under the invariant culture, both "1.234,56" after a currency prefix and "$1,234.50"
        // read correctly, and a lone comma as in "1,5" counts as the decimal mark. A bare currency
        // mark gives null, a word fails, and a year field refuses a fraction.
        Assert.Equal(1234.56m, Convert("Bs. 1.234,56", nameof(ResourceRow.Cost)));
        Assert.Equal(1234.5m, Convert("$1,234.50", nameof(ResourceRow.Cost)));
        Assert.Equal(1.5m, Convert("1,5 USD", nameof(ResourceRow.Cost)));
        Assert.Equal(2024, Convert("2024", nameof(ResourceRow.WageSourceYear)));
        Assert.Null(Convert(" $ ", nameof(ResourceRow.Cost)));
        Assert.Throws<InvalidDataException>(() => Convert("ten", nameof(ResourceRow.Cost)));
        Assert.Throws<InvalidDataException>(() => Convert("20.5", nameof(ResourceRow.WageSourceYear)));
    }

    [Fact]
    public void TokenSearchNeedsEveryTypedWord()
    {
        // Every typed word must be found in the text, ignoring case. Input made only of a dash
        // matches any text.
        Assert.True(TokenSearch.Matches("conc 3000", "Concrete f'c=3000 psi"));
        Assert.True(TokenSearch.Matches(" - ", "anything"));
        Assert.False(TokenSearch.Matches("concrete steel", "Concrete f'c=3000 psi"));
    }

    [Fact]
    public void LicenceEndOverridesTheTrial()
    {
        var now = new DateTimeOffset(2026, 12, 10, 0, 0, 0, TimeSpan.Zero);

        // With no licence end, the trial end decides. A licence end, when given, decides alone,
        // even against a later trial end.
        Assert.True(LicenseRules.IsLocalAuthorizationValid(now.AddDays(1), null, now));
        Assert.False(LicenseRules.IsLocalAuthorizationValid(now.AddDays(-1), null, now));
        Assert.True(LicenseRules.IsLocalAuthorizationValid(now.AddDays(-1), now.AddDays(30), now));
        Assert.False(LicenseRules.IsLocalAuthorizationValid(now.AddDays(30), now.AddDays(-1), now));
    }
}
