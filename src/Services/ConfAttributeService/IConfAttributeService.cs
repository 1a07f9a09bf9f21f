/*
 * Reads, builds and creates configuration attributes for target software and configuration
 * profiles.
 */
using BrameRix.Dtos.ClusterDtos;
using BrameRix.Dtos.ConfGroupDto;
using BrameRix.Dtos.HostDtos;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;

namespace BrameRix.Services.ConfAttributeService
{
    public interface IConfAttributeService
    {
        Task<ServiceResponse<ConfAttribute>> GetConfAttributeAsync(long id);
        Task<ServiceResponse<List<ConfAttribute>>> GetDefaultSettingsAsync(ICollection<TargetSoftwareInputDto> targetSoftwares, ICollection<TargetSoftwareSettings> targetSoftwareSettings);
        /// <summary>
        /// saveChangesToDb defaults to true; passing false leaves the new attribute for the caller
        /// to save with other changes.
        /// </summary>
        Task<ServiceResponse<ConfAttribute>> CreateConfAttributeAsync(string key, string value, long configurationProfileId, ConfSet confSet, bool saveChangesToDb = true);
        /// <summary>
        /// Looks up defaults by profile id rather than from input collections, as
        /// GetDefaultSettingsAsync does.
        /// </summary>
        Task<ServiceResponse<List<ConfAttribute>>> GetDefaultConfAttributesForConfigurationProfileAsync(long configurationProfileId);
    }
}
