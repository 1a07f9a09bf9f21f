/*
 * Shapes for the JSON of a TAXII 2.1 collections listing: the outer object holds the "collections"
 * array, and each entry maps its snake_case keys onto properties.
 */
using System.Text.Json.Serialization;

namespace BrameRix.Models.ThreatIntelFeeds.TAXII.v21.Dtos
{
    public class Taxii21CollectionOutputDto
    {
        [JsonPropertyName("id")]
        public string Id { get; set; }

        [JsonPropertyName("title")]
        public string Title { get; set; }

        [JsonPropertyName("description")]
        public string? Description { get; set; }

        [JsonPropertyName("alias")]
        public string? Alias { get; set; }

        /// <summary>
        /// Taxii21Client drops entries with this false, and it copies only id, title, description
        /// and both flags.
        /// </summary>
        [JsonPropertyName("can_read")]
        public bool CanRead { get; set; }

        [JsonPropertyName("can_write")]
        public bool CanWrite { get; set; }

        [JsonPropertyName("media_types")]
        public ICollection<string> MediaTypes { get; set; }
    }

    public class Taxii21CollectionsOutputDto
    {
        [JsonPropertyName("collections")]
        public ICollection<Taxii21CollectionOutputDto> Collections { get; set; }
    }
}
