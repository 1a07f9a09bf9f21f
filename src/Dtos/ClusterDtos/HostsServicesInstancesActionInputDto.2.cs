/*
 * Requests a start, stop, restart or delete on one or more host service instances.
 */
using BrameRix.Dtos.HostDtos;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace BrameRix.Dtos.ClusterDtos;

public class HostsServicesInstancesActionInputDto
{
    /// <summary>
    /// The match is case-sensitive, so "Start" or "DELETE" fails validation.
    /// </summary>
    [Required]
    [RegularExpression("^(start|stop|restart|delete)$", ErrorMessage = "Action must be one of the following values: start, stop, restart, delete.")]
    public string Action { get; set; }

    [Required]
    [MinLength(1)]
    public ICollection<HostServiceInstanceInputDto> Instances { get; set; }
}
