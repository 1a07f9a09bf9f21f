/*
 * Installs a piece of target software on every host of a cluster and records it, together with its
 * configuration profile, only when every host reports success. AddTargetSoftwareAsync loads the
 * cluster graph, validates the request against the cluster, the chosen profile and the
 * repository's package list, and then installs one config group at a time. Each group gets
 * settings computed with the new profile included and any older profile for the same software
 * excluded. After a fully successful run it adds the software, writes new Config Sets, swaps the
 * cluster's profile links and flags hosts for a config update. All of this is saved by one
 * SaveChangesAsync call at the end.
 */
using System.Linq.Expressions;
using System.Security.Claims;
using BrameRix.Dtos.ClusterDtos;
using BrameRix.Dtos.HostDtos;
using BrameRix.Dtos.ModelsDtos;
using BrameRix.Helpers;
using BrameRix.Infrastructure.Extensions.DtoMapping;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using BrameRix.Services.UserActivityService;
using Microsoft.EntityFrameworkCore;
using Swashbuckle.AspNetCore.Filters;

namespace BrameRix.Services.ClusterService
{
    public partial class ClusterService : IClusterService
    {
        /// <summary>
        /// Each validation or install failure returns early with a failed response and skips the
        /// final SaveChangesAsync. Only install-stage failures carry the per-host output.
        /// </summary>
        public async Task<ServiceResponse<ClusterTaskOutputDto>> AddTargetSoftwareAsync(long clusterId, AddTargetSoftwareInputDto input)
        {
            _logger.LogDebug("Running AddTargetSoftwareAsync with clusterId: {ClusterId} with input: {Input}", clusterId, Utils.GetDtoAsString(input));
            // Any exception, including ones thrown by the queries or by SingleOrDefault below,
            // ends in the catch block with a generic BackendError and no host output.
            try
            {
                // AsSplitQuery makes EF Core load each included collection in its own SQL query
                // rather than one large join. Hosts with their service instances, Config Sets with
                // their attributes and the cluster's profiles are all read later in this method
                // without further loading.
                var cluster = await _dbcontext.Clusters.Where(c => c.Id == clusterId)
                                                        .AsSplitQuery()
                                                        .Include(c => c.ConfGroups)
                                                        .ThenInclude(cg => cg.Hosts)
                                                        .ThenInclude(h => h.ServicesInstances)
                                                        .Include(c => c.ConfGroups)
                                                        .ThenInclude(cg => cg.ConfSets)
                                                        .ThenInclude(cs => cs.ConfAttributes)
                                                        .Include(c => c.ConfigurationProfiles)
                                                        .FirstOrDefaultAsync();

                if (cluster == null)
                {
                    _logger.LogError("Cluster with id: {ClusterId} not found", clusterId);
                    return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.NotFound, "Cluster not found.");
                }

                // Flattens hosts across all config groups. This list drives both the per-group
                // installs and the final NeedsConfigUpdate flagging.
                var dbHosts = cluster.ConfGroups.SelectMany(cg => cg.Hosts).ToList();
                if (dbHosts.Count == 0)
                {
                    _logger.LogError("Cluster with id: {ClusterId} has no hosts", clusterId);
                    return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.NotFound, $"Cluster with id: {clusterId} has no hosts");
                }

                // Duplicate check is case-insensitive, so "Kafka" and "kafka" count as the same
                // software.
                TargetSoftware? targetSoftware = cluster.TargetSoftwares
                                                        .FirstOrDefault(ts => ts.Name.ToLower() == input.Name.ToLower());
                if (targetSoftware != null)
                {
                    _logger.LogError("Target Software {TargetSoftwareName} already exists in Cluster {ClusterName}", input.Name, cluster.Name);
                    return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BadRequest, $"Target Software {input.Name} already exists in Cluster {cluster.Name}.");
                }

                // The profile is looked up by id only. Its Name and Version come from the
                // database, not from the input DTO.
                var configurationProfile = await _dbcontext.ConfigurationProfiles.Where(cp => cp.Id == input.ConfigurationProfile.Id)
                                                                                .FirstOrDefaultAsync();

                if (configurationProfile == null)
                {
                    _logger.LogError("Configuration Profile with id: {ProfileId} not found", input.ConfigurationProfile.Id);
                    return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.NotFound, $"Configuration Profile with id: {input.ConfigurationProfile.Id} not found.");
                }

                // The chosen profile must be written for the same software as the request,
                // compared case-insensitively.
                if (configurationProfile.TargetSoftware.ToLower() != input.Name.ToLower())
                {
                    _logger.LogError("Configuration Profile {ProfileName} (id: {ProfileId}) is for {ProfileSoftware}, but target software is {Software}", configurationProfile.Name, configurationProfile.Id, configurationProfile.TargetSoftware, input.Name);
                    return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BadRequest, $"Configuration Profile {configurationProfile.Name} is for {configurationProfile.TargetSoftware}, but target software is {input.Name}.");
                }

                // The stored name comes from SupportedSoftware.Normalize when it returns a value,
                // otherwise from the raw input name.
                targetSoftware = new TargetSoftware() 
                {
                    Name = SupportedSoftware.Normalize(input.Name) ?? input.Name,
                    MajorVersion = input.MajorVersion,
                    Version = input.Version,
                    Type = input.Type,
                    Repository = input.Repository
                };

                // Only the BuiltIn and UserCustom repositories are checked against the known
                // package list. Any other repository type keeps the version exactly as given.
                if (targetSoftware.Repository == RepositoryType.BuiltIn || targetSoftware.Repository == RepositoryType.UserCustom)
                {
                    var availableVersionsResult = GetTargetSoftwaresPackagesOptions();
                    if (!availableVersionsResult.Success)
                    {
                        _logger.LogError("Failed to get available versions for {TargetSoftwareName}", input.Name);
                        return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BackendError, "Failed to get available versions for " + input.Name);
                    }

                    // A package matches when name and repository agree and either its version
                    // string equals the input exactly, or the input contains ".x". In that case
                    // the package version must equal the prefix or start with the prefix plus a
                    // dot. Example: input "3.x" gives prefix "3", which matches "3" and "3.4.1"
                    // but not "30.1".
                    var validPackages = availableVersionsResult.Data!.Packages.Where(p => p.SoftwareName.ToLower() == input.Name.ToLower() && p.Repository == targetSoftware.Repository && (p.Version.ToString() == input.Version || (input.Version.Contains(".x") && (p.Version.ToString() == input.Version.Replace(".x", "") || p.Version.ToString().StartsWith(input.Version.Replace(".x", "") + ".")))))
                            .ToList();

                    var repositoryName = targetSoftware.Repository == RepositoryType.BuiltIn ? "Built-In" : "User Custom";
                    if (validPackages.Count == 0)
                    {
                        _logger.LogError("No available versions for {TargetSoftwareName} matching {NewVer} in the {RepositoryName} repository", input.Name, input.Version, repositoryName);
                        return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BadRequest, $"No Package found for {input.Name} matching {input.Version} version in the repository, please make sure you have configured the {repositoryName} repository correctly");
                    }

                    _logger.LogDebug("Available versions for {TargetSoftwareName} in the {RepositoryName} repository: {Versions}", input.Name, repositoryName, string.Join(", ", validPackages.Select(p => p.Version)));

                    // A wildcard at the end of the version is resolved to the highest matching
                    // package version. Example: with "3.4.1" and "3.10.0" both matching "3.x", the
                    // one that sorts highest by the package Version value wins.
                    if (input.Version.EndsWith(".x"))
                    {
                        var passedVerValue = input.Version;
                        targetSoftware.Version = validPackages.OrderByDescending(p => p.Version).First().Version.ToString();

                        _logger.LogDebug("User passed {PassedVerValue}, setting the version to latest version: {NewTargetSoftwareVersion}", passedVerValue, targetSoftware.Version);
                    }
                }

                _logger.LogDebug("Installing {TargetSoftwareName} version {Version} on all hosts in cluster: {ClusterName}", targetSoftware.Name, targetSoftware.Version, cluster.Name);

                // Collects per-host results across all config groups. Early failure returns hand
                // back whatever has been gathered so far.
                ClusterTaskOutputDto output = new ClusterTaskOutputDto()
                {
                    HostsStatus = new List<ClusterHostStatus>()
                };

                // These two lists tell the conf-group service which profiles to add to or drop
                // from the inherited settings. The same lists are reused later for the new Config
                // Sets and the cluster's profile links.
                var additionalConfigurationProfilesToInclude = new List<BrameRix.Models.ConfigurationProfile>();
                var configurationProfilesToExclude = new List<BrameRix.Models.ConfigurationProfile>();

                // SingleOrDefault assumes at most one linked profile per target software. If more
                // than one matches, it throws and the catch block handles it.
                var existingProfileForSameTargetSoftware = cluster.ConfigurationProfiles.SingleOrDefault(cp => cp.TargetSoftware.ToLower() == configurationProfile.TargetSoftware.ToLower());
                if (existingProfileForSameTargetSoftware != null)
                {
                    _logger.LogDebug("Existing Configuration Profile {ProfileName} (id: {ProfileId}, version {Version}) for {TargetSoftwareName} is already associated with cluster {ClusterName}", existingProfileForSameTargetSoftware.Name, existingProfileForSameTargetSoftware.Id, existingProfileForSameTargetSoftware.Version, targetSoftware.Name, cluster.Name);

                    // The same name and version means the profile is already in effect, so both
                    // lists stay empty for it.
                    if (existingProfileForSameTargetSoftware.Name == configurationProfile.Name && existingProfileForSameTargetSoftware.Version == configurationProfile.Version)
                    {
                        _logger.LogDebug("Configuration Profile {ProfileName} (id: {ProfileId}, version {Version}) is already associated withcluster {ClusterName}, no need to include or exclude it from configuration settings generation", existingProfileForSameTargetSoftware.Name, existingProfileForSameTargetSoftware.Id, existingProfileForSameTargetSoftware.Version, cluster.Name);
                    }
                    else if (existingProfileForSameTargetSoftware.Name == configurationProfile.Name && existingProfileForSameTargetSoftware.Version != configurationProfile.Version)
                    {
                        _logger.LogDebug("Excluding existing Configuration Profile {ProfileName} (id: {ProfileId}, version {Version}) from cluster {ClusterName} to avoid conflicts and including the new profile {NewProfileName} (id: {NewProfileId}, version {NewVersion})", existingProfileForSameTargetSoftware.Name, existingProfileForSameTargetSoftware.Id, existingProfileForSameTargetSoftware.Version, cluster.Name, configurationProfile.Name, configurationProfile.Id, configurationProfile.Version);
                        configurationProfilesToExclude.Add(existingProfileForSameTargetSoftware);
                        additionalConfigurationProfilesToInclude.Add(configurationProfile);
                    }
                    else
                    {
                        _logger.LogDebug("Including new Configuration Profile {NewProfileName} (id: {NewProfileId}, version {NewVersion}) and excluding existing Configuration Profile {ProfileName} (id: {ProfileId}, version {Version}) from cluster {ClusterName} to avoid conflicts", configurationProfile.Name, configurationProfile.Id, configurationProfile.Version, existingProfileForSameTargetSoftware.Name, existingProfileForSameTargetSoftware.Id, existingProfileForSameTargetSoftware.Version, cluster.Name);
                        configurationProfilesToExclude.Add(existingProfileForSameTargetSoftware);
                        additionalConfigurationProfilesToInclude.Add(configurationProfile);
                    }
                }
                else
                {
                    _logger.LogDebug("No existing Configuration Profile for {TargetSoftwareName} is associated with cluster {ClusterName}", targetSoftware.Name, cluster.Name);
                    additionalConfigurationProfilesToInclude.Add(configurationProfile);
                }

                _logger.LogDebug("Running target software installation one config group per time since their settings can differ.");
                // Groups are processed in ascending Id order. Distinct works on the group
                // instances attached to the loaded hosts.
                var configGroupsToProcess = dbHosts.Select(h => h.ConfGroup).Distinct().OrderBy(cg => cg.Id).ToList();
                foreach (var configGroup in configGroupsToProcess)
                {
                    _logger.LogDebug("Working on config group {Name}", configGroup.Name);
                    var cgHostsToUpdate = dbHosts.Where(h => h.ConfGroup.Id == configGroup.Id).ToList();

                    _logger.LogDebug("{HostsToUpdate} hosts need target software installation in this config group: {Fqdns}", cgHostsToUpdate.Count, string.Join(", ", cgHostsToUpdate.Select(x => x.FQDN)));
                    _logger.LogDebug("Getting target software configuration settings for {TargetSoftwareName} with configuration profile {ProfileName} for config group {ConfigGroupName}", targetSoftware.Name, configurationProfile.Name, configGroup.Name);
                    // Settings are resolved per group because inheritance and host-specific values
                    // differ between groups. Item1 of the result is what the installer receives.
                    var targetSoftwareConfigSettings = await _confGroupService.GetConfGroupLatestInheritedConfAttributesWithHostSpecificSettingsAsync(configGroup.Id, cgHostsToUpdate.ToInputDto(), null, additionalConfigurationProfilesToInclude, configurationProfilesToExclude);
                    if (!targetSoftwareConfigSettings.Success)
                    {
                        _logger.LogError("Failed to get target software configuration settings for config group {Name}: {Description}", configGroup.Name, targetSoftwareConfigSettings.Description);
                        // When settings cannot be resolved, every host of this group is marked
                        // failed with the service's description. Groups after this one are never
                        // attempted.
                        cgHostsToUpdate?.ForEach(h =>
                        {
                            output.HostsStatus.Add(new ClusterHostStatus()
                            {
                                Success = false,
                                FQDN = h.FQDN,
                                Description = targetSoftwareConfigSettings.Description
                            });
                        });

                        return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BackendError, "Failed to get target software configuration settings for config group " + configGroup.Name + ": " + targetSoftwareConfigSettings.Description, output);
                    }

                    _logger.LogDebug("Installing {TargetSoftwareName} version {Version} on hosts in config group {ConfigGroupName}: {Fqdns}", targetSoftware.Name, targetSoftware.Version, configGroup.Name, string.Join(", ", cgHostsToUpdate.Select(h => h.FQDN)));
                    // The installer receives the whole cluster, only this group's hosts, the
                    // still-unsaved TargetSoftware entity and the resolved settings.
                    var installResults = await _ansiblePlaybookService.InstallTargetSoftwareToHostsAsync(cluster, cgHostsToUpdate, targetSoftware, targetSoftwareConfigSettings.Data!.Item1);
                    if (!installResults.Success)
                    {
                        _logger.LogError("Failed to install {TargetSoftwareName} on hosts in config group {ConfigGroupName}: {Description}", targetSoftware.Name, configGroup.Name, installResults.Description);
                        // An overall install failure marks every host in the group failed and
                        // stops processing. Hosts from earlier groups keep their already-reported
                        // statuses in output.
                        cgHostsToUpdate.ForEach(h =>
                        {
                            _logger.LogError("Installation failed for host {FQDN}: {Description}", h.FQDN, installResults.Description);
                            output.HostsStatus.Add(new ClusterHostStatus()
                            {
                                Success = false,
                                FQDN = h.FQDN,
                                Description = installResults.Description
                            });
                        });

                        return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BackendError, $"Failed to install {targetSoftware.Name} on hosts in config group {configGroup.Name}: {installResults.Description}", output);
                    }

                    _logger.LogDebug("Successfully installed {TargetSoftwareName} on hosts in config group {ConfigGroupName}", targetSoftware.Name, configGroup.Name);
                    // A successful call can still carry individual host failures. These are
                    // collected here and caught by the check after the loop.
                    if (installResults.Data?.HostsStatus != null)
                    {
                        output.HostsStatus.AddRange(installResults.Data.HostsStatus);
                    }
                }

                _logger.LogDebug("All installations completed. Checking for any failures before persisting to database.");
                // A single failed host anywhere blocks all database changes. The software and
                // profile are not recorded, and the response still carries the full host list.
                if (output.GetFailedHosts().Any())
                {
                    _logger.LogError("Some installations failed. Not persisting target software and configuration profile to database.");
                    return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BackendError, "Installation failed on some hosts. Target software " + targetSoftware.Name + " was not added to cluster.", output);
                }

                // The entity is attached to the tracked cluster here but is only written by the
                // SaveChangesAsync call below.
                cluster.TargetSoftwares.Add(targetSoftware);

                // Only save the configuration profile if installation succeeded on all hosts
                _logger.LogDebug("Associating user-selected Configuration Profile {ProfileName} (id: {ProfileId}, version {Version}) with cluster {ClusterName}", configurationProfile.Name, configurationProfile.Id, configurationProfile.Version, cluster.Name);
                // Mirrors the first branch of the earlier profile comparison: when the chosen
                // profile is already linked, no new Config Set or profile swap is needed.
                if (existingProfileForSameTargetSoftware != null && existingProfileForSameTargetSoftware.Name == configurationProfile.Name && existingProfileForSameTargetSoftware.Version == configurationProfile.Version)
                {
                    _logger.LogDebug("Configuration Profile {ProfileName} (id: {ProfileId}, version {Version}) is already associated withcluster {ClusterName}, no need to create a new Config Set", existingProfileForSameTargetSoftware.Name, existingProfileForSameTargetSoftware.Id, existingProfileForSameTargetSoftware.Version, cluster.Name);
                }
                else
                {
                    // The group named "Default" always receives a new Config Set built from the
                    // include and exclude lists.
                    var defaultConfigGroup = cluster.ConfGroups.SingleOrDefault(cg => cg.Name == "Default");
                    var confGroupCreateTask = await _confGroupService.CreateNewConfSetAsync(defaultConfigGroup!, "Added " + targetSoftware.Name + " to the cluster.", additionalConfigurationProfilesToInclude, configurationProfilesToExclude);
                    if (!confGroupCreateTask.Success)
                    {
                        _logger.LogError("Failed to create new Config Set in Default Config Group: {Description}", confGroupCreateTask.Description);
                        return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BackendError, "Failed to create new Config Set in Default Config Group: " + confGroupCreateTask.Description, output);
                    }

                    // Custom groups get a new Config Set only when their latest set is non-empty.
                    // When exclusions exist, that set must also contain an attribute from an
                    // excluded profile.
                    var customConfigGroups = cluster.ConfGroups.Where(cg => cg.Name != "Default").ToList();
                    foreach (var customConfigGroup in customConfigGroups)
                    {
                        _logger.LogDebug("Updating Config Sets in custom Config Group {ConfigGroupName} to include/exclude specified configuration profiles", customConfigGroup.Name);
                        // The latest set is the one with the highest Version. It is read from the
                        // Config Sets loaded with the cluster at the start.
                        var latestEffectiveConfSet = customConfigGroup.ConfSets.OrderByDescending(cs => cs.Version).FirstOrDefault();
                        // A custom group with no Config Sets at all ends the whole operation as a
                        // backend error, and SaveChangesAsync is skipped.
                        if (latestEffectiveConfSet == null)
                        {
                            _logger.LogDebug("Custom Config Group {ConfigGroupName} has no Config Sets, cannot update it to include/exclude specified configuration profiles", customConfigGroup.Name);
                            return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BackendError, "Custom Configuration Group " + customConfigGroup.Name + " has no Configuration versions, this indicated data inconsistency or corruption, please contact support@helpdesk.example for assistance.", output);
                        }

                        // An empty latest set holds no profile attributes, so nothing in it needs
                        // replacing.
                        if (latestEffectiveConfSet.ConfAttributes.Count == 0)
                        {
                            _logger.LogDebug("Latest Config Set in Config Group {ConfigGroupName} is empty, no need to update it.", customConfigGroup.Name);
                            continue;
                        }

                        // When the exclusion list is empty, every custom group with a non-empty
                        // latest set gets a new Config Set.
                        if (configurationProfilesToExclude != null && configurationProfilesToExclude.Count > 0)
                        {
                            // Skip custom configuration groups that do not contain any of the configuration profiles to exclude
                            if (!latestEffectiveConfSet.ConfAttributes.Any(ca => configurationProfilesToExclude.Any(cpe => ca.ConfigurationProfile.Id == cpe.Id)))
                            {
                                _logger.LogDebug("Latest Config Set in Config Group {ConfigGroupName} does not include any of the configuration profiles to exclude, no need to update it.", customConfigGroup.Name);
                                continue;
                            }
                        }

                        // A failure here returns before SaveChangesAsync, so the cluster's
                        // TargetSoftwares and profile links are not saved.
                        var confSetUpdateResult = await _confGroupService.CreateNewConfSetAsync(customConfigGroup, "Added " + targetSoftware.Name + " to the cluster.", additionalConfigurationProfilesToInclude, configurationProfilesToExclude);
                        if (!confSetUpdateResult.Success)
                        {
                            _logger.LogError("Failed to create new Config Set in Config Group {ConfigGroupName}: {Description}", customConfigGroup.Name, confSetUpdateResult.Description);
                            return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BackendError, "Failed to create new Config version in Configuration Group " + customConfigGroup.Name + ": " + confSetUpdateResult.Description, output);
                        }
                    }

                    if (additionalConfigurationProfilesToInclude != null && additionalConfigurationProfilesToInclude.Count > 0)
                    {
                        // Add the configuration profiles to include to the cluster's ConfigurationProfiles collection
                        additionalConfigurationProfilesToInclude.ForEach(cp => cluster.ConfigurationProfiles.Add(cp));
                        // Marks the many-to-many navigation as changed so the new links are
                        // written on save.
                        _dbcontext.Entry(cluster).Collection(c => c.ConfigurationProfiles).IsModified = true;
                        _logger.LogDebug("Added {Count} configuration profiles to cluster's ConfigurationProfiles collection, Profiles added: {AddedProfiles}", additionalConfigurationProfilesToInclude.Count, additionalConfigurationProfilesToInclude);
                    }

                    if (configurationProfilesToExclude != null && configurationProfilesToExclude.Count > 0)
                    {
                        // If necessary, remove configuration profiles to exclude from the cluster's ConfigurationProfiles collection
                        configurationProfilesToExclude.ForEach(cp => cluster.ConfigurationProfiles.Remove(cp));
                        _dbcontext.Entry(cluster).Collection(c => c.ConfigurationProfiles).IsModified = true;
                        _logger.LogDebug("Removed {Count} configuration profiles from cluster's ConfigurationProfiles collection, Profiles removed: {RemovedProfiles}", configurationProfilesToExclude.Count, configurationProfilesToExclude);
                    }
                }

                // Hosts are matched to results by FQDN. Every host reaching this point has
                // succeeded, because failures returned earlier.
                var successfulHostsFQDNs = output.GetSuccessfulHosts().Select(h => h.FQDN).ToList();
                foreach (var dbHost in dbHosts.Where(h => successfulHostsFQDNs.Contains(h.FQDN)))
                {
                    dbHost.NeedsConfigUpdate = true;
                    // Marking only this property as modified limits the host update to the
                    // NeedsConfigUpdate column.
                    _dbcontext.Entry(dbHost).Property(x => x.NeedsConfigUpdate).IsModified = true;
                }

                // One save writes the new TargetSoftware, the profile link changes and the host
                // flags together.
                await _dbcontext.SaveChangesAsync();

                _logger.LogDebug("Exiting AddTargetSoftwareAsync successfully.");
                return new ServiceResponse<ClusterTaskOutputDto>(true, ResponseStatus.Ok, $"Successfully added {targetSoftware.Name} to cluster with configuration profile {configurationProfile.Name}.", output);
            }
            catch (Exception rc)
            {
                _logger.LogError(rc, "Error in AddTargetSoftwareAsync: {Msg}", rc.Message);
                return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BackendError, "Unexpected error encountered while adding " + input.Name + ".");
            }
        }
    }
}
