/*
 * Declares read operations over configuration sets that return attribute lists: inherited,
 * non-inherited, or defaults for given software and profiles.
 */
using BrameRix.Dtos.ConfGroupDto;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;

namespace BrameRix.Services.ConfSetService;

public interface IConfSetService
{
	Task<ServiceResponse<ConfSetOutputDto>> GetConfSetWithInheritedConfAttributesAsync(long confSetId);

	Task<ServiceResponse<List<ConfAttribute>>>
		GetNoneInheritedConfAttributesAsync(long confSetId);

	/// <summary>
	/// The tuple's second list holds ConfAttributeOutputDto items, kept apart from the
	/// ConfAttribute entities in the first list.
	/// </summary>
	Task<ServiceResponse<(List<ConfAttribute> confAttributes,
			List<ConfAttributeOutputDto> missingConfTemplateAttributes)>>
		GetInheritedConfAttributesAsync(long confSetId);

	Task<ServiceResponse<List<ConfAttribute>>> GetDefaultConfAttributesAsync(
		ICollection<TargetSoftware> targetSoftwares,
		ICollection<ConfigurationProfile> configurationProfiles);
}
