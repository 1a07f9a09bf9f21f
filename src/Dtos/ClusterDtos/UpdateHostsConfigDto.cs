/*
 * Request listing hosts whose configuration is to be updated; the list must be non-empty and must
 * also pass HasUniqueHosts.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;
using BrameRix.Dtos.HostDtos;
using BrameRix.Security.Validation;

namespace BrameRix.Dtos.ClusterDtos;

public class UpdateHostsConfigDto
{
    [Required]
    [MinLength(1, ErrorMessage = "At least one host must be provided.")]
    [HasUniqueHosts]
    [JsonPropertyName("hosts")]
    public ICollection<HostInputDto> Hosts { get; set; } = null!;
}
