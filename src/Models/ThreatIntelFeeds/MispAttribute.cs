/*
 * One MISP attribute: its MISP type (ip-dst, domain, sha256, ...), category, value, comment and
 * last change as Unix seconds. Attributes returned by the REST API also carry their event.
 */
using System.Text.Json.Serialization;

namespace BrameRix.Models.ThreatIntelFeeds;

public class MispAttribute
{
    [JsonPropertyName("type")]
    public string? Type { get; set; }

    [JsonPropertyName("category")]
    public string? Category { get; set; }

    [JsonPropertyName("value")]
    public string? Value { get; set; }

    [JsonPropertyName("comment")]
    public string? Comment { get; set; }

    [JsonPropertyName("timestamp")]
    [JsonConverter(typeof(MISPLongCustomConverter))]
    public long Timestamp { get; set; }

    [JsonPropertyName("Event")]
    public MispEvent? Event { get; set; }
}
