/*
 * Bulk instance update input: each HostEntry pairs a host id with at least one service instance.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using BrameRix.Dtos.HostDtos;

namespace BrameRix.Dtos.ClusterDtos;

public class HostEntry
{
    [Required]
    public Int64 HostId { get; set; }

    [Required]
    [MinLength(1)]
    public ICollection<HostServiceInstanceInputDto> Instances { get; set; }
}

public class UpdateHostsInstancesInputDto
{
    /// <summary>
    /// At least one host entry is required.
    /// </summary>
    [Required]
    [MinLength(1)]
    public ICollection<HostEntry> Hosts { get; set; }
}
