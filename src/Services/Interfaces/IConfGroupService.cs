/*
 * Configuration group management: create, delete, change or revert settings, move hosts between
 * groups, and gather inherited settings, each reporting through ServiceResponse.
 */
namespace BrameRix.Services.Interfaces
{
	using System.Collections.Generic;
	using System.Threading.Tasks;
	using BrameRix.Dtos.ClusterDtos;
	using BrameRix.Dtos.ConfGroupDto;
	using BrameRix.Dtos.HostDtos;
	using BrameRix.Infrastructure.ResponseHandler;
	using BrameRix.Models;

	public interface IConfGroupService
	{
		Task<ServiceResponse<ConfGroup>> CreateConfGroupAsync(CreateConfGroupInputDto input);

		Task<ServiceResponse<bool>> DeleteConfGroupAsync(DeleteConfGroupInputDto input);

		Task<ServiceResponse<bool>> UpdateConfGroupSettingsAsync(long confGroupId, UpdateConfGroupSettingsInputDto changedSettings);

		Task<ServiceResponse<bool>> MoveHostsToConfGroup(MoveHostsToConfGroupInputDto input);

		Task<ServiceResponse<bool>> RevertConfGroupSettingsToConfSetAsync(long confGroupId, RevertConfGroupSettingInputDto input);

		/// <summary>
		/// Returns a string alongside the group's latest inherited attributes; input defaults to
		/// null, so callers with no new-cluster request may leave it out.
		/// </summary>
		Task<ServiceResponse<(string, List<ConfAttribute>)>> GetConfGroupLatestInheritedConfAttributesWithHostSpecificSettingsAsync(long confGroupId, ICollection<HostInputDto> hosts, NewClusterInputDto input = null);

		/// <summary>
		/// The only synchronous member; returns the given hosts' specific settings as a JSON
		/// string.
		/// </summary>
		ServiceResponse<string> GetHostSpecificSettingsAsJson(ICollection<Host> hosts);
	}
}
