/*
 * Upgrades the configuration profile that a cluster uses for one of its target software to a newer
 * version of the same-named profile. The method loads the cluster with its profiles and
 * configuration groups, including the groups' hosts and configuration sets. It then runs a chain
 * of checks, each of which can return a failed ServiceResponse. If all pass, it swaps the profile
 * on the cluster and has the conf group service move the groups to the new profile without saving.
 * It then flags every host for a config update and clears the software's upgrade flag, committing
 * everything with one SaveChangesAsync at the end.
 */
using Microsoft.Extensions.Logging;
using BrameRix.Data;
using BrameRix.Dtos.ClusterDtos;
using BrameRix.Dtos.ConfigurationEventDtos;
using BrameRix.Dtos.HostDtos;
using BrameRix.Dtos.SystemLogDtos;
using BrameRix.Dtos.TargetSoftwareDtos;
using BrameRix.Helpers;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using BrameRix.Services.ConfGroupService;
using BrameRix.Services.TargetSoftwareService;
using BrameRix.Services.ConfigurationEventService;
using BrameRix.Services.HostService;
using BrameRix.Services.AssetService;
using BrameRix.Services.SystemLogService;
using BrameRix.Services.ConfigurationProfileService;
using BrameRix.Services.NotificationService;
using BrameRix.Services.CveService;
using Microsoft.EntityFrameworkCore;
using System.Security.Cryptography;
using System.Text.Json;
using static BrameRix.Dtos.AppDto;
using static BrameRix.Helpers.Constants;
using BrameRix.Dtos.NetworkFirewallDtos;
using Amazon.NetworkFirewall.Model;


namespace BrameRix.Services.ClusterService;

public partial class ClusterService
{
    // For implementation of other partial classes, refer to ClusterService.*.cs
    public async Task<ServiceResponse<bool>> UpgradeConfigurationProfileAsync(long clusterId, UpgradeConfigurationProfileInputDto input)
    {
        // Exceptions from the queries, the conf group service or the final save all land in the
        // catch at the end, so the caller gets a ServiceResponse instead of a thrown error.
        try
        {
            _logger.LogDebug(
                "Running UpgradeConfigurationProfileAsync with clusterId: {ClusterId} with input: {Input}",
                clusterId, Utils.GetDtoAsString(input));

            // Get the updated cluster with all necessary relationships
            Cluster? cluster = await _dbcontext.Clusters
                .Where(c => c.Id == clusterId)
                .Include(c => c.ConfigurationProfiles)
                .Include(c => c.ConfGroups)
                    .ThenInclude(cg => cg.Hosts)
                .Include(c => c.ConfGroups)
                    .ThenInclude(cg => cg.ConfSets)
                        .ThenInclude(cs => cs.ConfAttributes)
                .FirstOrDefaultAsync();

            // The cluster lookup comes first, so an unknown id yields NotFound before any field of
            // the input is examined.
            if (cluster == null)
            {
                _logger.LogError("Cluster with id: {ClusterId} not found", clusterId);
                return new ServiceResponse<bool>(false, ResponseStatus.NotFound, "Cluster not found.");
            }

            // Find the target software that needs configuration profile upgrade
            TargetSoftware? targetSoftware = cluster.TargetSoftwares.FirstOrDefault(ts => ts.Name.ToLower() == input.TargetSoftwareName.ToLower());
            // This match, like the later software-name checks, lowers both sides, so "Nginx" and
            // "nginx" are treated as equal. A software name not listed on the cluster gives
            // NotFound.
            if (targetSoftware == null)
            {
                _logger.LogError("Target Software {TargetSoftwareName} not found in Cluster {ClusterName}",
                    input.TargetSoftwareName, cluster.Name);
                return new ServiceResponse<bool>(false, ResponseStatus.NotFound,
                    $"Target Software {input.TargetSoftwareName} not found in Cluster {cluster.Name}.");
            }

            // Get the target configuration profile
            ConfigurationProfile? targetConfigurationProfile = await _dbcontext.ConfigurationProfiles
                .FirstOrDefaultAsync(cp => cp.Id == input.TargetConfigurationProfileId);
            // The target profile is searched among all configuration profiles, not only those
            // linked to this cluster, and an unknown id gives NotFound.
            if (targetConfigurationProfile == null)
            {
                _logger.LogError("Configuration Profile with id: {ProfileId} not found",
                    input.TargetConfigurationProfileId);
                return new ServiceResponse<bool>(false, ResponseStatus.NotFound,
                    $"Configuration Profile with id: {input.TargetConfigurationProfileId} not found.");
            }

            // Validate that the target configuration profile is for the correct software
            if (targetConfigurationProfile.TargetSoftware.ToLower() != input.TargetSoftwareName.ToLower())
            {
                // A profile that exists but belongs to a different software is bad input and is
                // answered with BadRequest rather than NotFound.
                _logger.LogError(
                    "Configuration Profile {ProfileName} (id: {ProfileId}) is for {ProfileSoftware}, but target software is {TargetSoftware}",
                    targetConfigurationProfile.Name, targetConfigurationProfile.Id,
                    targetConfigurationProfile.TargetSoftware, input.TargetSoftwareName);
                return new ServiceResponse<bool>(false, ResponseStatus.BadRequest,
                    $"Configuration Profile {targetConfigurationProfile.Name} is for {targetConfigurationProfile.TargetSoftware}, but target software is {input.TargetSoftwareName}.");
            }

            // Find the current configuration profile for this target software in the cluster
            ConfigurationProfile? currentConfigurationProfile = cluster.ConfigurationProfiles
                .FirstOrDefault(cp => cp.TargetSoftware.ToLower() == input.TargetSoftwareName.ToLower());

            // A software listed on the cluster is expected to have a linked profile with the same
            // software name. When none is linked, the request is answered with BackendError rather
            // than BadRequest.
            if (currentConfigurationProfile == null)
            {
                _logger.LogError(
                    "No current configuration profile found for {TargetSoftware} in cluster {ClusterName}, This indicates data inconsistency and might be because corrupted database or bad migration, Please contact support@vendor.example for assistance.",
                    input.TargetSoftwareName, cluster.Name);
                return new ServiceResponse<bool>(false, ResponseStatus.BackendError,
                    $"No current configuration profile found for {input.TargetSoftwareName} in cluster {cluster.Name}, " +
                    "This indicates data inconsistency and might be because corrupted database or bad migration, Please contact support@vendor.example for assistance.");
            }

            // Check if already using the target configuration profile
            if (currentConfigurationProfile.Id == input.TargetConfigurationProfileId)
            {
                _logger.LogDebug(
                    "Configuration Profile {ProfileName} (id: {ProfileId}) is already associated with cluster {ClusterName} for {TargetSoftware}",
                    currentConfigurationProfile.Name, currentConfigurationProfile.Id, cluster.Name, input.TargetSoftwareName);
                // Asking for the profile already in use is rejected as BadRequest, and the message
                // shows the current name and version.
                return new ServiceResponse<bool>(false, ResponseStatus.BadRequest,
                    $"You are already using the configuration profile \"{currentConfigurationProfile.Name}\" v{currentConfigurationProfile.Version} for {input.TargetSoftwareName} in cluster {cluster.Name}.");
            }

            // Check that both are versions of the same configuration profile
            if (currentConfigurationProfile.Name != targetConfigurationProfile.Name)
            {
                // Upgrades are allowed only between versions of one profile, matched by exact,
                // case-sensitive Name. Moving to a differently named profile is refused and
                // pointed to the change endpoint named in the message.
                _logger.LogWarning(
                    "Cannot upgrade configuration profile from \"{CurrentProfileName}\" to \"{TargetProfileName}\" for {TargetSoftware} because they are different configuration profiles. Use changeConfigurationProfile endpoint instead.",
                    currentConfigurationProfile.Name, targetConfigurationProfile.Name, input.TargetSoftwareName);
                return new ServiceResponse<bool>(false, ResponseStatus.BadRequest,
                    $"Cannot upgrade configuration profile from \"{currentConfigurationProfile.Name}\" to \"{targetConfigurationProfile.Name}\" for {input.TargetSoftwareName} because they are different configuration profiles. Use changeConfigurationProfile endpoint instead.");
            }

            // Check if target profile is actually newer (upgrade vs downgrade)
            Version currentVersion;
            Version targetVersion;
            // System.Version needs two to four numeric parts, so a value such as "3" or "2.x"
            // throws here. That case is answered with BadRequest instead of reaching the outer
            // catch.
            try
            {
                currentVersion = new Version(currentConfigurationProfile.Version);
                targetVersion = new Version(targetConfigurationProfile.Version);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, 
                    "Invalid version format in configuration profiles. Current: {CurrentVersion}, Target: {TargetVersion}",
                    currentConfigurationProfile.Version, targetConfigurationProfile.Version);
                return new ServiceResponse<bool>(false, ResponseStatus.BadRequest,
                    "Invalid version format in configuration profiles. Current: " + currentConfigurationProfile.Version + 
                    ", Target: " + targetConfigurationProfile.Version);
            }
            
            // Parts compare numerically, so "1.10" counts as newer than "1.2", the opposite of a
            // string compare. An equal or lower target is refused. "1.2.0" is newer than "1.2"
            // because an absent build part counts as -1.
            if (targetVersion <= currentVersion)
            {
                _logger.LogWarning(
                    "Cannot upgrade configuration profile \"{ProfileName}\" from version {CurrentVersion} to version {TargetVersion} for {TargetSoftware} because the target version is not newer.",
                    currentConfigurationProfile.Name, currentConfigurationProfile.Version, targetConfigurationProfile.Version, input.TargetSoftwareName);
                return new ServiceResponse<bool>(false, ResponseStatus.BadRequest,
                    $"Cannot upgrade configuration profile \"{currentConfigurationProfile.Name}\" from version {currentConfigurationProfile.Version} to version {targetConfigurationProfile.Version} for {input.TargetSoftwareName} because the target version is not newer.");
            }

            _logger.LogDebug(
                "Upgrading configuration profile {ProfileName} from version {CurrentVersion} to version {TargetVersion} in cluster {ClusterName}",
                currentConfigurationProfile.Name, currentConfigurationProfile.Version, targetConfigurationProfile.Version, cluster.Name);

            // Remove the old configuration profile and add the new one
            cluster.ConfigurationProfiles.Remove(currentConfigurationProfile);
            // The swap only changes the in-memory collection; marking the collection modified
            // makes the context include the new link in the save at the end.
            cluster.ConfigurationProfiles.Add(targetConfigurationProfile);
            _dbcontext.Entry(cluster).Collection(x => x.ConfigurationProfiles).IsModified = true;

            // Update all ConfGroups that are using the old configuration profile to use the new one
            _logger.LogDebug("Updating configuration profiles for all ConfGroups in cluster due to configuration profile upgrade");
            // The group names are joined once, before the call, so both the failure log and the
            // success log can use them.
            string confGroupsNames = string.Join(",", cluster.ConfGroups.Select(cg => cg.Name));
            
            // The service receives every group in the cluster, the old and new profiles, the
            // software name and a description of the upgrade. The false argument stops it from
            // saving, so its changes join the single save below.
            ServiceResponse<bool> response = await _confGroupService.ChangeConfGroupsConfigurationProfileAsync(
                cluster.ConfGroups, 
                currentConfigurationProfile, 
                targetConfigurationProfile, 
                input.TargetSoftwareName, 
                false, // Don't save to DB yet, we'll do it at the end
                $"Configuration profile \"{currentConfigurationProfile.Name}\" upgraded from version {currentConfigurationProfile.Version} to version {targetConfigurationProfile.Version} for {input.TargetSoftwareName}"
            );
            
            // On failure the service's status code is passed through with its description. The
            // return comes before SaveChangesAsync, so this method saves none of the upgrade.
            if (!response.Success)
            {
                _logger.LogError("Failed to upgrade configuration profile for ConfGroups {ConfGroupNames}: {Description}", 
                    confGroupsNames, response.Description);
                return new ServiceResponse<bool>(false, response.StatusCode,
                    $"Failed to upgrade configuration profile for configuration groups: {confGroupsNames}, " +
                    $"error: {response.Description}");
            }
            
            _logger.LogDebug("Successfully upgraded configuration profile for ConfGroups {ConfGroupNames}", confGroupsNames);

            // Mark all hosts as needing configuration update since the configuration profile changed
            List<Host> allHosts = cluster.ConfGroups.SelectMany(cg => cg.Hosts).ToList();
            _logger.LogDebug("Marking {HostCount} hosts as needing config update due to configuration profile upgrade", 
                allHosts.Count);
            // Hosts are gathered from every group in the cluster, and each one's NeedsConfigUpdate
            // property is marked modified so the final save writes the new value.
            foreach (Host host in allHosts)
            {
                host.NeedsConfigUpdate = true;
                _dbcontext.Entry(host).Property(x => x.NeedsConfigUpdate).IsModified = true;
            }

            // Clear the NeedsConfigurationProfileUpgrade flag
            _logger.LogDebug("Clearing NeedsConfigurationProfileUpgrade flag for {TargetSoftwareName} in cluster {ClusterName}",
                input.TargetSoftwareName, cluster.Name);
            // TargetSoftwares is marked as a property of the cluster, so the whole value is
            // flagged modified. The save then writes the cleared NeedsConfigurationProfileUpgrade
            // together with it.
            targetSoftware.NeedsConfigurationProfileUpgrade = false;
            _dbcontext.Entry(cluster).Property(x => x.TargetSoftwares).IsModified = true;

            // Save all changes to the database
            await _dbcontext.SaveChangesAsync();

            _logger.LogDebug(
                "Exiting UpgradeConfigurationProfileAsync successfully.");
            // The message reads the version strings of both profile objects, which the swap moved
            // between collections but did not change.
            return new ServiceResponse<bool>(true, ResponseStatus.Ok,
                $"Successfully upgraded configuration profile \"{currentConfigurationProfile.Name}\" from version {currentConfigurationProfile.Version} to version {targetConfigurationProfile.Version} for {input.TargetSoftwareName} in cluster {cluster.Name}.");
        }
        catch (Exception ex)
        {
            // The caller receives only a generic message. The exception is logged with its message
            // at error level and again in full at debug level.
            _logger.LogError(ex,
                "Error in UpgradeConfigurationProfileAsync: {Message}", ex.Message);
            _logger.LogDebug(ex.ToString());
            return new ServiceResponse<bool>(false,
                ResponseStatus.BackendError,
                "Unexpected error encountered while upgrading configuration profile.");
        }
    }
}
