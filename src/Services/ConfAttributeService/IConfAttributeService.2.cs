/*
 * Declares reading, creating and default-listing of configuration attributes, the defaults looked
 * up by configuration profile or by target software input.
 */
using BrameRix.Dtos.ClusterDtos;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace BrameRix.Services.ConfAttributeService
{
    public interface IConfAttributeService
    {
        Task<ServiceResponse<ConfAttribute>> GetConfAttributeAsync(long id);        
        Task<ServiceResponse<List<ConfAttribute>>> GetDefaultSettingsAsync(ICollection<TargetSoftwareInputDto> targetSoftwares, ICollection<TargetSoftwareSettings> targetSoftwareSettings);                
        /// <summary>
        /// saveChangesToDb is optional and defaults to true, so callers that omit it get true.
        /// </summary>
        Task<ServiceResponse<ConfAttribute>> CreateConfAttributeAsync(string key, string value, long configurationProfileId, ConfSet confSet, bool saveChangesToDb = true);
        Task<ServiceResponse<List<ConfAttribute>>> GetDefaultConfAttributesForConfigurationProfileAsync(long configurationProfileId);
    }
}
