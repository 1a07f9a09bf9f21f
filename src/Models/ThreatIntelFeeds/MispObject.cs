/*
 * A MISP object inside an event: a named group of attributes (for example a file object holding
 * its hashes).
 */
using System.Text.Json.Serialization;

namespace BrameRix.Models.ThreatIntelFeeds;

public class MispObject
{
    [JsonPropertyName("name")]
    public string? Name { get; set; }

    [JsonPropertyName("Attribute")]
    public ICollection<MispAttribute>? Attributes { get; set; }
}
