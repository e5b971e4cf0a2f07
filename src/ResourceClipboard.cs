/*
 * Converts tab-separated clipboard text to and from rows of cells, and turns single cells into
 * values for ResourceRow properties. WriteCells and ReadCells share one format, so text written by
 * one reads back through the other. ConvertCell chooses resource-type matching, plain text,
 * whole-number or decimal parsing from the property's name and type. It reports bad cells as
 * InvalidDataException naming the row and header.
 */
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

namespace BrariTor;

internal static class ResourceClipboard
{
    /// <summary>
    /// These marks and all whitespace are removed before numeric parsing, so "$ 1 234,50" reaches
    /// the parser as "1234,50".
    /// </summary>
    private static readonly Regex CurrencyMarks = new(
        @"\s|\u00A0|\$|€|USD|US\$|VES|Bs\.?S?\.?",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    private static readonly CultureInfo SpanishNumbers = CreateSpanishNumbers();

    public static string WriteCells(IEnumerable<IEnumerable<string>> rows)
    {
        return string.Join("\r\n", rows.Select(row => string.Join("\t", row.Select(EscapeCell))));
    }

    private static string EscapeCell(string value)
    {
        // The cell a"b is written as "a""b", while cells without these characters stay unchanged.
        return value.IndexOfAny(['\t', '\r', '\n', '"']) >= 0
            ? "\"" + value.Replace("\"", "\"\"") + "\""
            : value;
    }

    public static List<string[]> ReadCells(string text)
    {
        // Follow the same Excel-style rules Windows clipboards use. Quoted cells
        // keep embedded tabs/newlines, while "" represents a literal quote.
        var rows = new List<string[]>();
        var cells = new List<string>();
        var cell = new StringBuilder();
        // A quote opens quoting only as a cell's first character, so a later quote in an unquoted
        // cell stays as text. endedWithNewline stops a trailing line break from adding an empty
        // final row.
        var quoted = false;
        var startOfCell = true;
        var endedWithNewline = false;

        for (var i = 0; i < text.Length; i++)
        {
            var ch = text[i];
            endedWithNewline = false;

            if (quoted)
            {
                if (ch == '"' && i + 1 < text.Length && text[i + 1] == '"')
                {
                    cell.Append('"');
                    i++;
                }
                else if (ch == '"')
                {
                    quoted = false;
                    // Text after a closing quote, as in "ab"c, is rejected.
                    if (i + 1 < text.Length && text[i + 1] != '\t' && text[i + 1] != '\r' && text[i + 1] != '\n')
                    {
                        throw new InvalidDataException("A quoted Excel cell has text after its closing quote.");
                    }
                }
                else
                {
                    cell.Append(ch);
                }
            }
            else if (ch == '"' && startOfCell)
            {
                quoted = true;
                startOfCell = false;
            }
            else if (ch is '\t' or '\r' or '\n')
            {
                cells.Add(cell.ToString());
                cell.Clear();
                startOfCell = true;
                // CR, LF and CRLF each end one row, and for CRLF the LF is skipped so no empty row
                // appears between them.
                if (ch is not '\t')
                {
                    rows.Add(cells.ToArray());
                    cells.Clear();
                    endedWithNewline = true;
                    if (ch == '\r' && i + 1 < text.Length && text[i + 1] == '\n')
                    {
                        i++;
                    }
                }
            }
            else
            {
                cell.Append(ch);
                startOfCell = false;
            }
        }

        if (quoted)
        {
            throw new InvalidDataException("A quoted Excel cell is missing its closing quote.");
        }
        // "a\tb\r\n" yields one row [a, b], and without the final break the last row is added
        // here. Empty text gives one row holding one empty cell.
        if (!endedWithNewline)
        {
            cells.Add(cell.ToString());
            rows.Add(cells.ToArray());
        }
        return rows;
    }

    public static object? ConvertCell(string cell, PropertyInfo field, string header, int row, IReadOnlyList<string> resourceTypes)
    {
        var value = cell.Trim();
        if (value.Length == 0)
        {
            return null;
        }
        if (field.Name == nameof(ResourceRow.ResourceType))
        {
            // Match canonical English/Spanish names and common import labels.
            var normalized = CanonicalResourceType(value) ?? value;
            // "  Mano de obra: " maps to Labor, which must still appear in resourceTypes, ignoring
            // case. Labels that match no alias are checked as typed.
            var canonical = resourceTypes.FirstOrDefault(type => type.Equals(normalized, StringComparison.OrdinalIgnoreCase));
            return canonical ?? throw InvalidCell(header, row, $"\"{value}\" is not a resource type. Use {string.Join(", ", resourceTypes)}.");
        }
        if (field.PropertyType == typeof(string))
        {
            return cell.Trim();
        }
        // Marks are stripped only after the string branch, so text properties keep them. A cell
        // holding only marks, such as "$", becomes null.
        value = CurrencyMarks.Replace(value, "");
        if (value.Length == 0)
        {
            return null;
        }
        if (field.PropertyType == typeof(int?))
        {
            // Integer style allows a sign but no separators, so "1.000" fails here.
            return int.TryParse(value, NumberStyles.Integer, CultureInfo.CurrentCulture, out var integer)
                ? integer
                : throw InvalidCell(header, row, "Enter a whole number.");
        }
        // The first of the current, invariant and comma-decimal cultures to succeed wins. Property
        // types not handled above also end here as decimals.
        return TryReadDecimal(value, CultureInfo.CurrentCulture, out var number) ||
            TryReadDecimal(value, CultureInfo.InvariantCulture, out number) ||
            TryReadDecimal(value, SpanishNumbers, out number)
            ? number
            : throw InvalidCell(header, row, $"\"{cell.Trim()}\" is not a number.");
    }

    private static CultureInfo CreateSpanishNumbers()
    {
        var culture = (CultureInfo)CultureInfo.InvariantCulture.Clone();
        culture.NumberFormat.NumberDecimalSeparator = ",";
        culture.NumberFormat.NumberGroupSeparator = ".";
        return culture;
    }

    internal static string? CanonicalResourceType(string value)
    {
        // Labels are matched after Simplify, so case, accents, trailing colons or periods and
        // extra spacing are ignored.
        return Simplify(value) switch
        {
            "labor" or "labour" or "mano de obra" or "mo" or "personal" => "Labor",
            "material" or "materials" or "materiales" => "Materials",
            "equipo" or "equipment" or "equipments" or "equipos" => "Equipments",
            "renta" or "rental" or "subcontracts" or "subcontratos" or "alquiler" or "alquileres" or "rentals" or "rent" or "subcontract" or "subcontrato" => "Rent",
            _ => null
        };
    }

    internal static string Simplify(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "";
        }
        // FormD splits each accented letter into a base letter plus a combining mark, which the
        // loop drops, so "Alquiléres." becomes "alquileres".
        var lowered = value.Trim().TrimEnd(':', '.').Trim().ToLowerInvariant().Normalize(NormalizationForm.FormD);
        var builder = new StringBuilder(lowered.Length);
        foreach (var ch in lowered)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark)
            {
                builder.Append(ch);
            }
        }
        return Regex.Replace(builder.ToString(), @"\s+", " ");
    }

    internal static bool TryReadDecimal(string value, CultureInfo culture, out decimal number)
    {
        if (decimal.TryParse(value, NumberStyles.Float, culture, out number))
        {
            return true;
        }
        var numberFormat = culture.NumberFormat;
        var group = Regex.Escape(numberFormat.NumberGroupSeparator);
        var decimalSeparator = Regex.Escape(numberFormat.NumberDecimalSeparator);
        // Grouped input passes only with three-digit groups. Under invariant, "1,234.5" reads as
        // 1234.5 but "1,5" fails, which lets the comma-decimal culture read it as 1.5 when that
        // culture is tried.
        return group.Length > 0 &&
            Regex.IsMatch(value, $@"^[+-]?\d{{1,3}}(?:{group}\d{{3}})+(?:{decimalSeparator}\d+)?$") &&
            decimal.TryParse(value, NumberStyles.Number, culture, out number);
    }

    /// <summary>
    /// Messages read like "Copied data row 3, Cost. Enter a whole number."
    /// </summary>
    private static InvalidDataException InvalidCell(string header, int row, string message) =>
        new($"Copied data row {row}, {header}. {message}");
}
