/*
 * Maps target software records between entities and DTOs. The entity holds no version-comparison
 * data, so output DTOs combine its stored fields with comparison values the caller passes in, and
 * the short overload fills those with neutral defaults. Input DTOs become entities with their name
 * normalised the same way service status reports are.
 */
using BrameRix.Dtos.ClusterDtos;
using BrameRix.Helpers;
using BrameRix.Models;

namespace BrameRix.Infrastructure.Extensions.DtoMapping;

public static class TargetSoftwareMappingExtensions
{
    public static TargetSoftwareOutputDto ToDto(this TargetSoftware targetSoftware)
    {
        // With no comparison data available, the result reports no available versions, no newer
        // version and full agreement among hosts.
        return targetSoftware.ToDto(
            availableVersions: [],
            newVersionAvailable: false,
            latestAvailableVersion: null,
            allHostsReportingSameLatestVersion: true,
            allHostsReportingSameCurrentVersion: true);
    }

    /// <summary>
    /// The five trailing arguments are written to the DTO unchanged; only the descriptive fields
    /// and NeedsConfigurationProfileUpgrade come from the entity.
    /// </summary>
    public static TargetSoftwareOutputDto ToDto(this TargetSoftware targetSoftware,
        ICollection<string> availableVersions,
        bool newVersionAvailable,
        string? latestAvailableVersion,
        bool allHostsReportingSameLatestVersion,
        bool allHostsReportingSameCurrentVersion)
    {
        return new TargetSoftwareOutputDto
        {
            Name = targetSoftware.Name,
            MajorVersion = targetSoftware.MajorVersion,
            Version = targetSoftware.Version,
            Type = targetSoftware.Type,
            Repository = targetSoftware.Repository,
            AvailableVersions = availableVersions,
            NewVersionAvailable = newVersionAvailable,
            LatestAvailableVersion = latestAvailableVersion,
            AllHostsReportingSameLatestVersion = allHostsReportingSameLatestVersion,
            AllHostsReportingSameCurrentVersion = allHostsReportingSameCurrentVersion,
            NeedsConfigurationProfileUpgrade = targetSoftware.NeedsConfigurationProfileUpgrade
        };
    }

    public static ICollection<TargetSoftwareOutputDto> ToDto(this IEnumerable<TargetSoftware> targetSoftwares)
    {
        return targetSoftwares.Select(ts => ts.ToDto()).ToList();
    }

    /// <summary>
    /// Only the five descriptive fields are carried back; the version-comparison values and
    /// NeedsConfigurationProfileUpgrade in the DTO are not copied.
    /// </summary>
    public static TargetSoftware ToEntity(this TargetSoftwareOutputDto targetSoftwareDto)
    {
        return new TargetSoftware
        {
            Name = targetSoftwareDto.Name,
            MajorVersion = targetSoftwareDto.MajorVersion,
            Version = targetSoftwareDto.Version,
            Type = targetSoftwareDto.Type,
            Repository = targetSoftwareDto.Repository
        };
    }

    public static TargetSoftware ToEntity(this TargetSoftwareInputDto inputDto)
    {
        // As with service status, a null result from Normalize falls back to the name exactly as
        // supplied.
        return new TargetSoftware
        {
            Name = SupportedSoftware.Normalize(inputDto.Name) ?? inputDto.Name,
            MajorVersion = inputDto.MajorVersion,
            Version = inputDto.Version,
            Type = inputDto.Type,
            Repository = inputDto.Repository
        };
    }

    public static ICollection<TargetSoftware> ToEntity(this IEnumerable<TargetSoftwareInputDto> inputDtos)
    {
        return inputDtos.Select(dto => dto.ToEntity()).ToList();
    }
}
