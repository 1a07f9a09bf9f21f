/*
 * The TAXII 2.1 envelope an objects endpoint returns: the objects of this page, whether more are
 * available, and the value to pass as the next parameter for the following page.
 */
using System.Text.Json.Serialization;

namespace BrameRix.Models.ThreatIntelFeeds.TAXII.v21.Dtos;

public class Taxii21Envelope
{
    [JsonPropertyName("more")]
    public bool? More { get; set; }

    [JsonPropertyName("next")]
    public string? Next { get; set; }

    [JsonPropertyName("objects")]
    public ICollection<Stix21IndicatorSDO>? Objects { get; set; }
}
