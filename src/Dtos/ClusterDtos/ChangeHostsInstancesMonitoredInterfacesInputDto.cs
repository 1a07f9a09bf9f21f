/*
 * Request listing one or more host service instances whose monitored interfaces are to change.
 */
using System.ComponentModel.DataAnnotations;
using BrameRix.Dtos.HostDtos;

namespace BrameRix.Dtos.ClusterDtos;

public class ChangeHostsInstancesMonitoredInterfacesInputDto
{
    [Required]
    [MinLength(1, ErrorMessage = "At least one instance must be provided.")]
    public ICollection<HostServiceInstanceInputDto> Instances { get; set; } = null!;
}
