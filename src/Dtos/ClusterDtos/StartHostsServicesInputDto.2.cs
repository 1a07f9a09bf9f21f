/*
 * Requests that named services be started on a unique, non-empty list of hosts.
 */
using BrameRix.Dtos.HostDtos;
using BrameRix.Security.Validation;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace BrameRix.Dtos.ClusterDtos;

public class StartHostsServicesInputDto
{
    [MinLength(1)]
    [Required]
    [HasUniqueHosts]
    [JsonPropertyName("hosts")]
    public ICollection<HostInputDto> Hosts { get; set; }

    /// <summary>
    /// Needs at least one service; names are plain strings with no check on format.
    /// </summary>
    [Required]
    [MinLength(1)]
    [JsonPropertyName("services")]
    public ICollection<string> Services { get; set; }
}
