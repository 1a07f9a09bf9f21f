/*
 * Maps Host models to two DTO shapes. The first is a full output view with nested service
 * instances and the last heartbeat. The second is an input view that holds identity, API key, FQDN
 * and service instances. Each list overload applies the matching single-item mapper and returns a
 * built list.
 */
using BrameRix.Dtos.HostDtos;
using BrameRix.Models;

namespace BrameRix.Infrastructure.Extensions.DtoMapping;

public static class HostMappingExtensions
{
    
    /// <summary>
    /// ServicesInstances and LastHeartBeat go through their own mappers and stay null when absent;
    /// the other members are assigned directly.
    /// </summary>
    public static HostOutputDto ToDto(this Host host)
    {
        return new HostOutputDto
        {
            Id = host.Id,
            Name = host.Name,
            FQDN = host.FQDN,
            Architecture = host.Architecture,
            Distribution = host.Distribution,
            DistributionVersion = host.DistributionVersion,
            Kernel = host.Kernel,
            KernelVersion = host.KernelVersion,
            PythonVersion = host.PythonVersion,
            NetworkInterfaces = host.NetworkInterfaces,
            ServicesInstances = host.ServicesInstances?.ToDto(),
            ServicesVersion = host.ServicesVersion,
            NeedsConfigUpdate = host.NeedsConfigUpdate,
            LastHeartBeat = host.LastHeartBeat?.ToDto()
        };
    }
    
    public static ICollection<HostOutputDto> ToDto(this IEnumerable<Host> hosts)
    {
        return hosts.Select(h => h.ToDto()).ToList();
    }
    
    
    
    /// <summary>
    /// Unlike ToDto, this view includes ApiKey and leaves out the system, network and heartbeat
    /// details.
    /// </summary>
    public static HostInputDto ToInputDto(this Host host)
    {
        return new HostInputDto
        {
            Id = host.Id,
            Name = host.Name,
            ApiKey = host.ApiKey,
            FQDN = host.FQDN,
            ServicesInstances = host.ServicesInstances?.ToInputDto()
        };
    }
    
    public static ICollection<HostInputDto> ToInputDto(this IEnumerable<Host> hosts)
    {
        return hosts.Select(h => h.ToInputDto()).ToList();
    }
    
}
