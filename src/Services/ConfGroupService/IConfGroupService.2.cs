/*
 * Declares the contract for configuration groups: creating and deleting them, editing or reverting
 * their settings, moving hosts between them, resolving inherited attributes with host-specific
 * settings, and switching configuration profiles. Every member wraps its result in
 * ServiceResponse. Most members take input DTOs or ids, while the profile-change and conf-set
 * members take ConfGroup and ConfigurationProfile entities directly.
 */
using BrameRix.Dtos.ClusterDtos;
using BrameRix.Dtos.ConfGroupDto;
using BrameRix.Dtos.HostDtos;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;

namespace BrameRix.Services.ConfGroupService;

public interface IConfGroupService
{
	Task<ServiceResponse<ConfGroup>> CreateConfGroupAsync(CreateConfGroupInputDto input);
	Task<ServiceResponse<bool>> DeleteConfGroupAsync(DeleteConfGroupInputDto input);

	Task<ServiceResponse<bool>> UpdateConfGroupSettingsAsync(long confGroupId,
		UpdateConfGroupSettingsInputDto input);

	Task<ServiceResponse<bool>> MoveHostsToConfGroup(MoveHostsToConfGroupInputDto input);

	Task<ServiceResponse<bool>> RevertConfGroupSettingsToConfSetAsync(long confGroupId,
		RevertConfGroupSettingInputDto input);

	/// <summary>
	/// Returns a named tuple that pairs a target software string with the resolved attribute list.
	/// The three trailing parameters are optional and default to null, and profiles to include and
	/// profiles to exclude are passed as two separate collections.
	/// </summary>
	Task<ServiceResponse<(string targetSoftware, List<ConfAttribute> confAttributes)>>
		GetConfGroupLatestInheritedConfAttributesWithHostSpecificSettingsAsync(long confGroupId,
			ICollection<HostInputDto> hosts, NewClusterInputDto? input = null,
			ICollection<ConfigurationProfile>? additionalConfigurationProfilesToInclude = null,
			ICollection<ConfigurationProfile>? configurationProfilesToExclude = null);

	/// <summary>
	/// Unlike its neighbours, this returns ServiceResponse directly rather than a Task, so it is
	/// called without await despite its name. The per-host dictionary maps a string key to a
	/// collection of instance names and may be omitted.
	/// </summary>
	ServiceResponse<string> GetHostSpecificSettingsAsJson(ICollection<Host> hosts,
		Dictionary<string, ICollection<string>>? suricataTargetInstancesNamesPerHost = null);

	/// <summary>
	/// The old profile is nullable but the new one is required. saveChangesToDb has no default, so
	/// every caller must choose whether changes are persisted; notes defaults to null.
	/// </summary>
	Task<ServiceResponse<bool>> ChangeConfGroupsConfigurationProfileAsync(
		ICollection<ConfGroup> confGroups, ConfigurationProfile? oldConfigurationProfile,
		ConfigurationProfile newConfigurationProfile, string? targetSoftware,
		bool saveChangesToDb, string? notes = null);

	/// <summary>
	/// saveToDb defaults to false, and both profile collections are optional and default to null.
	/// </summary>
	Task<ServiceResponse<bool>> CreateNewConfSetAsync(ConfGroup confGroup, string notes,
		ICollection<ConfigurationProfile>? configurationProfilesToAdd = null,
		ICollection<ConfigurationProfile>? configurationProfilesToRemove = null,
		bool saveToDb = false);
}
