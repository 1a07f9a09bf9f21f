/*
 * Loads clusters with their groups and hosts and works out per-software version facts for one
 * cluster. It also reduces a per-host rule-registration task result to one overall status.
 * GetClusterAsync reads one cluster without tracking and gathers the parsed versions each service
 * offers across its hosts. From these it finds the highest version, compares it with the cluster's
 * target version and checks whether hosts agree, then passes all of it into the target-software
 * DTOs. GetClustersAsync loads a lighter graph for a list. Both async methods turn any exception
 * into a failure response instead of throwing.
 */
using Cronos;
using BrameRix.Data;
using BrameRix.Dtos;
using BrameRix.Dtos.AnsibleDtos;
using BrameRix.Dtos.ClusterDtos;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Infrastructure.Extensions.DtoMapping;
using BrameRix.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace BrameRix.Services.ClusterService;

public partial class ClusterService : IClusterService
{
    /// <summary>
    /// Failures outrank warnings. Host A with "error" and host B with "ok_with_warnings" give
    /// Failed, an error detail for A only, and an empty warning list.
    /// </summary>
    private static (RulesRegistrationOverallStatus Overall, List<string> WarningHosts,
        List<StructuredErrorDetail> FailedHosts) EvaluateRulesRegistrationOutcomes(ClusterTaskOutputDto ansibleResult)
    {
        // A null result or a null HostsStatus counts as Ok with empty lists.
        if (ansibleResult?.HostsStatus == null)
            return (RulesRegistrationOverallStatus.Ok, new List<string>(), new List<StructuredErrorDetail>());

        // Only hosts whose task succeeded and that reported outcomes are judged, so hosts whose
        // task failed never affect this status.
        var perHost = ansibleResult.HostsStatus
            .Where(hs => hs.Success && hs.Facts?.RulesRegistrationOutcomes != null)
            .Select(hs => new
            {
                FQDN = hs.FQDN,
                Outcomes = hs.Facts!.RulesRegistrationOutcomes!
            })
            .ToList();

        // The status match is exact and case-sensitive, so "OK", a null status or any unknown
        // value counts as a failure.
        var grouped = perHost
            .Select(h => new
            {
                h.FQDN,
                Failed = h.Outcomes
                    .Where(o => o.Status != "ok" &&
                                o.Status != "ok_with_warnings")
                    .ToList()
            })
            .Where(x => x.Failed.Count > 0)
            .ToList();

        if (grouped.Count > 0)
        {
            // Builds one error detail per failing host and one TaskError per failing instance,
            // with the outcome's reason as the message.
            var failedHosts = grouped.Select(x => new StructuredErrorDetail
            {
                Host = x.FQDN,
                TaskErrors = x.Failed.Select(o => new TaskError
                {
                    Task = $"Register rule files (instance '{o.Instance}')",
                    Message = o.Reason
                }).ToList()
            }).ToList();

            return (RulesRegistrationOverallStatus.Failed, new List<string>(), failedHosts);
        }

        // No failures — check for any host that reported a warning.
        var warningHosts = perHost
            .SelectMany(h => h.Outcomes
                .Where(o => o.Status == "ok_with_warnings")
                .Select(_ => h.FQDN))
            .ToList();

        // A host is listed once per warning outcome, so a host with two warning instances appears
        // twice.
        if (warningHosts.Count > 0)
            return (RulesRegistrationOverallStatus.OkWithWarnings, warningHosts, new List<StructuredErrorDetail>());

        return (RulesRegistrationOverallStatus.Ok, new List<string>(), new List<StructuredErrorDetail>());
    }
    /// <summary>
    /// Returns both the untracked entity and its DTO; NotFound when no cluster has the id.
    /// </summary>
    public async Task<ServiceResponse<(Cluster cluster, ClusterOutputDto clusterOutputDto)>> GetClusterAsync(long clusterId)
    {
        try
        {
            // The split query loads each included collection in its own SQL query instead of one
            // join that multiplies hosts by settings rows.
            var cluster = await _dbcontext.Clusters
                .AsNoTracking()
                .AsSplitQuery()
                .Where(c => c.Id == clusterId)
                .Include(c => c.ConfigurationProfiles)
                .Include(c => c.ConfGroups)
                    .ThenInclude(cg => cg.Hosts)
                        .ThenInclude(h => h.ServicesInstances)
                .Include(c => c.ConfGroups)
                    .ThenInclude(cg => cg.ConfSets)
                        .ThenInclude(cs => cs.ConfAttributes)
                            .ThenInclude(ca => ca.ConfigurationProfile)
                .FirstOrDefaultAsync();

            if (cluster is null)
            {
                _logger.LogError("Cluster with clusterId: {Id} was not found.", clusterId);
                return ServiceResponse<(Cluster, ClusterOutputDto)>.Fail(ResponseStatus.NotFound, "cluster not found");
            }

            // A host that belongs to more than one group is counted once per group.
            var hostsInCluster = cluster.ConfGroups.SelectMany(cg => cg.Hosts).ToList();
            // Maps each service name, as an exact string key, to the distinct parsed versions any
            // host offers.
            var versionsAvailableInClusterHosts = new Dictionary<string, List<Version>>();
            foreach (var host in hostsInCluster)
                foreach (var serviceVersion in host.ServicesVersion ?? new List<ServiceVersion>())
                {
                    // Services with no available versions get no key, so they are absent from
                    // every dictionary derived below.
                    if (serviceVersion.AvailableVersions == null || serviceVersion.AvailableVersions.Count == 0)
                        continue;
                    if (!versionsAvailableInClusterHosts.ContainsKey(serviceVersion.Name))
                        versionsAvailableInClusterHosts[serviceVersion.Name] = new List<Version>();
                    serviceVersion.AvailableVersions.ToList().ForEach(v =>
                    {
                        // Strings that fail to parse are dropped. Version equality removes
                        // repeats, but "1.2" and "1.2.0" stay as two entries because their build
                        // parts differ.
                        if (Version.TryParse(v, out var parsedVersion) &&
                            !versionsAvailableInClusterHosts[serviceVersion.Name].Contains(parsedVersion))
                            versionsAvailableInClusterHosts[serviceVersion.Name].Add(parsedVersion);
                    });
                }
            var latestVersionsAvailableInClusterHosts = new Dictionary<string, Version>();
            foreach (var service in versionsAvailableInClusterHosts)
            {
                // A key whose strings all failed to parse has an empty list and gets no latest
                // version. Ordering is per component, so {1.9.0, 1.10.0} gives 1.10.0.
                if (service.Value.Count > 0)
                    latestVersionsAvailableInClusterHosts[service.Key] =
                        service.Value.OrderByDescending(v => v).First();
            }
            var isNewVersionAvailableForServiceInClusterHosts = new Dictionary<string, bool>();
            foreach (var service in versionsAvailableInClusterHosts)
            {
                // The target is looked up by exact name. If the target is missing or its version
                // is unparseable, the flag is false.
                var currentVersionString = cluster.TargetSoftwares.FirstOrDefault(ts => ts.Name == service.Key)?.Version;
                if (latestVersionsAvailableInClusterHosts.ContainsKey(service.Key) && currentVersionString != null &&
                    Version.TryParse(currentVersionString, out var currentVersion))
                {
                    // For example, latest 2.1.0 against target 2.0.5 gives true.
                    isNewVersionAvailableForServiceInClusterHosts[service.Key] =
                        latestVersionsAvailableInClusterHosts[service.Key] > currentVersion;
                }
                else
                {
                    isNewVersionAvailableForServiceInClusterHosts[service.Key] = false;
                }
            }
            var areAllHostsReportingSameLatestVersion = new Dictionary<string, bool>();
            foreach (var service in versionsAvailableInClusterHosts)
            {
                if (service.Value.Count > 0)
                {
                    // Each host's own latest version is compared with the cluster's latest, so
                    // hosts offering {2.0.5, 2.1.0} and {2.1.0} give true.
                    areAllHostsReportingSameLatestVersion[service.Key] = hostsInCluster
                        .SelectMany(h => (h.ServicesVersion ?? new List<ServiceVersion>())
                            .Where(sv => sv.Name == service.Key && sv.AvailableVersions != null && sv.AvailableVersions.Count > 0)
                            .Select(sv => sv.AvailableVersions.Select(a => Version.TryParse(a, out var pv) ? pv : null).Max()))
                        .All(v => v == latestVersionsAvailableInClusterHosts[service.Key]);
                }
                else
                {
                    // Reached when every version string for the service failed to parse.
                    areAllHostsReportingSameLatestVersion[service.Key] = false;
                }
            }
            var areAllHostsReportingSameCurrentVersion = new Dictionary<string, bool>();
            foreach (var targetSoftware in cluster.TargetSoftwares)
            {
                // Names match case-insensitively here, unlike the exact keys above. Hosts with
                // null ServicesVersion are skipped, and a matching entry with a null version
                // counts as agreeing. A host lacking the service makes the result false. With no
                // hosts the result is true.
                areAllHostsReportingSameCurrentVersion[targetSoftware.Name] = hostsInCluster
                    .Where(h => h.ServicesVersion != null)
                    .All(host => host.ServicesVersion!.Any(sv =>
                        sv.Name.ToLower() == targetSoftware.Name.ToLower() &&
                            (sv.Version == null || sv.Version == targetSoftware.Version)));
            }
            var clusterDto = cluster.ToDto();
            // Targets missing from the dictionaries fall back to an empty list, false, null, false
            // and true, in that order.
            clusterDto.TargetSoftwares = cluster.TargetSoftwares.Select(s => s.ToDto(
                                            versionsAvailableInClusterHosts.ContainsKey(s.Name) ? versionsAvailableInClusterHosts[s.Name].Select(v => v.ToString()).ToList() : [],
                                            isNewVersionAvailableForServiceInClusterHosts.ContainsKey(s.Name) ? isNewVersionAvailableForServiceInClusterHosts[s.Name] : false,
                                            latestVersionsAvailableInClusterHosts.ContainsKey(s.Name) ? latestVersionsAvailableInClusterHosts[s.Name]!.ToString() : null,
                                            areAllHostsReportingSameLatestVersion.ContainsKey(s.Name) ? areAllHostsReportingSameLatestVersion[s.Name] : false,
                                            areAllHostsReportingSameCurrentVersion.ContainsKey(s.Name) ? areAllHostsReportingSameCurrentVersion[s.Name] : true
                                         )).ToList();
            return ServiceResponse<(Cluster, ClusterOutputDto)>.Succeed((cluster, clusterDto));
        }
        catch (Exception ex)
        {
            // Any exception, including a database error, becomes BackendError with a fixed
            // message, and the details go only to the logs.
            _logger.LogError(ex, "Error in GetClusterAsync: {Message}", ex.Message);
            _logger.LogDebug(ex.ToString());
            return ServiceResponse<(Cluster, ClusterOutputDto)>.Fail(ResponseStatus.BackendError,
                "Unexpected error encountered while retrieving cluster.");
        }
    }

    /// <summary>
    /// Loads groups, hosts and service instances but no profiles or settings, and derives no
    /// version facts, so list DTOs carry less than GetClusterAsync.
    /// </summary>
    public async Task<ServiceResponse<List<ClusterOutputDto>>> GetClustersAsync()
    {
        try
        {
            var clusters = await _dbcontext.Clusters
                .AsNoTracking()
                .AsSplitQuery()
                .Include(c => c.ConfGroups)
                    .ThenInclude(cg => cg.Hosts)
                        .ThenInclude(h => h.ServicesInstances)
                .ToListAsync();

            return ServiceResponse<List<ClusterOutputDto>>.Succeed(clusters.ToDto().ToList());
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in GetClustersAsync: {Msg}", ex.Message);
            _logger.LogDebug(ex.ToString());
            return ServiceResponse<List<ClusterOutputDto>>.Fail(ResponseStatus.BackendError,
                "Unexpected error encountered while retrieving clusters.");
        }
    }
}
