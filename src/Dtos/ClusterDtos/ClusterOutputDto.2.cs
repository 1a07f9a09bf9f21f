/*
 * Cluster as returned to clients: identity, its target software, configuration profiles and conf
 * groups, SSH access settings and three status flags.
 */
using BrameRix.Dtos.ConfGroupDto;
using BrameRix.Models;
using System.Text.Json.Serialization;

namespace BrameRix.Dtos.ClusterDtos
{
    public class ClusterOutputDto
    {
        [JsonPropertyName("id")]
        public long Id { get; set; }
        [JsonPropertyName("name")]
        public string Name { get; set; }
        [JsonPropertyName("description")]
        public string? Description { get; set; }

        [JsonPropertyName("targetSoftwares")]
        public ICollection<TargetSoftwareOutputDto>? TargetSoftwares { get; set; }

        [JsonPropertyName("configurationProfiles")]
        public ICollection<ConfigurationProfileOutputDto>? ConfigurationProfiles { get; set; }

        /// <summary>
        /// Has no JsonPropertyName, so its JSON name comes from the serializer's naming policy
        /// rather than a fixed key.
        /// </summary>
        public ICollection<ConfGroupOutputDto>? ConfGroups { get; set; }

        [JsonPropertyName("sshUserAccount")]
        public string? SSHUserAccount { get; set; }

        /// <summary>
        /// Defaults to 22 when nothing assigns a port.
        /// </summary>
        [JsonPropertyName("sshPort")]
        public int SSHPort { get; set; } = 22;

        public bool HostsNeedsConfigUpdate { get; set; }
        public bool AllHostAreRunning { get; set; }
        public bool AllServicesAreRunning { get; set; }

    }
}
