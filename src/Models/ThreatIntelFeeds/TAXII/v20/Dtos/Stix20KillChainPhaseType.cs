/*
 * Maps a STIX 2.0 kill chain phase JSON object by binding kill_chain_name and phase_name to its
 * two properties.
 */
using System.Text.Json.Serialization;

namespace BrameRix.Models.ThreatIntelFeeds.TAXII.v20.Dtos
{
    public class Stix20KillChainPhaseType
    {
        [JsonPropertyName("kill_chain_name")]
        public string KillChainName { get; set; }

        [JsonPropertyName("phase_name")]
        public string PhaseName { get; set; }
    }
}
