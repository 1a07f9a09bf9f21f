/*
 * Maps one STIX 2.0 external reference object from JSON. JsonPropertyName binds the snake_case
 * keys to the properties, and a hashes object, when present, deserializes into Stix20HashesType.
 */
using System.Text.Json.Serialization;

namespace BrameRix.Models.ThreatIntelFeeds.TAXII.v20.Dtos
{
    public class Stix20ExternalRefrenceType
    {
        [JsonPropertyName("source_name")]
        public string SourceName { get; set; }

        [JsonPropertyName("description")]
        public string Description { get; set; }

        [JsonPropertyName("url")]
        public string Url { get; set; }

        [JsonPropertyName("hashes")]
        public Stix20HashesType Hashes { get; set; }

        [JsonPropertyName("external_id")]
        public string ExternalId { get; set; }
    }
}
