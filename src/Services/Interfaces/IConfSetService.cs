/*
 * Reads a configuration set's attributes by id, either its own, the inherited ones, or the set as
 * an output DTO with inherited attributes, and builds default attributes for given target
 * softwares and configuration profiles.
 */
namespace BrameRix.Services.Interfaces
{
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using BrameRix.Dtos.ConfGroupDto;
    using BrameRix.Infrastructure.ResponseHandler;
    using BrameRix.Models;

    public interface IConfSetService
    {
        Task<ServiceResponse<ConfSetOutputDto>> GetConfSetWithInheritedConfAttributesAsync(long confSetId);

        Task<ServiceResponse<List<ConfAttribute>>> GetNoneInheritedConfAttributesAsync(long confSetId);

        /// <summary>
        /// Returns the inherited attributes both as entities and as output DTOs in one tuple.
        /// </summary>
        Task<ServiceResponse<(List<ConfAttribute>, List<ConfAttributeOutputDto>)>> GetInheritedConfAttributesAsync(long confSetId);

        Task<ServiceResponse<List<ConfAttribute>>> GetDefaultConfAttributesAsync(ICollection<TargetSoftware> targetSoftwares, ICollection<ConfigurationProfile> configurationProfiles);
    }
}
