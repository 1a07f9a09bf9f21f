/*
 * Configuration attribute access: fetch one by id, build the default attributes for given target
 * softwares and their settings, and create an attribute from a key and value tied to a
 * configuration profile id and a ConfSet.
 */
namespace BrameRix.Services.Interfaces
{
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using BrameRix.Dtos.ClusterDtos;
    using BrameRix.Infrastructure.ResponseHandler;
    using BrameRix.Models;

    public interface IConfAttributeService
    {
        Task<ServiceResponse<ConfAttribute>> GetConfAttributeAsync(long id);
        Task<ServiceResponse<List<ConfAttribute>>> GetDefaultSettingsAsync(ICollection<TargetSoftware> targetSoftwares, ICollection<TargetSoftwareSettings> targetSoftwareSettings);
        Task<ServiceResponse<ConfAttribute>> CreateConfAttributeAsync(string key, string value, long configurationProfileId, ConfSet confSet);
    }
}
