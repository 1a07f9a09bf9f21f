/*
 * Request body listing hosts whose configuration should be updated; the list must be non-null,
 * non-empty and pass HasUniqueHosts.
 */
using BrameRix.Dtos.HostDtos;
using BrameRix.Security.Validation;
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace BrameRix.Dtos.ClusterDtos
{

    public class UpdateHostsConfigDto
    {

        [Required]
        [MinLength(1)]
        [HasUniqueHosts]
        [JsonPropertyName("hosts")]
        public ICollection<HostInputDto> Hosts { get; set; }
    }
}
