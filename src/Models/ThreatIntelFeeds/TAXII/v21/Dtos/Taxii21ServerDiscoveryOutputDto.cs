/*
 * The TAXII 2.1 discovery response (GET {server}/taxii2/): the server title, its default API root
 * and the list of API root URLs.
 */
using System.Text.Json.Serialization;

namespace BrameRix.Models.ThreatIntelFeeds.TAXII.v21.Dtos;

public class Taxii21ServerDiscoveryOutputDto
{
    [JsonPropertyName("title")]
    public string? Title { get; set; }

    [JsonPropertyName("default")]
    public string? Default { get; set; }

    [JsonPropertyName("api_roots")]
    public ICollection<string>? ApiRoots { get; set; }
}
