/*
 * Request body for adding hosts to a cluster under a given configuration group, with an optional
 * SSH password or private key for reaching them.
 */
using BrameRix.Dtos.HostDtos;
using BrameRix.Models;
using BrameRix.Security.Validation;
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace BrameRix.Dtos.ClusterDtos
{

    public class AddNewHostsToClusterDto
    {
        [Required]
        [JsonPropertyName("confGroupId")]
        public long ConfGroupId { get; set; }

        /// <summary>
        /// Required rejects a null list and MinLength(1) rejects an empty one; HasUniqueHosts is
        /// applied on top of both.
        /// </summary>
        [Required]
        [MinLength(1)]
        [HasUniqueHosts]
        [JsonPropertyName("hosts")]
        public ICollection<HostInputDto> Hosts { get; set; }

        [JsonPropertyName("sshPassword")]
        public string? SSHPassword { get; set; }

        [JsonPropertyName("sshPrivateKey")]
        public string? SSHPrivateKey { get; set; }
    }
}
