/*
 * Returns a host as the console presents it: identity and address, platform details matching those
 * a heartbeat carries, configured service instances, software versions, whether its configuration
 * needs an update, and the latest heartbeat.
 */
using BrameRix.Models;

namespace BrameRix.Dtos.HostDtos;

public class HostOutputDto
{
    public long Id  { get; set; }

    public string? Name { get; set; }

    public string? FQDN { get; set; }

    public string? Architecture { get; set; }

    public string? Distribution { get; set; }

    public string? DistributionVersion { get; set; }

    public string? Kernel { get; set; }

    public string? KernelVersion { get; set; }

    public string? PythonVersion { get; set; }

    public ICollection<string>? NetworkInterfaces { get; set; }

    public ICollection<HostServiceInstanceOutputDto>?  ServicesInstances { get; set; }

    public ICollection<ServiceVersion>? ServicesVersion { get; set; }

    public Boolean NeedsConfigUpdate { get; set; }

    public HostHeartbeatOutputDto? LastHeartBeat { get; set; }
}
