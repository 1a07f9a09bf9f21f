/*
 * Asks for the named services to be started on the given hosts.
 */
using BrameRix.Models;
using System.ComponentModel.DataAnnotations;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using BrameRix.Dtos.HostDtos;
using BrameRix.Security.Validation;

namespace BrameRix.Dtos.ClusterDtos;

public class StartHostsServicesInputDto
{
    [Required]
    [MinLength(1, ErrorMessage = "At least one host must be provided.")]
    [HasUniqueHosts]
    [JsonPropertyName("hosts")]
    public ICollection<HostInputDto> Hosts { get; set; }

    /// <summary>
    /// An empty list fails MinLength and a missing one fails Required; the names themselves are
    /// free strings.
    /// </summary>
    [Required]
    [MinLength(1, ErrorMessage = "At least one service must be provided.")]
    [JsonPropertyName("services")]
    public ICollection<string> Services { get; set; }
}
