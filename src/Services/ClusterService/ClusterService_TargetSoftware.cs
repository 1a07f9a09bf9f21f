/*
 * Upgrades one named target software on a chosen subset of a cluster's hosts and records the
 * version the hosts report afterwards. The method loads the cluster with its configuration groups
 * and hosts, checks that each requested FQDN belongs to it, finds the software entry by
 * case-insensitive name and validates the requested version format. For BuiltIn or UserCustom
 * repositories it confirms a matching package exists and turns a wildcard into the highest
 * matching version. It then runs the upgrade playbook with before and after copies of the entry,
 * checks that the hosts report one uniform version matching the request, and only then writes that
 * version to the cluster and each host and saves.
 */
using BrameRix.Data;
using BrameRix.Services.AnsiblePlaybookService;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BrameRix.Helpers;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Dtos.ClusterDtos;
using System.Text.RegularExpressions;
using System.Reflection;
using BrameRix.Dtos.AnsibleDtos;
using BrameRix.Models;
using BrameRix.Services.Interfaces;

namespace BrameRix.Services.ClusterService
{
    public partial class ClusterService : IClusterService
    {
        /// <summary>
        /// Upgrade a specified Target Software on the provided Hosts in the given Cluster.
        /// </summary>
        public async Task<ServiceResponse<ClusterTaskOutputDto>> UpgradeTargetSoftwareAsync(long clusterId, UpgradeTargetSoftwareInputDto input)
        {
            // Any exception below, whether from the database query, the package lookup or the
            // playbook run, is caught at the end and returned as a BackendError response instead
            // of being thrown to the caller.
            try
            {
                _logger.LogDebug("Running UpgradeTargetSoftwareAsync with clusterId: {ClusterId} with input: {Input}", clusterId, Utils.GetDtoAsString(input));

                // Verify cluster exists
                var cluster = await _dbcontext.Clusters
                    .Where(c => c.Id == clusterId)
                    .Include(c => c.ConfGroups)
                        .ThenInclude(cg => cg.Hosts)
                    .FirstOrDefaultAsync();

                if (cluster == null)
                {
                    _logger.LogError("Cluster with id: {ClusterId} not found", clusterId);
                    return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.NotFound, "Cluster not found.");
                }

                // Hosts are gathered across every configuration group, so a cluster whose groups
                // are all empty is rejected here with NotFound.
                var clusterHosts = cluster.ConfGroups.SelectMany(cg => cg.Hosts).ToList();
                if (clusterHosts.Count == 0)
                {
                    _logger.LogError("Cluster with id: {ClusterId} has no hosts", clusterId);
                    return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.NotFound, $"Cluster with id: {clusterId} has no hosts");
                }


                // make sure provided hosts do already exist in the system && they belong to the same cluster

                _logger.LogDebug("making sure provided hosts do already exist in the system && they belong to the same cluster");

                // FQDNs are compared with List.Contains, which is exact and case-sensitive, so
                // "Node1.lan" does not match a stored "node1.lan".
                var inputFQDNs = input.Hosts.Select(h => h.FQDN).ToList();
                var clusterHostsFQDNs = clusterHosts.Select(h => h.FQDN!).ToList();

                // The loop returns at the first unknown FQDN and the message does not name it. An
                // empty input host list passes this check and leaves targetHostsList empty.
                foreach (var fqdn in inputFQDNs)
                {
                    if (!clusterHostsFQDNs.Contains(fqdn))
                    {
                        _logger.LogError("Hosts not found in the provided cluster");
                        return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.NotFound, "Host(s) not found in the provided cluster.");
                    }
                }

                // Both names are lowered before comparing, so "Redis" in the input finds an entry
                // stored as "redis"; the first such entry wins.
                var targetSoftware = cluster.TargetSoftwares.FirstOrDefault(ts => ts.Name.ToLower() == input.TargetSoftwareName.ToLower());

                if (targetSoftware == null)
                {
                    _logger.LogError("Target Software {TargetSoftwareName} not found in Cluster {ClusterName}", input.TargetSoftwareName, cluster.Name);
                    return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.NotFound, $"Target Software {input.TargetSoftwareName} not found in Cluster {cluster.Name}.");
                }

                if (!Regex.IsMatch(input.NewTargetSoftwareVersion, @"^\d+\.\d+\.\d+$") &&
                    !Regex.IsMatch(input.NewTargetSoftwareVersion, @"^\d+\.\d+$") &&
                    !Regex.IsMatch(input.NewTargetSoftwareVersion, @"^\d+\.\d+\.x$") &&
                    !Regex.IsMatch(input.NewTargetSoftwareVersion, @"^\d+\.x$"))
                {
                    _logger.LogError("Invalid Version: {Version}", input.NewTargetSoftwareVersion);
                    return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BadRequest, $"Invalid {input.TargetSoftwareName} Version: {input.NewTargetSoftwareVersion}");
                }

                // Uses the host entities loaded with the cluster rather than the input DTOs, so
                // the ServicesVersion changes made further down land on the rows that get saved.
                var targetHostsList = clusterHosts.Where(h => inputFQDNs.Contains(h.FQDN!)).ToList();

                //validate the new version is available in the repository

                var availableVersionsResponse = GetTargetSoftwaresPackagesOptions();
                // The package list is fetched on every call, even for repositories that skip the
                // check below, and a failed fetch aborts the upgrade.
                if (!availableVersionsResponse.Success)
                {
                    _logger.LogError("Failed to get available versions for {TargetSoftwareName}", input.TargetSoftwareName);
                    return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BackendError, $"Failed to get available versions for {input.TargetSoftwareName}");
                }

                //confirm upgradability of the target software
                if (targetSoftware.Repository == RepositoryType.BuiltIn || targetSoftware.Repository == RepositoryType.UserCustom)
                {
                    // This label is used only in the log and error messages of this block.
                    var packageRepository = targetSoftware.Repository == RepositoryType.BuiltIn ? "Built-In" : "User Custom";

                    // A package matches on case-insensitive name, the same repository, and either
                    // the exact version string or, for a wildcard, a prefix. Appending "." to both
                    // sides keeps prefixes honest: for "1.x" the prefix "1." matches "1.4.2." but
                    // not "10.0.1.", and for "2.3.x" the prefix "2.3." matches "2.3.7." but not
                    // "2.30.1.".
                    var availableVersions_ = availableVersionsResponse.Data.Packages.Where(p => p.SoftwareName.ToLower() == input.TargetSoftwareName.ToLower() &&
                        p.Repository == targetSoftware.Repository &&
                        (p.Version.ToString() == input.NewTargetSoftwareVersion ||
                        (input.NewTargetSoftwareVersion.Contains(".x") && (p.Version.ToString() + ".").StartsWith(input.NewTargetSoftwareVersion.Replace(".x", "") + ".")))).ToList();

                    if (availableVersions_.Count == 0)
                    {
                        _logger.LogError("No available versions for {TargetSoftwareName} matching {NewVer} in the {RepositroyName} repository", input.TargetSoftwareName, input.NewTargetSoftwareVersion, packageRepository);
                        return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BadRequest, $"No Package found for {input.TargetSoftwareName} matching {input.NewTargetSoftwareVersion} version in the repository, please make sure you have configured the {packageRepository} repositroy correctly");
                    }

                    _logger.LogDebug("available versions for {TargetSoftwareName} in the Built-In repository: {Versions}", input.TargetSoftwareName, string.Join(", ", availableVersions_.Select(p => p.Version)));

                    // pick the latest matching version when a wildcard version was given
                    if (input.NewTargetSoftwareVersion.EndsWith(".x"))
                    {
                        var passedVerValue = input.NewTargetSoftwareVersion;
                        // Overwrites the input so every later step sees a concrete version. For
                        // example, "2.x" with packages 2.1.0 and 2.4.3 becomes "2.4.3", ordered by
                        // the packages' Version values. For other repository types a wildcard is
                        // left in place.
                        input.NewTargetSoftwareVersion = availableVersions_.OrderByDescending(p => p.Version).First().Version.ToString();
                        _logger.LogDebug("user passed {PassedVerValue}, setting the version to latest version: {NewTargetSoftwareVersion}", passedVerValue, input.NewTargetSoftwareVersion);
                    }

                }


                // The deep clone captures the entry before its version is overwritten two lines
                // below. Without it, both lists passed to the playbook would reference the same
                // updated object and the old state would be lost.
                var targetSoftwareBeforeUpgrade = cluster.TargetSoftwares.First(ts => ts.Name.ToLower() == input.TargetSoftwareName.ToLower()).DeepClone()!;

                // update the target software version in this cluster (it will be used in the ansible playbook run)
                targetSoftware.Version = input.NewTargetSoftwareVersion;
                // For a wildcard, MajorVersion is the text before ".x": "3.x" gives "3" and
                // "3.1.x" gives "3.1". A concrete "3.1.4" parses to Major 3. A component too large
                // for Int32, such as "99999999999.1", passes the regex but fails parsing and
                // returns BadRequest.
                if (input.NewTargetSoftwareVersion.EndsWith(".x"))
                {
                    targetSoftware.MajorVersion = input.NewTargetSoftwareVersion.Replace(".x", "");
                }
                else if (Version.TryParse(input.NewTargetSoftwareVersion, out var ver))
                    targetSoftware.MajorVersion = ver.Major.ToString();
                else
                {
                    _logger.LogError("Failed to parse version: {Version}", input.NewTargetSoftwareVersion);
                    return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BadRequest, $"Failed to parse version: {input.NewTargetSoftwareVersion}");
                }

                _logger.LogDebug("running playbook to upgrade {TargetSoftwareName} to version {NewTargetSoftwareVersion} on hosts: {Fqdns} in cluster: {ClusterName}",
                    input.TargetSoftwareName,
                    input.NewTargetSoftwareVersion,
                    string.Join(", ", inputFQDNs),
                    cluster.Name);

                // The playbook service gets the whole cluster but only the selected hosts, plus
                // one-element lists pairing the pre-upgrade snapshot with the updated entry.
                var upgradeResults = await _ansiblePlaybookService.UpgradeHostsServicesAsync(cluster, targetHostsList, new List<TargetSoftware>(1) { targetSoftwareBeforeUpgrade }, new List<TargetSoftware>(1) { targetSoftware });

                if (!upgradeResults.Success)
                {
                    _logger.LogError("Failed to upgrade {TargetSoftwareName} to version {NewTargetSoftwareVersion}on Hosts: {Description}", input.TargetSoftwareName, input.NewTargetSoftwareVersion, upgradeResults.Description);
                    // The playbook output data is returned alongside the error so the caller can
                    // still see per-host results.
                    return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BackendError, $"Failed to upgrade {input.TargetSoftwareName} to version {input.NewTargetSoftwareVersion} on Hosts: {upgradeResults.Description}", upgradeResults.Data);
                }

                // validate the target version is indeed installed on the target hosts
                var facktName = "Installed" + targetSoftware.Name + "Version";
                // The installed version is read by reflection from a fact property named
                // "Installed" + software name + "Version", matched case-insensitively. For
                // example, software "Db" reads InstalledDbVersion. If no such property exists,
                // propertyInfo is null, the value read further down is null, and the empty-version
                // check returns an error.
                var propertyInfo = typeof(AnsibleHostFacts).GetProperty(facktName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);

                // On a mismatch the message lists every host with its reported value, so the
                // differing host can be spotted.
                if (!upgradeResults.Data.AreInstalledTargetSoftwareVersionsUniformInHosts(targetSoftware.Name))
                {
                    var msg_ = $"Installed {targetSoftware.Name} version is not uniform across hosts, details: {string.Join(", ", upgradeResults.Data.GetAllHosts().Select(h => $"Host {h.FQDN} ({propertyInfo?.GetValue(h.Facts) as string})"))}, please fix the issue or try again, if this issue persists, contact support@vendor.example";
                    _logger.LogDebug(msg_);
                    return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BackendError, msg_);
                }

                // The hosts were just shown to agree, so the first host's value stands for all of
                // them.
                var installedHostsVer = propertyInfo?.GetValue(upgradeResults.Data.GetAllHosts()[0].Facts) as string;

                if (string.IsNullOrWhiteSpace(installedHostsVer))
                {
                    _logger.LogError("Installed {Name} version is empty.", targetSoftware.Name);
                    return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BackendError, $"Installed {targetSoftware.Name} version is empty.");
                }

                // A wildcard request reaching here uses the same dotted-prefix rule as the package
                // filter. A concrete request needs exact string equality, so requesting "1.2"
                // while the host reports "1.2.0" counts as a failure.
                if (input.NewTargetSoftwareVersion.Contains(".x") && !(installedHostsVer + ".").StartsWith(input.NewTargetSoftwareVersion.Replace(".x", "") + ".") ||
                !input.NewTargetSoftwareVersion.Contains(".x") && installedHostsVer != input.NewTargetSoftwareVersion)
                {
                    _logger.LogDebug("Updating {Name} version to: {NewVer} was not successful, host(s) reported installed version: {InstalledVer}", targetSoftware.Name, input.NewTargetSoftwareVersion, installedHostsVer);
                    return new ServiceResponse<ClusterTaskOutputDto>(
                        false,
                        ResponseStatus.BackendError,
                        $"Updating {targetSoftware.Name} version to: {input.NewTargetSoftwareVersion} was not successful, host(s) reported installed version: {installedHostsVer}"
                    );
                }

                _logger.LogDebug("updating {Name} version to {Ver} in the database", input.TargetSoftwareName, installedHostsVer);

                // update targetSoftware version in the DB
                _logger.LogDebug("Updating {Name} version to {Ver} in the database", input.TargetSoftwareName, installedHostsVer);
                // The database stores the version the hosts reported, not the requested text.
                cluster.TargetSoftwares.First(ts => ts.Name.ToLower() == input.TargetSoftwareName.ToLower()).Version = installedHostsVer;
                var versionInfo = Regex.Match(installedHostsVer, @"^\d+");
                // The major version is the leading run of digits: "4.2.1" gives "4". If the
                // reported version does not start with a digit, the MajorVersion set before the
                // playbook run is kept.
                cluster.TargetSoftwares.First(ts => ts.Name.ToLower() == input.TargetSoftwareName.ToLower()).MajorVersion = versionInfo.Success ? versionInfo.Value : targetSoftware.MajorVersion;
                // TargetSoftwares is mapped as a single property rather than a navigation, so
                // changing one element in place may go undetected. Flagging it makes EF Core write
                // the whole value.
                _dbcontext.Entry(cluster).Property(c => c.TargetSoftwares).IsModified = true;

                // update host ServicesVersions
                foreach (var host in targetHostsList)
                {
                    _logger.LogDebug("updating ServicesVersion for host: {Fqdn}", host.FQDN);
                    if (host.ServicesVersion != null)
                    {
                        // Matched case-insensitively; an existing entry keeps its
                        // AvailableVersions and only its version and timestamp change.
                        var hostTargetServiceVersion = host.ServicesVersion.FirstOrDefault(sv => sv.Name.ToLower() == input.TargetSoftwareName.ToLower());
                        if (hostTargetServiceVersion != null)
                        {
                            hostTargetServiceVersion.Version = installedHostsVer;
                            hostTargetServiceVersion.UpdatedAt = _dateTimeProvider.UtcNow;
                        }
                        else
                        {
                            // A new entry takes the cluster entry's name casing, not the input's.
                            host.ServicesVersion.Add(new ServiceVersion {
                                Name = targetSoftware.Name,
                                Version = installedHostsVer,
                                AvailableVersions = new List<string>(),  // leave it empty since we don't know which other versions are available
                                UpdatedAt = _dateTimeProvider.UtcNow
                            });
                        }
                    }
                    else
                    {
                        _logger.LogDebug("ServicesVersion is null for host: {Fqdn}, Creating new ServicesVersion record", host.FQDN);
                        host.ServicesVersion = new List<ServiceVersion>(1) {
                            new ServiceVersion {
                                Name = targetSoftware.Name,
                                Version = installedHostsVer,
                                AvailableVersions = new List<string>(),  // leave it empty since we don't know which other versions are available
                                UpdatedAt = _dateTimeProvider.UtcNow
                            }
                        };
                    }
                    // Flagged for the same reason as the cluster's TargetSoftwares, so the
                    // in-place list edit is written.
                    _dbcontext.Entry(host).Property(h => h.ServicesVersion).IsModified = true;
                }

                // One save persists the cluster and host changes together, and it is reached only
                // after every check above has passed.
                await _dbcontext.SaveChangesAsync();

                // After wildcard resolution the input holds a concrete version, so the message
                // names the actual version chosen.
                return new ServiceResponse<ClusterTaskOutputDto>(true, ResponseStatus.Ok, $"Successfully upgraded {input.TargetSoftwareName} to version {input.NewTargetSoftwareVersion} on Hosts.", upgradeResults.Data);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in UpgradeTargetSoftwareAsync: {Msg}", ex.Message);
                // The exception text goes only to the log; the response carries a generic message.
                return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BackendError, $"Unexpected error encountered while upgrading {input.TargetSoftwareName}.");
            }
        }
    }
}
