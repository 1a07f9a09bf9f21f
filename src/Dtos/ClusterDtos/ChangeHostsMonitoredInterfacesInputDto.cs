/*
 * Request body naming the hosts whose monitored interfaces change; validation demands a non-null
 * collection of at least one host and applies HasUniqueHosts.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;
using BrameRix.Dtos.HostDtos;
using BrameRix.Security.Validation;

namespace BrameRix.Dtos.ClusterDtos
{
    public class ChangeHostsMonitoredInterfacesInputDto
    {

        [Required]
        [MinLength(1)]
        [HasUniqueHosts]
        [JsonPropertyName("hosts")]
        public ICollection<HostInputDto> Hosts { get; set; }

    }
}
