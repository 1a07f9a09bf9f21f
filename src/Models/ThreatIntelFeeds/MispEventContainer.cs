namespace BrameRix.Models.ThreatIntelFeeds;

using System.Text.Json.Serialization;

/// <summary>
/// Represents the wire format of a MISP event wrapper {"Event": {...}}.
/// </summary>
public class MispEventContainer
{
    /// <summary>
    /// Gets or sets the MISP event object, read from the "Event" property.
    /// </summary>
    [JsonPropertyName("Event")]
    public MispEvent Event { get; set; }
}
