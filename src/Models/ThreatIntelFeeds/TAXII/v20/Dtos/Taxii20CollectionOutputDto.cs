/*
 * One collection in a TAXII 2.0 collections response: its id, title and whether it can be read
 * or written.
 */
using System.Text.Json.Serialization;

namespace BrameRix.Models.ThreatIntelFeeds.TAXII.v20.Dtos;

public class Taxii20CollectionOutputDto
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = default!;

    [JsonPropertyName("title")]
    public string Title { get; set; } = default!;

    [JsonPropertyName("description")]
    public string? Description { get; set; }

    [JsonPropertyName("can_read")]
    public bool CanRead { get; set; }

    [JsonPropertyName("can_write")]
    public bool CanWrite { get; set; }

    [JsonPropertyName("media_types")]
    public ICollection<string>? MediaTypes { get; set; }
}
