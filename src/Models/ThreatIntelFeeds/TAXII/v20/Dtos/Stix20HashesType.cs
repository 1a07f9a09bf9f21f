/*
 * Holds the hash values a STIX 2.0 external reference can carry, one nullable string per
 * algorithm. Each JsonPropertyName gives the exact JSON key, such as SHA-256 or RIPEMD-160, so
 * System.Text.Json can bind keys that contain hyphens to valid C# property names. A key absent
 * from the JSON leaves its property null, and keys not listed here are ignored when deserializing.
 */
using System.Text.Json.Serialization;

namespace BrameRix.Models.ThreatIntelFeeds.TAXII.v20.Dtos
{
    public class Stix20HashesType
    {
        [JsonPropertyName("MD5")]
        public string? MD5 { get; set; }

        [JsonPropertyName("MD6")]
        public string? MD6 { get; set; }

        [JsonPropertyName("RIPEMD-160")]
        public string? RIPEMD160 { get; set; }

        [JsonPropertyName("SHA-1")]
        public string? SHA_1 { get; set; }

        [JsonPropertyName("SHA-224")]
        public string? SHA_224 { get; set; }

        [JsonPropertyName("SHA-256")]
        public string? SHA_256 { get; set; }

        [JsonPropertyName("SHA-384")]
        public string? SHA_384 { get; set; }

        [JsonPropertyName("SHA-512")]
        public string? SHA_512 { get; set; }

        [JsonPropertyName("SHA3-224")]
        public string? SHA3_224 { get; set; }

        [JsonPropertyName("SHA3-256")]
        public string? SHA3_256 { get; set; }

        [JsonPropertyName("SHA3-384")]
        public string? SHA3_384 { get; set; }

        [JsonPropertyName("SHA3-512")]
        public string? SHA3_512 { get; set; }

        [JsonPropertyName("SSDEEP")]
        public string? SSDEEP { get; set; }

        [JsonPropertyName("WHIRLPOOL")]
        public string? WHIRLPOOL { get; set; }
    }
}
