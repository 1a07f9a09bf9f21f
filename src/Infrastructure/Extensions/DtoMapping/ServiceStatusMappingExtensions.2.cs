/*
 * Converts incoming service status DTOs into ServiceStatus models and their nested instance DTOs
 * into InstanceStatus models; each list overload maps item by item into a new list.
 */
using BrameRix.Dtos.HostDtos;
using BrameRix.Models;

namespace BrameRix.Infrastructure.Extensions.DtoMapping;

public static class ServiceStatusMappingExtensions
{
    /// <summary>
    /// Metrics is assigned as received, without parsing; heartbeat output mapping reads it later
    /// through ToString and JSON parsing.
    /// </summary>
    public static InstanceStatus ToEntity(this InstanceStatusInputDto inputDto)
    {
        return new InstanceStatus
        {
            InstanceName = inputDto.InstanceName,
            Status = inputDto.Status,
            Uptime = inputDto.Uptime,
            Metrics = inputDto.Metrics,
        };
    }
    
    public static ICollection<InstanceStatus> ToEntity(this IEnumerable<InstanceStatusInputDto> inputDtos)
    {
        return inputDtos.Select(dto => dto.ToEntity()).ToList();
    }

    /// <summary>
    /// Name is normalized through SupportedSoftware.Normalize and kept as sent when that returns
    /// null; a null Instances stays null and does not become an empty list.
    /// </summary>
    public static ServiceStatus ToEntity(this ServiceStatusInputDto inputDto)
    {
        return new ServiceStatus
        {
            Name = Helpers.SupportedSoftware.Normalize(inputDto.Name) ?? inputDto.Name,
            Version = inputDto.Version,
            Instances = inputDto.Instances?.ToEntity(),
            AvailableVersions = inputDto.AvailableVersions
        };
    
    }
    
    
    public static ICollection<ServiceStatus> ToEntity(this IEnumerable<ServiceStatusInputDto> inputDtos)
    {
        return inputDtos.Select(dto => dto.ToEntity()).ToList();
    }
}
