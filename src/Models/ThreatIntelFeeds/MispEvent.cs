/*
 * A MISP event as MISP feeds publish it ({uuid}.json, wrapped in MispEventContainer) and as the
 * REST API nests it in an attribute: its identity, its info text, its last change as Unix seconds,
 * and its attributes, both loose and grouped in objects. MISP writes numbers as strings, hence
 * MISPLongCustomConverter.
 */
using System.Text.Json.Serialization;

namespace BrameRix.Models.ThreatIntelFeeds;

public class MispEvent
{
    [JsonPropertyName("uuid")]
    public string? Uuid { get; set; }

    [JsonPropertyName("info")]
    public string? Info { get; set; }

    [JsonPropertyName("timestamp")]
    [JsonConverter(typeof(MISPLongCustomConverter))]
    public long Timestamp { get; set; }

    [JsonPropertyName("Attribute")]
    public ICollection<MispAttribute>? Attributes { get; set; }

    [JsonPropertyName("Object")]
    public ICollection<MispObject>? Objects { get; set; }
}
