/*
 * Converts service instances on a monitored host in three directions. The output view holds
 * configuration, runtime status and metrics. The input view holds only editable configuration, and
 * can be turned back into a new stored entity. The output and input list overloads sort by Id,
 * while the entity list keeps the input order. Interfaces are rebuilt on the way in and out,
 * keeping only the name and monitoring flag.
 */
using System.Text.Json;
using BrameRix.Dtos.HostDtos;
using BrameRix.Models;
using BrameRix.Helpers;

namespace BrameRix.Infrastructure.Extensions.DtoMapping;

public static class HostServiceInstanceMappingExtensions
{
    /// <summary>
    /// Runtime fields such as the loaded and failed rule counts, statuses, uptime, metrics and
    /// config backup data appear only in this output view. The input view and the entity built from
    /// it leave them out.
    /// </summary>
    public static HostServiceInstanceOutputDto ToDto(this HostServiceInstance serviceInstance) =>
        new HostServiceInstanceOutputDto
        {
            Id = serviceInstance.Id,
            Name = serviceInstance.Name,
            Description = serviceInstance.Description,
            TargetSoftwareName = serviceInstance.TargetSoftwareName,
            TargetSoftwareType = serviceInstance.TargetSoftwareType,
            Interfaces = serviceInstance.Interfaces,
            LoadedRules = serviceInstance.LoadedRules,
            FailedRules = serviceInstance.FailedRules,
            LastRulesUpdate = serviceInstance.LastRulesUpdate,
            LastIndicatorsUpdate = serviceInstance.LastIndicatorsUpdate,
            ActualServiceStatus = serviceInstance.ActualServiceStatus,
            ConfiguredServiceStatus = serviceInstance.ConfiguredServiceStatus,
            Uptime = serviceInstance.Uptime,
            Metrics = serviceInstance.Metrics,
            CreatedAt = serviceInstance.CreatedAt,
            UpdatedAt = serviceInstance.UpdatedAt,
            BinaryPath = serviceInstance.BinaryPath,
            ConfigPath = serviceInstance.ConfigPath,
            RulesDir = serviceInstance.RulesDir,
            LogDir = serviceInstance.LogDir,
            SocketPath = serviceInstance.SocketPath,
            ServiceName = serviceInstance.ServiceName,
            ConfigBackupTimestamp = serviceInstance.ConfigBackupTimestamp,
            ConfigBackupPath = serviceInstance.ConfigBackupPath
        };

    /// <summary>
    /// Ordering by Id gives a stable list whatever order the query returned.
    /// </summary>
    public static ICollection<HostServiceInstanceOutputDto> ToDto(this IEnumerable<HostServiceInstance> serviceInstances)
        => serviceInstances.OrderBy(s => s.Id).Select(s => s.ToDto()).ToList();

    // Input
    public static HostServiceInstanceInputDto ToInputDto(this HostServiceInstance serviceInstance) =>
        new HostServiceInstanceInputDto
        {
            Id = serviceInstance.Id,
            Name = serviceInstance.Name,
            Description = serviceInstance.Description,
            TargetSoftwareName = serviceInstance.TargetSoftwareName,
            TargetSoftwareType = serviceInstance.TargetSoftwareType,
            Interfaces = serviceInstance.Interfaces.Select(i => new HostInterfaceInputDto()
            {
                Name = i.Name,
                IsMonitored = i.IsMonitored,
            }).ToList(),
            BinaryPath = serviceInstance.BinaryPath,
            ConfigPath = serviceInstance.ConfigPath,
            RulesDir = serviceInstance.RulesDir,
            LogDir = serviceInstance.LogDir,
            SocketPath = serviceInstance.SocketPath,
            ServiceName = serviceInstance.ServiceName
        };

    /// <summary>
    /// Sorted by Id, like the output list.
    /// </summary>
    public static ICollection<HostServiceInstanceInputDto> ToInputDto(this IEnumerable<HostServiceInstance> serviceInstances)
        => serviceInstances.OrderBy(s => s.Id).Select(s => s.ToInputDto()).ToList();

    /// <summary>
    /// TargetSoftwareName is passed through SupportedSoftware.Normalize. When that returns null,
    /// the name the client sent is kept unchanged. A null Interfaces list becomes an empty list.
    /// Only configuration fields and the DTO's Id are set. Rule counts, statuses, uptime, metrics,
    /// backup data and timestamps are left unset by this mapping.
    /// </summary>
    public static HostServiceInstance ToEntity(this HostServiceInstanceInputDto serviceInstanceDto) =>
        new HostServiceInstance
        {
            Id = serviceInstanceDto.Id,
            Name = serviceInstanceDto.Name,
            Description = serviceInstanceDto.Description,
            TargetSoftwareName = SupportedSoftware.Normalize(serviceInstanceDto.TargetSoftwareName) ?? serviceInstanceDto.TargetSoftwareName,
            TargetSoftwareType = serviceInstanceDto.TargetSoftwareType,
            Interfaces = serviceInstanceDto.Interfaces?.Select(i => new HostInterface()
            {
                Name = i.Name,
                IsMonitored = i.IsMonitored,
            }).ToList() ?? [],
            BinaryPath = serviceInstanceDto.BinaryPath,
            ConfigPath = serviceInstanceDto.ConfigPath,
            RulesDir = serviceInstanceDto.RulesDir,
            LogDir = serviceInstanceDto.LogDir,
            SocketPath = serviceInstanceDto.SocketPath,
            ServiceName = serviceInstanceDto.ServiceName
        };

    /// <summary>
    /// Keeps the input order and converts each item with the single-item ToEntity, so every name is
    /// normalized and every Id is taken from its DTO.
    /// </summary>
    public static ICollection<HostServiceInstance> ToEntity(this IEnumerable<HostServiceInstanceInputDto> serviceInstancesDto)
        => serviceInstancesDto.Select(s => s.ToEntity()).ToList();
}
