/*
 * Checks whether a configuration group can be reverted to a historical ConfSet, judged by the
 * configuration profiles that the ConfSet's attributes carry. One check compares the historical
 * profiles with the cluster's current profiles and returns a scenario value that says whether the
 * revert is allowed. The other check rejects historical profiles whose version is below a minimum
 * set for their target software. Both first collect the distinct profiles by Id from the
 * attributes, skipping attributes with no profile, and both fail when none are found. Both turn
 * any exception into a failed BackendError response instead of throwing.
 */
using BrameRix.Data;
using BrameRix.Dtos.ClusterDtos;
using BrameRix.Dtos.ConfGroupDto;
using BrameRix.Helpers;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using BrameRix.Services.ConfSetService;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace BrameRix.Services.ConfGroupService
{
    public partial class ConfGroupService : IConfGroupService
    {
        /// <summary>
        /// Decides in a fixed order. A cluster with exactly one group is accepted whatever its
        /// profiles are. Next, identical profile Id sets are accepted. Otherwise the profiles are
        /// split by Id into common, extra and missing ones. For example, historical {1,2,3} against
        /// current {1,2} gives common {1,2}, extra {3} and no missing, which is scenario 3.
        /// Historical {1,4} against {1,2} has both extra and missing profiles and passes only if
        /// the target-software sets match. Historical {4} against {1} shares nothing and is
        /// blocked.
        /// </summary>
        private ServiceResponse<ConfigurationProfileConsistencyScenario> ValidateConfigurationProfileConsistency(ConfGroup confGroup, Cluster cluster, ConfSet confSetToRevertTo, List<ConfAttribute> historicalConfAttributes)
        {
            try
            {
                _logger.LogDebug("Running ValidateConfigurationProfileConsistency for Cluster: {ClusterName}, ConfGroup: {ConfGroupName}, reverting to ConfSet {ConfSetId} (version {Version})",
                    cluster.Name,
                    confGroup.Name,
                    confSetToRevertTo.Id,
                    confSetToRevertTo.Version);

                // Extract unique configuration profiles from historical ConfAttributes
                var historicalConfigurationProfiles = historicalConfAttributes
                    .Where(attr => attr.ConfigurationProfile != null)
                    .Select(attr => attr.ConfigurationProfile!)
                    .DistinctBy(cp => cp.Id)
                    .ToList();

                // An empty list means no historical attribute carried a profile, or the list
                // itself was empty. Returning here keeps the comparisons below from ever working
                // on an empty historical set.
                if (historicalConfigurationProfiles.Count == 0)
                {
                    _logger.LogError("Critical data integrity issue: No configuration profiles found in historical ConfAttributes for Cluster: {ClusterName}. " +
                        "All ConfAttributes must have an associated ConfigurationProfile, please report this issue to support@vendor.example for help.", cluster.Name);

                    return new ServiceResponse<ConfigurationProfileConsistencyScenario>(
                        false,
                        ResponseStatus.BackendError,
                        "Critical data integrity error: Historical ConfSet contains ConfAttributes without associated ConfigurationProfiles. " +
                        "This indicates a database consistency issue that must be resolved before proceeding with reversion, please report this issue to support@vendor.example for help.",
                        ConfigurationProfileConsistencyScenario.DataIntegrityError
                    );
                }

                // Profiles are formatted as Id, Name and Version for the log.
                _logger.LogDebug("Historical ConfSet uses {HistoricalCount} profiles: {ProfilesList}",
                    historicalConfigurationProfiles.Count,
                    string.Join(", ", historicalConfigurationProfiles.Select(cp => $"(Id: {cp.Id}, Name: {cp.Name}, Version: {cp.Version})")));

                // Extract the configuration profiles currently assigned to the cluster
                var clusterCurrentConfigurationProfiles = cluster.ConfigurationProfiles.ToList();

                _logger.LogDebug("Current cluster uses {CurrentCount} profiles: {ProfilesList}",
                    clusterCurrentConfigurationProfiles.Count,
                    string.Join(", ", clusterCurrentConfigurationProfiles.Select(cp => $"(Id: {cp.Id}, Name: {cp.Name}, Version: {cp.Version})")));

                // Only one ConfGroup in the cluster so no need to check other ConfGroups
                if (cluster.ConfGroups.Count == 1)
                {
                    // This check runs before any profile comparison, so a single-group cluster is
                    // accepted even when its profiles differ completely from the historical ones.
                    _logger.LogDebug("Scenario 1: Single ConfGroup detected - restoration is always safe");
                    return new ServiceResponse<ConfigurationProfileConsistencyScenario>(
                        true,
                        ResponseStatus.Ok,
                        "Single ConfGroup in cluster - safe to restore historical ConfSet and update cluster profiles as needed",
                        ConfigurationProfileConsistencyScenario.SingleConfGroupInCluster
                    );
                }
                // Scenario 2: Multiple ConfGroups with Same Profiles
                else if (historicalConfigurationProfiles.OrderBy(p => p.Id).SequenceEqual(clusterCurrentConfigurationProfiles.OrderBy(p => p.Id)))
                {
                    // Both lists are ordered by Id before SequenceEqual, so order does not matter.
                    // The elements themselves are compared with the profile type's default
                    // equality, not only by Id.
                    _logger.LogDebug("Scenario 2: Multiple ConfGroups with compatible profiles detected - only ConfAttribute content will change");
                    return new ServiceResponse<ConfigurationProfileConsistencyScenario>(
                        true,
                        ResponseStatus.Ok,
                        "Multiple ConfGroups with compatible profiles - safe to restore historical ConfSet without affecting other ConfGroups",
                        ConfigurationProfileConsistencyScenario.MultipleConfGroupsInClusterWithSameProfilesInTheHistoricalConfSet
                    );
                }
                else
                {
                    // At this point we know profiles differ, now categorize the specific differences

                    // Scenario 3: Multiple ConfGroups with Extra Profiles in the historical ConfSet
                    var commonProfiles = historicalConfigurationProfiles.Where(hp => clusterCurrentConfigurationProfiles.Any(cp => cp.Id == hp.Id)).ToList();
                    // These are profiles the historical ConfSet has that the cluster lacks,
                    // matched by Id.
                    var extraProfilesInHistory = historicalConfigurationProfiles.Where(hp => !clusterCurrentConfigurationProfiles.Any(cp => cp.Id == hp.Id)).ToList();
                    // These are profiles the cluster has that the historical ConfSet lacks, also
                    // matched by Id.
                    var missingProfilesInHistory = clusterCurrentConfigurationProfiles.Where(cp => !historicalConfigurationProfiles.Any(hp => hp.Id == cp.Id)).ToList();
                    // Every accepted branch below needs at least one common profile. If the two
                    // sets share no Id, no branch matches and control falls through to the blocked
                    // path.
                    if (commonProfiles.Count > 0 && extraProfilesInHistory.Count > 0 && missingProfilesInHistory.Count == 0)
                    {
                        // Only the extra profiles are listed here, since none are missing in this
                        // branch.
                        _logger.LogDebug("Scenario 3: Multiple ConfGroups with extra profiles in historical ConfSet detected - {ExtraCount} extra profiles: {ExtraProfiles}",
                            extraProfilesInHistory.Count,
                            string.Join(", ", extraProfilesInHistory.Select(cp => $"(Id: {cp.Id}, Name: {cp.Name}, Version: {cp.Version})")));
                        return new ServiceResponse<ConfigurationProfileConsistencyScenario>(
                            true,
                            ResponseStatus.Ok,
                            "Multiple ConfGroups with extra profiles in historical ConfSet - safe to restore with profile filtering",
                            ConfigurationProfileConsistencyScenario.MultipleConfGroupsInClusterWithExtraProfilesInTheHistoricalConfSet
                        );
                    }
                    // Scenario 4: Multiple ConfGroups with Missing Profiles in the historical ConfSet
                    else if (commonProfiles.Count > 0 && missingProfilesInHistory.Count > 0 && extraProfilesInHistory.Count == 0)
                    {
                        // This is the mirror case of scenario 3: the historical set is a strict
                        // subset of the cluster's profiles.
                        _logger.LogDebug("Scenario 4: Multiple ConfGroups with missing profiles in historical ConfSet detected - {MissingCount} missing profiles: {MissingProfiles}",
                            missingProfilesInHistory.Count,
                            string.Join(", ", missingProfilesInHistory.Select(cp => $"(Id: {cp.Id}, Name: {cp.Name}, Version: {cp.Version})")));
                        return new ServiceResponse<ConfigurationProfileConsistencyScenario>(
                            true,
                            ResponseStatus.Ok,
                            "Multiple ConfGroups with missing profiles in historical ConfSet - safe to restore with profile merging",
                            ConfigurationProfileConsistencyScenario.MultipleConfGroupsInClusterWithMissingProfilesInTheHistoricalConfSet
                        );
                    }
                    // Scenario 5: Multiple ConfGroups with Extra and Missing Profiles in the historical ConfSet
                    else if (commonProfiles.Count > 0 && extraProfilesInHistory.Count > 0 && missingProfilesInHistory.Count > 0)
                    {
                        // Mixed differences are accepted only when the target software also
                        // matches. A mismatch leaves this if block and continues to the blocked
                        // path.
                        _logger.LogDebug("Scenario 5: Multiple ConfGroups with mixed profile differences detected - {ExtraCount} extra, {MissingCount} missing profiles",
                            extraProfilesInHistory.Count, missingProfilesInHistory.Count);

                        // Distinct and ordered values make this a set comparison. Historical
                        // target software A, A, B equals current A, B, so duplicates and profile
                        // counts do not matter.
                        var historicalTargetSoftware = historicalConfigurationProfiles.Select(cp => cp.TargetSoftware).Distinct().ToList();
                        // This collects the same distinct values for the cluster's current
                        // profiles.
                        var clusterTargetSoftware = clusterCurrentConfigurationProfiles.Select(cp => cp.TargetSoftware).Distinct().ToList();

                        // If historical ConfSet has identical target software to the cluster's current ConfSets then don't block it. 
                        // For example if the historical ConfSet has different Elastic, Suricata or HayabusaRuleset version to the cluster's current ConfSets then this is fine 
                        // because changing these version never impacts the other ConfGroups in the cluster, one set of rules is applied to all ConfGroups in the cluster.
                        // The basic BrameRix and SaltStack config (e.g. commonconfcheck) is also the same for all ConfGroups in the cluster.
                        if(historicalTargetSoftware.OrderBy(x => x).SequenceEqual(clusterTargetSoftware.OrderBy(x => x)))
                        {
                            // This is reached when the same target software families appear on
                            // both sides, even though the profile Ids differ.
                            _logger.LogDebug("Mixed profile differences are within the same target software family - treating as legitimate differences");

                            return new ServiceResponse<ConfigurationProfileConsistencyScenario>(
                                true,
                                ResponseStatus.Ok,
                                "Multiple ConfGroups with both missing and extra profiles in historical ConfSet - safe to restore with profile filtering and merging",
                                ConfigurationProfileConsistencyScenario.MultipleConfGroupsInClusterWithBothMissingAndExtraProfilesInTheHistoricalConfSet
                            );
                        }
                    }
                    // Scenario 6: Incompatible Profiles - blocked
                    _logger.LogDebug("Multiple ConfGroups with incompatible profiles detected - reversion blocked");
                    // This path is reached when the sets share no profile, or when extra and
                    // missing profiles span different target software. The message embeds both
                    // lists through each profile's string form.
                    var errorMessage = $"Cannot revert Configuration Group \"{confGroup.Name}\" to Config Version {confSetToRevertTo.Version} since this Config Version uses " +
                        $"an incompatible configuration profiles ({string.Join(",", historicalConfigurationProfiles)}) with the other " + 
                        $"Configuration Groups in the cluster ({string.Join(",", clusterCurrentConfigurationProfiles)}), " +
                        $"please revert to this Config Version manually or contact support@vendor.example for help.";

                    // BadRequest marks this as a refusal of the request, unlike the BackendError
                    // used for integrity and unexpected failures.
                    return new ServiceResponse<ConfigurationProfileConsistencyScenario>(
                        false,
                        ResponseStatus.BadRequest,
                        errorMessage,
                        ConfigurationProfileConsistencyScenario.MultipleConfGroupsWithIncompatibleProfilesWithTheHistoricalConfSet
                    );
                }
            }
            catch (Exception ex)
            {
                // The failure still carries the DataIntegrityError scenario, so callers always
                // receive a scenario value, even after an exception.
                _logger.LogError(ex, "Error in ValidateConfigurationProfileConsistency: {Message}", ex.Message);
                // The full exception text, including its stack, is kept at debug level, separate
                // from the error summary.
                _logger.LogDebug(ex.ToString());
                return new ServiceResponse<ConfigurationProfileConsistencyScenario>(
                    false,
                    ResponseStatus.BackendError,
                    $"Unexpected error during configuration profile consistency validation: {ex.Message}",
                    ConfigurationProfileConsistencyScenario.DataIntegrityError
                    );
            }
        }

        /// <summary>
        /// Reads the profiles straight from the ConfSet's own attributes. Each profile whose target
        /// software has a minimum must parse as a Version that meets it. The first invalid or
        /// too-old profile stops the loop with a BadRequest failure. Profiles whose target software
        /// has no minimum pass. Data is true only when everything passes.
        /// </summary>
        private ServiceResponse<bool> ValidateHistoricalConfSetProfileSupport(ConfSet confSetToRevertTo)
        {
            try
            {
                _logger.LogDebug("Running ValidateHistoricalConfSetProfileSupport for ConfSet {ConfSetId} (version {Version})",
                    confSetToRevertTo.Id, confSetToRevertTo.Version);

                // Extract unique configuration profiles from historical ConfAttributes
                var historicalProfiles = confSetToRevertTo.ConfAttributes
                    .Where(attr => attr.ConfigurationProfile != null)
                    .Select(attr => attr.ConfigurationProfile!)
                    .DistinctBy(cp => cp.Id)
                    .ToList();

                // Unlike the consistency check, an empty profile list here is reported as
                // BadRequest rather than BackendError.
                if (historicalProfiles.Count == 0)
                {
                    _logger.LogWarning("No configuration profiles found in historical ConfSet {ConfSetId} - this may indicate a data integrity issue, please report this to support@vendor.example for help.",
                        confSetToRevertTo.Id);
                    return new ServiceResponse<bool>(
                        false,
                        ResponseStatus.BadRequest,
                        "No configuration profiles found in the historical ConfSet. Cannot validate profile support, please report this to support@vendor.example for help.",
                        false
                    );
                }

                // This log line includes TargetSoftware, because that value selects the minimum
                // version checked below.
                _logger.LogDebug("Historical ConfSet {ConfSetId} uses {ProfileCount} profiles: {ProfilesList}",
                    confSetToRevertTo.Id, historicalProfiles.Count,
                    string.Join(", ", historicalProfiles.Select(cp => $"(Name: {cp.Name}, Version: {cp.Version}, TargetSoftware: {cp.TargetSoftware})")));

                // Define minimum supported versions for each target software
                var minimumSupportedVersions = new Dictionary<string, Version>
                {
                    { "Suricata".ToLower(), new Version(3, 0) },     // Suricata 3.0+
                    { "Filebeat".ToLower(), new Version(2, 0) }      // Filebeat 2.0+
                };

                // Each profile is checked independently, so the order of profiles only decides
                // which failure is reported first.
                foreach (var profile in historicalProfiles)
                {
                    // Both the keys and the lookup are lowercased, so matching ignores letter
                    // case. A null TargetSoftware would throw here and end in the BackendError
                    // response from the catch block.
                    if (!minimumSupportedVersions.TryGetValue(profile.TargetSoftware.ToLower(), out var minVersion))
                    {
                        _logger.LogDebug("No minimum version requirement defined for target software: {TargetSoftware} - allowing profile {ProfileName} v{ProfileVersion}",
                            profile.TargetSoftware, profile.Name, profile.Version);
                        // An unknown target software is allowed rather than rejected.
                        continue;
                    }

                    // Version.TryParse needs two to four numeric parts. A single number such as
                    // "3" fails and is reported as an invalid format, while "3.0.1" parses.
                    if (!Version.TryParse(profile.Version, out var profileVersion))
                    {
                        _logger.LogError("Invalid version format '{Version}' for configuration profile {ProfileName} (TargetSoftware: {TargetSoftware})",
                            profile.Version, profile.Name, profile.TargetSoftware);
                        // A version that cannot be parsed blocks the whole revert instead of
                        // skipping that one profile.
                        return new ServiceResponse<bool>(
                            false,
                            ResponseStatus.BadRequest,
                            $"Invalid version format '{profile.Version}' for configuration profile {profile.Name} (TargetSoftware: {profile.TargetSoftware})",
                            false
                        );
                    }

                    // Versions are compared part by part, numerically. "2.9" is below 3.0, "10.1"
                    // is above it, and "3.0" equals it and passes. "3.0.0" also passes, because a
                    // set build part ranks above an unset one.
                    if (profileVersion < minVersion)
                    {
                        _logger.LogDebug("Unsupported configuration profile detected: {ProfileName} v{ProfileVersion} for {TargetSoftware} (minimum supported version: v{MinVersion})",
                            profile.Name, profile.Version, profile.TargetSoftware, minVersion);
                        // The message repeats the minimum that failed, taken from the same
                        // dictionary entry.
                        var errorMessage = $"Cannot revert to ConfSet version {confSetToRevertTo.Version} because it contains an unsupported " +
                            $"configuration profile: {profile.Name} v{profile.Version} for {profile.TargetSoftware}. " +
                            $"BrameRix v3+ requires {profile.TargetSoftware} configuration profiles to be v{minVersion} or higher. " +
                            $"Please restore to the Config Version manually or contact support@vendor.example for assistance.";

                        return new ServiceResponse<bool>(
                            false,
                            ResponseStatus.BadRequest,
                            errorMessage,
                            false
                        );
                    }

                    // This logs that the profile met its minimum before the loop moves on to the
                    // next profile.
                    _logger.LogDebug("Configuration profile {ProfileName} v{ProfileVersion} for {TargetSoftware} is supported (meets minimum version v{MinVersion})",
                        profile.Name, profile.Version, profile.TargetSoftware, minVersion);
                }

                _logger.LogDebug("All configuration profiles in historical ConfSet {ConfSetId} are supported by BrameRix v3+",
                    confSetToRevertTo.Id);
                // This is reached only after every profile either met its minimum or had none
                // defined.
                return new ServiceResponse<bool>(true, ResponseStatus.Ok, "All configuration profiles in the historical ConfSet are supported by BrameRix", true);
            }
            catch (Exception ex)
            {
                // The null-conditional Id lets this log line run even if the ConfSet argument was
                // null.
                _logger.LogError(ex, "Error in ValidateHistoricalConfSetProfileSupport for ConfSet {ConfSetId}: {Message}",
                    confSetToRevertTo?.Id, ex.Message);
                _logger.LogDebug(ex.ToString());
                // An exception returns false in Data, the same as a validation failure, and
                // differs only in its BackendError status.
                return new ServiceResponse<bool>(
                    false,
                    ResponseStatus.BackendError,
                    $"Unexpected error during historical configuration profile validation: {ex.Message}",
                    false
                    );
            }
        }
    }
}
