/*
 * Reads conf sets with their attributes, separating attributes set directly on a set from
 * inherited ones, and computes defaults from target software and profiles.
 */
using BrameRix.Dtos.ConfGroupDto;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;

namespace BrameRix.Services.ConfSetService
{
    public interface IConfSetService
    {
        Task<ServiceResponse<ConfSetOutputDto>> GetConfSetWithInheritedConfAttributesAsync(long confSetId);
        Task<ServiceResponse<List<ConfAttribute>>> GetNoneInheritedConfAttributesAsync(long confSetId);
        /// <summary>
        /// Returns a set's own attributes as entities but inherited ones as output DTOs.
        /// </summary>
        Task<ServiceResponse<(List<ConfAttribute> noneInheritedConfAttributes, List<ConfAttributeOutputDto> inheritedConfAttributes)>> GetInheritedConfAttributesAsync(long confSetId);
        Task<ServiceResponse<List<ConfAttribute>>> GetDefaultConfAttributesAsync(ICollection<TargetSoftware> targetSoftwares, ICollection<ConfigurationProfile> configurationProfiles);
    }
}
