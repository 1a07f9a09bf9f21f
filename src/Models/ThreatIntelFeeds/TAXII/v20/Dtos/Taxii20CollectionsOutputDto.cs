/*
 * Shapes a TAXII 2.0 collections response, with the collection list under the JSON key
 * "collections".
 */
using System.Text.Json.Serialization;

namespace BrameRix.Models.ThreatIntelFeeds.TAXII.v20.Dtos;

public class Taxii20CollectionsOutputDto
{
    [JsonPropertyName("collections")]
    public ICollection<Taxii20CollectionOutputDto> Collections { get; set; } = default!;
}
