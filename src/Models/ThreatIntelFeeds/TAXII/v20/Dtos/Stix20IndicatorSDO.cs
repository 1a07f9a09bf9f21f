/*
 * A STIX 2.0 indicator object as found in a bundle. Timestamps stay as the ISO strings of the
 * wire format; labels carry the indicator types in STIX 2.0.
 */
using System.Text.Json.Serialization;

namespace BrameRix.Models.ThreatIntelFeeds.TAXII.v20.Dtos;

public class Stix20IndicatorSDO
{
    [JsonPropertyName("type")]
    public string? Type { get; set; }

    [JsonPropertyName("id")]
    public string? Id { get; set; }

    [JsonPropertyName("created")]
    public string? Created { get; set; }

    [JsonPropertyName("modified")]
    public string? Modified { get; set; }

    [JsonPropertyName("name")]
    public string? Name { get; set; }

    [JsonPropertyName("description")]
    public string? Description { get; set; }

    [JsonPropertyName("pattern")]
    public string? Pattern { get; set; }

    [JsonPropertyName("valid_from")]
    public string? ValidFrom { get; set; }

    [JsonPropertyName("valid_until")]
    public string? ValidUntil { get; set; }

    [JsonPropertyName("kill_chain_phases")]
    public ICollection<Stix20KillChainPhaseType>? KillChainPhases { get; set; }

    [JsonPropertyName("labels")]
    public ICollection<string>? Labels { get; set; }

    [JsonPropertyName("external_references")]
    public ICollection<Stix20ExternalRefrenceType>? ExternalReferences { get; set; }
}
