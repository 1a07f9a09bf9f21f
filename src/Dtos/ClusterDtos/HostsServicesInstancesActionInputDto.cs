/*
 * Applies one service action to a non-empty list of host service instances.
 */
using System.ComponentModel.DataAnnotations;
using BrameRix.Dtos.HostDtos;

namespace BrameRix.Dtos.ClusterDtos;

public class HostsServicesInstancesActionInputDto
{
    /// <summary>
    /// Matches the whole value case-sensitively, so "Restart" fails.
    /// </summary>
    [Required]
    [RegularExpression("^(start|stop|restart|delete)$", ErrorMessage = "Action must be one of the following values: start, stop, restart, delete.")]
    public string Action { get; set; } = null!;

    [Required]
    [MinLength(1, ErrorMessage = "At least one instance must be provided.")]
    public ICollection<HostServiceInstanceInputDto> Instances { get; set; } = null!;

}
