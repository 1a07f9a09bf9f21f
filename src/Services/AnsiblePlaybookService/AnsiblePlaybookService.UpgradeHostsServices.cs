/*
 * Upgrades target softwares on a cluster's hosts in fixed stages: a requirements-check task runs
 * with the new versions, each target version is resolved against the available-version lists the
 * hosts reported in that check, the install task runs with the resolved versions, and an optional
 * service state plan is applied last. The check must run first, because its per-host facts are the
 * only source of available versions. Any failing stage returns a failed ServiceResponse at once
 * and later stages never run. A failed check first reruns the same task with the current versions
 * to put repository settings back.
 */
using BrameRix.Data;
using BrameRix.Dtos;
using BrameRix.Dtos.AnsibleDtos;
using BrameRix.Dtos.ClusterDtos;
using BrameRix.Helpers;
using BrameRix.Infrastructure.Extensions;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using Microsoft.Extensions.Logging;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace BrameRix.Services.AnsiblePlaybookService
{
    public partial class AnsiblePlaybookService : IAnsiblePlaybookService
    {
        /// <summary>
        /// Upgrades target software services on hosts based on target software versions.
        /// It runs validateTargetSoftwareRequirements task first on the hosts, 
        /// then runs InstallTargetSoftware task on the hosts.
        /// Task is responsible of calling playbook tasks on the hosts and generating result.
        /// </summary>
        /// <param name="cluster">cluster instance needed to write tasks, playbooks, inventories and results</param>
        /// <param name="hosts">cluster hosts that will be upgraded</param>
        /// <param name="currentTargetSoftwaresVersions">current target softwares</param>
        /// <param name="newTargetSoftwaresVersions">new target software versions to upgrade to</param>
        /// <param name="allowMixedVersions">
        /// When true, versions are resolved per host from the targeted version prefix, so hosts may
        /// end up on different releases. When false (the default), the resolved version must be
        /// available on every host before the upgrade proceeds.
        /// </param>
        /// <param name="postUpgradeServiceStatePlan">
        /// Optional plan describing the service state changes to apply once every target
        /// software has been successfully upgraded.
        /// When null or empty, no service state changes are applied after the upgrade.
        /// </param>
        /// <returns>result output of the task execution with upgrade status, version and error details.</returns>
        public async Task<ServiceResponse<ClusterTaskOutputDto>> UpgradeHostsServicesAsync(
            Cluster cluster,
            List<Host> hosts,
            ICollection<TargetSoftware> currentTargetSoftwaresVersions,
            ICollection<TargetSoftware> newTargetSoftwaresVersions,
            bool allowMixedVersions = false,
            PostUpgradeServiceStatePlanDto? postUpgradeServiceStatePlan = null)
        {
            // Any exception thrown below, including one from a task run, is caught at the end and
            // turned into a BackendError response, so the caller always gets a ServiceResponse
            // back.
            try
            {
                _logger.LogDebug(
                    "Running UpgradeHostsServicesAsync to Cluster: {Name} with hosts: {Hosts}, currentTargetSoftwaresVersions: {CurrentVersions} newTargetSoftwares: {NewVersions}, allowMixedVersions: {AllowMixedVersions}",
                    cluster.Name, Utils.GetDtoAsString(hosts), currentTargetSoftwaresVersions, newTargetSoftwaresVersions, allowMixedVersions);

                // Filled only in mixed-versions mode; while it stays empty, no
                // host_version_overrides extra variable is sent to the install task.
                var hostsToTargetTsVersion = new Dictionary<string, string>();

                // Rejecting an empty host list here means no task runs against the cluster, not
                // even the requirements check.
                if (hosts.Count == 0)
                {
                    _logger.LogError("No hosts to act on.");
                    return ServiceResponse<ClusterTaskOutputDto>.Fail(
                        ResponseStatus.BadRequest,
                        "No hosts to act on"
                    );
                }

                // first validate new target software version
                _logger.LogDebug("Validating target software requirements on hosts: {Hosts} ", Utils.GetDtoAsString(hosts));
                // Besides its pass or fail status, this run's Data carries each host's gathered
                // facts, and the version resolution below reads available package versions only
                // from those facts.
                var validateResult = await RunTasksOnRegisteredHosts(
                     cluster,
                     hosts,
                     new List<string> { "validateTargetSoftwareRequirements" },
                     newTargetSoftwaresVersions
                 );

                if (!validateResult.Success)
                {
                    var validationErrorSummary = $"Error while validating target software requirements for {string.Join(",", newTargetSoftwaresVersions.Select(t => t.Name))} " +
                        $"Upgrade to Version: {string.Join(" ,", newTargetSoftwaresVersions.Select(t => t.Name + " (" + t.Version + ")"))}:";
                    _logger.LogDebug(
                        "{Message}, Details: {Details}",
                        validationErrorSummary,
                        validateResult.StructuredErrors.ToLogString());

                    // Roll back the repository configuration to the current versions.
                    _logger.LogDebug("Attempting to rollback repository configuration to current versions");
                    // The rollback reruns the requirements task with the current versions to
                    // restore repository settings to them. Its outcome is only logged, and its
                    // exceptions are caught here so they never replace the validation failure
                    // being returned.
                    try
                    {
                        var rollbackResult = await RunTasksOnRegisteredHosts(
                             cluster,
                             hosts,
                             new List<string> { "validateTargetSoftwareRequirements" },
                             currentTargetSoftwaresVersions
                         );
                        if (rollbackResult.Success)
                        {
                            _logger.LogInformation("Successfully rolled back repository configuration to current versions");
                        }
                        else
                        {
                            _logger.LogWarning(
                                "Failed to rollback repository configuration: {Error}, details: {Details}",
                                rollbackResult.ErrorSummary,
                                rollbackResult.StructuredErrors.ToLogString());
                        }
                    }
                    catch (Exception rollbackEx)
                    {
                        _logger.LogError(
                            rollbackEx,
                            "Exception occurred while attempting to rollback repository configuration: {Message}",
                            rollbackEx.Message);
                    }

                    // The caller gets the original validation failure's status and errors whether
                    // or not the rollback worked.
                    return ServiceResponse<ClusterTaskOutputDto>.Fail(
                        validateResult.StatusCode,
                        validateResult.ErrorSummary,
                        validateResult.StructuredErrors);
                }

                // Version validation and resolution (using actual host facts)
                var updatedTargetSoftwares = Utils.DeepClone(newTargetSoftwaresVersions);
                // Each target software is checked and resolved in turn, and the first one that
                // fails returns, so the install task runs only when all of them pass. Targeted
                // values are read from newTargetSoftwaresVersions and resolved values are written
                // into updatedTargetSoftwares, matched by Name.
                foreach (var targetSoftware in newTargetSoftwaresVersions)
                {
                    var tsName = targetSoftware.Name;
                    var targetedVersion = targetSoftware.Version;

                    // Validate targeted version format (3 numbers, 2 numbers, with ".x" wildcard, or single number with ".x")
                    if (targetedVersion == null || (!Regex.IsMatch(targetedVersion, @"^\d+\.\d+\.\d+$") 
                        && !Regex.IsMatch(targetedVersion, @"^\d+\.\d+$")
                        && !Regex.IsMatch(targetedVersion, @"^\d+\.\d+\.x$")
                        && !Regex.IsMatch(targetedVersion, @"^\d+\.x$")))
                    {
                        // Accepted forms are "10.2.3", "10.2", "10.2.x" and "10.x". A null
                        // version, or a form such as "10", "10.x.x" or "v10.2", ends here with
                        // BadRequest.
                        var invalidVersionError = $"Targeted {tsName} version ({targetedVersion}) is not valid.";
                        _logger.LogError(invalidVersionError);
                        return ServiceResponse<ClusterTaskOutputDto>.Fail(
                            ResponseStatus.BadRequest,
                            invalidVersionError
                        );
                    }

                    // Starts as the targeted text, and only the non-mixed wildcard path below
                    // replaces it with a concrete release.
                    var resolvedVersion = targetedVersion;

                    // When set, the exact-availability check and the final parse below are
                    // skipped. In that case Version keeps the pattern and the per-host versions
                    // travel in hostsToTargetTsVersion.
                    bool useExistingOverrideMechanism = false;  // true when per-host versions are resolved in mixed versions mode

                    // Host-level version availability is only checked for OSDefault repository target softwares
                    var repositoryType = targetSoftware.Repository;
                    // For any other repository type, resolvedVersion stays the targeted text and
                    // must still parse as a Version below, so a wildcard such as "10.x" is
                    // rejected there for those repositories.
                    if (repositoryType == RepositoryType.OSDefault)
                    {
                        // Dynamically get the Available{TargetSoftware}Versions property
                        var fqcn = "Available" + tsName + "Versions";
                        // The lookup ignores case, so a target software named "foo" finds a
                        // property AvailableFooVersions. It matches by name alone, so a name with
                        // no such property fails just below.
                        var versionProperty = typeof(AnsibleHostFacts).GetProperty(fqcn, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.IgnoreCase);
                        if (versionProperty == null)
                        {
                            var propEx = $"Unable to determine available versions for {tsName}. If this issue persists, Please contact support at support@helpdesk.example .";
                            _logger.LogError("AnsibleHostFacts property {PropertyName} does not exist for target software {TargetSoftware}", fqcn, tsName);
                            return ServiceResponse<ClusterTaskOutputDto>.Fail(ResponseStatus.BadRequest, propEx);
                        }

                        // Check if facts are actually null (gathering failed)
                        bool facts_are_null = validateResult.Data.GetAllHosts().Any(h => versionProperty.GetValue(h.Facts) == null);
                        if (facts_are_null)
                        {
                            var factsEx = $"Available {tsName} versions information is missing from some hosts.";
                            _logger.LogError(factsEx);
                            return ServiceResponse<ClusterTaskOutputDto>.Fail(ResponseStatus.BadRequest, factsEx);
                        }



                        // For wildcard versions (x.x and x): extract the version prefix
                        var isWildcardVersion = targetedVersion.EndsWith(".x");
                        string? versionPrefix = null;
                        // For "10.2.x" the prefix becomes "10.2", and for "10.x" it becomes "10".
                        // For exact targets the prefix is the first two parts, so "10.2.3" and
                        // "10.2" both give "10.2"; that prefix is used only in mixed mode.
                        if (isWildcardVersion)
                        {
                            // Strip the wildcard, e.g., "10.x" -> "10"
                            versionPrefix = targetedVersion.Replace(".x", "");
                            _logger.LogDebug("Resolving wildcard version for {TargetSoftware}: {Version}", tsName, targetedVersion);
                        }
                        else
                        {
                            var versionParts = targetedVersion.Split('.');
                            versionPrefix = versionParts.Length >= 2 ? $"{versionParts[0]}.{versionParts[1]}" : versionParts[0];
                        }
                        if (allowMixedVersions)
                        {
                            // The resolver gets the prefix and every host's facts. On success it
                            // returns a map from host key to the version that host should install.
                            var resolveResult = ResolvePerHostVersionsInMixedVersionsMode(tsName, versionPrefix, versionProperty, validateResult.Data.GetAllHosts());
                            
                            if (!resolveResult.Success)
                            {
                                return ServiceResponse<ClusterTaskOutputDto>.Fail(resolveResult.StatusCode, resolveResult.ErrorSummary, resolveResult.StructuredErrors);

                            }
                            // In mixed mode Version keeps the targeted pattern, and MajorVersion
                            // is the prefix's first part, so "10.2.x" gives "10".
                            updatedTargetSoftwares.First(t => t.Name == tsName).Version = targetedVersion;
                            updatedTargetSoftwares.First(t => t.Name == tsName).MajorVersion = versionPrefix!.Split('.')[0];

                            // Entries are merged into one map shared by all target softwares
                            // handled in this loop.
                            foreach (var hv in resolveResult.Data)
                                hostsToTargetTsVersion[hv.Key] = hv.Value;
                            
                            useExistingOverrideMechanism = true; 
                        }
                        else if (isWildcardVersion)
                        {
                            // Null marks that no host has been seen yet, so the first host seeds
                            // the set instead of being intersected with an empty one.
                            HashSet<string>? commonVersions = null;

                            foreach (var hostStatus in validateResult.Data.GetAllHosts())
                            {
                                var availableVersions = versionProperty.GetValue(hostStatus.Facts) as ICollection<string?>;
                                // A version counts only if it starts with the prefix plus a dot
                                // and parses as a Version. With prefix "10", "10.4.1" matches, but
                                // "100.1" and "10" do not.
                                var matchingVersions = (availableVersions ?? Array.Empty<string?>()).Cast<string>()
                                    .Where(v => v.StartsWith(versionPrefix! + ".") && Version.TryParse(v, out _))
                                    .ToHashSet();

                                // For example, if host A offers {10.1.0, 10.2.0} and host B offers
                                // {10.2.0, 10.3.0}, the set after both hosts is {10.2.0}.
                                if (commonVersions == null)
                                {
                                    // First host: initialize with its matching versions
                                    commonVersions = matchingVersions;
                                }
                                else
                                {
                                    // Intersect with existing common versions
                                    commonVersions.IntersectWith(matchingVersions);
                                }
                            }

                            // The set is null only when the facts listed no hosts, and empty when
                            // no matching release is shared by every host.
                            if (commonVersions == null || commonVersions.Count == 0)
                            {
                                var hostWildcardErrors = $"No common {tsName} version matching pattern '{targetedVersion}' is available across all hosts. " +
                                    $"Please ensure a common version is available in the package repository on all hosts, then retry.";
                                _logger.LogError(hostWildcardErrors);

                                // Generate per-host error details
                                var hostStructuredErrors = validateResult.Data.GetAllHosts()
                                    .Select(h =>
                                    {
                                        // Each host's entry shows its own matching versions,
                                        // newest first by string order. When none match, it shows
                                        // all of that host's available versions, so the user can
                                        // see which hosts lack a shared release.
                                        var availableVersions = versionProperty.GetValue(h.Facts) as ICollection<string?>;
                                        var matchingVersions = (availableVersions ?? Array.Empty<string?>()).Cast<string>()
                                            .Where(v => v.StartsWith(versionPrefix! + ".") && Version.TryParse(v, out _))
                                            .OrderByDescending(v => v)
                                            .ToList();

                                        return new StructuredErrorDetail
                                        {
                                            Host = h.FQDN,
                                            TaskErrors = new List<TaskError>
                                            {
                                                new TaskError
                                                {
                                                    Task = $"Check Available {tsName} Versions",
                                                    Message = matchingVersions.Count > 0
                                                        ? $"Matching {tsName} versions on this host: [{string.Join(", ", matchingVersions)}]"
                                                        : $"No {tsName} versions matching '{targetedVersion}' found on this host. Available {tsName} versions: [{string.Join(", ", availableVersions ?? Array.Empty<string?>())}]"
                                                }
                                            }
                                        };
                                    }).ToList();

                                return ServiceResponse<ClusterTaskOutputDto>.Fail(
                                    ResponseStatus.BadRequest,
                                    hostWildcardErrors,
                                    hostStructuredErrors
                                );
                            }

                            // Resolve to the newest release in the common set
                            resolvedVersion = commonVersions
                                .Select(v => new Version(v))
                                .OrderByDescending(v => v)
                                .First()
                                .ToString();
                            // The newest release was picked by parsed Version rather than by text,
                            // so {10.2.3, 10.10.1} resolves to 10.10.1, which a string sort would
                            // rank lower.
                            _logger.LogDebug("Resolved version {Pattern} to {ResolvedVersion} for {TargetSoftware}", targetedVersion, resolvedVersion, tsName);


                        }

                        // Validate that the resolved version is available on all hosts
                        if (!useExistingOverrideMechanism)
                        {
                            // True when at least one host has a null list or lacks the exact
                            // resolvedVersion string. For example, target "10.2" needs the literal
                            // entry "10.2", and "10.2.0" does not satisfy it.
                            bool versionExistsOnHost = validateResult.Data.GetAllHosts().Any(hostStatus =>
                            {
                                var availableVersions = versionProperty.GetValue(hostStatus.Facts) as ICollection<string?>;
                                return availableVersions == null || !availableVersions.Contains(resolvedVersion);
                            });

                            if (versionExistsOnHost)
                            {
                                var hostExactMatchError = $"Resolved {tsName} version {resolvedVersion} is not available on all hosts. " +
                                $"Please ensure version {resolvedVersion} is available in the package repository on all affected hosts, then retry. " +
                                $"See per-host available versions below.";
                                _logger.LogError(hostExactMatchError);

                                // Every host gets an entry saying whether it has the resolved
                                // version, and the hosts without it also list what they do offer.
                                var hostStructuredErrors = validateResult.Data.GetAllHosts()
                                    .Select(h =>
                                    {
                                        var availableVersions = versionProperty.GetValue(h.Facts) as ICollection<string?>;
                                        var versionAvailableOnHost = availableVersions?.Contains(resolvedVersion) ?? false;

                                        return new StructuredErrorDetail
                                        {
                                            Host = h.FQDN,
                                            TaskErrors = new List<TaskError>
                                            {
                                                new TaskError
                                                {
                                                    Task = $"Check Available {tsName} Versions",
                                                    Message = !versionAvailableOnHost
                                                        ? $"Version {resolvedVersion} is NOT available on this host. Available {tsName} versions: [{string.Join(", ", availableVersions ?? Array.Empty<string?>())}]"
                                                        : $"Version {resolvedVersion} is available."
                                                }
                                            }
                                        };
                                    }).ToList();

                                return ServiceResponse<ClusterTaskOutputDto>.Fail(
                                    ResponseStatus.BadRequest,
                                    hostExactMatchError,
                                    hostStructuredErrors
                                );
                            }
                        }



                    }
                    else
                    {
                        // Versions for these repositories are taken as given, so no host facts are
                        // read for them.
                        _logger.LogDebug("Skipping host-level version availability check for {TargetSoftware} - Repository type is {RepositoryType}, versions are pre-validated", tsName, targetSoftware.Repository);
                    }

                    // Set the resolved version on the target softwares to upgrade
                    if(!useExistingOverrideMechanism)
                    {
                        Version resolvedVersionParsed;
                        

                        // A failed parse returns BadRequest. For OSDefault targets it is reached
                        // after the availability check; for other repositories it is the only
                        // format check after the regex.
                        if (!Version.TryParse(resolvedVersion, out resolvedVersionParsed!))
                        {
                            var vEx = $"Resolved {tsName} version ({resolvedVersion}) could not be parsed as a valid version.";
                            _logger.LogError(vEx);
                            return ServiceResponse<ClusterTaskOutputDto>.Fail(ResponseStatus.BadRequest, vEx);
                        }

                        // MajorVersion is the first parsed component, so "10.2.3" gives "10".
                        updatedTargetSoftwares.First(t => t.Name == tsName).Version = resolvedVersion;
                        updatedTargetSoftwares.First(t => t.Name == tsName).MajorVersion = resolvedVersionParsed!.Major.ToString();                                                                     
                    }




                }

                _logger.LogDebug(
                     "Upgrading target softwares: {TargetSoftwares} to versions: {Version} on hosts: {Hosts}",
                     string.Join(",", updatedTargetSoftwares.Select(t => t.Name)),
                     string.Join(",", updatedTargetSoftwares.Select(t => t.Version)),
                     Utils.GetDtoAsString(hosts));
                // Stays null unless mixed mode produced overrides. In that case it holds a single
                // JSON element shaped as {"host_version_overrides": {host: version, ...}}.
                List<string>? extraVarsArray = null;
                if (hostsToTargetTsVersion.Count > 0)
                {
                    var hostVersionMap = new Dictionary<string, Dictionary<string, string>>
                    {
                        ["host_version_overrides"] = hostsToTargetTsVersion
                    };
                    var mapJson = System.Text.Json.JsonSerializer.Serialize(hostVersionMap);
                    extraVarsArray = new List<string> { mapJson };
                    _logger.LogDebug("Passing host_version_overrides to InstallTargetSoftware: {Map}", mapJson);
                }

                // The install task receives updatedTargetSoftwares, where wildcard targets already
                // hold concrete versions, except in mixed mode, where the per-host map carries
                // them instead.
                var upgradeResult = await RunTasksOnRegisteredHosts(
                    cluster,
                    hosts,
                    new List<string> { "InstallTargetSoftware" },
                    updatedTargetSoftwares,
                    extraVarsArray
                );

                if (!upgradeResult.Success)
                {
                    _logger.LogDebug(
                        "Error while upgrading target software {Softwares} to Version: {Versions}, Error: {ErrorSummary}, Details: {Details}",
                        string.Join(",", updatedTargetSoftwares.Select(t => t.Name)),
                        string.Join(" ,", updatedTargetSoftwares.Select(t => t.Name + " (" + t.Version + ")")),
                        upgradeResult.ErrorSummary,
                        upgradeResult.StructuredErrors.ToLogString());

                    // An install failure is returned as it is, and no repository rollback is
                    // attempted on this path.
                    return ServiceResponse<ClusterTaskOutputDto>.Fail(
                        upgradeResult.StatusCode,
                        upgradeResult.ErrorSummary,
                        upgradeResult.StructuredErrors
                    );
                }

                // The plan runs only after a successful install. If it fails, its own failure
                // response is returned, even though the packages are already installed.
                if (postUpgradeServiceStatePlan != null && !postUpgradeServiceStatePlan.IsEmpty)
                {
                    var postUpgradeResult = await ApplyPostUpgradeServiceStateAsync(
                        cluster,
                        updatedTargetSoftwares,
                        postUpgradeServiceStatePlan);

                    if (!postUpgradeResult.Success)
                    {
                        return postUpgradeResult;
                    }
                }
                else
                {
                    _logger.LogDebug("No service state changes are required after the upgrade, skipping.");
                }

                _logger.LogDebug("Exiting UpgradeHostsServicesAsync successfully.");
                // The success data is the install task's output; nothing from the post-upgrade
                // step is included.
                return ServiceResponse<ClusterTaskOutputDto>.Succeed(upgradeResult.Data);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in UpgradeHostsServicesAsync: {Message}", ex.Message);
                _logger.LogDebug(ex.ToString());

                // The exception's message is appended to the response text, so the caller sees the
                // underlying cause.
                return ServiceResponse<ClusterTaskOutputDto>.Fail(
                    ResponseStatus.BackendError,
                    "Unexpected error encountered while upgrading hosts services, error: " + ex.Message + ".");
            }
        }
    } 
}
