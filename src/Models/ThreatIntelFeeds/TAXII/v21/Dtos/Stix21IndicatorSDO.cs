/*
 * A STIX 2.1 indicator object, read from TAXII 2.1 envelopes and written into STIX 2.1 bundles.
 * Timestamps stay as ISO strings; optional properties are left out of the JSON when unset.
 */
using System.Text.Json.Serialization;
using BrameRix.Models.ThreatIntelFeeds.TAXII.v20.Dtos;

namespace BrameRix.Models.ThreatIntelFeeds.TAXII.v21.Dtos;

public class Stix21IndicatorSDO
{
    [JsonPropertyName("type")]
    public string? Type { get; set; }

    [JsonPropertyName("spec_version")]
    public string? SpecVersion { get; set; }

    [JsonPropertyName("id")]
    public string? Id { get; set; }

    [JsonPropertyName("created")]
    public string? Created { get; set; }

    [JsonPropertyName("modified")]
    public string? Modified { get; set; }

    [JsonPropertyName("name")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Name { get; set; }

    [JsonPropertyName("description")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Description { get; set; }

    [JsonPropertyName("indicator_types")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ICollection<string>? IndicatorTypes { get; set; }

    [JsonPropertyName("pattern")]
    public string? Pattern { get; set; }

    [JsonPropertyName("pattern_type")]
    public string? PatternType { get; set; }

    [JsonPropertyName("pattern_version")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? PatternVersion { get; set; }

    [JsonPropertyName("valid_from")]
    public string? ValidFrom { get; set; }

    [JsonPropertyName("valid_until")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ValidUntil { get; set; }

    [JsonPropertyName("kill_chain_phases")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ICollection<Stix20KillChainPhaseType>? KillChainPhases { get; set; }

    [JsonPropertyName("labels")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ICollection<string>? Labels { get; set; }

    [JsonPropertyName("external_references")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ICollection<Stix20ExternalRefrenceType>? ExternalReferences { get; set; }
}
