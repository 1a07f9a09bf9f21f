/*
 * Switches the configuration profile a cluster uses for one named target software, working through
 * the shared database context. The cluster is loaded once with its profiles, groups, hosts and
 * group settings. A chain of guard checks then returns a failed ServiceResponse at the first
 * problem, as NotFound, BadRequest or BackendError. Only after every check passes does it swap the
 * cluster's profile, hand the groups to the conf-group service and flag every host. This method
 * persists its edits only through the single SaveChangesAsync at the end.
 */
using BrameRix.Data;
using BrameRix.Dtos.ClusterDtos;
using BrameRix.Helpers;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using BrameRix.Services.ConfGroupService;
using BrameRix.Services.Interfaces;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace BrameRix.Services.ClusterService
{
    public partial class ClusterService : IClusterService
    {
        #region Configuration Management

        /// <summary>
        /// Returns Success only after the save completes. Each rejected case returns Fail with a
        /// status and a message naming the cluster, tool or profile involved, and any thrown
        /// exception becomes a BackendError.
        /// </summary>
        public async Task<ServiceResponse<bool>> ChangeConfigurationProfileAsync(long clusterId, ChangeConfigurationProfileInputDto input)
        {
            try
            {
                _logger.LogDebug(
                    "Running ChangeConfigurationProfileAsync with clusterId: {ClusterId} with input: {Input}",
                    clusterId, Utils.GetDtoAsString(input));

                // The eager loads bring in everything later steps read: the cluster's current
                // profiles for the swap, each group's hosts for flagging, and each group's sets
                // with their attributes. Include(c => c.ConfGroups) appears twice because each
                // ThenInclude path must start from its own Include, and EF Core merges both into
                // one load of the groups.
                var cluster = await _dbcontext.Clusters
                    .Where(c => c.Id == clusterId)
                    .Include(c => c.ConfigurationProfiles)
                    .Include(c => c.ConfGroups).ThenInclude(cg => cg.Hosts)
                    .Include(c => c.ConfGroups).ThenInclude(cg => cg.ConfSets).ThenInclude(cs => cs.ConfAttributes)
                    .FirstOrDefaultAsync();

                if (cluster == null)
                {
                    _logger.LogError("Cluster with id: {ClusterId} not found", clusterId);
                    return ServiceResponse<bool>.Fail(ResponseStatus.NotFound, "Cluster not found.");
                }

                // Both sides are lowercased, so the match ignores case: an input of "ABC" finds a
                // stored name "abc".
                var ts = cluster.TargetSoftwares.FirstOrDefault(ts => ts.Name.ToLower() == input.TargetSoftwareName.ToLower());
                if (ts == null)
                {
                    _logger.LogError("Target Software {TargetSoftwareName} not found in Cluster {ClusterName}",
                        input.TargetSoftwareName, cluster.Name);
                    return ServiceResponse<bool>.Fail(ResponseStatus.NotFound, $"Target Software {input.TargetSoftwareName} not found in Cluster {cluster.Name}.");
                }

                // The lookup searches every profile in the database, not just the cluster's loaded
                // ones, because the new profile is not attached to this cluster yet.
                var newConfigurationProfile = await _dbcontext.ConfigurationProfiles.FirstOrDefaultAsync(cp => cp.Id == input.NewConfigurationProfileId);
                if (newConfigurationProfile == null)
                {
                    _logger.LogError("Configuration Profile with id: {ProfileId} not found", input.NewConfigurationProfileId);
                    return ServiceResponse<bool>.Fail(ResponseStatus.NotFound, $"Configuration Profile with id: {input.NewConfigurationProfileId} not found.");
                }

                // validate that the new configuration profile actually belongs to the same target software
                if (newConfigurationProfile.TargetSoftware.ToLower() != input.TargetSoftwareName.ToLower())
                {
                    _logger.LogError("Configuration Profile {ProfileName} (id: {ProfileId}) is for {ProfileSoftware}, but target software is {TargetSoftware}",
                        newConfigurationProfile.Name, newConfigurationProfile.Id,
                        newConfigurationProfile.TargetSoftware, input.TargetSoftwareName);
                    return ServiceResponse<bool>.Fail(ResponseStatus.BadRequest, $"Configuration Profile {newConfigurationProfile.Name} is for {newConfigurationProfile.TargetSoftware}, but target software is {input.TargetSoftwareName}.");
                }

                // The current profile is the cluster's profile for the same tool, taking the first
                // if several match. Finding none is reported as a BackendError data problem, not
                // as a client mistake.
                var currentConfigurationProfile = cluster.ConfigurationProfiles.FirstOrDefault(cp => cp.TargetSoftware.ToLower() == input.TargetSoftwareName.ToLower());
                if (currentConfigurationProfile == null)
                {
                    _logger.LogError("No current configuration profile found for {TargetSoftware} in cluster {ClusterName}, " +
                        "This indicates data inconsistency and might be because corrupted database or bad migration, " +
                        "Please contact support@vendor.example for assistance.",
                        input.TargetSoftwareName, cluster.Name);
                    return ServiceResponse<bool>.Fail(ResponseStatus.BackendError, $"No current configuration profile found for {input.TargetSoftwareName} in cluster {cluster.Name}, " +
                        "This indicates data inconsistency and might be because corrupted database or bad migration, " +
                        "Please contact support@vendor.example for assistance.");

                }

                // Choosing the profile already in use is rejected as BadRequest instead of
                // succeeding as a no-op, so no groups are rewritten and no hosts are flagged.
                if (currentConfigurationProfile.Id == input.NewConfigurationProfileId)
                {
                    _logger.LogDebug("Configuration Profile {ProfileName} (id: {ProfileId}) is already associated with cluster {ClusterName} for {TargetSoftware}",
                        currentConfigurationProfile.Name, currentConfigurationProfile.Id,
                        cluster.Name, input.TargetSoftwareName);
                    return ServiceResponse<bool>.Fail(ResponseStatus.BadRequest, $"You are already using the configuration profile \"{currentConfigurationProfile.Name}\" for {input.TargetSoftwareName} in cluster {cluster.Name}.");
                }

                // only allow changing the config profile if the new profile has the same version the current one
                // version represent the signatures and stuff in the profile, and in order to make sure that all Hosts have up-to-date signatures
                // we need to require that the new configuration profile has the same version as the current one.
                if (currentConfigurationProfile.Version != newConfigurationProfile.Version)
                {
                    // For example, a current profile at version 3 and a new one at version 4 stop
                    // here, even though both belong to the same tool.
                    _logger.LogWarning("Cannot change configuration profile to \"{NewProfileName} (version {NewVersion})\" for {TargetSoftware} because " +
                        "current profile is {CurrentProfileName} using a different version: ({CurrentVersion}), " +
                        "please update your current configuration profile to the latest version first to be able to switch.",
                        newConfigurationProfile.Name, newConfigurationProfile.Version,
                        input.TargetSoftwareName,
                        currentConfigurationProfile.Name, currentConfigurationProfile.Version);
                    return ServiceResponse<bool>.Fail(ResponseStatus.BadRequest, $"Cannot change configuration profile to \"{newConfigurationProfile.Name} (version {newConfigurationProfile.Version})\" for {input.TargetSoftwareName} because " +
                        $"current profile is {currentConfigurationProfile.Name} using a different version: ({currentConfigurationProfile.Version}), " +
                        $"please update your current configuration profile to the latest version first to be able to switch.");
                }

                _logger.LogDebug("Replacing configuration profile {CurrentProfileName} with {NewProfileName} in cluster {ClusterName}",
                    currentConfigurationProfile.Name, newConfigurationProfile.Name, cluster.Name);

                // remove the current configuration profile and add the new one to the cluster
                cluster.ConfigurationProfiles.Remove(currentConfigurationProfile);
                cluster.ConfigurationProfiles.Add(newConfigurationProfile);
                // The in-memory Remove and Add change the navigation, and the collection is also
                // flagged on the cluster's tracking entry so the change tracker treats it as
                // modified.
                _dbcontext.Entry<Cluster>(cluster).Collection(x => x.ConfigurationProfiles).IsModified = true;
                // The timestamp comes from the injected date-time provider. Its property is
                // flagged modified explicitly so the new value is included in the update.
                cluster.UpdatedAt = _dateTimeProvider.UtcNow;
                _dbcontext.Entry(cluster).Property(x => x.UpdatedAt).IsModified = true;

                _logger.LogDebug("Updating configuration profiles for all ConfGroups in cluster due to configuration profile change");
                // The names are joined before the call so both the log lines and the failure
                // message can list every group: groups "web" and "db" give "web,db".
                var confGroupsNames = string.Join(",", cluster.ConfGroups.Select(cg => cg.Name));
                // The service receives the loaded, tracked groups, the outgoing and incoming
                // profiles and the tool name. Its result decides whether the method continues.
                var responseChangeHostsConfiguration = await _confGroupService.ChangeConfGroupsConfigurationProfileAsync(cluster.ConfGroups,
                     currentConfigurationProfile, newConfigurationProfile, input.TargetSoftwareName, false);

                if (!responseChangeHostsConfiguration.Success)
                {
                    _logger.LogDebug("Failed to update configuration profile for ConfGroups {ConfGroupNames}: {Description}", confGroupsNames, responseChangeHostsConfiguration.ErrorSummary);
                    // This return happens before SaveChangesAsync, so the profile swap and
                    // timestamp above are not saved by this method. The service's own status code
                    // is passed through unchanged.
                    return ServiceResponse<bool>.Fail(responseChangeHostsConfiguration.StatusCode, "Failed to change configuration profile for configuration groups: " + confGroupsNames + ", error: " + responseChangeHostsConfiguration.ErrorSummary);
                }

                _logger.LogDebug("Successfully change configuration profile for ConfGroups {ConfGroupNames}", confGroupsNames);

                // mark all hosts in the cluster as needing config update
                var allHosts = cluster.ConfGroups.SelectMany(cg => cg.Hosts).ToList();
                // The hosts are collected from every group with SelectMany. A host that sits in
                // two groups is visited twice, which only sets the same flag again.
                _logger.LogDebug("Marking {HostCount} hosts as needing config update due to configuration profile change", allHosts.Count);
                foreach (var host in allHosts)
                {
                    host.NeedsConfigUpdate = true;
                    // Marking only this property as modified makes the host update write the flag
                    // without touching the host's other columns.
                    _dbcontext.Entry(host).Property(x => x.NeedsConfigUpdate).IsModified = true;
                }

                // A single save writes every change tracked in this context, including the profile
                // swap, the timestamp and the host flags.
                await _dbcontext.SaveChangesAsync();

                _logger.LogDebug("Exiting ChangeConfigurationProfileAsync successfully.");
                return ServiceResponse<bool>.Succeed(true);
            }
            catch (Exception ex)
            {
                // The full exception is logged at error level and again as text at debug level.
                // The caller gets only a generic BackendError message, with no exception details.
                _logger.LogError(ex, "Error in ChangeConfigurationProfileAsync: {Message}", ex.Message);
                _logger.LogDebug(ex.ToString());
                return ServiceResponse<bool>.Fail(ResponseStatus.BackendError, "Unexpected error encountered while changing configuration profile.");
            }
        }

        #endregion
    }
}
