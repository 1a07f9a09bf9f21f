/*
 * Manages configuration groups: creating and deleting them, changing their settings, moving hosts
 * between them, reverting settings to a conf set and switching configuration profiles. It also
 * turns a group's resolved attributes into the host-specific settings JSON that
 * IAnsiblePlaybookService methods take as a string.
 * GetConfGroupLatestInheritedConfAttributesWithHostSpecificSettingsAsync returns that JSON
 * together with the latest inherited attributes. ChangeConfGroupsConfigurationProfileAsync has no
 * default for saveChangesToDb, so every caller decides whether it saves.
 */
using BrameRix.Dtos.ClusterDtos;
using BrameRix.Dtos.ConfGroupDto;
using BrameRix.Dtos.HostDtos;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;

namespace BrameRix.Services.ConfGroupService
{
    public interface IConfGroupService
    {
        /// <summary>
        /// Returns the created ConfGroup entity rather than a DTO.
        /// </summary>
        Task<ServiceResponse<ConfGroup>> CreateConfGroupAsync(CreateConfGroupInputDto input);
        /// <summary>
        /// Deletion carries the group inside its input DTO rather than as a separate id.
        /// </summary>
        Task<ServiceResponse<bool>> DeleteConfGroupAsync(DeleteConfGroupInputDto input);
        /// <summary>
        /// Updates are keyed by group id, while creation and deletion carry everything in their
        /// input DTO.
        /// </summary>
        Task<ServiceResponse<bool>> UpdateConfGroupSettingsAsync(long confGroupId, UpdateConfGroupSettingsInputDto input);
        Task<ServiceResponse<bool>> MoveHostsToConfGroup(MoveHostsToConfGroupInputDto input);
        Task<ServiceResponse<bool>> RevertConfGroupSettingsToConfSetAsync(long confGroupId, RevertConfGroupSettingInputDto input);
        /// <summary>
        /// Resolves the host-specific settings for a cluster operation aimed at <paramref name="hosts"/> (all of this conf group's hosts when null): the latest conf attributes plus each host's custom-instance names. For the periodic config push, also pass the group's ACTIVE conf supplements (side conf groups selected for monitoring) as <paramref name="additionalConfigurationProfilesToInclude"/> so their effective values reach the hosts.
        /// </summary>
        Task<ServiceResponse<(string hostSpecificSettingsJson, List<ConfAttribute> latestInheritedConfAttributes)>> GetConfGroupLatestInheritedConfAttributesWithHostSpecificSettingsAsync(long confGroupId, ICollection<HostInputDto> hosts, NewClusterInputDto input = null, ICollection<ConfigurationProfile> additionalConfigurationProfilesToInclude = null, ICollection<ConfigurationProfile> configurationProfilesToExclude = null);
        /// <summary>
        /// Builds the host-specific settings JSON for the Ansible playbook: cluster and target-software-wide custom marker_tags plus per-host instance filters. Conf-group selection supplements (kind=profile tags) are rejected with 400 and routed to the hosts they target instead. IDS instances take a union of config.service.instance_names (alerting), eve.service.instance_names (EVE) and sensor_id; log-shipper instances create only the instance directories their service.application needs and carry none of those tags.
        /// </summary>
        ServiceResponse<string> GetHostSpecificSettingsAsJson(ICollection<Host> hosts, Dictionary<string, ICollection<string>>? suricataTargetInstancesNamesPerHost = null, Dictionary<string, ICollection<string>>? suricataTargetInstancesServiceNamesPerHost = null);
        /// <summary>
        /// Moves each of the given conf groups from <paramref name="oldConfigurationProfile"/> to <paramref name="newConfigurationProfile"/> for the given <paramref name="targetSoftware"/>.
        /// </summary>
        Task<ServiceResponse<bool>> ChangeConfGroupsConfigurationProfileAsync(ICollection<ConfGroup> confGroups, ConfigurationProfile oldConfigurationProfile, ConfigurationProfile newConfigurationProfile, string targetSoftware, bool saveChangesToDb, string notes = null);
        /// <summary>
        /// saveToDb defaults to false, the opposite of CreateConfAttributeAsync, so callers must
        /// save unless they pass true; both profile lists default to null.
        /// </summary>
        Task<ServiceResponse<bool>> CreateNewConfSetAsync(ConfGroup confGroup, string notes, ICollection<ConfigurationProfile> configurationProfilesToAdd = null, ICollection<ConfigurationProfile> configurationProfilesToRemove = null, bool saveToDb = false);
    }
}
