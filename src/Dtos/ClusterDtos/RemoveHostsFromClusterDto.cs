/*
 * Names the hosts to remove from a cluster, requiring at least one host with no duplicates per
 * HasUniqueHosts; the force flag stays false when omitted.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;
using BrameRix.Dtos.HostDtos;
using BrameRix.Security.Validation;

namespace BrameRix.Dtos.ClusterDtos;

public class RemoveHostsFromClusterDto
{
    [JsonPropertyName("hosts")]
    [Required]
    [MinLength(1, ErrorMessage = "At least one host must be provided.")]
    [HasUniqueHosts]
    public ICollection<HostInputDto> Hosts { get; set; }

    public bool ForceRemoveUnresponsiveHosts { get; set; }
}
