/*
 * Converts service status reports received from sensors into entities: one ServiceStatus per
 * service, each holding its InstanceStatus records, with the collection overloads mapping every
 * element into a list.
 */
using BrameRix.Dtos.HostDtos;
using BrameRix.Helpers;
using BrameRix.Models;
using System.Text.Json;

namespace BrameRix.Infrastructure.Extensions.DtoMapping;

public static class ServiceStatusMappingExtensions
{
    public static InstanceStatus ToEntity(this InstanceStatusInputDto inputDto)
    {
        // A Metrics element that was absent from the input has kind Undefined; it is replaced by
        // an element holding JSON null so the entity always carries a defined value.
        return new InstanceStatus
        {
            InstanceName = inputDto.InstanceName,
            Status = inputDto.Status,
            Uptime = inputDto.Uptime,
            Metrics = inputDto.Metrics.ValueKind == JsonValueKind.Undefined ? JsonSerializer.SerializeToElement<object?>(null) : inputDto.Metrics
        };
    }

    public static ICollection<InstanceStatus> ToEntity(this IEnumerable<InstanceStatusInputDto> inputDtos)
    {
        return inputDtos.Select(dto => dto.ToEntity()).ToList();
    }

    public static ServiceStatus ToEntity(this ServiceStatusInputDto inputDto)
    {
        // Normalize's result is used when it is not null; otherwise the reported name is kept as
        // given. A null Instances list stays null.
        return new ServiceStatus
        {
            Name = SupportedSoftware.Normalize(inputDto.Name) ?? inputDto.Name,
            Version = inputDto.Version,
            AvailableVersions = inputDto.AvailableVersions,
            Instances = inputDto.Instances?.ToEntity()
        };
    }

    public static ICollection<ServiceStatus> ToEntity(this IEnumerable<ServiceStatusInputDto> inputDtos)
    {
        return inputDtos.Select(dto => dto.ToEntity()).ToList();
    }
}
