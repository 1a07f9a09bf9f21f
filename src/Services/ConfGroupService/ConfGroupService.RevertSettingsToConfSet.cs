/*
 * Reverts a config group to one of its earlier ConfSets by writing a new ConfSet whose version
 * follows the highest version in the whole cluster, so existing ConfSets stay as they are. It
 * loads the group, its cluster, the cluster's groups and hosts, and the group's ConfSets with
 * attributes and profiles. It then checks that the target ConfSet's profiles are still supported
 * and asks ValidateConfigurationProfileConsistency for a scenario. That scenario decides which
 * attributes are copied into the new ConfSet and which profiles the cluster ends with. Affected
 * hosts are flagged, and the staged changes are saved once at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BrameRix.Dtos.ConfGroupDto;
using BrameRix.Dtos.UserDtos;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using BrameRix.Services.ConfAttributeService;
using BrameRix.Services.ConfSetService;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace BrameRix.Services.ConfGroupService
{
    public partial class ConfGroupService : IConfGroupService
    {
        /// <summary>
        /// Returns true only when every step succeeds. Each early return skips this method's
        /// SaveChangesAsync, so the ConfSet, profile changes and host flags staged on the context
        /// are not saved by it.
        /// </summary>
        public async Task<ServiceResponse<bool>> RevertConfGroupSettingsToConfSetAsync(long confGroupId, RevertConfGroupSettingInputDto input)
        {
            try
            {
                _logger.LogDebug("Running RevertConfGroupSettingsToConfSetAsync with confGroupId: {ConfGroupId} input.confSetId: {ConfSetId}", confGroupId, input.ConfSetId);

                // Hosts of every group in the cluster are loaded because a change to the Default
                // group flags all of them. The ConfSets' attributes and profiles are loaded for
                // the target lookup and the profile validations that follow.
                var confGroup = await _dbcontext.ConfGroups
                                                .Where(cg => cg.Id == confGroupId)
                                                .Include(cg => cg.Cluster).ThenInclude(c => c.ConfGroups)   // for checks
                                                .ThenInclude(cg => cg.Hosts) // also for checks
                                                .Include(cg => cg.Cluster).ThenInclude(c => c.ConfigurationProfiles) // for changing Configuration profile
                                                .Include(cg => cg.ConfSets).ThenInclude(cs => cs.ConfAttributes)
                                                .ThenInclude(ca => ca.ConfigurationProfile)
                                                .FirstOrDefaultAsync();
                if (confGroup == null)
                {
                    _logger.LogError("Config Group with id: {ConfGroupId} not found", confGroupId);
                    return new ServiceResponse<bool>(false, ResponseStatus.NotFound, $"Config Group with id: {confGroupId} not found");
                }
                _logger.LogDebug("Config Group found with Name: {Name}", confGroup.Name);
                // The version lookup and the profile handling below both depend on the cluster, so
                // a group without one is reported as NotFound.
                if (confGroup.Cluster == null)
                {
                    _logger.LogError("Config Group {Name} Cluster not found", confGroup.Name);
                    return new ServiceResponse<bool>(false, ResponseStatus.NotFound, "Config Group " + confGroup.Name + " Cluster not found");
                }
                _logger.LogDebug("Cluster found with Name: {Name}", confGroup.Cluster.Name);

                // The target must be one of this group's own ConfSets; an Id belonging to another
                // group's ConfSet gives NotFound.
                var confSetToRevertTo = confGroup.ConfSets.FirstOrDefault(cs => cs.Id == input.ConfSetId);
                if (confSetToRevertTo == null)
                {
                    _logger.LogError("ConfSet with id: {ConfSetId} not found in Config Group {ConfGroupName}", input.ConfSetId, confGroup.Name);
                    return new ServiceResponse<bool>(false, ResponseStatus.NotFound, $"ConfSet with id: {input.ConfSetId} not found in Config Group {confGroup.Name}");
                }

                // validate that the Configuration Profiles we're going to revert to are not obsolete (not supported by BrameRix)
                _logger.LogDebug("validating that the Configuration Profiles in the historical ConfSet {ConfSetId} are still supported by BrameRix", input.ConfSetId);
                // This runs before anything is added to the context, so a rejected historical
                // ConfSet leaves nothing staged.
                var confSetProfileValidation = ValidateHistoricalConfSetProfileSupport(confSetToRevertTo);
                if (!confSetProfileValidation.Success)
                {
                    _logger.LogDebug("Historical configuration profile support validation failed: {Description}", confSetProfileValidation.ErrorSummary);
                    return new ServiceResponse<bool>(
                        false,
                        confSetProfileValidation.StatusCode,
                        confSetProfileValidation.ErrorSummary
                    );
                }

                // The maximum is taken across all groups of the cluster, not just this one.
                // Example: this group at version 3 and another group at version 7 give the new
                // ConfSet version 8, above every version read here.
                var latestConfSet = await _dbcontext.ConfSets.Where(cs => cs.ConfGroup.Cluster.Id == confGroup.Cluster.Id).OrderByDescending(cs => cs.Version).FirstOrDefaultAsync();
                if (latestConfSet == null)
                {
                    _logger.LogError("Cluster {Name} latest ConfSet not found", confGroup.Cluster.Name);
                    return new ServiceResponse<bool>(false, ResponseStatus.NotFound, "Cluster " + confGroup.Cluster.Name + " latest ConfSet not found");
                }
                _logger.LogDebug("Cluster {Name} latest ConfSet found with version: {Version}", confGroup.Cluster.Name, latestConfSet.Version);

                // CreatedBy below reads UserName from this response's Data.
                var loggedInUserResponse = await _userService.GetLoggedInUserDetailsAsync();
                var loggedInUser = loggedInUserResponse;
                var newConfSet = new ConfSet
                {
                    Notes = input.Notes,
                    ConfGroup = confGroup,
                    Version = latestConfSet.Version + 1,
                    CreatedBy = loggedInUser.Data.UserName,
                    CreatedAt = _dateTimeProvider.UtcNow
                };
                _logger.LogDebug("adding new ConfSet with version: {Version}", latestConfSet.Version + 1);
                // AddAsync only stages the ConfSet. Because its ConfGroup is set, EF can also
                // place it in confGroup.ConfSets, which is why the scenario code below excludes
                // newConfSet when looking for the group's current ConfSet.
                await _dbcontext.ConfSets.AddAsync(newConfSet);

                _logger.LogDebug("getting the config attributes of the confSet {ConfSetId} we want to revert to", input.ConfSetId);
                // This list, read from the target ConfSet, is the base that every scenario below
                // starts from or filters.
                var confAttrsResult = await _confSetService.GetNoneInheritedConfAttributesAsync(input.ConfSetId);
                if (!confAttrsResult.Success || confAttrsResult.StatusCode != ResponseStatus.Ok)
                {
                    _logger.LogError("Could not get the config attributes of ConfSet with Id: {ConfSetId}", input.ConfSetId);
                    _logger.LogError(confAttrsResult.ErrorSummary);
                    return new ServiceResponse<bool>(false, confAttrsResult.StatusCode, confAttrsResult.ErrorSummary);
                }

                // validate configuration profile consistency at the cluster level to determine which profiles and attributes to restore
                _logger.LogDebug("validating configuration profile consistency for ConfSet reversion");
                // The returned Data is the scenario the switch below acts on. A failed validation
                // passes its own status and summary through.
                var profileConsistencyValidation = ValidateConfigurationProfileConsistency(confGroup, confGroup.Cluster, confSetToRevertTo, confAttrsResult.Data);
                if (!profileConsistencyValidation.Success)
                {
                    _logger.LogDebug("Configuration profile consistency validation failed: {Description}", profileConsistencyValidation.ErrorSummary);
                    return new ServiceResponse<bool>(false, profileConsistencyValidation.StatusCode, profileConsistencyValidation.ErrorSummary);
                }

                // Initialize variables to capture the results of our expanded switch statement logic.
                List<ConfigurationProfile> targetClusterProfiles = null;
                // This defaults to the full historical list; only the extra, missing and mixed
                // cases replace it.
                List<ConfAttribute> confAttributesToRestore = confAttrsResult.Data;

                // Each case sets targetClusterProfiles, the profile list the cluster should hold
                // afterwards, and may replace confAttributesToRestore, the attributes that will be
                // copied into the new ConfSet.
                switch (profileConsistencyValidation.Data)
                {
                    case ConfigurationProfileConsistencyScenario.SingleConfGroupInCluster:
                        _logger.LogDebug("Single ConfGroup scenario - restoring all profiles and attributes without restrictions");

                        // With one group in the cluster, its profile list becomes the distinct
                        // profiles used by the historical attributes, sorted by Id. Attributes
                        // without a profile add nothing to this list.
                        targetClusterProfiles = confAttrsResult.Data
                                                               .Where(attr => attr.ConfigurationProfile != null)
                                                               .Select(attr => attr.ConfigurationProfile)
                                                               .Distinct()
                                                               .OrderBy(p => p.Id)
                                                               .ToList();

                        break;

                    case ConfigurationProfileConsistencyScenario.MultipleConfGroupsInClusterWithSameProfilesInTheHistoricalConfSet:
                        _logger.LogDebug("Multiple ConfGroups with same profiles scenario - no profile changes needed");

                        // The cluster's current list is reused as the target, and all historical
                        // attributes are restored.
                        targetClusterProfiles = confGroup.Cluster.ConfigurationProfiles.ToList();

                        break;

                    case ConfigurationProfileConsistencyScenario.MultipleConfGroupsInClusterWithExtraProfilesInTheHistoricalConfSet:
                        _logger.LogDebug("Multiple ConfGroups with extra profiles scenario - filtering out extra profiles");

                        // Attributes whose profile is not among the cluster's current profiles are
                        // dropped, and so are attributes with no profile. Example: cluster
                        // profiles {1, 2} and historical attributes on profiles 1, 2 and 3 keep
                        // only those on 1 and 2.
                        var currentClusterProfileIds = confGroup.Cluster.ConfigurationProfiles.Select(p => p.Id).Order();
                        confAttributesToRestore = confAttrsResult.Data
                                                                 .Where(attr => attr.ConfigurationProfile != null &&
                                                                 currentClusterProfileIds.Contains(attr.ConfigurationProfile.Id))
                                                                 .ToList();

                        // profile list stays the same
                        targetClusterProfiles = confGroup.Cluster.ConfigurationProfiles.ToList();

                        _logger.LogDebug("Filtered {OriginalCount} attributes to {FilteredCount} attributes, excluding {ExcludedCount} attributes using extra profiles",
                            confAttrsResult.Data.Count, confAttributesToRestore.Count, confAttrsResult.Data.Count - confAttributesToRestore.Count);

                        break;

                    case ConfigurationProfileConsistencyScenario.MultipleConfGroupsInClusterWithMissingProfilesInTheHistoricalConfSet:
                        _logger.LogDebug("Multiple ConfGroups with missing profiles scenario - merging with current ConfSet attributes");

                        // append additional  attributes from the latest config group ConfSet into attributes queried from historical conf set
                        targetClusterProfiles = confGroup.Cluster.ConfigurationProfiles.ToList();

                        // Get the latest ConfSet for this config group (current ConfSet before reversion)
                        var confGroupCurrentConfSet = confGroup.ConfSets.Where(cs => cs != newConfSet).OrderByDescending(cs => cs.Version).FirstOrDefault();

                        if (confGroupCurrentConfSet != null)
                        {
                            var currentConfGroupAttrsResult = await _confSetService.GetNoneInheritedConfAttributesAsync(confGroupCurrentConfSet.Id);
                            if (currentConfGroupAttrsResult.Success)
                            {
                                // Profiles used by the current ConfSet but absent from the
                                // historical one contribute their current attributes. Example:
                                // historical attributes on profiles {1, 2} and current ones on {1,
                                // 2, 4} mean the current profile 4 attributes are appended.
                                var historicalProfileIds = confAttrsResult.Data
                                                                         .Where(attr => attr.ConfigurationProfile != null)
                                                                         .Select(attr => attr.ConfigurationProfile.Id)
                                                                         .Distinct()
                                                                         .Order();

                                // Filter current attributes to include those with profiles missing from historical ConfSet
                                // This handles scenario 4: merging attributes where historical ConfSet is missing profiles
                                var additionalCurrentAttributes = currentConfGroupAttrsResult.Data
                                                                                             .Where(attr => attr.ConfigurationProfile != null
                                                                                             && !historicalProfileIds.Contains(attr.ConfigurationProfile.Id))
                                                                                             .ToList();

                                // Build a HashSet of unique keys for historical attributes to enable efficient duplicate detection
                                // This converts O(N×M) attribute duplicate checking to O(N+M) for significant performance gains on large configurations
                                var historicalAttributeKeys = confAttrsResult.Data
                                                                            .Select(attr => (
                                                                                Key: attr.Key,
                                                                                TargetSoftware: attr.TargetSoftware,
                                                                                ProfileId: attr.ConfigurationProfile?.Id
                                                                            ))
                                                                            .ToHashSet();

                                // Identify duplicate keys: current attributes that have same key and profile (regardless of value differences)
                                var duplicateKeys = additionalCurrentAttributes
                                                                        .Select(attr => (
                                                                            Key: attr.Key,
                                                                            TargetSoftware: attr.TargetSoftware,
                                                                            ProfileId: attr.ConfigurationProfile?.Id
                                                                        ))
                                                                        .Where(key => historicalAttributeKeys.Contains(key))
                                                                        .ToHashSet();

                                // The warning only reports the count; the removal below runs
                                // either way and leaves the list unchanged when nothing matched.
                                if (duplicateKeys.Count > 0)
                                {
                                    _logger.LogWarning("Found {DuplicateCount} duplicate settings (same key and profile) between historical and current Configuration Versions when reverting to Configuration Version {Version} in Configuration Group {ConfGroupName} in Cluster {ClusterName}, prioritizing historical ones",
                                        duplicateKeys.Count, confSetToRevertTo.Version, confGroup.Name, confGroup.Cluster.Name);
                                }

                                // Filter out duplicates from additionalCurrentAttributes to ensure we don't create duplicate settings in the new Version
                                // Keep duplicate attributes from historical ConfSet
                                additionalCurrentAttributes = additionalCurrentAttributes
                                                                                .Where(attr => !duplicateKeys.Contains((
                                                                                    attr.Key,
                                                                                    attr.TargetSoftware,
                                                                                    attr.ConfigurationProfile?.Id
                                                                                )))
                                                                                .ToList();

                                // Merge historical attributes with additional current attributes
                                confAttributesToRestore = confAttrsResult.Data.Concat(additionalCurrentAttributes).ToList();

                                // The merged list holds the historical attributes first, followed
                                // by the appended current ones.
                                _logger.LogDebug("Merged {HistoricalCount} historical attributes with {CurrentCount} current attributes for missing profiles, total: {TotalCount}",
                                    confAttrsResult.Data.Count, additionalCurrentAttributes.Count, confAttributesToRestore.Count);
                            }
                            else
                            {
                                // Unlike the target ConfSet read, a failure reading the current
                                // ConfSet is reported as BackendError, whatever status the service
                                // returned.
                                _logger.LogWarning("Failed to get current Configuration settings for Config Version {Version} of Configuration Group {ConfigGroupName} in Cluster {ClusterName}, details: {Description}",
                                    confGroupCurrentConfSet.Version, confGroup.Name, confGroup.Cluster.Name, currentConfGroupAttrsResult.ErrorSummary);
                                return new ServiceResponse<bool>(false, ResponseStatus.BackendError, $"Failed to get current Configuration settings for Config Version {confGroupCurrentConfSet.Version} of Configuration Group {confGroup.Name} in Cluster {confGroup.Cluster.Name}, details: {currentConfGroupAttrsResult.ErrorSummary}");
                            }
                        }
                        else
                        {
                            _logger.LogError("Data integrity error encountered, Current Configuration Version not found for Configuration Group {ConfGroupName} in Cluster {ClusterName}, this might indicate database corruption or migration issues, please report to support@vendor.example for help.", confGroup.Name, confGroup.Cluster.Name);
                            return new ServiceResponse<bool>(false, ResponseStatus.BackendError, $"Data integrity error encountered, Current Configuration Version not found for Configuration Group {confGroup.Name} in Cluster {confGroup.Cluster.Name}, this might indicate database corruption or migration issues, please report to support@vendor.example for help.");
                        }
                        break;

                    case ConfigurationProfileConsistencyScenario.MultipleConfGroupsInClusterWithBothMissingAndExtraProfilesInTheHistoricalConfSet:
                        _logger.LogDebug("Multiple ConfGroups with mixed profile differences scenario - filtering and merging");

                        // The steps below combine the extra and missing cases. First, attributes
                        // on profiles the cluster no longer has are dropped; then current
                        // attributes for profiles the filtered list lacks are appended. Example:
                        // cluster {1, 2, 4} and historical {1, 2, 3} drop the profile 3 attributes
                        // and take the current ConfSet's profile 4 attributes.
                        targetClusterProfiles = confGroup.Cluster.ConfigurationProfiles.ToList();

                        // Step 1: Filter out attributes using extra profiles from historical ConfSet
                        var clusterCurrentProfileIds = confGroup.Cluster.ConfigurationProfiles.Select(p => p.Id).Order();
                        var historicalAttributesWithoutExtraProfiles = confAttrsResult.Data
                                                                                     .Where(attr => attr.ConfigurationProfile != null &&
                                                                                     clusterCurrentProfileIds.Contains(attr.ConfigurationProfile.Id))
                                                                                     .ToList();

                        // Step 2: Get current ConfGroup ConfSet and find missing profiles in filtered historical set
                        var confGroupCurrentConfSet2 = confGroup.ConfSets.Where(cs => cs != newConfSet).OrderByDescending(cs => cs.Version).FirstOrDefault();

                        if (confGroupCurrentConfSet2 != null)
                        {
                            var currentConfGroupAttrsResult2 = await _confSetService.GetNoneInheritedConfAttributesAsync(confGroupCurrentConfSet2.Id);
                            if (currentConfGroupAttrsResult2.Success)
                            {
                                // Missing profiles are measured against the filtered list. A
                                // profile whose historical attributes were just dropped can
                                // therefore be refilled from the current ConfSet if it is used
                                // there.
                                var historicalProfileIdsWithoutExtraProfiles = historicalAttributesWithoutExtraProfiles
                                                                                                                         .Where(attr => attr.ConfigurationProfile != null)
                                                                                                                         .Select(attr => attr.ConfigurationProfile.Id)
                                                                                                                         .Distinct()
                                                                                                                         .Order();

                                // Filter current attributes to include those with profiles missing from historical ConfSet
                                // This handles scenario 5: merging attributes where historical ConfSet is missing profiles
                                var additionalCurrentAttributes2 = currentConfGroupAttrsResult2.Data
                                                                                               .Where(attr => attr.ConfigurationProfile != null)
                                                                                               .Where(attr => !historicalProfileIdsWithoutExtraProfiles.Contains(attr.ConfigurationProfile.Id))
                                                                                               .ToList();

                                // Build a HashSet of unique keys for historical attributes to enable efficient duplicate detection
                                // This converts O(N×M) attribute duplicate checking to O(N+M) for significant performance gains on large configurations
                                var historicalAttributeKeysWithoutExtraProfiles = historicalAttributesWithoutExtraProfiles
                                                                                                                     .Select(attr => (
                                                                                                                         Key: attr.Key,
                                                                                                                         TargetSoftware: attr.TargetSoftware,
                                                                                                                         ProfileId: attr.ConfigurationProfile?.Id
                                                                                                                     ))
                                                                                                                     .ToHashSet();

                                // Identify duplicate keys: current attributes that have same key and profile (regardless of value differences)
                                var duplicateKeysForMixed = additionalCurrentAttributes2
                                                                                        .Select(attr => (
                                                                                            Key: attr.Key,
                                                                                            TargetSoftware: attr.TargetSoftware,
                                                                                            ProfileId: attr.ConfigurationProfile?.Id
                                                                                        ))
                                                                                        .Where(key => historicalAttributeKeysWithoutExtraProfiles.Contains(key))
                                                                                        .ToHashSet();

                                // As in the missing-profiles case, a clash on Key, TargetSoftware
                                // and profile Id keeps the historical attribute.
                                if (duplicateKeysForMixed.Count > 0)
                                {
                                    _logger.LogWarning("Found {DuplicateCount} duplicate settings (same key and profile) between filtered historical and current Configuration Versions when reverting to Configuration Version {Version} in Configuration Group {ConfGroupName} in Cluster {ClusterName}, prioritizing historical ones",
                                        duplicateKeysForMixed.Count, confSetToRevertTo.Version, confGroup.Name, confGroup.Cluster.Name);
                                }

                                // Keep duplicate attributes from historical ConfSet
                                additionalCurrentAttributes2 = additionalCurrentAttributes2
                                                                                        .Where(attr => !duplicateKeysForMixed.Contains((
                                                                                            attr.Key,
                                                                                            attr.TargetSoftware,
                                                                                            attr.ConfigurationProfile?.Id
                                                                                        )))
                                                                                        .ToList();

                                // Merge filtered historical attributes with additional current attributes
                                confAttributesToRestore = historicalAttributesWithoutExtraProfiles.Concat(additionalCurrentAttributes2).ToList();

                                _logger.LogDebug("Mixed scenario: filtered {OriginalCount} to {FilteredCount} historical attributes, merged with {MergedCount} current attributes for missing profiles (after duplicate removal), total: {TotalCount}",
                                    confAttrsResult.Data.Count, historicalAttributesWithoutExtraProfiles.Count, additionalCurrentAttributes2.Count, confAttributesToRestore.Count);
                            }
                            else
                            {
                                _logger.LogWarning("Failed to get current Configuration settings for Config Version {Version} of Configuration Group {ConfigGroupName} in Cluster {ClusterName}, details: {Description}",
                                    confGroupCurrentConfSet2.Version, confGroup.Name, confGroup.Cluster.Name, currentConfGroupAttrsResult2.ErrorSummary);
                                // A failure reading the current ConfSet ends the revert here,
                                // before any attribute is created.
                                return new ServiceResponse<bool>(false, ResponseStatus.BackendError, $"Failed to get current Configuration settings for Config Version {confGroupCurrentConfSet2.Version} of Configuration Group {confGroup.Name} in Cluster {confGroup.Cluster.Name}, details: {currentConfGroupAttrsResult2.ErrorSummary}");
                            }
                        }
                        else
                        {
                            _logger.LogError("Data integrity error encountered, Current Configuration Version not found for Configuration Group {ConfGroupName} in Cluster {ClusterName}, this might indicate database corruption or migration issues, please report to support@vendor.example for help.", confGroup.Name, confGroup.Cluster.Name);
                            return new ServiceResponse<bool>(false, ResponseStatus.BackendError, $"Data integrity error encountered, Current Configuration Version not found for Configuration Group {confGroup.Name} in Cluster {confGroup.Cluster.Name}, this might indicate database corruption or migration issues, please report to support@vendor.example for help.");
                        }
                        break;

                    default:
                        // this shouldn't happen if our validation is working correctly
                        _logger.LogError("Unexpected configuration profile consistency scenario: {Scenario}", profileConsistencyValidation.Data);
                        // A scenario value without a case stops the revert before any attribute is
                        // created or any profile changed.
                        return new ServiceResponse<bool>(false, ResponseStatus.BackendError, "Unexpected configuration profile consistency scenario encountered during reversion");
                }

                // All scenarios now use the unified approach for profile and attribute restoration
                _logger.LogDebug("Configuration profile scenario handled: {Scenario}. Proceeding with {AttributeCount} attributes",
                    profileConsistencyValidation.Data, confAttributesToRestore.Count);

                _logger.LogDebug("creating the config attributes");
                // Each restored attribute is created on the new ConfSet through the attribute
                // service with its profile Id. An attribute without a profile therefore throws
                // here and ends in the outer catch. The first creation that fails returns its
                // status and summary.
                foreach (var confAttribute in confAttributesToRestore)
                {
                    _logger.LogDebug("creating config attribute with Key {Key} ,Value: {Value}", confAttribute.Key, confAttribute.Value);
                    var attributeCreateResponse = await _confAttributeService.CreateConfAttributeAsync(confAttribute.Key, confAttribute.Value, confAttribute.ConfigurationProfile.Id, newConfSet, true);
                    if (!attributeCreateResponse.Success)
                    {
                        return new ServiceResponse<bool>(false, attributeCreateResponse.StatusCode, attributeCreateResponse.ErrorSummary);
                    }
                }

                // Profile restoration logic - unified approach for all scenarios
                // All scenarios now use targetClusterProfiles determined by their respective logic above

                // need to compare as lists and only update if collection has actually changed (previous revert might have changed the collection)
                var currentClusterProfiles = confGroup.Cluster.ConfigurationProfiles.Distinct().OrderBy(p => p.Id).ToList();

                // Check if restoration is needed
                if (targetClusterProfiles != null)
                {
                    // Check if profiles need restoration
                        if (!currentClusterProfiles.SequenceEqual(targetClusterProfiles.OrderBy(p => p.Id)))
                        {
                            // Both lists are sorted by Id before SequenceEqual, so lists that
                            // differ only in order are not rewritten. A differing list replaces
                            // the whole collection instead of patching single entries.
                            _logger.LogDebug("restoring configuration profiles to match scenario requirements for ConfSet {ConfSetId}, from: {OldProfiles} to: {NewProfiles}",
                                input.ConfSetId, currentClusterProfiles, targetClusterProfiles);
                            // The tracked collection is cleared and refilled, and EF works out the
                            // link rows to remove and add when changes are saved.
                            confGroup.Cluster.ConfigurationProfiles.Clear();
                            foreach (var profile in targetClusterProfiles)
                            {
                                confGroup.Cluster.ConfigurationProfiles.Add(profile);
                                _logger.LogDebug("Added configuration profile: {ProfileName} v{Version} ({TargetSoftware}) to cluster",
                                    profile.Name, profile.Version, profile.TargetSoftware);
                            }
                            // Setting the state to Modified also marks the cluster's own columns
                            // for update at save time.
                            _dbcontext.Entry(confGroup.Cluster).State = EntityState.Modified;
                        }
                }
                else
                {
                    // null targetClusterProfiles is unexpected here since all scenarios should set it above
                    _logger.LogError("Target cluster Configuration Profiles list is null, cannot proceed with profile restoration");
                    return new ServiceResponse<bool>(false, ResponseStatus.BackendError, "Target cluster Configuration Profiles list is null, cannot proceed with profile restoration");
                }

                // The group named exactly Default affects every host in the cluster, so the hosts
                // of all its groups are flagged. Any other group flags only its own hosts.
                if (confGroup.Name == "Default")
                {
                    var hosts = confGroup.Cluster.ConfGroups.SelectMany(cg => cg.Hosts).ToList();
                    _logger.LogDebug("setting NeedsConfigUpdate flag on all cluster hosts since change is in the Default Config Group: {Fqdns}", string.Join(", ", hosts.Select(x => x.FQDN)));
                    hosts.ForEach(host =>
                    {
                        // Attach together with IsModified on the single property makes the save
                        // write only NeedsConfigUpdate for each host.
                        _dbcontext.Attach(host);
                        host.NeedsConfigUpdate = true;
                        _dbcontext.Entry(host).Property(x => x.NeedsConfigUpdate).IsModified = true;
                    });
                }
                else
                {
                    _logger.LogDebug("setting NeedsConfigUpdate flag on Config Group {ConfGroupName} hosts: {Fqdns}", confGroup.Name, string.Join(", ", confGroup.Hosts.Select(x => x.FQDN)));
                    confGroup.Hosts.ToList().ForEach(host =>
                    {
                        _dbcontext.Attach(host);
                        host.NeedsConfigUpdate = true;
                        _dbcontext.Entry(host).Property(x => x.NeedsConfigUpdate).IsModified = true;
                    });
                }

                _logger.LogDebug("saving all changes to database");
                // This one call persists the new ConfSet, the cluster's profile changes and the
                // host flags that were staged on this context.
                await _dbcontext.SaveChangesAsync();

                _logger.LogDebug("Exiting RevertConfGroupSettingsToConfSetAsync successfully.");
                return new ServiceResponse<bool>(true, ResponseStatus.Ok, true);
            }
            catch (Exception ex)
            {
                // Any exception, including one from SaveChangesAsync, is logged with its full text
                // at debug level and turned into a generic BackendError response.
                _logger.LogError(ex, "Error in RevertConfGroupSettingsToConfSetAsync: {Message}", ex.Message);
                _logger.LogDebug(ex.ToString());
                return new ServiceResponse<bool>(
                    false,
                    ResponseStatus.BackendError,
                    "Unexpected error encountered while reverting config group settings."
                );
            }
        }
    }
}
