using BrameRix.Models;
using BrameRix.Dtos.ClusterDtos;

namespace BrameRix.Infrastructure.Extensions.DtoMapping
{
    /// <summary>
    /// Extension methods for converting between TargetSoftware entities and DTOs
    /// </summary>
    public static class TargetSoftwareMappingExtensions
    {
        /// <summary>
        /// Convert TargetSoftware entity to TargetSoftwareOutputDto
        /// </summary>
        /// <param name="targetSoftware">The target software entity</param>
        /// <returns>TargetSoftwareOutputDto without available versions</returns>
        public static TargetSoftwareOutputDto ToDto(this TargetSoftware targetSoftware)
        {
            return new TargetSoftwareOutputDto
            {
                Name = targetSoftware.Name,
                MajorVersion = targetSoftware.MajorVersion,
                Version = targetSoftware.Version,
                Type = targetSoftware.Type,
                Repository = targetSoftware.Repository,
                AvailableVersions = new List<string>(),
                NewVersionAvailable = false,
                LatestAvailableVersion = null,
                // By default, assume all hosts report same version (no mixed state)
                AllHostsReportingSameLatestVersion = true,
                AllHostsReportingSameCurrentVersion = true,
                NeedsConfigurationProfileUpgrade = targetSoftware.NeedsConfigurationProfileUpgrade
            };
        }

        /// <summary>
        /// Convert TargetSoftware entity to TargetSoftwareOutputDto with available versions
        /// </summary>
        /// <param name="targetSoftware">The target software entity</param>
        /// <param name="availableVersions">List of available versions</param>
        /// <param name="newVersionAvailable">Whether a new version is available</param>
        /// <param name="latestAvailableVersion">The latest available version</param>
        /// <param name="allHostsReportingSameLatestVersion">Whether all hosts report the same latest version</param>
        /// <param name="allHostsReportingSameCurrentVersion">Whether all hosts report the same current version</param>
        /// <returns>TargetSoftwareOutputDto with available versions</returns>
        public static TargetSoftwareOutputDto ToDto(this TargetSoftware targetSoftware, 
            ICollection<string> availableVersions,
            bool newVersionAvailable = false,
            string? latestAvailableVersion = null,
            bool allHostsReportingSameLatestVersion = true,
            bool allHostsReportingSameCurrentVersion = true)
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

        /// <summary>
        /// Convert collection of TargetSoftware entities to TargetSoftwareOutputDto collection
        /// </summary>
        /// <param name="targetSoftwares">Collection of target software entities</param>
        /// <returns>Collection of TargetSoftwareOutputDto</returns>
        public static ICollection<TargetSoftwareOutputDto> ToDto(this IEnumerable<TargetSoftware> targetSoftwares)
        {
            return targetSoftwares.Select(ts => ts.ToDto()).ToList();
        }

        /// <summary>
        /// Convert TargetSoftwareOutputDto to TargetSoftware entity
        /// </summary>
        /// <param name="targetSoftwareDto">The target software DTO</param>
        /// <returns>TargetSoftware entity</returns>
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

        /// <summary>
        /// Convert TargetSoftwareInputDto to TargetSoftware entity
        /// </summary>
        /// <param name="inputDto">The target software input DTO</param>
        /// <returns>TargetSoftware entity</returns>
        public static TargetSoftware ToEntity(this TargetSoftwareInputDto inputDto)
        {
            return new TargetSoftware
            {
                Name = BrameRix.Helpers.SupportedSoftware.Normalize(inputDto.Name) ?? inputDto.Name,
                MajorVersion = inputDto.MajorVersion,
                Version = inputDto.Version,
                Type = inputDto.Type,
                Repository = inputDto.Repository
            };
        }

        /// <summary>
        /// Convert collection of TargetSoftwareInputDto to TargetSoftware entities
        /// </summary>
        /// <param name="inputDtos">Collection of target software input DTOs</param>
        /// <returns>Collection of TargetSoftware entities</returns>
        public static ICollection<TargetSoftware> ToEntity(this IEnumerable<TargetSoftwareInputDto> inputDtos)
        {
            return inputDtos.Select(dto => dto.ToEntity()).ToList();
        }
    }
}
