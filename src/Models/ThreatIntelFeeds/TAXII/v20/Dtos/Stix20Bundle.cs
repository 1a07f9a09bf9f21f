/*
 * A STIX 2.0 bundle, the body a TAXII 2.0 objects endpoint returns. Objects of other types land
 * here too with only their type and id set; readers keep those whose type is "indicator".
 */
using System.Text.Json.Serialization;

namespace BrameRix.Models.ThreatIntelFeeds.TAXII.v20.Dtos;

public class Stix20Bundle
{
    [JsonPropertyName("type")]
    public string? Type { get; set; }

    [JsonPropertyName("id")]
    public string? Id { get; set; }

    [JsonPropertyName("objects")]
    public ICollection<Stix20IndicatorSDO>? Objects { get; set; }
}
