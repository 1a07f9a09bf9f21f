/*
 * Switches the configuration profile a cluster uses for one target software. The cluster is loaded
 * with its profiles and its configuration groups' hosts, sets and attributes. A chain of checks
 * then rejects a missing cluster, software or profile, a profile for different software, the
 * profile already in use, or a version mismatch. After these checks, the current profile is
 * swapped for the new one, the configuration group service moves the groups over, and each host in
 * those groups is flagged for a configuration update. A single SaveChangesAsync then writes the
 * tracked changes, and failures come back as a false ServiceResponse with a status.
 */
using BrameRix.Data;
using BrameRix.Dtos.CCEDtos;
using BrameRix.Dtos.ClusterDtos;
using BrameRix.Dtos.ConfGroupDtos;
using BrameRix.Helpers;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using BrameRix.Services.CCEService;
using BrameRix.Services.CheckerService;
using BrameRix.Services.ConfGroupService;
using BrameRix.Services.HostService;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using System.Linq.Expressions;


namespace BrameRix.Services.ClusterService
{
    public partial class ClusterService : IClusterService
    {
        /// <summary>
        /// Returns true with Ok only after the switch is saved. Each rejection returns false with
        /// NotFound, BadRequest or BackendError, or with the status passed back by the
        /// configuration group service.
        /// </summary>
        public async Task<ServiceResponse<bool>> ChangeConfigurationProfileAsync(long clusterId, ChangeConfigurationProfileInputDto input)
        {
            try
            {
                _logger.LogDebug("Running ChangeConfigurationProfileAsync with clusterId: {ClusterId} with input: {Input}", clusterId, Utils.GetDtoAsString(input));
                // The includes load what the later steps use: the current profiles for the swap,
                // hosts for flagging, and sets with attributes, which travel with the groups to
                // the configuration group service. ConfGroups is included twice because each
                // ThenInclude path starts from its own Include.
                var cluster = await _dbcontext.Clusters
                    .Where(c => c.Id == clusterId)
                    .Include(c => c.ConfigurationProfiles)
                    .Include(c => c.ConfGroups)
                    .ThenInclude(cg => cg.Hosts)
                    .Include(c => c.ConfGroups)
                    .ThenInclude(cg => cg.ConfSets)
                    .ThenInclude(cs => cs.ConfAttributes)
                    .FirstOrDefaultAsync();

                if (cluster == null)
                {
                    _logger.LogError("Cluster with id: {ClusterId} not found", clusterId);
                    return new ServiceResponse<bool>(false, ResponseStatus.NotFound, "Cluster not found.");
                }

                // Name matching here and in the later profile checks lowers both sides, so an
                // input of "AppX" matches a stored "appx".
                var targetSoftware = cluster.TargetSoftwares.FirstOrDefault(ts => ts.Name.ToLower() == input.TargetSoftwareName.ToLower());
                if (targetSoftware == null)
                {
                    _logger.LogError("Target Software {TargetSoftwareName} not found in Cluster {ClusterName}", input.TargetSoftwareName, cluster.Name);
                    return new ServiceResponse<bool>(false, ResponseStatus.NotFound, $"Target Software {input.TargetSoftwareName} not found in Cluster {cluster.Name}.");
                }

                // Looked up across every stored profile rather than only the cluster's own, since
                // the target profile does not need to be attached to the cluster yet.
                var newConfigurationProfile = await _dbcontext.ConfigurationProfiles
                    .FirstOrDefaultAsync(cp => cp.Id == input.NewConfigurationProfileId);

                if (newConfigurationProfile == null)
                {
                    _logger.LogError("Configuration Profile with id: {ProfileId} not found", input.NewConfigurationProfileId);
                    return new ServiceResponse<bool>(false, ResponseStatus.NotFound, $"Configuration Profile with id: {input.NewConfigurationProfileId} not found.");
                }
                // Check new configuration profile is for the input.TargetSoftwareName, if not, can't change it.
                if (newConfigurationProfile.TargetSoftware.ToLower() != input.TargetSoftwareName.ToLower())
                {
                    _logger.LogError("Configuration Profile {ProfileName} (id: {ProfileId}) is for {ProfileSoftware}, but target software is {TargetSoftware}",
                        newConfigurationProfile.Name, newConfigurationProfile.Id, newConfigurationProfile.TargetSoftware, input.TargetSoftwareName);
                    return new ServiceResponse<bool>(false, ResponseStatus.BadRequest, $"Configuration Profile {newConfigurationProfile.Name} is for {newConfigurationProfile.TargetSoftware}, but target software is {input.TargetSoftwareName}.");
                }
                // A cluster is expected to hold one profile per target software. FirstOrDefault
                // takes the first match if there are several, and finding none means the stored
                // data breaks that expectation.
                var currentConfigurationProfile = cluster.ConfigurationProfiles.FirstOrDefault(cp => cp.TargetSoftware.ToLower() == input.TargetSoftwareName.ToLower());
                if (currentConfigurationProfile == null)
                {
                    _logger.LogError(
                        "No current configuration profile found for {TargetSoftware} in cluster {ClusterName}, This indicates data inconsistency and might be because corrupted database or bad migration, Please contact support@vendor-help.example for assistance.",
                        input.TargetSoftwareName, cluster.Name);
                    return new ServiceResponse<bool>(
                        false,
                        ResponseStatus.BackendError,
                        $"No current configuration profile found for {input.TargetSoftwareName} in cluster {cluster.Name}, " +
                        $"This indicates data inconsistency and might be because corrupted database or bad migration, Please contact support@vendor-help.example for assistance.");
                }
                // if it is the same profile as the current one, no need to do anything
                if (currentConfigurationProfile.Id == input.NewConfigurationProfileId)
                {
                    _logger.LogDebug("Configuration Profile {ProfileName} (id: {ProfileId}) is already associated with cluster {ClusterName} for {TargetSoftware}",
                        currentConfigurationProfile.Name, currentConfigurationProfile.Id, cluster.Name, input.TargetSoftwareName);
                    // Asking for the profile already in use is reported as a BadRequest failure
                    // rather than a no-op success, so the caller receives false.
                    return new ServiceResponse<bool>(false, ResponseStatus.BadRequest, $"You are already using the configuration profile \"{currentConfigurationProfile.Name}\" for {input.TargetSoftwareName} in cluster {cluster.Name}.");
                }
                // Confirm they are the same version before switching
                if (currentConfigurationProfile.Version != newConfigurationProfile.Version)
                {
                    // Versions must match exactly. A current profile at version 3 and a new one at
                    // version 4 are rejected, and the current profile has to be updated first.
                    _logger.LogWarning("Cannot change configuration profile to \"{NewProfileName} (version {NewVersion})\" for {TargetSoftware} because current profile is {CurrentProfileName} using a different version: ({CurrentVersion}), please update your current configuration profile to the latest version first to be able to switch.",
                        newConfigurationProfile.Name, newConfigurationProfile.Version, input.TargetSoftwareName, currentConfigurationProfile.Name, currentConfigurationProfile.Version);
                    return new ServiceResponse<bool>(false, ResponseStatus.BadRequest, $"Cannot change configuration profile to \"{newConfigurationProfile.Name} (version {newConfigurationProfile.Version})\" for {input.TargetSoftwareName} because current profile is {currentConfigurationProfile.Name} using a different version: ({currentConfigurationProfile.Version}), please update your current configuration profile to the latest version first to be able to switch.");
                }


                _logger.LogDebug("Replacing configuration profile {CurrentProfileName} with {NewProfileName} in cluster {ClusterName}",
                    currentConfigurationProfile.Name, newConfigurationProfile.Name, cluster.Name);
                // The swap only changes tracked entities. Nothing is written by this method until
                // the SaveChangesAsync near the end, so an early return below leaves the swap
                // unsaved here.
                cluster.ConfigurationProfiles.Remove(currentConfigurationProfile);
                cluster.ConfigurationProfiles.Add(newConfigurationProfile);
                // Marking the collection as modified makes the change tracker treat the
                // cluster-to-profile links as changed when it saves.
                _dbcontext.Entry(cluster).Collection(x => x.ConfigurationProfiles).IsModified = true;

                // Update all ConfGroups in the cluster
                // (This will update the ConfGroups to use new configuration profile)
                _logger.LogDebug("Updating configuration profiles for all ConfGroups in cluster due to configuration profile change");
                // The names are joined up front, for example "web,db", so the failure message and
                // the success log can both list the groups.
                string confGroupsNames = string.Join(",", cluster.ConfGroups.Select(cg => cg.Name));
                // Both the outgoing and incoming profiles are passed so each group can be moved
                // from one to the other. markHostsForConfigUpdate is false because the hosts are
                // flagged below for the whole cluster in one pass.
                var confGroupChangeResponse = await _confGroupService.ChangeConfGroupsConfigurationProfileAsync(
                    cluster.ConfGroups, currentConfigurationProfile, newConfigurationProfile, input.TargetSoftwareName, markHostsForConfigUpdate: false);
                if (!confGroupChangeResponse.Success)
                {
                    _logger.LogDebug("Failed to update configuration profile for ConfGroups {ConfGroupNames}: {Description}", confGroupsNames, confGroupChangeResponse.Description);
                    // The group service's status code is carried over so the caller sees the
                    // underlying cause. This return happens before this method's own save.
                    return new ServiceResponse<bool>(false, confGroupChangeResponse.StatusCode, "Failed to change configuration profile for configuration groups: " + confGroupsNames + ", error: " + confGroupChangeResponse.Description);
                }
                _logger.LogDebug("Successfully change configuration profile for ConfGroups {ConfGroupNames}", confGroupsNames);

                // Mark all hosts in the cluster as needing config update
                var affectedHosts = cluster.ConfGroups.SelectMany(cg => cg.Hosts).ToList();
                _logger.LogDebug("Marking {HostCount} hosts as needing config update due to configuration profile change", affectedHosts.Count);
                // Each host's flag is set and explicitly marked modified so the save includes it.
                // A host listed under more than one group is simply set again.
                foreach (var host in affectedHosts)
                {
                    host.NeedsConfigUpdate = true;
                    _dbcontext.Entry(host).Property(x => x.NeedsConfigUpdate).IsModified = true;
                }

                // One save writes the profile swap and host flags together with any other changes
                // this context is tracking.
                await _dbcontext.SaveChangesAsync();
                _logger.LogDebug("Exiting ChangeConfigurationProfileAsync successfully.");
                return new ServiceResponse<bool>(true, ResponseStatus.Ok, $"Successfully changed configuration profile for {input.TargetSoftwareName} to {newConfigurationProfile.Name} in cluster {cluster.Name}.");

            }
            catch (Exception ex)
            {
                // Exceptions from the queries, the group service or the save all end here. The
                // caller gets a generic BackendError, while the exception details go only to the
                // logs.
                _logger.LogError(ex, "Error in ChangeConfigurationProfileAsync: {Message}", ex.Message);
                _logger.LogDebug(ex.ToString());
                return new ServiceResponse<bool>(false, ResponseStatus.BackendError, "Unexpected error encountered while changing configuration profile.");
            };
        }
    }
}
