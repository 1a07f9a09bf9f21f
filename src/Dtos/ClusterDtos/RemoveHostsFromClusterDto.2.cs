/*
 * Lists at least one unique host to remove from a cluster, with an option to force removal of
 * hosts that do not respond.
 */
using BrameRix.Dtos.HostDtos;
using BrameRix.Security.Validation;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace BrameRix.Dtos.ClusterDtos;

public class RemoveHostsFromClusterDto
{
    [MinLength(1)]
    [Required]
    [HasUniqueHosts]
    [JsonPropertyName("hosts")]
    public ICollection<HostInputDto> Hosts { get; set; }

    /// <summary>
    /// Has no JsonPropertyName and defaults to false when omitted.
    /// </summary>
    public bool ForceRemoveUnresponsiveHosts { get; set; }
}
