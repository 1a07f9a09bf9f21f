/*
 * Maps stored hosts to two views. The output view nests the host's service instances and last
 * heartbeat through their own mappings. The input view, used for editing, carries the API key and
 * the editable instance fields. Both list overloads sort by Id, so the order is stable.
 */
using BrameRix.Dtos.HostDtos;
using BrameRix.Models;

namespace BrameRix.Infrastructure.Extensions.DtoMapping;

public static class HostMappingExtensions
{
    /// <summary>
    /// A missing service instance collection or heartbeat stays null rather than becoming empty.
    /// </summary>
    public static HostOutputDto ToDto(this Host host) => new HostOutputDto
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

    public static ICollection<HostOutputDto> ToDto(this IEnumerable<Host> hosts)
        => hosts.OrderBy(h => h.Id).Select(h => h.ToDto()).ToList();

    /// <summary>
    /// Unlike the output view, this carries ApiKey and omits system details and heartbeat.
    /// </summary>
    public static HostInputDto ToInputDto(this Host host) => new HostInputDto
    {
        Id = host.Id,
        Name = host.Name,
        ApiKey = host.ApiKey,
        FQDN = host.FQDN,
        ServicesInstances = host.ServicesInstances?.ToInputDto()
    };

    public static ICollection<HostInputDto> ToInputDto(this IEnumerable<Host> hosts)
        => hosts.OrderBy(h => h.Id).Select(h => h.ToInputDto()).ToList();
}
