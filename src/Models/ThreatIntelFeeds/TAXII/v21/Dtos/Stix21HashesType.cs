/*
 * Holds a STIX 2.1 hashes object as one string property per algorithm, with JsonPropertyName
 * mapping each JSON key, such as "SHA-256", onto a C# name, because hyphens can't appear in
 * identifiers.
 */
using System.Text.Json.Serialization;

namespace BrameRix.Models.ThreatIntelFeeds.TAXII.v21.Dtos
{
	public class Stix21HashesType
	{
		[JsonPropertyName("MD5")] 
		public string MD5 { get; set; }

		[JsonPropertyName("SHA-1")]
		public string SHA_1 { get; set; }

		[JsonPropertyName("SHA-256")]
		public string SHA_256 { get; set; }

		[JsonPropertyName("SHA-512")]
		public string SHA_512 { get; set; }

		[JsonPropertyName("SHA3-256")]
		public string SHA3_256 { get; set; }

		[JsonPropertyName("SHA3-512")]
		public string SHA3_512 { get; set; }

		[JsonPropertyName("SSDEEP")]
		public string SSDEEP { get; set; }

		[JsonPropertyName("TLSH")]
		public string TLSH { get; set; }
	}
}
