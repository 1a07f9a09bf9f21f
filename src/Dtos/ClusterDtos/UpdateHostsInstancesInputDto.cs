/*
 * Maps each host id to the service instances that host should have. The outer list and every
 * host's instance list must be non-empty, and HasUniqueServiceInstances is applied to each host's
 * list.
 */
using BrameRix.Models;
using System.ComponentModel.DataAnnotations;
using System.Collections.Generic;
using BrameRix.Dtos.HostDtos;
using System.Text.Json.Serialization;
using BrameRix.Security.Validation;

namespace BrameRix.Dtos.ClusterDtos;

public class HostEntry
{
    [Required]
    public long HostId { get; set; }

    [Required]
    [MinLength(1, ErrorMessage = "At least one instance must be provided.")]
    [HasUniqueServiceInstances]
    public ICollection<HostServiceInstanceInputDto> Instances { get; set; }
}

public class UpdateHostsInstancesInputDto
{
    [Required]
    [MinLength(1, ErrorMessage = "At least one host must be provided.")]
    public ICollection<HostEntry> Hosts { get; set; }
}
