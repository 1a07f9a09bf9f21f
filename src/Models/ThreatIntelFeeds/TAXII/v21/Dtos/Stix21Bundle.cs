/*
 * A STIX 2.1 bundle of indicator objects: type "bundle", a bundle id and the objects.
 */
using System.Text.Json.Serialization;

namespace BrameRix.Models.ThreatIntelFeeds.TAXII.v21.Dtos;

public class Stix21Bundle
{
    [JsonPropertyName("type")]
    public string Type { get; set; } = "bundle";

    [JsonPropertyName("id")]
    public string Id { get; set; } = default!;

    [JsonPropertyName("objects")]
    public ICollection<Stix21IndicatorSDO> Objects { get; set; } = [];
}
