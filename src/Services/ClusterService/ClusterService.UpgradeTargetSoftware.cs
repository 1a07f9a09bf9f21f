/*
 * Upgrades one named target software on chosen hosts of a cluster, then records the versions the
 * hosts actually report. The method loads the cluster with its configuration groups, hosts and
 * service instances. It rejects the request at the first failed precondition: unknown cluster, no
 * hosts, hosts outside the cluster, unknown software, bad version text, hosts with pending
 * configuration, or no matching package. It then resolves wildcard versions against the package
 * list and runs the upgrade playbook with the old and new software entries. After reading each
 * host's installed version from its facts and verifying it, it saves the cluster and host records
 * in one SaveChangesAsync call.
 */
using System.Text.RegularExpressions;
using BrameRix.Dtos;
using BrameRix.Dtos.AnsibleDtos;
using BrameRix.Dtos.ClusterDtos;
using BrameRix.Dtos.HostDtos;
using BrameRix.Helpers;
using BrameRix.Infrastructure.Extensions;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using BrameRix.Services.ConfGroupService;
using Microsoft.EntityFrameworkCore;

namespace BrameRix.Services.ClusterService;

public partial class ClusterService : IClusterService
{
    /// <summary>
    /// Each failed check returns a failed ServiceResponse with a status and message instead of
    /// throwing. Every early return comes before SaveChangesAsync, so edits made to tracked
    /// entities along the way are not saved by this call.
    /// </summary>
    public async Task<ServiceResponse<ClusterTaskOutputDto>> UpgradeTargetSoftwareAsync(
        long clusterId, UpgradeTargetSoftwareInputDto input
    )
    {
        // Any exception ends in the catch below as a BackendError with a generic message. This
        // includes version text that System.Version cannot parse further down.
        try
        {
            _logger.LogDebug(
                "Running UpgradeTargetSoftwareAsync with clusterId: {ClusterId} with input: {Input}",
                clusterId, input.GetDtoAsString()
            );

            // Hosts and their service instances are loaded eagerly because the membership check,
            // the pending-configuration check and the per-host version records all read them from
            // this one cluster object. TargetSoftwares is mapped as a plain property, as the
            // Property call when saving shows, so it needs no Include.
            var cluster = await _dbcontext.Clusters.Where(c => c.Id == clusterId)
                .Include(c => c.ConfGroups).ThenInclude(cg => cg.Hosts).ThenInclude(h => h.ServicesInstances)
                .FirstOrDefaultAsync();

            if (cluster is null)
            {
                _logger.LogError("Cluster with id: {ClusterId} not found", clusterId);
                return ServiceResponse<ClusterTaskOutputDto>.Fail(ResponseStatus.NotFound, "Cluster not found.");
            }

            // Hosts are gathered across all configuration groups, so a host counts as a cluster
            // member through any of its groups.
            var clusterHosts = cluster.ConfGroups.SelectMany(cg => cg.Hosts).ToList();
            if (clusterHosts.Count == 0)
            {
                _logger.LogError("Cluster with id: {ClusterId} has no hosts", clusterId);
                return ServiceResponse<ClusterTaskOutputDto>.Fail(ResponseStatus.NotFound,
                    $"Cluster with id: {clusterId} has no hosts");
            }

            _logger.LogDebug(
                "making sure provided hosts do already exist in the system && they belong to the same cluster");
            // Each requested FQDN must equal a cluster host's FQDN exactly, since List.Contains on
            // strings is case-sensitive. One unknown FQDN fails the whole request.
            var inputFQDNs = input.Hosts.Select(h => h.FQDN).ToList();
            var clusterHostFQDNs = clusterHosts.Select(h => h.FQDN).ToList();
            foreach (var fqdn in inputFQDNs)
            {
                if (!clusterHostFQDNs.Contains(fqdn))
                {
                    _logger.LogError("Hosts not found in the provided cluster");
                    return ServiceResponse<ClusterTaskOutputDto>.Fail(ResponseStatus.NotFound,
                        "Host(s) not found in the provided cluster.");
                }
            }

            // make sure the target software is already exist in the cluster
            var targetSoftware = cluster.TargetSoftwares.FirstOrDefault(ts =>
                ts.Name.ToLower() == input.TargetSoftwareName.ToLower()
            );
            // The lookup above compares lowercased names, so "abc" in the input finds an entry
            // stored as "ABC".
            if (targetSoftware is null)
            {
                _logger.LogError("Target Software {TargetSoftwareName} not found in Cluster {ClusterName}",
                    input.TargetSoftwareName, cluster.Name);

                return ServiceResponse<ClusterTaskOutputDto>.Fail(ResponseStatus.NotFound,
                    $"Target Software {input.TargetSoftwareName} not found in Cluster {cluster.Name}.");
            }

            // validate the target version format, i.e. 24.4.x, 24.4.1
            if (!Regex.IsMatch(input.NewTargetSoftwareVersion, @"^\d+\.\d+\.\d+$") &&
                !Regex.IsMatch(input.NewTargetSoftwareVersion, @"^\d+\.\d+$") &&
                !Regex.IsMatch(input.NewTargetSoftwareVersion, @"^\d+\.\d+\.x$") &&
                !Regex.IsMatch(input.NewTargetSoftwareVersion, @"^\d+\.x$")
            )
            {
                _logger.LogError("Invalid Version: {Version}", input.NewTargetSoftwareVersion);

                return ServiceResponse<ClusterTaskOutputDto>.Fail(ResponseStatus.BadRequest,
                    "Invalid " + input.TargetSoftwareName + " Version: " + input.NewTargetSoftwareVersion);
            }

            // Keeps the cluster's own host entities, not the input DTOs, so the version updates
            // below land on tracked rows.
            var targetHostsList = clusterHosts
                .Where(h => inputFQDNs.Contains(h.FQDN)).ToList();

            // The upgrade is refused while any target host has configuration waiting to be
            // applied. The helper builds the message around the action text "upgrade <software>".
            var pendingConfigHosts = HostsWithPendingConfiguration(targetHostsList);
            if (pendingConfigHosts.Count > 0)
            {
                _logger.LogDebug(
                    "Refusing to upgrade {TargetSoftwareName}: hosts need a configuration update ({Fqdns})",
                    input.TargetSoftwareName, string.Join(", ", pendingConfigHosts.Select(h => h.FQDN)));

                return ServiceResponse<ClusterTaskOutputDto>.Fail(ResponseStatus.BadRequest,
                    DescribePendingConfigurationRefusal("upgrade " + input.TargetSoftwareName, pendingConfigHosts));
            }

            // The package catalogue is fetched for every repository type, though only built-in and
            // user-custom entries are matched against it below.
            var result = GetTargetSoftwaresPackagesOptions();
            if (!result.Success)
            {
                _logger.LogDebug("Failed to get available versions for {TargetSoftwareName}",
                    input.TargetSoftwareName);

                return ServiceResponse<ClusterTaskOutputDto>.Fail(ResponseStatus.BackendError,
                    "Failed to get available versions for " + input.TargetSoftwareName);
            }

            if (targetSoftware.Repository is RepositoryType.BuiltIn or RepositoryType.UserCustom)
            {
                // For these two repository types the request must match a real package with the
                // same software name (ignoring case) and repository. The version must equal the
                // requested string or, for a wildcard, start with the request minus ".x". Because
                // && binds tighter than ||, "24.4.1" matches only a package printed as "24.4.1",
                // while "24.4.x" matches "24.4" and any version starting with "24.4.".
                var repositoryName = targetSoftware.Repository is RepositoryType.BuiltIn
                    ? "Built-In"
                    : "User Custom";
                // filter packages by software name and repository
                var filteredPackages = result.Data.Packages.Where(p =>
                    p.SoftwareName.ToLower() == input.TargetSoftwareName.ToLower()
                    && p.Repository == targetSoftware.Repository
                    && (
                        p.Version.ToString() == input.NewTargetSoftwareVersion
                        || input.NewTargetSoftwareVersion.Contains(".x")
                        && (p.Version.ToString() + ".").StartsWith(input.NewTargetSoftwareVersion.Replace(".x", "") + ".")
                    )
                ).ToList();
                if (filteredPackages.Count == 0)
                {
                    _logger.LogError(
                        "No available versions for {TargetSoftwareName} matching {NewVer} in the {RepositroyName} repository",
                        input.TargetSoftwareName, input.NewTargetSoftwareVersion, repositoryName);

                    return ServiceResponse<ClusterTaskOutputDto>.Fail(ResponseStatus.BadRequest,
                        $"No Package found for {input.TargetSoftwareName} matching {input.NewTargetSoftwareVersion} version in the repository, please make sure you have configured the {repositoryName} repositroy correctly");
                }

                _logger.LogDebug(
                    "available versions for {TargetSoftwareName} in the Built-In repository: {Versions}",
                    input.TargetSoftwareName, string.Join(", ", filteredPackages.Select(p => p.Version)));

                // A wildcard is replaced by the highest matching package version. For example,
                // "24.4.x" with packages 24.4.1 and 24.4.3 becomes "24.4.3". From here on the
                // input carries a concrete version for these repository types.
                if (input.NewTargetSoftwareVersion.EndsWith(".x"))
                {
                    var oldValue = input.NewTargetSoftwareVersion;
                    // if the input is 23.x, we want to set the version to the latest version
                    input.NewTargetSoftwareVersion = filteredPackages.OrderByDescending(p => p.Version).First().Version
                        .ToString();
                    _logger.LogDebug("user passed {PassedVerValue}, setting the version to latest version: {NewTargetSoftwareVersion}", oldValue, input.NewTargetSoftwareVersion);
                }
            }

            // clone the target software before updating it
            var clonedTargetSoftware =
                cluster.TargetSoftwares.First(ts => ts.Name.ToLower() == input.TargetSoftwareName.ToLower())
                    .DeepClone();

            // update the target software version
            targetSoftware.Version = input.NewTargetSoftwareVersion;
            // Only requests for other repository types can still end in ".x" here, because
            // wildcards for built-in and user-custom repositories were resolved above. For those,
            // MajorVersion keeps the prefix, so "24.4.x" gives "24.4".
            if (input.NewTargetSoftwareVersion.EndsWith(".x"))
            {
                targetSoftware.MajorVersion = input.NewTargetSoftwareVersion.Replace(".x", "");
            }
            else
            {
                // A concrete version such as "24.4.1" or "24.4" has Major 24, stored as "24".
                // Digits that pass the regex but overflow an int fail TryParse and are rejected
                // here.
                if (!Version.TryParse(input.NewTargetSoftwareVersion, out var parsedVer))
                {
                    _logger.LogError("Failed to parse version: {Version}", input.NewTargetSoftwareVersion);
                    return ServiceResponse<ClusterTaskOutputDto>.Fail(ResponseStatus.BadRequest,
                        "Failed to parse version: " + input.NewTargetSoftwareVersion);
                }

                targetSoftware.MajorVersion = parsedVer.Major.ToString();
            }

            _logger.LogDebug(
                "running playbook to upgrade {TargetSoftwareName} to version {NewTargetSoftwareVersion} on hosts: {Fqdns} in cluster: {ClusterName}",
                input.TargetSoftwareName, input.NewTargetSoftwareVersion, string.Join(", ", inputFQDNs),
                cluster.Name);

            // build the post-upgrade service state plan before running the upgrade
            var statePlanResult = BuildPostUpgradeServiceStatePlan(cluster, targetHostsList, targetSoftware.Name);
            // The service state plan is built before anything runs on the hosts. A planning
            // failure therefore stops the request, with the helper's own status and summary,
            // before any playbook starts.
            if (!statePlanResult.Success)
            {
                return ServiceResponse<ClusterTaskOutputDto>.Fail(statePlanResult.StatusCode,
                    statePlanResult.ErrorSummary);
            }

            // The playbook gets the clone taken before Version and MajorVersion changed, and the
            // updated entry, each as a one-element list. It also gets the mixed-versions flag and
            // the state plan.
            var upgradeResults = await _ansiblePlaybookService.UpgradeHostsServicesAsync(
                cluster, targetHostsList, [clonedTargetSoftware], [targetSoftware], input.AllowMixedVersions,
                statePlanResult.Data);
            // A failed playbook returns before any version check or save. The log uses the error
            // summary, or ToShortSummary(300) of the structured errors when there is none.
            if (!upgradeResults.Success)
            {
                _logger.LogDebug(
                    "Failed to upgrade {TargetSoftwareName} to version {NewTargetSoftwareVersion} on Hosts: {ErrorSummary}, Details: {Details}",
                    input.TargetSoftwareName, input.NewTargetSoftwareVersion,
                    upgradeResults.ErrorSummary ?? upgradeResults.StructuredErrors.ToShortSummary(300),
                    upgradeResults.StructuredErrors.ToLogString());

                return upgradeResults.ToFailedAnsibleOperationResponse(
                    "Failed to upgrade " + input.TargetSoftwareName + " to version " +
                    input.NewTargetSoftwareVersion);
            }

            // verify the upgraded version, read the installed version from the hosts, and update the database
            var hostFactPropName = "Installed" + targetSoftware.Name + "Version";
            // The installed version is read by reflection from a fact property named "Installed" +
            // software name + "Version", matched ignoring case; software "Abc" reads
            // InstalledAbcVersion. If no such property exists, versionProperty is null and every
            // read below treats each host as reporting no version.
            var versionProperty = typeof(AnsibleHostFacts).GetProperty(hostFactPropName,
                System.Reflection.BindingFlags.Instance
                | System.Reflection.BindingFlags.Public
                | System.Reflection.BindingFlags.IgnoreCase);
            // Set on both branches below before the save step. In mixed mode it is the highest
            // host version; in strict mode it is the one version all hosts share.
            string installedVersion;

            if (input.AllowMixedVersions)
            {
                // In mixed-versions mode: hosts are allowed to end up on different
                // versions, as long as each lands on the version prefix the
                // operator asked for.
                string versionPrefix;
                // The prefix is the first two segments of the request. "24.4.1", "24.4.x" and
                // "24.4" all give "24.4", and "24.x" gives "24".
                if (input.NewTargetSoftwareVersion.EndsWith(".x"))
                {
                    versionPrefix = input.NewTargetSoftwareVersion.Replace(".x", "");
                }
                else
                {
                    var segments = input.NewTargetSoftwareVersion.Split('.');
                    versionPrefix = segments.Length >= 2
                        ? segments[0] + "." + segments[1]
                        : segments[0];
                }

                var mismatched = upgradeResults.Data.GetAllHosts()
                    .Where(h =>
                    {
                        var v = versionProperty?.GetValue(h.Facts) as string;
                        // The dot after the prefix prevents false matches on a longer segment:
                        // with prefix "24.4", "24.4.7" passes but "24.40.1" fails. A host that
                        // reports no version always fails.
                        return string.IsNullOrWhiteSpace(v) || !(v + ".").StartsWith(versionPrefix + ".");
                    })
                    .ToList();
                // Any mismatch returns a BackendError that lists only the failing hosts, before
                // anything is recorded.
                if (mismatched.Count > 0)
                {
                    var errorMessage =
                        $"Upgrade completed but one or more hosts installed a {targetSoftware.Name} version " +
                        $"outside the expected major pattern '{input.NewTargetSoftwareVersion}'. " +
                        $"Per-host installed versions are shown below.";

                    _logger.LogDebug(errorMessage);

                    var structuredErrors = mismatched
                        .Select(h =>
                        {
                            var val = versionProperty?.GetValue(h.Facts) as string;
                            return new StructuredErrorDetail
                            {
                                Host = h.FQDN,
                                TaskErrors =
                                [
                                    new TaskError
                                    {
                                        Task = $"Verify Installed {targetSoftware.Name} Version",
                                        Message = $"Installed: {val ?? "unknown"} (expected pattern: {input.NewTargetSoftwareVersion})"
                                    }
                                ]
                            };
                        })
                        .ToList();

                    return ServiceResponse<ClusterTaskOutputDto>.Fail(
                        ResponseStatus.BackendError, errorMessage, structuredErrors);
                }

                // Take the highest installed version across hosts as the "installed
                // version" recorded on the cluster
                installedVersion = upgradeResults.Data.GetAllHosts()
                    .Select(h => versionProperty?.GetValue(h.Facts) as string)
                    .Where(v => !string.IsNullOrWhiteSpace(v))
                    .Select(v => new Version(v!))
                    .OrderByDescending(v => v)
                    .First()
                    .ToString();
                // The value above compares System.Version objects, so 24.4.10 ranks above 24.4.9.
                // Every host passed the non-empty check, so each contributes a version; text
                // System.Version cannot parse throws into the catch.
                _logger.LogDebug(
                    "Mixed-versions mode: recording highest installed {Name} version across hosts: {Version}",
                    targetSoftware.Name, installedVersion);
            }
            else
            {
                // Strict mode: every host must have landed on the same build (no
                // mixed-OS drift) and that build must match what the user asked for.
                if (!upgradeResults.Data.AreInstalledTargetSoftwareVersionsUniformInHosts(targetSoftware.Name))
                {
                    // On non-uniform results every host is listed with its reported version, not
                    // only the outliers.
                    var errorMessage =
                        $"Upgrade completed but hosts ended up with different {targetSoftware.Name} versions. " +
                        $"This can happen on mixed-OS clusters where different distributions package different latest versions. " +
                        $"Please update the package repositories on the affected hosts to make a uniform version available, then retry. " +
                        $"Per-host installed versions are shown below.";

                    _logger.LogDebug(errorMessage);

                    var structuredErrors = upgradeResults.Data.GetAllHosts()
                        .Select(h =>
                        {
                            var val = versionProperty?.GetValue(h.Facts) as string;
                            return new StructuredErrorDetail
                            {
                                Host = h.FQDN,
                                TaskErrors =
                                [
                                    new TaskError
                                    {
                                        Task = $"Verify Installed {targetSoftware.Name} Version Uniformity",
                                        Message = $"Installed {targetSoftware.Name} version: {val ?? "unknown"}"
                                    }
                                ]
                            };
                        })
                        .ToList();

                    return ServiceResponse<ClusterTaskOutputDto>.Fail(
                        ResponseStatus.BackendError, errorMessage, structuredErrors);
                }

                // Once uniformity holds, the first host's fact stands for all hosts. A null or
                // blank value means no version could be confirmed, and the upgrade is reported as
                // failed.
                installedVersion = versionProperty?.GetValue(upgradeResults.Data.GetAllHosts()[0].Facts) as string;
                if (string.IsNullOrWhiteSpace(installedVersion))
                {
                    _logger.LogError("Installed {Name} version is empty.", targetSoftware.Name);
                    return ServiceResponse<ClusterTaskOutputDto>.Fail(
                        ResponseStatus.BackendError,
                        "Installed " + targetSoftware.Name + " version is empty.");
                }

                // Since && binds tighter than ||, a wildcard request fails when the installed
                // version lacks its prefix. A concrete request fails when the text differs. So
                // "24.x" with "24.4.3" installed passes, while requesting "24.4.1" and getting
                // "24.4.2" fails.
                if (input.NewTargetSoftwareVersion.Contains(".x")
                    && !(installedVersion + ".").StartsWith(input.NewTargetSoftwareVersion.Replace(".x", "") + ".") ||
                    !input.NewTargetSoftwareVersion.Contains(".x") &&
                    installedVersion != input.NewTargetSoftwareVersion)
                {
                    _logger.LogDebug(
                        "Updating {Name} version to: {NewVer} was not successful, host(s) reported installed version: {InstalledVer}",
                        targetSoftware.Name, input.NewTargetSoftwareVersion, installedVersion);

                    var structuredErrors = upgradeResults.Data.GetAllHosts()
                        .Select(h =>
                        {
                            var val = versionProperty?.GetValue(h.Facts) as string;
                            return new StructuredErrorDetail
                            {
                                Host = h.FQDN,
                                TaskErrors =
                                [
                                    new TaskError
                                    {
                                        Task = $"Verify Installed {targetSoftware.Name} Version",
                                        Message = $"Installed: {val ?? "unknown"} (expected: {input.NewTargetSoftwareVersion})"
                                    }
                                ]
                            };
                        })
                        .ToList();

                    return ServiceResponse<ClusterTaskOutputDto>.Fail(
                        ResponseStatus.BackendError,
                        $"Upgrade did not result in the expected {targetSoftware.Name} version. " +
                        $"Requested: {input.NewTargetSoftwareVersion}. " +
                        $"Actual installed versions per host are shown below. " +
                        $"This may indicate a package repository issue.",
                        structuredErrors);
                }
            }

            // update the target software version in the database
            _logger.LogDebug("updating {Name} version to {Ver} in the database",
                input.TargetSoftwareName, installedVersion);

            _logger.LogDebug("Updating {Name} version to {Ver} in the database",
                input.TargetSoftwareName, installedVersion);
            // The stored version is the one the hosts reported. MajorVersion is its leading
            // number, so "24.4.3" gives "24", replacing a wildcard prefix such as "24.4" set
            // earlier; a version without one keeps the stored MajorVersion.
            cluster.TargetSoftwares.First(ts => ts.Name.ToLower() == input.TargetSoftwareName.ToLower()).Version =
                installedVersion;
            var majorVersion = Regex.Match(installedVersion, @"^\d+");
            cluster.TargetSoftwares.First(ts => ts.Name.ToLower() == input.TargetSoftwareName.ToLower())
                .MajorVersion = majorVersion.Success ? majorVersion.Value : targetSoftware.MajorVersion;
            // Flagging the property as modified makes EF Core write TargetSoftwares even though
            // only an item inside it changed in place.
            _dbcontext.Entry(cluster).Property(c => c.TargetSoftwares).IsModified = true;

            // UpdatedAt comes from the injected clock and is flagged the same way, so it is
            // written in the same SaveChangesAsync call.
            cluster.UpdatedAt = _dateTimeProvider.UtcNow;
            _dbcontext.Entry(cluster).Property(c => c.UpdatedAt).IsModified = true;

            // Only the requested hosts get their per-host version record updated; other cluster
            // hosts keep theirs.
            foreach (var host in targetHostsList)
            {
                // In mixed mode each host takes its value from the playbook result with the same
                // FQDN. If no result matches or its fact is null, the cluster-wide
                // installedVersion is used instead.
                _logger.LogDebug("updating ServicesVersion for host: {Fqdn}", host.FQDN);

                // For mixed-mode, each host has its own installed version; for uniform
                // mode the uniform version is already in `installedVersion`.
                var hostInstalledVersion = input.AllowMixedVersions
                    ? (upgradeResults.Data.GetAllHosts().FirstOrDefault(h => h.FQDN == host.FQDN)?.Facts is { } hostFacts
                           ? versionProperty?.GetValue(hostFacts) as string
                           : null) ?? installedVersion
                    : installedVersion;

                // In an existing list the entry for this software, matched ignoring case, is
                // updated, or added when missing. A null list is replaced with a new one-entry list.
                if (host.ServicesVersion is not null)
                {
                    var serviceVersion = host.ServicesVersion.FirstOrDefault(sv =>
                        sv.Name.ToLower() == input.TargetSoftwareName.ToLower());

                    if (serviceVersion is not null)
                    {
                        serviceVersion.Version = hostInstalledVersion;
                        serviceVersion.UpdatedAt = _dateTimeProvider.UtcNow;
                    }
                    else
                    {
                        host.ServicesVersion.Add(new ServiceVersion
                        {
                            Name = targetSoftware.Name,
                            Version = hostInstalledVersion,
                            AvailableVersions = [],
                            UpdatedAt = _dateTimeProvider.UtcNow
                        });
                    }
                }
                else
                {
                    _logger.LogDebug(
                        "ServicesVersion is null for host: {Fqdn}, Creating new ServicesVersion record", host.FQDN);

                    host.ServicesVersion = [
                        new ServiceVersion
                        {
                            Name = targetSoftware.Name,
                            Version = hostInstalledVersion,
                            AvailableVersions = [],
                            UpdatedAt = _dateTimeProvider.UtcNow
                        }
                    ];
                }

                // As with TargetSoftwares, the column is flagged so the edited list is written.
                _dbcontext.Entry(host).Property(h => h.ServicesVersion).IsModified = true;
            }

            // This single save writes the software entry, the cluster timestamp and every target
            // host's version list together, only after verification has passed.
            await _dbcontext.SaveChangesAsync();

            return ServiceResponse<ClusterTaskOutputDto>.Succeed(upgradeResults.Data);
        }
        catch (Exception ex)
        {
            // The exception text goes only to the log; the response names just the software.
            _logger.LogError(ex, "Error in UpgradeTargetSoftwareAsync: {Msg}", ex.Message);

            return ServiceResponse<ClusterTaskOutputDto>.Fail(
                ResponseStatus.BackendError,
                "Unexpected error encountered while upgrading " + input.TargetSoftwareName + ".");
        }
    }
}
