/*
 * Moves one or more hosts into the configuration group given by confGroupId.
 */
using System.ComponentModel.DataAnnotations;
using BrameRix.Dtos.HostDtos;

namespace BrameRix.Dtos.ConfGroupDto;

public class MoveHostsToConfGroupInputDto
{
    [Required]
    public long confGroupId { get; set; }
    /// <summary>
    /// Required rejects a missing list, and MinLength rejects an empty one.
    /// </summary>
    [Required]
    [MinLength(1, ErrorMessage = "At least one host must be provided.")]
    public ICollection<HostInputDto> Hosts { get; set; } = null!;
}
