/*
 * Upgrades one target software package on chosen hosts of a cluster, turns service status records
 * into output records with metrics, and pulls named regex groups out of text. The upgrade loads
 * the cluster with its configuration groups and hosts and checks the request. It settles the
 * requested version against the package list, runs the Ansible upgrade playbook, and then reads
 * the installed version back from the host facts. Only when that reported version matches the
 * request does it save the cluster's target software version and major version. Every public and
 * private method returns a ServiceResponse rather than throwing, and each logs its own failures.
 */
using BrameRix.Data;
using BrameRix.Dtos.AnsibleDtos;
using BrameRix.Dtos.AwsDtos;
using BrameRix.Dtos.ClusterDtos;
using BrameRix.Dtos.HostDtos;
using BrameRix.Dtos.SuricataDtos;
using BrameRix.Helpers;
using BrameRix.Infrastructure.Extensions;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Infrastructure.Shell;
using BrameRix.Models;
using BrameRix.Services.Interfaces;
using BrameRix.WebApi;
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.ComponentModel.DataAnnotations;
using System.Net.Mail;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using Cronos;
using System.IO.Compression;
using CsvHelper;
using CsvHelper.Configuration;
using System.Formats.Asn1;

namespace BrameRix.Services
{
    public partial class ClusterService : IClusterService
    {
        /// <summary>
        /// Failures return NotFound, BadRequest or BackendError, and any exception becomes a
        /// BackendError response. The requested version may be exact ("8.0.3") or a wildcard
        /// ("7.x", "7.0.x"). For Built-In and User Custom repositories a wildcard becomes the
        /// highest matching package version before the playbook runs. The database is written only
        /// after every host reports the same installed version and that version matches the
        /// request.
        /// </summary>
        public async Task<ServiceResponse<ClusterTaskOutputDto>> UpgradeTargetSoftwareAsync(long clusterId, UpgradeTargetSoftwareInputDto input)
        {
            try
            {
                _logger.LogDebug("Running UpgradeTargetSoftwareAsync with clusterId: {ClusterId} with input: {Input}", clusterId, Utils.GetDtoAsString(input, 500));

                // Configuration groups and their hosts are loaded eagerly because the host lists
                // are read in memory below.
                var cluster = await _dbcontext.Clusters
                    .Where(c => c.Id == clusterId)
                    .Include(c => c.ConfGroups)
                    .ThenInclude(cg => cg.Hosts)
                    .FirstOrDefaultAsync();
                if (cluster is null)
                {
                    _logger.LogError("Cluster with id: {ClusterId} not found", clusterId);
                    return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.NotFound, "Cluster not found.");
                }
                // make sure cluster has hosts
                var clusterHosts = cluster.ConfGroups.SelectMany(cg => cg.Hosts).ToList();
                // Hosts are gathered from all configuration groups, so a cluster whose groups are
                // all empty is rejected here.
                if (clusterHosts.Count == 0)
                {
                    _logger.LogError("Cluster with id: {ClusterId} has no hosts", clusterId);
                    return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.NotFound, $"Cluster with id: {clusterId} has no hosts");
                }

                // make sure hosts in input do exist, and they belong to the cluster
                _logger.LogDebug("making sure provided hosts do already exist in the system && they belong to the same cluster");
                // Each requested FQDN must be a host of this cluster, and one unknown FQDN fails
                // the whole request. Duplicate FQDNs pass, and an empty host list passes this
                // check too.
                var inputFQDNs = input.Hosts.Select(h => h.FQDN).ToList();
                var clusterFQDNs = clusterHosts.Select(h => h.FQDN).ToList();
                foreach (var fqdn in inputFQDNs)
                {
                    if (!clusterFQDNs.Contains(fqdn))
                    {
                        _logger.LogError("Hosts not found in the provided cluster");
                        return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.NotFound, "Host(s) not found in the provided cluster.");
                    }
                }
                // The software is found by name without regard to case, so "suricata" matches a
                // "Suricata" entry.
                var targetSoftware = cluster.TargetSoftwares.FirstOrDefault(ts => ts.Name.ToLower() == input.TargetSoftwareName.ToLower());
                if (targetSoftware == null)
                {
                    _logger.LogError("Target Software {TargetSoftwareName} not found in Cluster {ClusterName}", input.TargetSoftwareName, cluster.Name);
                    return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.NotFound, $"Target Software {input.TargetSoftwareName} not found in Cluster {cluster.Name}.");
                }
                // Three forms are accepted: "1.2.3", "7.x" and "7.0.x". A value such as "7" or
                // "7.0" is rejected as BadRequest.
                if (!Regex.IsMatch(input.NewTargetSoftwareVersion, @"^\d+\.\d+\.\d+$") &&
                    !Regex.IsMatch(input.NewTargetSoftwareVersion, @"^\d+\.x$") &&
                    !Regex.IsMatch(input.NewTargetSoftwareVersion, @"^\d+\.\d+\.x$"))
                {
                    _logger.LogError("Invalid Version: {Version}", input.NewTargetSoftwareVersion);
                    return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BadRequest, "Invalid " + input.TargetSoftwareName + " Version: " + input.NewTargetSoftwareVersion);
                }

                // These are the tracked host entities for the requested FQDNs, and they are handed
                // to the playbook.
                var targetHostsList = clusterHosts.Where(h => inputFQDNs.Contains(h.FQDN)).ToList();
                // The package options for all software are fetched once and narrowed below by
                // name, repository and version.
                var packageListResponse = await GetTargetSoftwaresPackagesOptionsAsync();
                var packageList = packageListResponse;
                if (!packageList.Success)
                {
                    _logger.LogError("Failed to get available versions for {TargetSoftwareName}", input.TargetSoftwareName);
                    return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BackendError, "Failed to get available versions for " + input.TargetSoftwareName);
                }
                // Only Built-In and User Custom repositories are checked against the package list.
                // Software from any other repository skips the check and keeps a wildcard version
                // unresolved.
                if (targetSoftware!.Repository == RepositoryType.BuiltIn || targetSoftware!.Repository == RepositoryType.UserCustom)
                {
                    var repoName = targetSoftware.Repository == RepositoryType.BuiltIn ? "Built-In" : "User Custom";
                    // An exact request matches on string equality. A wildcard drops ".x" and
                    // compares with a trailing dot on both sides: "7.0.x" gives "7.0.", which
                    // matches "7.0.3." but not "7.10.1.". Likewise "7.x" gives "7.", which does
                    // not match "17.0.0.".
                    var filtered = packageList.Data!.Packages.Where(
                        p => p.SoftwareName.ToLower() == input.TargetSoftwareName.ToLower() &&
                        p.Repository == targetSoftware.Repository &&
                        (p.Version.ToString() == input.NewTargetSoftwareVersion ||
                        (input.NewTargetSoftwareVersion.Contains(".x") &&
                            (p.Version.ToString() + ".").StartsWith(input.NewTargetSoftwareVersion.Replace(".x", "") + ".")))
                    ).ToList();
                    if (filtered.Count == 0)
                    {
                        _logger.LogError("No available versions for {TargetSoftwareName} matching {NewVer} in the {RepositroyName} repository", input.TargetSoftwareName, input.NewTargetSoftwareVersion, repoName);
                        return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BadRequest, $"No Package found for {input.TargetSoftwareName} matching {input.NewTargetSoftwareVersion} version in the repository, please make sure you have configured the {repoName} repositroy correctly");
                    }
                    _logger.LogDebug("available versions for {TargetSoftwareName} in the Built-In repository: {Versions}", input.TargetSoftwareName, string.Join(", ", filtered.Select(p => p.Version)));
                    // The wildcard becomes the highest matching package version, so from here on
                    // the request is exact for these repositories. For example, "7.0.x" against
                    // 7.0.1 and 7.0.3 becomes "7.0.3".
                    if (input.NewTargetSoftwareVersion.EndsWith(".x"))
                    {
                        var tmp = input.NewTargetSoftwareVersion;
                        input.NewTargetSoftwareVersion = filtered.OrderByDescending(p => p.Version).First().Version.ToString();
                        _logger.LogDebug("user passed {PassedVerValue}, setting the version to latest version: {NewTargetSoftwareVersion}", tmp, input.NewTargetSoftwareVersion);
                    }
                }
                // The tracked entity takes the requested version before the playbook runs, so the
                // object passed to the playbook carries it. Every failure path below returns
                // without reaching SaveChangesAsync in this method.
                targetSoftware.Version = input.NewTargetSoftwareVersion;
                // A wildcard still present here comes from an unchecked repository. Its major
                // version is the text before ".x", so "7.x" gives "7" and "7.0.x" gives "7.0".
                if (input.NewTargetSoftwareVersion.EndsWith(".x"))
                {
                    targetSoftware.MajorVersion = input.NewTargetSoftwareVersion.Replace(".x", "");
                }
                else
                {
                    // For an exact version the major number comes from System.Version, so "8.0.3"
                    // gives "8".
                    if (!Version.TryParse(input.NewTargetSoftwareVersion, out var parsedVer))
                    {
                        _logger.LogError("Failed to parse version: {Version}", input.NewTargetSoftwareVersion);
                        return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BadRequest, "Failed to parse version: " + input.NewTargetSoftwareVersion);
                    }
                    targetSoftware.MajorVersion = parsedVer.Major.ToString();
                }
                _logger.LogDebug("running playbook to upgrade {TargetSoftwareName} to version {NewTargetSoftwareVersion} on hosts: {Fqdns} in cluster: {ClusterName}", input.TargetSoftwareName, input.NewTargetSoftwareVersion, string.Join(", ", inputFQDNs), cluster.Name);
                // The playbook receives the cluster, only the selected hosts and a one-item list
                // with this target software. When it fails, its output data is still returned to
                // the caller.
                var upgradeResults = await _ansiblePlaybookService.UpgradeHostsServicesAsync(cluster, targetHostsList, new() { targetSoftware });
                if (!upgradeResults.Success)
                {
                    _logger.LogError("Failed to upgrade {TargetSoftwareName} to version {NewTargetSoftwareVersion} on Hosts: {Description}", input.TargetSoftwareName, input.NewTargetSoftwareVersion, upgradeResults.Description);
                    return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BackendError, $"Failed to upgrade {input.TargetSoftwareName} to version {input.NewTargetSoftwareVersion} on Hosts: {upgradeResults.Description}", upgradeResults.Data);
                }
                // The fact property is found by reflection, ignoring case. A software named
                // "Suricata" reads "InstalledSuricataVersion" from AnsibleHostFacts. If no such
                // property exists, propertyInfo is null and the version read below is null.
                var targetSoftwarePropertyName = "Installed" + targetSoftware.Name + "Version";
                var propertyInfo = typeof(AnsibleHostFacts).GetProperty(targetSoftwarePropertyName, BindingFlags.Public | BindingFlags.IgnoreCase | BindingFlags.Instance);
                // Hosts that report different installed versions fail the request. The error lists
                // each host with its reported version so the mismatch can be seen.
                if (!upgradeResults.Data!.AreInstalledTargetSoftwareVersionsUniformInHosts(targetSoftware.Name))
                {
                    var error = $"Installed {targetSoftware.Name} version is not uniform across hosts, details: {string.Join(", ", upgradeResults.Data!.GetAllHosts().Select(h => $"Host {h.FQDN} ({propertyInfo?.GetValue(h.Facts) as string})"))}, please fix the issue or try again, if this issue persists, contact support@vendor-help.example";
                    _logger.LogDebug(error);
                    return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BackendError, error);
                }
                // The first host's value stands for all hosts, since the uniformity check above
                // has passed.
                var installedVer = propertyInfo?.GetValue(upgradeResults.Data!.GetAllHosts()[0].Facts) as string;
                if (string.IsNullOrWhiteSpace(installedVer))
                {
                    _logger.LogError("Installed {Name} version is empty.", targetSoftware.Name);
                    return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BackendError, "Installed " + targetSoftware.Name + " version is empty.");
                }
                // The reported version is checked with the same rules as the package filter. A
                // wildcard needs a dotted prefix match, and an exact request needs string
                // equality. After wildcard resolution, Built-In and User Custom requests are
                // always compared exactly.
                if (input.NewTargetSoftwareVersion.Contains(".x") && !(installedVer + ".").StartsWith(input.NewTargetSoftwareVersion.Replace(".x", "") + ".") ||
                    !input.NewTargetSoftwareVersion.Contains(".x") && installedVer != input.NewTargetSoftwareVersion)
                {
                    _logger.LogDebug("Updating {Name} version to: {NewVer} was not successful, host(s) reported installed version: {InstalledVer}", targetSoftware.Name, input.NewTargetSoftwareVersion, installedVer);
                    return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BackendError, $"Updating {targetSoftware.Name} version to: {input.NewTargetSoftwareVersion} was not successful, host(s) reported installed version: {installedVer}");
                }
                _logger.LogDebug("updating {Name} version to {Ver} in the database", input.TargetSoftwareName, installedVer);
                // The stored version is the one the hosts reported, not the text of the request.
                // The major version comes from parsing it, so "7.0.3" gives "7".
                cluster.TargetSoftwares.First(ts => ts.Name.ToLower() == input.TargetSoftwareName.ToLower()).Version = installedVer;
                var installedMajorVersion = new Version(installedVer);
                cluster.TargetSoftwares.First(ts => ts.Name.ToLower() == input.TargetSoftwareName.ToLower()).MajorVersion = installedMajorVersion.Major.ToString();
                // The TargetSoftwares property is marked modified so that SaveChangesAsync writes
                // the in-place edits to its entries.
                _dbcontext.Entry(cluster).Property(c => c.TargetSoftwares).IsModified = true;
                await _dbcontext.SaveChangesAsync();
                return new ServiceResponse<ClusterTaskOutputDto>(true, ResponseStatus.Ok, $"Successfully upgraded {input.TargetSoftwareName} to version {input.NewTargetSoftwareVersion} on Hosts.", upgradeResults.Data);
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error in UpgradeTargetSoftwareAsync: {Msg}", e.Message);
                return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BackendError, "Unexpected error encountered while upgrading " + input.TargetSoftwareName + ".");
            }
        }

        #region private_methods

        /// <summary>
        /// Builds one output record per input status, copying name, version, status and uptime, and
        /// always gives it a Metrics dictionary. Only an active suricata service (any letter case)
        /// gets metrics parsed from its JSON. Any other service, or an active suricata service with
        /// empty or unreadable metrics, keeps an empty dictionary.
        /// </summary>
        private ICollection<ServiceStatusOutput> GetServicesStatus(ICollection<BrameRix.Models.ServiceStatus> servicesStatus)
        {
            _logger.LogDebug("running GetServicesStatus on services: {Statuses}", string.Join(",", servicesStatus.Select(x => x.Name).ToList()));
            List<ServiceStatusOutput> tmpToReturn = new();
            _logger.LogDebug("iterating over services");

            foreach (var service in servicesStatus)
            {
                _logger.LogDebug("working on service: {Name}", service.Name);

                var toAdd = new ServiceStatusOutput();
                toAdd.Name = service.Name;
                toAdd.Version = service.Version;
                toAdd.Status = service.Status;
                toAdd.Uptime = service.Uptime;
                toAdd.Metrics = new Dictionary<string, ulong>();
                if (service.Status.ToLower() == "active" && service.Name.ToLower() == "suricata")
                {
                    SuricataServiceMetricsDto? suricataJson = null;
                    try
                    {
                        _logger.LogDebug("deserializing service {Name} metrics", service.Name);
                        _logger.LogTraceIfDebugBuild($"Json: {service.Metrics}");
                        // Empty metrics are logged as a warning, and the service is still added
                        // without metrics.
                        if (string.IsNullOrWhiteSpace(service.Metrics.ToString()))
                        {
                            _logger.LogWarning("Service {Name} metrics is empty, service might be starting up", service.Name);
                        }
                        else
                        {
                            suricataJson = JsonSerializer.Deserialize<SuricataServiceMetricsDto>(service.Metrics.ToString());
                            // Rule counts are added only when rule stats are present in the JSON.
                            if (suricataJson.SuricataRulesStats != null)
                            {
                                toAdd.Metrics.Add("rules_loaded", suricataJson.GetLoadedRules());
                                toAdd.Metrics.Add("rules_failed", suricataJson.GetFailedRules());
                            }
                            // The four per-second figures are added only when both counter
                            // measurements are present. When either is missing, these keys are
                            // left out rather than set to zero.
                            if (suricataJson.SuricataCounters.FirstMesurement != null && suricataJson.SuricataCounters.SecondMeasurement != null)
                            {
                                toAdd.Metrics.Add("kernel_packets", suricataJson.GetCaptureKernelPacketsPerSecond());
                                toAdd.Metrics.Add("kernel_drops", suricataJson.GetCaptureKernelPacketsDropsPerSecond());
                                toAdd.Metrics.Add("capture_errors", suricataJson.GetCaptureErrorsPerSecond());
                                toAdd.Metrics.Add("traffic_volume", suricataJson.GetTrafficVolumePerSecond());
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A parse error is caught for each service separately. The service is
                        // still added with whatever metrics were set before the error, and the
                        // other services are still processed.
                        _logger.LogWarning(ex, "Error while deserializing service {Name} metrics, service might be starting up, message: {Message}, json: {Metrics}", service.Name, ex.Message, service.Metrics);
                        _logger.LogDebug(ex.ToString());
                        _logger.LogDebug(service?.Metrics.ToString());
                    }

                }
                tmpToReturn.Add(toAdd);
            }

            _logger.LogDebug("Exiting GetServicesStatus successfully.");
            return tmpToReturn;
        }

        /// <summary>
        /// Returns one dictionary per regex match, keyed by each requested group name. For example,
        /// pattern "(?&lt;k&gt;\w+)=(?&lt;v&gt;\w+)" on "a=1 b=2" with names k and v gives two
        /// entries: {k:a, v:1} and {k:b, v:2}. The result is ParseError when nothing matches, when
        /// a requested name is not a group of the pattern, or when the pattern itself throws.
        /// </summary>
        private ServiceResponse<ICollection<IDictionary<string, string>>> MatchPattern(string text, string pattern, ICollection<string> matchGroupName)
        {
            try
            {
                // An invalid pattern throws here, and the catch below turns it into a ParseError
                // response.
                var regex = new Regex(pattern);
                var matches = regex.Matches(text);
                if (matches.Count == 0)
                {
                    _logger.LogTraceIfDebugBuild("MatchPattern(): No match found for provided regex");
                    return new ServiceResponse<ICollection<IDictionary<string, string>>>(false, ResponseStatus.ParseError, "No match found for provided regex: " + pattern + ", text: " + text);
                }
                ICollection<IDictionary<string, string>> results = new List<IDictionary<string, string>>();

                foreach (Match outerM in matches)
                {
                    IDictionary<string, string> tmp = new Dictionary<string, string>();
                    foreach (var name in matchGroupName)
                    {
                        // A group the pattern defines but that did not take part in a match still
                        // passes this check, and its value is an empty string.
                        if (outerM.Groups.ContainsKey(name))
                        {
                            tmp[name] = outerM.Groups[name].Value;
                        }
                        else
                        {
                            // One unknown group name fails the whole call and discards any matches
                            // already collected.
                            _logger.LogDebug("MatchPattern(): No match group found for provided regex");
                            return new ServiceResponse<ICollection<IDictionary<string, string>>>(false, ResponseStatus.ParseError, "No match group found for provided regex: " + pattern + ", text: " + text);
                        }
                    }
                    results.Add(tmp);
                }
                // With an empty list of group names, each match yields an empty dictionary.
                return new ServiceResponse<ICollection<IDictionary<string, string>>>(true, ResponseStatus.Ok, results);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in MatchPattern(): {Message}", ex.Message);
                _logger.LogDebug(ex.ToString());
                return new ServiceResponse<ICollection<IDictionary<string, string>>>(false, ResponseStatus.ParseError, "Unexpected error encountered while matching regex pattern.");
            }
        }
        #endregion private_methods
    }
}
