/*
 * Upgrades one cluster's profile for one target software to a newer version of the same-named
 * profile, after a series of checks. The cluster is loaded tracked, with its profiles,
 * configuration groups, hosts, sets and attributes. Every later change is made on those tracked
 * entities and written by one SaveChangesAsync at the end. The checks run in a fixed order, and
 * the first failure returns a failed response before anything is saved. The group service is told
 * not to save, so its edits are written in that same save along with the profile swap, host flags
 * and cleared upgrade flag.
 */
using BrameRix.Data;
using BrameRix.Dtos.ClusterDtos;
using BrameRix.Helpers;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using BrameRix.Services.ConfGroupService;
using BrameRix.Services.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace BrameRix.Services.ClusterService;

/// <summary>
///     <inheritdoc cref="IClusterService"/>
/// </summary>
public partial class ClusterService : IClusterService
{
    /// <inheritdoc />
    public async Task<ServiceResponse<bool>> UpgradeConfigurationProfileAsync(
        long clusterId,
        UpgradeConfigurationProfileInputDto input
    )
    {
        // Any exception thrown below, including one from the final save, is caught at the end and
        // turned into a generic backend error.
        try
        {
            _logger.LogDebug(
                "Running UpgradeConfigurationProfileAsync with clusterId: {ClusterId} with input: {Input}",
                clusterId,
                Utils.GetDtoAsString(input, 500)
            );

            // Pull the full cluster model (no AsNoTracking)
            var cluster = await _dbcontext.Clusters
            .Include(c => c.ConfigurationProfiles)
            .Include(c => c.ConfGroups)
            .ThenInclude(cg => cg.Hosts)
            .Include(c => c.ConfGroups)
            .ThenInclude(cg => cg.ConfSets)
            .ThenInclude(cs => cs.ConfAttributes)
            .Where(c => c.Id == clusterId)
            .FirstOrDefaultAsync();

            // Only the id filter applies, so a missing cluster is the sole reason for a null here.
            if (cluster == null)
            {
                _logger.LogError("Cluster with id: {ClusterId} not found", clusterId);
                return ServiceResponse<bool>
                    .Fail(ResponseStatus.NotFound, "Cluster not found.");
            }

            // Find the target software
            var targetSoftware = cluster.TargetSoftwares.FirstOrDefault(ts =>
                ts.Name.ToLower() == input.TargetSoftwareName.ToLower());

            // The software is looked up in the cluster's own TargetSoftwares, not through an
            // Include, and matched case-insensitively, so "Foo" and "foo" are the same software.
            if (targetSoftware == null)
            {
                _logger.LogError(
                    "Target Software {TargetSoftwareName} not found in Cluster {ClusterName}",
                    input.TargetSoftwareName,
                    cluster.Name
                );
                return ServiceResponse<bool>.Fail(
                    ResponseStatus.NotFound,
                    $"Target Software {input.TargetSoftwareName} not found in Cluster {cluster.Name}."
                );
            }

            // Find the new configuration profile
            var newProfile = await _dbcontext.ConfigurationProfiles
                .FirstOrDefaultAsync(cp => cp.Id == input.TargetConfigurationProfileId);

            // The new profile is fetched by id alone and is not yet tied to this cluster; the next
            // check is what confines it to the requested software.
            if (newProfile == null)
            {
                _logger.LogError("Configuration Profile with id: {ProfileId} not found", input.TargetConfigurationProfileId);
                return ServiceResponse<bool>.Fail(
                    ResponseStatus.NotFound,
                    $"Configuration Profile with id: {input.TargetConfigurationProfileId} not found."
                );
            }

            // Verify the profile is for the correct target software
            if (newProfile.TargetSoftware.ToLower() != input.TargetSoftwareName.ToLower())
            {
                _logger.LogError(
                    "Configuration Profile {ProfileName} (id: {ProfileId}) is for {ProfileSoftware}, but target software is {TargetSoftware}",
                    newProfile.Name,
                    newProfile.Id,
                    newProfile.TargetSoftware,
                    input.TargetSoftwareName
                );
                return ServiceResponse<bool>.Fail(
                    ResponseStatus.BadRequest,
                    $"Configuration Profile {newProfile.Name} is for {newProfile.TargetSoftware}, but target software is {input.TargetSoftwareName}."
                );
            }

            // The current profile is the first of the cluster's profiles whose software matches
            // case-insensitively. A cluster that has the software but no such profile is treated
            // as inconsistent data, so it gets a backend error instead of NotFound.
            var currentProfile = cluster.ConfigurationProfiles.FirstOrDefault(cp => cp.TargetSoftware.ToLower() == input.TargetSoftwareName.ToLower());
            if (currentProfile == null)
            {
                _logger.LogError(
                   "No current configuration profile found for {TargetSoftware} in cluster {ClusterName}, " +
                   "This indicates data inconsistency and might be because corrupted database or bad migration, " +
                   "Please contact support@vendor.example for assistance.",
                   input.TargetSoftwareName,
                   cluster.Name
               );
                return ServiceResponse<bool>.Fail(
                    ResponseStatus.BackendError,
                    $"No current configuration profile found for {input.TargetSoftwareName} in cluster {cluster.Name}, " +
                    $"This indicates data inconsistency and might be because corrupted database or bad migration, " +
                    $"Please contact support@vendor.example for assistance."
                );
            }

            // Check if cluster is already using this profile
            if (currentProfile.Id == input.TargetConfigurationProfileId)
            {
                _logger.LogDebug(
                    "Configuration Profile {ProfileName} (id: {ProfileId}) is already associated with cluster {ClusterName} for {TargetSoftware}",
                    currentProfile.Name,
                    currentProfile.Id,
                    cluster.Name,
                    input.TargetSoftwareName
                );
                // This id comparison comes before the name and version checks, so a request for
                // the profile already in use gets its own message instead of a version error.
                return ServiceResponse<bool>.Fail(
                    ResponseStatus.BadRequest,
                    $"You are already using the configuration profile \"{currentProfile.Name}\" v{currentProfile.Version} for {input.TargetSoftwareName} in cluster {cluster.Name}."
                );
            }

            // Validate that both profiles have the same name (upgrade only allows version changes)
            if (currentProfile.Name != newProfile.Name)
            {
                _logger.LogWarning(
                    "Cannot upgrade configuration profile from \"{CurrentProfileName}\" to \"{TargetProfileName}\" for {TargetSoftware} because they are different configuration profiles. Use changeConfigurationProfile endpoint instead.",
                    currentProfile.Name,
                    newProfile.Name,
                    input.TargetSoftwareName
                );
                // The name check is case-sensitive and runs before version parsing, so only
                // versions of one named profile reach the comparison.
                return ServiceResponse<bool>.Fail(
                    ResponseStatus.BadRequest,
                    $"Cannot upgrade configuration profile from \"{currentProfile.Name}\" to \"{newProfile.Name}\" for {input.TargetSoftwareName} because they are different configuration profiles. Use changeConfigurationProfile endpoint instead."
                );
            }

            // Validate that target version is newer than current version
            Version currentVersion;
            Version targetVersion;
            // System.Version needs two to four numeric parts. "1" or "1.x" throws here and becomes
            // a BadRequest instead of reaching the outer catch.
            try
            {
                currentVersion = new Version(currentProfile.Version);
                targetVersion = new Version(newProfile.Version);
            }
            catch (Exception ex)
            {
                _logger.LogError(
                    ex,
                    "Invalid version format in configuration profiles. Current: {CurrentVersion}, Target: {TargetVersion}",
                    currentProfile.Version,
                    newProfile.Version
                );
                return ServiceResponse<bool>.Fail(
                    ResponseStatus.BadRequest,
                    $"Invalid version format in configuration profiles. Current: {currentProfile.Version}, Target: {newProfile.Version}"
                );
            }

            // Versions compare part by part as numbers, so 1.10 counts as newer than 1.9. An equal
            // version is rejected, and "1.2" counts as lower than "1.2.0", because a missing part
            // ranks below zero.
            if (targetVersion <= currentVersion)
            {
                _logger.LogWarning(
                    "Cannot upgrade configuration profile \"{ProfileName}\" from version {CurrentVersion} to version {TargetVersion} for {TargetSoftware} because the target version is not newer.",
                    currentProfile.Name,
                    currentProfile.Version,
                    newProfile.Version,
                    input.TargetSoftwareName
                );
                return ServiceResponse<bool>.Fail(
                    ResponseStatus.BadRequest,
                    $"Cannot upgrade configuration profile \"{currentProfile.Name}\" from version {currentProfile.Version} to version {newProfile.Version} for {input.TargetSoftwareName} because the target version is not newer."
                );
            }

            _logger.LogDebug(
                "Upgrading configuration profile {ProfileName} from version {CurrentVersion} to version {TargetVersion} in cluster {ClusterName}",
                currentProfile.Name,
                currentProfile.Version,
                newProfile.Version,
                cluster.Name
            );

            // Remove old profile from cluster and add new profile
            cluster.ConfigurationProfiles.Remove(currentProfile);
            // The old profile is only dropped from this cluster's collection. It is still passed
            // to the group service below as the profile being replaced.
            cluster.ConfigurationProfiles.Add(newProfile);
            // The collection is flagged as modified so the swap is written by the single save at
            // the end.
            _dbcontext.Entry(cluster).Collection(x => x.ConfigurationProfiles).IsModified = true;

            // Update cluster timestamp
            cluster.UpdatedAt = _dateTimeProvider.UtcNow;
            // The timestamp comes from the injected provider and is flagged explicitly, so it is
            // written in the same save.
            _dbcontext.Entry(cluster).Property(x => x.UpdatedAt).IsModified = true;

            _logger.LogDebug("Updating configuration profiles for all ConfGroups in cluster due to configuration profile upgrade");
            // The names are joined once so both the failure and success logs can list every group;
            // with no groups the string is empty.
            var confGroupsNames = string.Join(",", cluster.ConfGroups.Select(cg => cg.Name));
            
            // With saveChanges false, the group service's changes stay pending in this context.
            // The description is recorded with the group backups and names the old and new
            // versions.
            var confGroupsUpdateResult = await _confGroupService.ChangeConfGroupsConfigurationProfileAsync(
                confGroups: cluster.ConfGroups,
                oldConfigurationProfile: currentProfile,
                newConfigurationProfile: newProfile,
                targetSoftware: input.TargetSoftwareName,
                saveChangesToDb: false,
                notes: $"Configuration profile \"{currentProfile.Name}\" upgraded from version {currentProfile.Version} to version {newProfile.Version} for {input.TargetSoftwareName}"
            );

            // On failure the service's status code is passed through, and this method returns
            // before its SaveChangesAsync, so the profile swap, timestamp and flags set above are
            // not saved by it.
            if (!confGroupsUpdateResult.Success)
            {
                _logger.LogError(
                    "Failed to upgrade configuration profile for ConfGroups {ConfGroupNames}: {Description}",
                    confGroupsNames,
                    confGroupsUpdateResult.ErrorSummary
                );
                return ServiceResponse<bool>.Fail(
                    confGroupsUpdateResult.StatusCode,
                    $"Failed to upgrade configuration profile for configuration groups: {confGroupsNames}, error: {confGroupsUpdateResult.ErrorSummary}"
                );
            }

            _logger.LogDebug("Successfully upgraded configuration profile for ConfGroups {ConfGroupNames}", confGroupsNames);

            // Mark all host in the cluster as needing config update because of the new configuration profile
            var allHostsInCluster = cluster.ConfGroups.SelectMany(cg => cg.Hosts).ToList();
            _logger.LogDebug(
                "Marking {HostCount} hosts as needing config update due to configuration profile upgrade",
                allHostsInCluster.Count
            );
            // Hosts come from the groups loaded at the start. A host reached through more than one
            // group is simply set again.
            foreach (var host in allHostsInCluster)
            {
                host.NeedsConfigUpdate = true;

                // Only this one host property is flagged, so the refresh flag is all this step
                // adds to the update.
                _dbcontext.Entry(host).Property(x => x.NeedsConfigUpdate).IsModified = true;
            }

            // Clear the upgrade requirement for the target software
            _logger.LogDebug(
                "Clearing NeedsConfigurationProfileUpgrade flag for {TargetSoftwareName} in cluster {ClusterName}",
                input.TargetSoftwareName,
                cluster.Name
            );
            // The flag lives on an element inside the cluster's TargetSoftwares property, not on
            // its own tracked entity.
            targetSoftware.NeedsConfigurationProfileUpgrade = false;
            // TargetSoftwares is mapped as a property of the cluster, so the whole property is
            // flagged modified to make sure the changed element is written.
            _dbcontext.Entry(cluster).Property(x => x.TargetSoftwares).IsModified = true;

            // This one call commits the profile swap, timestamp, group changes, host flags and
            // cleared upgrade flag together. If it throws, the outer catch reports a backend
            // error.
            await _dbcontext.SaveChangesAsync();

            _logger.LogDebug("Exiting UpgradeConfigurationProfileAsync successfully.");
            return ServiceResponse<bool>.Succeed(true);
        }
        catch (Exception e)
        {
            // The message is logged at error level with the exception, and the full exception text
            // again at debug level. The caller only gets a fixed message, without exception
            // details.
            _logger.LogError(e, "Error in UpgradeConfigurationProfileAsync: {Message}", e.Message);
            _logger.LogDebug(e.ToString());
            return ServiceResponse<bool>.Fail(
                ResponseStatus.BackendError,
                "Unexpected error encountered while upgrading configuration profile."
            );
        }
    }
}
