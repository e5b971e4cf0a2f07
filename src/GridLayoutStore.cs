/*
 * Keeps the column order and widths of named WPF data grids in one JSON file under the user's
 * local application data folder, keyed first by grid name and then by column key. Attach hooks the
 * grid's Loaded event to restore a layout once and its Unloaded event to save it on each unload.
 * Save rereads the whole file and replaces only that grid's entry, so the layouts of other grids
 * survive. I/O and parse failures fall back to the default layout instead of raising.
 */
using System.Text.Json;
using System.Windows.Controls;

namespace BrariTor;

/// <summary>Keeps each named grid's column order and widths between runs.</summary>
internal static class GridLayoutStore
{
    private sealed record ColumnLayout(int DisplayIndex, double Width);

    private static readonly string LayoutFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrariTor", "grid-layouts.json");

    public static void Attach(DataGrid grid, string name)
    {
        // Loaded can fire again when the grid re-enters the visual tree. The flag limits restoring
        // to the first load, so a later reload does not undo changes the user made since.
        var restored = false;
        grid.Loaded += (_, _) =>
        {
            if (restored) return;
            restored = true;
            Restore(grid, name);
        };
        grid.Unloaded += (_, _) => Save(grid, name);
    }

    /// <summary>
    /// The sort member path is used when present, with the header text as the fallback, so the key
    /// does not depend on the column's position.
    /// </summary>
    private static string ColumnKey(DataGridColumn column) =>
        string.IsNullOrEmpty(column.SortMemberPath) ? column.Header?.ToString() ?? "" : column.SortMemberPath;

    private static void Restore(DataGrid grid, string name)
    {
        if (!ReadAll().TryGetValue(name, out var layout)) return;
        // Applying saved indexes in ascending order matters because each DisplayIndex assignment
        // shifts the other columns. Columns that have no saved entry keep their current position.
        var columns = grid.Columns
            .Select(column => (Column: column, Saved: layout.GetValueOrDefault(ColumnKey(column))))
            .Where(entry => entry.Saved is not null)
            .OrderBy(entry => entry.Saved!.DisplayIndex)
            .ToArray();
        foreach (var (column, saved) in columns)
        {
            // The value is clamped because the saved file may come from a grid with more columns,
            // and an out-of-range DisplayIndex would throw.
            column.DisplayIndex = Math.Clamp(saved!.DisplayIndex, 0, grid.Columns.Count - 1);
            // A saved ActualWidth of zero, from a column that was never rendered, is skipped and
            // the column keeps its default width.
            if (saved.Width > 0) column.Width = new DataGridLength(saved.Width);
        }
    }

    private static void Save(DataGrid grid, string name)
    {
        try
        {
            var all = ReadAll();
            // GroupBy keeps only the first column for each repeated key, because ToDictionary
            // would throw on a duplicate key.
            all[name] = grid.Columns
                .GroupBy(ColumnKey)
                .ToDictionary(group => group.Key, group => new ColumnLayout(group.First().DisplayIndex, group.First().ActualWidth));
            Directory.CreateDirectory(Path.GetDirectoryName(LayoutFile)!);
            File.WriteAllText(LayoutFile, JsonSerializer.Serialize(all));
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    private static Dictionary<string, Dictionary<string, ColumnLayout>> ReadAll()
    {
        try
        {
            return File.Exists(LayoutFile)
                ? JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, ColumnLayout>>>(File.ReadAllText(LayoutFile)) ?? []
                : [];
        }
        catch (Exception exception) when (exception is IOException or JsonException) { return []; }
    }
}
