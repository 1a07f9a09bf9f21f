/*
 * Installs a security software package on every host of a cluster and records it in the database
 * only when every host reports success. The method first loads the cluster with its groups, hosts
 * and config sets. It checks the request, validates the chosen configuration profile when
 * configuration management is on, and resolves the package version from the repository list. It
 * then works one config group at a time: it asks the conf group service for that group's merged
 * settings, with the chosen profile added and any replaced profile left out, and passes them to
 * the playbook service for the install. Afterwards it creates new config set versions, swaps the
 * cluster's profile links, flags the installed hosts for a refresh and saves everything with a
 * single call at the end.
 */
using BrameRix.Dtos.ClusterDtos;
using BrameRix.Helpers;
using BrameRix.Infrastructure.Extensions.DtoMapping;
using BrameRix.Infrastructure.Extensions;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using BrameRix.Services.AnsiblePlaybookService;
using BrameRix.Services.ConfGroupService;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;

namespace BrameRix.Services.ClusterService
{
    public partial class ClusterService : IClusterService
    {
        /// <summary>
        /// Returns a failed response at the first check or step that fails. The database is written
        /// only by the single save near the end, so an early return leaves every tracked change
        /// unsaved by this method. Hosts are changed by playbook runs before that save, so a
        /// failure in a later step leaves earlier groups installed but unrecorded.
        /// </summary>
        public async Task<ServiceResponse<ClusterTaskOutputDto>> AddTargetSoftwareAsync(long clusterId, 
            AddTargetSoftwareInputDto input)
        {
            try
            {
                _logger.LogDebug("Running AddTargetSoftwareAsync with clusterId: {ClusterId} with input: {Input}", 
                    clusterId, input.GetDtoAsString());
                // Loads the cluster with its groups, their hosts and service instances, and every
                // config set with its attributes. Later steps read hosts per group, pick the
                // latest config set of each custom group and inspect its attributes' profiles, all
                // from this single load. AsSplitQuery runs the includes as separate queries
                // instead of one wide join.
                var cluster = await _dbcontext.Clusters
                    .Include(c => c.ConfigurationProfiles)
                    .Include(c => c.ConfGroups)
                        .ThenInclude(cg => cg.Hosts)
                        .ThenInclude(h => h.ServicesInstances)
                    .Include(c => c.ConfGroups)
                        .ThenInclude(cg => cg.ConfSets)
                            .ThenInclude(cs => cs.ConfAttributes)
                    .AsSplitQuery()
                    .Where(c => c.Id == clusterId)
                    .FirstOrDefaultAsync();
                if (cluster == null)
                {
                    _logger.LogError("Cluster with id: {ClusterId} not found", 
                        clusterId);
                    return ServiceResponse<ClusterTaskOutputDto>.Fail(
                        ResponseStatus.NotFound, "Cluster not found.");
                }

                // Hosts are gathered from every config group. A cluster whose groups hold no hosts
                // is rejected with NotFound before anything else is checked or installed.
                var dbHosts = cluster.ConfGroups.SelectMany(cg => cg.Hosts).ToList();
                if (dbHosts.Count == 0)
                {
                    _logger.LogError("Cluster with id: {ClusterId} has no hosts", 
                        clusterId);
                    return ServiceResponse<ClusterTaskOutputDto>.Fail(
                        ResponseStatus.NotFound, $"Cluster with id: {clusterId} has no hosts");
                }
                
                // Names are compared case-insensitively, so a request for "abc" is refused with
                // BadRequest when "ABC" is already listed for the cluster.
                var existingTargetSoftware = cluster.TargetSoftwares.FirstOrDefault(ts => 
                    ts.Name.ToLower() == input.Name.ToLower());
                if (existingTargetSoftware != null)
                {
                    _logger.LogError("Target Software {TargetSoftwareName} already exists in Cluster {ClusterName}", 
                        input.Name, cluster.Name);
                    return ServiceResponse<ClusterTaskOutputDto>.Fail(ResponseStatus.BadRequest, 
                        $"Target Software {input.Name} already exists in Cluster {cluster.Name}.");
                }
                
                // *************************************
                //  Get configuration profile if needed
                // *************************************
                var isConfigurationManagementEnabled = cluster.Capabilities?.ConfigurationManagement ?? true;
                // Store old profile info before update
                ConfigurationProfile? configurationProfile = null;
                // Set later only when the cluster already links a profile for the same software.
                // Both the include/exclude decision and the config set step near the end read it.
                ConfigurationProfile? existingProfileForSameTargetSoftware = null;
                
                // Configuration management counts as enabled when the cluster has no Capabilities
                // object, so clusters without capability data also need a profile.
                if (isConfigurationManagementEnabled)
                {
                    // With management enabled a profile is mandatory. Only its Id is read from the
                    // input; the profile itself is reloaded from the database.
                    if (input.ConfigurationProfile == null)
                    {
                        _logger.LogDebug("Configuration Profile is required when Configuration Management is enabled.");
                        return ServiceResponse<ClusterTaskOutputDto>.Fail(
                            ResponseStatus.BadRequest,
                            "Configuration Profile is required when Configuration Management is enabled.");
                    }
                    // The profile is loaded without includes. Below, only its Id, Name, Version
                    // and TargetSoftware are used.
                    configurationProfile = await _dbcontext.ConfigurationProfiles
                        .Where(cp => cp.Id == input.ConfigurationProfile.Id)
                        .FirstOrDefaultAsync();
                    if (configurationProfile == null)
                    {
                        _logger.LogDebug("Configuration Profile with id: {ProfileId} not found", 
                            input.ConfigurationProfile.Id);
                        return ServiceResponse<ClusterTaskOutputDto>.Fail(
                            ResponseStatus.NotFound,
                            $"Configuration Profile with id: {input.ConfigurationProfile.Id} not found.");
                    }
                    
                    // The profile must belong to the requested software, compared
                    // case-insensitively. A profile written for another package is refused with
                    // BadRequest.
                    if (configurationProfile.TargetSoftware.ToLower() != input.Name.ToLower())
                    {
                        _logger.LogDebug("Configuration Profile {ProfileName} (id: {ProfileId}) is for {ProfileSoftware}, " +
                            "but target software is {Software}", 
                            configurationProfile.Name, configurationProfile.Id, 
                            configurationProfile.TargetSoftware, input.Name);
                        return ServiceResponse<ClusterTaskOutputDto>.Fail(
                            ResponseStatus.BadRequest,
                            $"Configuration Profile {configurationProfile.Name} is for {configurationProfile.TargetSoftware}, " +
                            $"but target software is {input.Name}.");
                    }
                }

                //
                // Get target software version from user input and validate it against available versions in the repository
                //
                var targetSoftware = new TargetSoftware
                {
                    Name = SupportedSoftware.Normalize(input.Name) ?? input.Name,
                    MajorVersion = input.MajorVersion,
                    Version = input.Version,
                    Type = input.Type,
                    Repository = input.Repository
                };

                // The entity's name goes through SupportedSoftware.Normalize and falls back to the
                // raw input when that returns null. Only the BuiltIn and UserCustom repositories
                // are checked against the package list. For any other repository type the
                // requested version is kept exactly as typed and installed without this check.
                if (targetSoftware.Repository == RepositoryType.BuiltIn ||
                    targetSoftware.Repository == RepositoryType.UserCustom)
                {
                    // The package list is fetched synchronously. A failed response aborts with
                    // BackendError before any host is touched.
                    var availableTargetSoftwaresResp = GetTargetSoftwaresPackagesOptions();

                    if (!availableTargetSoftwaresResp.Success)
                    {
                        _logger.LogError("Failed to get available versions for {TargetSoftwareName}", 
                            input.Name);
                        return ServiceResponse<ClusterTaskOutputDto>.Fail(ResponseStatus.BackendError,
                            "Failed to get available versions for " + input.Name);
                    }
                    
                    // A package matches when its name (case-insensitive) and repository equal the
                    // request, and its version string either equals the requested version or, when
                    // the request contains ".x", starts with the request with ".x" removed and a dot.
                    // For example, "14.3.x" becomes the prefix "14.3", which matches packages
                    // "14.3.1" and "14.3.4" but not "14.30.1".
                    var availableTargetSoftwaresForNameAndRepo = availableTargetSoftwaresResp.Data.Packages
                        .Where(p => p.SoftwareName.ToLower() == input.Name.ToLower() &&
                                    p.Repository == targetSoftware.Repository &&
                                    (p.Version.ToString() == input.Version ||
                                    (input.Version.Contains(".x") && 
                                    (p.Version.ToString() + ".").StartsWith(input.Version.Replace(".x", "") + "."))))
                        .ToList();
                    // Used only in log and error texts, so the user is told which repository setup
                    // to check.
                    string repoStr = targetSoftware.Repository == RepositoryType.BuiltIn ? "Built-In" : "User Custom";
                    // An empty match list means the requested version cannot be served by the
                    // configured repository, so the request fails before any install.
                    if (availableTargetSoftwaresForNameAndRepo.Count == 0)
                    {
                        _logger.LogError("No available versions for {TargetSoftwareName} matching {NewVer} in the {RepositoryName} repository", 
                            input.Name, input.Version, repoStr);
                        return ServiceResponse<ClusterTaskOutputDto>.Fail(ResponseStatus.BadRequest,
                            $"No Package found for {input.Name} matching {input.Version} version in the repository, " +
                            $"please make sure you have configured the {repoStr} repository correctly");
                    }
                    _logger.LogDebug("Available versions for {TargetSoftwareName} in the {RepositoryName} repository: {Versions}", 
                        input.Name, repoStr, string.Join(", ", availableTargetSoftwaresForNameAndRepo.Select(p => p.Version)));

                    // Handle "latest" version requests (e.g., "14.3.x")
                    if (input.Version.EndsWith(".x"))
                    {
                        // For a wildcard request, the stored version is replaced by the highest
                        // matching package version, ordered by the packages' Version values. With
                        // "14.3.1" and "14.3.4" available, "14.3.x" becomes "14.3.4", and that
                        // value is used for both the install and the saved record. An exact
                        // request keeps the typed string.
                        var passedVersion = input.Version;
                        targetSoftware.Version = availableTargetSoftwaresForNameAndRepo
                            .OrderByDescending(p => p.Version)
                            .First().Version.ToString();
                        _logger.LogDebug("User passed {PassedVerValue}, setting the version to latest version: {NewTargetSoftwareVersion}", 
                            passedVersion, targetSoftware.Version);
                    }
                }

                // *************************************
                //  Install Target Software
                // *************************************
                _logger.LogDebug("Installing {TargetSoftwareName} version {Version} on all hosts in cluster: {ClusterName}", 
                    targetSoftware.Name, targetSoftware.Version, cluster.Name);
                // Collects per-host results across all groups. It is checked for failed hosts
                // before saving and returned on success.
                var output = new ClusterTaskOutputDto { HostsStatus = new List<ClusterHostStatus>() };

                // Determine configuration profiles to include/exclude
                var additionalConfigurationProfilesToInclude = new List<ConfigurationProfile>();
                // Both lists are shared by the settings query for each group and by the config set
                // creation near the end, so both steps apply the same include/exclude decision.
                var configurationProfilesToExclude = new List<ConfigurationProfile>();
                
                // The lists stay empty when management is disabled. They also stay empty when the
                // identical profile is already linked, and the settings then come from what the
                // cluster already has.
                if (isConfigurationManagementEnabled && configurationProfile != null)
                {
                    // Check for existing profiles based on business rules:
                    existingProfileForSameTargetSoftware = cluster.ConfigurationProfiles
                        .SingleOrDefault(cp => cp.TargetSoftware.ToLower() == configurationProfile.TargetSoftware.ToLower());
                    // The existing profile is matched by TargetSoftware, case-insensitively.
                    // SingleOrDefault throws if the cluster already links two profiles for this
                    // software, and the catch block turns that into a BackendError.
                    if (existingProfileForSameTargetSoftware != null)
                    {
                        _logger.LogDebug("Existing Configuration Profile {ProfileName} (id: {ProfileId}, version {Version}) " +
                            "for {TargetSoftwareName} is already associated with cluster {ClusterName}", 
                            existingProfileForSameTargetSoftware.Name,
                            existingProfileForSameTargetSoftware.Id,
                            existingProfileForSameTargetSoftware.Version,
                            targetSoftware.Name,
                            cluster.Name);
                        // There are three outcomes. When the name and version are the same, both
                        // lists stay empty. When the name is the same but the version differs (an
                        // upgrade), or when the name differs, the linked profile is excluded and
                        // the chosen one is included. The settings query and the new config sets
                        // then drop the old profile and add the new one.
                        if (existingProfileForSameTargetSoftware.Name == configurationProfile.Name && 
                            existingProfileForSameTargetSoftware.Version == configurationProfile.Version)
                        {
                            // If we have the same exact profile add, we don't need to do anything
                            _logger.LogDebug("Configuration Profile {ProfileName} (id: {ProfileId}, version {Version}) " +
                                "is already associated withcluster {ClusterName}, " +
                                "no need to include or exclude it from configuration settings generation",
                                existingProfileForSameTargetSoftware.Name, existingProfileForSameTargetSoftware.Id, 
                                existingProfileForSameTargetSoftware.Version, cluster.Name);
                        }
                        else if (existingProfileForSameTargetSoftware.Name == configurationProfile.Name && 
                                 existingProfileForSameTargetSoftware.Version != configurationProfile.Version)
                        {
                            // Upgrade scenario - exclude old version, include new version
                            _logger.LogDebug("Excluding existing Configuration Profile {ProfileName} (id: {ProfileId}, version {Version}) " +
                                "from cluster {ClusterName} to avoid conflicts and including the new profile {NewProfileName} (id: {NewProfileId}, version {NewVersion})", 
                                existingProfileForSameTargetSoftware.Name, existingProfileForSameTargetSoftware.Id, 
                                existingProfileForSameTargetSoftware.Version, cluster.Name, configurationProfile.Name,
                                configurationProfile.Id, configurationProfile.Version);
                            configurationProfilesToExclude.Add(existingProfileForSameTargetSoftware);
                            additionalConfigurationProfilesToInclude.Add(configurationProfile);
                        }
                        else
                        {
                            // Switch to a different profile, exclude old and include new
                            _logger.LogDebug("Including new Configuration Profile {NewProfileName} (id: {NewProfileId}, version {NewVersion}) " +
                                "and excluding existing Configuration Profile {ProfileName} (id: {ProfileId}, version {Version}) " +
                                "from cluster {ClusterName} to avoid conflicts",
                                configurationProfile.Name, configurationProfile.Id, configurationProfile.Version,
                                existingProfileForSameTargetSoftware.Name, existingProfileForSameTargetSoftware.Id, 
                                existingProfileForSameTargetSoftware.Version, cluster.Name);
                            configurationProfilesToExclude.Add(existingProfileForSameTargetSoftware);
                            additionalConfigurationProfilesToInclude.Add(configurationProfile);
                        }
                    }
                    else
                    {
                        // No existing profile for this target software - add new one
                        _logger.LogDebug("No existing Configuration Profile for {TargetSoftwareName} is associated " +
                            "with cluster {ClusterName}", 
                            targetSoftware.Name, cluster.Name);
                        // With no linked profile for this software, nothing is excluded and the
                        // chosen profile is only added.
                        additionalConfigurationProfilesToInclude.Add(configurationProfile);
                    }
                }

                _logger.LogDebug("Running target software installation one config group per time since their settings can differ.");
                // Only groups that actually hold hosts are processed. They are deduplicated and
                // sorted by Id, so the install order is the same on every run.
                var configGroupsWithHosts = dbHosts.Select(h => h.ConfGroup).Distinct()
                    .OrderBy(cg => cg.Id)
                    .ToList();

                foreach (var configGroup in configGroupsWithHosts)
                {
                    _logger.LogDebug("Working on config group {Name}", configGroup.Name);
                    // Hosts are assigned by their group's Id, so each host falls into exactly one
                    // batch.
                    var cgHostsToUpdate = dbHosts
                        .Where(h => h.ConfGroup.Id == configGroup.Id)
                        .ToList();
                    _logger.LogDebug("{HostsToUpdate} hosts need target software installation in this config group: {Fqdns}", 
                        cgHostsToUpdate.Count, string.Join(", ", cgHostsToUpdate.Select(x => x.FQDN)));
                    // Stays null when management is disabled, and the install then runs without
                    // generated settings.
                    string? cgConfigSettings = null;
                    if (isConfigurationManagementEnabled)
                    {
                        _logger.LogDebug("Getting target software configuration settings for {TargetSoftwareName} with " +
                            "configuration profile {ProfileName} for config group {ConfigGroupName}",
                            targetSoftware.Name, configurationProfile.Name, configGroup.Name);
                        // Settings are computed for this group's hosts, including host-specific
                        // values, as they will look with the chosen profile added and the replaced
                        // one removed. Only the first element of the returned pair is used.
                        var getCgConfigSettingsResp = await _confGroupService.GetConfGroupLatestInheritedConfAttributesWithHostSpecificSettingsAsync(
                            configGroup.Id,
                            cgHostsToUpdate.ToInputDto(),
                            null,
                            additionalConfigurationProfilesToInclude,
                            configurationProfilesToExclude);
                        
                        // A settings failure marks every host of this group as failed in the
                        // output and returns at once. Groups handled earlier stay installed, and
                        // nothing is recorded in the database.
                        if (!getCgConfigSettingsResp.Success)
                        {
                            _logger.LogDebug("Failed to get target software configuration settings for config group {Name}: {Description}",
                                configGroup.Name, getCgConfigSettingsResp.ErrorSummary);
                            foreach (var host in cgHostsToUpdate)
                            {
                                output.HostsStatus.Add(new ClusterHostStatus { Success = false, 
                                    FQDN = host.FQDN, 
                                    Description = getCgConfigSettingsResp.ErrorSummary });
                            }
                            return ServiceResponse<ClusterTaskOutputDto>.Fail(
                                ResponseStatus.BackendError,
                                "Failed to get target software configuration settings for config group " + 
                                configGroup.Name + ": " + getCgConfigSettingsResp.ErrorSummary);
                        }
                        cgConfigSettings = getCgConfigSettingsResp.Data.Item1;
                    }
                    
                    _logger.LogDebug("Installing {TargetSoftwareName} version {Version} on hosts in config group {ConfigGroupName}: {Fqdns}", 
                        targetSoftware.Name, targetSoftware.Version, configGroup.Name, string.Join(", ", cgHostsToUpdate.Select(h => h.FQDN)));
                    // The playbook runs only for this group's hosts, with the resolved version and
                    // this group's settings.
                    var installTargetSoftwareResp = await _ansiblePlaybookService.InstallTargetSoftwareToHostsAsync(
                        cluster, 
                        cgHostsToUpdate, 
                        targetSoftware, 
                        cgConfigSettings,
                        null);
                    // On failure, the logged summary falls back to the structured errors when
                    // ErrorSummary is null. Host statuses for this batch are built from the failed
                    // response, and the method returns without attempting later groups.
                    if (!installTargetSoftwareResp.Success)
                    {
                        _logger.LogDebug("Failed to install {TargetSoftwareName} on hosts in config group {ConfigGroupName}: {Description}",
                            targetSoftware.Name, configGroup.Name, installTargetSoftwareResp.ErrorSummary ?? installTargetSoftwareResp.StructuredErrors.ToShortSummary());
                        output.HostsStatus.AddRange(
                            BuildHostStatusesForFailedRun(
                                cgHostsToUpdate.Select(h => h.FQDN),
                                installTargetSoftwareResp,
                                "Failed to install " + targetSoftware.Name + " on host."));
                        return installTargetSoftwareResp.ToFailedAnsibleOperationResponse(
                            "Failed to install " + targetSoftware.Name + " on hosts in config group " + 
                            configGroup.Name);
                    }
                    _logger.LogDebug("Successfully installed {TargetSoftwareName} on hosts in config group {ConfigGroupName}",
                        targetSoftware.Name, configGroup.Name);
                    // Host statuses from a successful run are merged when present. A run that
                    // reports none adds no entries, so those hosts are later not flagged for a
                    // config update.
                    if (installTargetSoftwareResp.Data?.HostsStatus != null)
                    {
                        output.HostsStatus.AddRange(installTargetSoftwareResp.Data.HostsStatus);
                    }
                }

                // *************************************
                //  Update Configuration Profiles
                // *************************************
                _logger.LogDebug("All installations completed. Checking for any failures before persisting to database.");
                // A run can succeed overall yet report individual failed hosts. Any such host
                // stops the method here, so the software, profile links and config sets are
                // recorded only when no reported host failed.
                if (output.GetFailedHosts().Any())
                {
                    _logger.LogError("Some installations failed. Not persisting target software and configuration profile to database.");
                    return ServiceResponse<ClusterTaskOutputDto>.Fail(
                        ResponseStatus.BackendError, 
                        "Installation failed on some hosts. Target software " + targetSoftware.Name + 
                        " was not added to cluster.");
                }
                // The new software is attached to the loaded cluster, and UpdatedAt is marked
                // modified explicitly so the final save writes it.
                cluster.TargetSoftwares.Add(targetSoftware);
                cluster.UpdatedAt = _dateTimeProvider.UtcNow;
                _dbcontext.Entry(cluster).Property(c => c.UpdatedAt).IsModified = true;
                // Profile bookkeeping runs only when a profile was chosen. If the identical
                // profile is already linked, no config set is created and the links stay as they
                // are.
                if (isConfigurationManagementEnabled && configurationProfile != null)
                {
                    _logger.LogDebug("Associating user-selected Configuration Profile {ProfileName} (id: {ProfileId}, version {Version}) " +
                        "with cluster {ClusterName}", 
                        configurationProfile.Name, configurationProfile.Id, 
                        configurationProfile.Version, cluster.Name);
                    if (existingProfileForSameTargetSoftware != null &&
                        existingProfileForSameTargetSoftware.Name == configurationProfile.Name && 
                        existingProfileForSameTargetSoftware.Version == configurationProfile.Version)
                    {
                        // If we have the same exact profile add, we don't need to do anything
                        _logger.LogDebug("Configuration Profile {ProfileName} (id: {ProfileId}, version {Version}) " +
                            "is already associated withcluster {ClusterName}, " +
                            "no need to create a new Config Set",
                            existingProfileForSameTargetSoftware.Name, existingProfileForSameTargetSoftware.Id, 
                            existingProfileForSameTargetSoftware.Version, cluster.Name);
                    }
                    else
                    {
                        // Create a new config set in the default config group to ensure correct versioning and history for configuration profiles
                        var defaultConfigGroup = cluster.ConfGroups.SingleOrDefault(cg => cg.Name == "Default")!;
                        // Add profiles to define we already have up to date profile settings and used for version tracking and history
                        var createDefConfSetResp = await _confGroupService.CreateNewConfSetAsync(
                            defaultConfigGroup,
                            "Added " + targetSoftware.Name + " to the cluster.",
                            additionalConfigurationProfilesToInclude,
                            configurationProfilesToExclude,
                            false);
                        // The Default group always gets a new config set carrying the
                        // include/exclude lists, which gives the profile change its own version in
                        // the history. A failure here returns before the profile links or host
                        // flags are saved.
                        if (!createDefConfSetResp.Success)
                        {
                            _logger.LogDebug("Failed to create new Config Set in Default Config Group: {Description}",
                                createDefConfSetResp.ErrorSummary);
                            return ServiceResponse<ClusterTaskOutputDto>.Fail(
                                ResponseStatus.BackendError,
                                "Failed to create new Config Set in Default Config Group: " + 
                                createDefConfSetResp.ErrorSummary);
                        }

                        // Then through all the custom config groups and create new config sets to include/exclude the configuration profiles
                        // by copying the latest config set in each custom config group and adding the configuration profiles to it
                        var customConfigGroups = cluster.ConfGroups.Where(cg => cg.Name != "Default").ToList();
                        // Custom groups are all groups not named "Default". Each is judged by its
                        // latest config set, the one with the highest Version.
                        foreach (var customConfigGroup in customConfigGroups)
                        {
                            _logger.LogDebug("Updating Config Sets in custom Config Group {ConfigGroupName} to " +
                                "include/exclude specified configuration profiles", 
                                customConfigGroup.Name);
                            var latestCgConfigSet = customConfigGroup.ConfSets.OrderByDescending(cs => cs.Version).FirstOrDefault();
                            // A custom group with no config set at all is treated as inconsistent
                            // data and fails the whole request, even though the software is
                            // already installed on the hosts.
                            if (latestCgConfigSet == null)
                            {
                                _logger.LogDebug("Custom Config Group {ConfigGroupName} has no Config Sets, cannot update it to " +
                                    "include/exclude specified configuration profiles", 
                                    customConfigGroup.Name);
                                return ServiceResponse<ClusterTaskOutputDto>.Fail(
                                    ResponseStatus.BackendError,
                                    "Custom Configuration Group " + customConfigGroup.Name + 
                                    " has no Configuration versions, this indicated data inconsistency or corruption, please " +
                                    "contact support@vendor.example for assistance.");
                            }
                            
                            // No need to update the config sets if there are no config attributes to update
                            if (latestCgConfigSet.ConfAttributes.Count == 0)
                            {
                                // An empty latest set gives the group nothing of its own to carry
                                // forward, so the group is left at its current version.
                                _logger.LogDebug("Latest Config Set in Config Group {ConfigGroupName} is empty, no need to update it.", 
                                    customConfigGroup.Name);
                                continue;
                            }

                            // No need to update the config sets if there are no matching profiles to exclude
                            if (configurationProfilesToExclude != null && configurationProfilesToExclude.Count > 0)
                            {
                                // In case the config set has attributes but none of the associated profiles in the config set
                                // are part of the profiles that we're about to exclude, 
                                // then we can skip updating this config group as it doesn't affect it at all
                                var containsProfileToExclude = latestCgConfigSet.ConfAttributes.Any(
                                    ca => configurationProfilesToExclude.Any(cpe => ca.ConfigurationProfile.Id == cpe.Id));
                                // When there is something to exclude, a group is updated only if
                                // one of its latest set's attributes belongs to an excluded
                                // profile, matched by Id. When the exclude list is empty, as for a
                                // first profile, every custom group with a non-empty latest set
                                // gets a new set.
                                if (!containsProfileToExclude)
                                {
                                    _logger.LogDebug("Latest Config Set in Config Group {ConfigGroupName} does not include " +
                                        "any of the configuration profiles to exclude, " +
                                        "no need to update it.", customConfigGroup.Name);
                                    continue;
                                }
                            }
                            // Uses the same description, lists and final false argument as the
                            // Default group's new set.
                            var createNewConfSetResp = await _confGroupService.CreateNewConfSetAsync(
                                customConfigGroup,
                                "Added " + targetSoftware.Name + " to the cluster.",
                                additionalConfigurationProfilesToInclude,
                                configurationProfilesToExclude,
                                false);
                            // A failure stops the loop and returns before the profile links and
                            // host flags are changed or saved.
                            if (!createNewConfSetResp.Success)
                            {
                                _logger.LogError("Failed to create new Config Set in Config Group {ConfigGroupName}: {Description}",
                                    customConfigGroup.Name, createNewConfSetResp.ErrorSummary);
                                return ServiceResponse<ClusterTaskOutputDto>.Fail(ResponseStatus.BackendError,
                                    "Failed to create new Config version in Configuration Group " + 
                                    customConfigGroup.Name + ": " + createNewConfSetResp.ErrorSummary);
                            }
                        }
                        // Update the cluster's configuration profiles to include the new configuration profile
                        // and exclude the old one
                        if (additionalConfigurationProfilesToInclude != null && additionalConfigurationProfilesToInclude.Count > 0)
                        {
                            // Links the chosen profile to the cluster and marks the collection
                            // modified, so the final save picks up the new link.
                            additionalConfigurationProfilesToInclude.ForEach(cp => cluster.ConfigurationProfiles.Add(cp));
                            _dbcontext.Entry(cluster).Collection(c => c.ConfigurationProfiles).IsModified = true;
                            _logger.LogDebug("Added {Count} configuration profiles to cluster's ConfigurationProfiles collection, " +
                                "Profiles added: {AddedProfiles}", 
                                additionalConfigurationProfilesToInclude.Count, additionalConfigurationProfilesToInclude);
                        }

                        if (configurationProfilesToExclude != null && configurationProfilesToExclude.Count > 0)
                        {
                            // Unlinks the replaced profile. This leaves one profile per target
                            // software, which the SingleOrDefault lookup earlier in this method
                            // relies on.
                            configurationProfilesToExclude.ForEach(cp => cluster.ConfigurationProfiles.Remove(cp));
                            _dbcontext.Entry(cluster).Collection(c => c.ConfigurationProfiles).IsModified = true;
                            _logger.LogDebug("Removed {Count} configuration profiles from cluster's ConfigurationProfiles collection, " +
                                "Profiles removed: {RemovedProfiles}", 
                                configurationProfilesToExclude.Count, configurationProfilesToExclude);
                        }
                    }
                }
                
                // Update the NeedsConfigUpdate field for the hosts that were updated successfully
                var successfulHostsFQDNs = output.GetSuccessfulHosts().Select(h => h.FQDN).ToList();
                // Only hosts whose FQDN appears among the successful statuses are flagged, and
                // only their NeedsConfigUpdate column is marked modified.
                foreach (var host in dbHosts.Where(h => successfulHostsFQDNs.Contains(h.FQDN)))
                {
                    host.NeedsConfigUpdate = true;
                    _dbcontext.Entry(host).Property(x => x.NeedsConfigUpdate).IsModified = true;
                }
                // One save commits the new target software, UpdatedAt, profile links and host
                // flags together.
                await _dbcontext.SaveChangesAsync(); 
                _logger.LogDebug("Exiting AddTargetSoftwareAsync successfully.");
                return ServiceResponse<ClusterTaskOutputDto>.Succeed(output);
            }
            catch (Exception ex)
            {
                // Any exception, including the duplicate-profile case or a database error during
                // the save, is logged with its details. The caller gets only a generic
                // BackendError that names the software.
                _logger.LogError(ex, "Error in AddTargetSoftwareAsync: {Msg}", ex.Message);
                return ServiceResponse<ClusterTaskOutputDto>.Fail(ResponseStatus.BackendError,
                    "Unexpected error encountered while adding " + input.Name + ".");
            }
        }
    }
}
