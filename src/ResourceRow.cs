/*
 * Holds one resource record as nullable text, whole-number and decimal properties, which
 * ConvertCell fills by property name and type. JSON properties with no matching member are kept in
 * AdditionalFields so they are written back out. Copy produces a duplicate that includes its own
 * copy of that dictionary.
 */
using System.Text.Json.Serialization;
using System.Text.Json;

namespace BrariTor;

public sealed class ResourceRow
{
    public string? ResourceId { get; set; }
    public string? Description { get; set; }
    public string? Unit { get; set; }
    public decimal? Cost { get; set; }
    public string? ResourceType { get; set; }
    public decimal? WeeklyRate { get; set; }
    public decimal? FourWeekRate { get; set; }
    public string? Family { get; set; }
    public string? Use { get; set; }
    public string? Trade { get; set; }
    public string? Level { get; set; }
    public decimal? EmployerBurdenMultiplier { get; set; }
    public decimal? EstimatedEmployerCostPerHour { get; set; }
    public string? DataType { get; set; }
    public int? WageSourceYear { get; set; }
    public string? Country { get; set; }
    public string? SourceUrl { get; set; }
    public string? Notes { get; set; }

    /// <summary>
    /// System.Text.Json fills this on read with properties that match no other member and writes
    /// them back when serializing.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? AdditionalFields { get; set; }

    internal ResourceRow Copy()
    {
        var copy = (ResourceRow)MemberwiseClone();
        if (AdditionalFields is not null)
        {
            // MemberwiseClone would share the dictionary, so a new one is built. Each JsonElement
            // is cloned so the copy does not depend on the document the original was read from.
            copy.AdditionalFields = AdditionalFields.ToDictionary(
                pair => pair.Key,
                pair => pair.Value.Clone(),
                StringComparer.Ordinal);
        }
        return copy;
    }
}
