/*
 * Reads clusters from the database and shapes them into output DTOs for callers. GetClustersAsync
 * loads every cluster with its conf groups and hosts and reduces each one to a few status flags.
 * GetClusterAsync loads one cluster with profiles, conf groups, hosts and conf sets, then builds
 * per-service version summaries from what the hosts report. It returns both the untracked entity
 * and the DTO. Both methods catch every exception, log it, and return a failed ServiceResponse
 * with ResponseStatus.BackendError instead of throwing.
 */
using BrameRix.Data;
using BrameRix.Services.Interfaces;
using BrameRix.Helpers;
using BrameRix.Models;
using BrameRix.Dtos.ClusterDtos;
using Microsoft.EntityFrameworkCore;
using BrameRix.Infrastructure.ResponseHandler;
using Microsoft.Extensions.Options;
using BrameRix.Infrastructure.Extensions;
using BrameRix.Dtos.HostDtos;
using BrameRix.Dtos.ConfGroupDto;

namespace BrameRix.Services;

public partial class ClusterService : IClusterService
{
    private readonly BrameRixContext _dbcontext;
    private readonly IHostService _hostService;
    private readonly IConfGroupService _confGroupService;
    private readonly IConfAttributeService _confAttributeService;
    private readonly IAnsiblePlaybookService _ansiblePlaybookService;
    private readonly IEncryptionService _encryptionService;
    private readonly AppConfig _appConfig;
    private readonly ILogger<ClusterService> _logger;

    public ClusterService(
        BrameRixContext dbcontext,
        IHostService hostService,
        IConfGroupService confGroupService,
        IConfAttributeService confAttributeService,
        IAnsiblePlaybookService ansiblePlaybook,
        IEncryptionService encryptionService,
        IOptions<AppConfig> options,
        ILogger<ClusterService> logger

        )
    {
        _dbcontext = dbcontext;
        _hostService = hostService;
        _confGroupService = confGroupService;
        _confAttributeService = confAttributeService;
        _ansiblePlaybookService = ansiblePlaybook;
        _encryptionService = encryptionService;
        _logger = logger;

        // The options value is read once here, so the service keeps the AppConfig snapshot it was
        // built with.
        _appConfig = options.Value;
    }

    /// <summary>
    /// Returns a summary DTO for every cluster without the version details that GetClusterAsync
    /// computes. An empty table gives a successful response with an empty list.
    /// </summary>
    public async Task<ServiceResponse<List<ClusterOutputDto>>> GetClustersAsync()
    {
        try
        {
            _logger.LogTraceIfDebugBuild("Running GetClustersAsync");
            // The nested Include and ThenInclude are needed because the flags below walk
            // ConfGroups and Hosts in memory. AsNoTracking is used because nothing here is written
            // back.
            var clusters = await _dbcontext.Clusters
                .AsNoTracking()
                .Include(c => c.ConfGroups)
                .ThenInclude(cg => cg.Hosts)
                .ToListAsync();
            
            var clustersDtos = new List<ClusterOutputDto>();
            _logger.LogTraceIfDebugBuild($"Iterating over {clusters.Count} clusters");

            foreach (var cluster in clusters)
            {
                _logger.LogTraceIfDebugBuild("Iterating over Cluster: " + cluster.Name);   
                // The flags follow LINQ semantics on the flattened host list. Any is false and All
                // is true when a cluster has no hosts, so a cluster with no conf groups shows as
                // all running and needing no update. A host with no LastHeartBeat makes both
                // running flags false.
                clustersDtos.Add(new ClusterOutputDto
                {
                    Id = cluster.Id,
                    Name = cluster.Name,
                    Description = cluster.Description,
                    HostsNeedsConfigUpdate = cluster.ConfGroups
                        .SelectMany(cg => cg.Hosts)
                        .Any(host => host.NeedsConfigUpdate),
                    AllHostAreRunning = cluster.ConfGroups
                        .SelectMany(cg => cg.Hosts)
                        .All(host => host.LastHeartBeat != null 
                            && host.LastHeartBeat.IsRecent()),
                    AllServicesAreRunning = cluster.ConfGroups
                        .SelectMany(cg => cg.Hosts)
                        .All(host => host.LastHeartBeat != null 
                            && host.LastHeartBeat.AllServicesAreRunning()),
                });
            }
            _logger.LogTraceIfDebugBuild("Exiting GetClustersAsync successfully");
            return new ServiceResponse<List<ClusterOutputDto>>(true, ResponseStatus.Ok, clustersDtos);
        }
        catch(Exception ex)
        {
            _logger.LogError(ex, "Error in GetClustersAsync: {Msg}", ex.Message);
            _logger.LogDebug(ex.ToString());
            return new ServiceResponse<List<ClusterOutputDto>>(false, ResponseStatus.BackendError, "Unexpected error encountered while retrieving clusters.");
        }
    }

    /// <summary>
    /// Looks up one cluster by id and returns it together with its detailed DTO. A missing id gives
    /// ResponseStatus.NotFound. Because the query uses AsNoTracking, the returned Cluster is not
    /// tracked by this context, and changes to it are not saved unless a caller attaches it.
    /// </summary>
    public async Task<ServiceResponse<(Cluster, ClusterOutputDto)>> GetClusterAsync(long clusterId)
    {
        try
        {
            _logger.LogTraceIfDebugBuild($"Running GetClusterAsync with clusterId: {clusterId}.");
            // ConfGroups is included twice so that both Hosts and ConfSets are loaded under the
            // same groups.
            var cluster = await _dbcontext.Clusters
                .AsNoTracking()
                .Where(c => c.Id == clusterId)
                .Include(c => c.ConfigurationProfiles)
                .Include(c => c.ConfGroups)
                    .ThenInclude(cg => cg.Hosts)
                .Include(c => c.ConfGroups)
                    .ThenInclude(cg => cg.ConfSets)
                .FirstOrDefaultAsync();

            if (cluster == null)
            {
                _logger.LogError("Cluster with clusterId: {Id} was not found.", clusterId);
                return new ServiceResponse<(Cluster, ClusterOutputDto)>(false, ResponseStatus.NotFound, "cluster not found");
            }

            // Hosts are flattened once here and reused by each of the version aggregations that
            // follow.
            var hosts = cluster.ConfGroups.SelectMany(cg => cg.Hosts).ToList();

            _logger.LogDebug("Creating associative array of service name and versions available in the cluster hosts.");
            // Maps each service name to the distinct parsed versions any host offers. Names are
            // matched case-sensitively.
            var versionsAvailableInClusterHosts = new Dictionary<string, List<Version>>();
            foreach (var host in hosts)
            {
                // A host with null ServicesVersion adds nothing. A service whose AvailableVersions
                // list is null or empty is skipped before it gets a key.
                foreach (var serviceVersion in host.ServicesVersion ?? new())
                {   
                    _logger.LogDebug("Checking if AvailableVersions is null or empty for service: {ServiceName}", serviceVersion.Name);
                    if (serviceVersion.AvailableVersions == null || serviceVersion.AvailableVersions.Count == 0)
                    {
                        _logger.LogDebug("AvailableVersions is null or empty for service: {ServiceName}", serviceVersion.Name);
                        continue;
                    }
                    // The key is created before parsing. If all of a service's strings fail to
                    // parse, the key still exists with an empty list, which later yields no latest
                    // version and false flags.
                    if (!versionsAvailableInClusterHosts.ContainsKey(serviceVersion.Name))
                    {
                        versionsAvailableInClusterHosts[serviceVersion.Name] = new List<Version>();
                    }
                    serviceVersion.AvailableVersions.ToList().ForEach(v =>
                    {
                        // Strings that fail Version.TryParse are dropped silently. Contains uses
                        // Version value equality, so "1.3.0" from two hosts is stored once. "1.3"
                        // and "1.3.0" stay distinct, because one has no build component.
                        if (Version.TryParse(v, out var version) && !versionsAvailableInClusterHosts[serviceVersion.Name].Contains(version))
                        {
                            versionsAvailableInClusterHosts[serviceVersion.Name].Add(version);
                        }
                    });
                }
            }

            _logger.LogDebug("Creating associative array of latest version available in the cluster hosts for each service.");
            // Picks the highest Version per service. For example, {1.2.0, 1.3.0} gives 1.3.0. The
            // Count check skips the empty lists described above.
            var latestVersionsAvailableInClusterHosts = new Dictionary<string, Version>();
            foreach (var service in versionsAvailableInClusterHosts)
            {
                if (service.Value.Count > 0)
                {
                    latestVersionsAvailableInClusterHosts[service.Key] = service.Value.OrderByDescending(v => v).First();
                }
            }

            _logger.LogDebug("Creating associative array of whether a new version is available for each service in the cluster hosts.");
            // A service is flagged true only when its latest host version is greater than the
            // cluster's TargetSoftwares version for the same exact name.
            var isNewVersionAvailableForServiceInClusterHosts = new Dictionary<string, bool>();
            foreach (var service in versionsAvailableInClusterHosts)
            {
                // Only the first TargetSoftwares entry with a matching name is used. A service
                // with no target entry has null here and falls to false.
                var currentVersionString = cluster.TargetSoftwares
                    .FirstOrDefault(ts => ts.Name == service.Key)
                    ?.Version;


                // An unparseable target version also gives false. For example, target "1.2.0" with
                // latest 1.3.0 gives true, and target "1.3.0" gives false.
                if (latestVersionsAvailableInClusterHosts.ContainsKey(service.Key) && currentVersionString != null 
                    && Version.TryParse(currentVersionString, out var currentVersion))
                {
                    isNewVersionAvailableForServiceInClusterHosts[service.Key] = 
                        latestVersionsAvailableInClusterHosts[service.Key] > currentVersion;
                }
                else
                {
                    isNewVersionAvailableForServiceInClusterHosts[service.Key] = false;
                }
            }

            _logger.LogDebug("Creating associative array of whether all hosts are reporting the same latest version for each service.");
            // For each service, records whether every host that lists it reports the cluster-wide
            // latest as its own highest version.
            var areAllHostsReportingSameLatestVersion = new Dictionary<string, bool>();
            foreach (var service in versionsAvailableInClusterHosts)
            {
                if (service.Value.Count > 0)
                {
                    // Host strings that fail to parse become null, and Max ignores nulls. So
                    // ["1.3.0", "bad"] still counts as 1.3.0. If one host offers 1.3.0 and another
                    // only 1.2.0, the result is false. Entries with no versions are filtered out
                    // rather than failing the check.
                    areAllHostsReportingSameLatestVersion[service.Key] =
                        hosts
                        .SelectMany(h => h.ServicesVersion ?? new())
                        .Where(sv => sv.Name == service.Key && sv.AvailableVersions != null && sv.AvailableVersions.Count > 0)
                        .All(sv => sv.AvailableVersions
                            .Select(v => Version.TryParse(v, out var pv) ? pv : null)
                            .Max() == latestVersionsAvailableInClusterHosts[service.Key]);
                }
                else
                {
                    areAllHostsReportingSameLatestVersion[service.Key] = false;
                }
            }

            _logger.LogDebug("Creating associative array of whether all hosts are reporting the same current version for each service.");
            var areAllHostsReportingSameCurrentVersion = new Dictionary<string, bool>();
            // Records, for each target software, whether every host that reports services has a
            // matching current version.
            foreach (var targetSoftware in cluster.TargetSoftwares)
            {
                // Names are compared case-insensitively here, unlike the dictionaries above. An
                // entry with a null Version counts as matching. A host without the service fails
                // the check. Hosts with null ServicesVersion are ignored, and with no remaining
                // hosts All returns true.
                areAllHostsReportingSameCurrentVersion[targetSoftware.Name] = 
                    hosts
                    .Where(h => h.ServicesVersion != null)
                    .All(host => host.ServicesVersion
                        .Any(sv => 
                            sv.Name.ToLower() == targetSoftware.Name.ToLower() && (sv.Version == null 
                                || sv.Version == targetSoftware.Version)));
            }   


            _logger.LogDebug("Creating ClusterOutputDto.");
            // The per-service dictionaries are looked up by the TargetSoftwares name exactly. A
            // name that differs only in case from the hosts' service name gets an empty
            // AvailableVersions list, a null latest version and false flags. LastHeartBeat is
            // mapped only when present, and its service status is converted by GetServicesStatus.
            var clusterOutputDto = new ClusterOutputDto
            {
                Id = cluster.Id,
                Name = cluster.Name,
                Description = cluster.Description,
                TargetSoftwares = cluster.TargetSoftwares.Select(s => new TargetSoftwareOutputDto
                {
                    Name = s.Name,
                    MajorVersion = s.MajorVersion,
                    Version = s.Version,
                    AvailableVersions = versionsAvailableInClusterHosts.ContainsKey(s.Name) 
                        ? versionsAvailableInClusterHosts[s.Name].Select(v => v.ToString()).ToList() 
                        : new List<string>(),
                    LatestAvailableVersion = latestVersionsAvailableInClusterHosts.ContainsKey(s.Name) 
                        ? latestVersionsAvailableInClusterHosts[s.Name].ToString() 
                        : null,
                    NewVersionAvailable = isNewVersionAvailableForServiceInClusterHosts.ContainsKey(s.Name) 
                        ? isNewVersionAvailableForServiceInClusterHosts[s.Name] 
                        : false,
                    AllHostsReportingSameLatestVersion = areAllHostsReportingSameLatestVersion.ContainsKey(s.Name) 
                        ? areAllHostsReportingSameLatestVersion[s.Name] 
                        : false,
                    AllHostsReportingSameCurrentVersion = areAllHostsReportingSameCurrentVersion.ContainsKey(s.Name) 
                        ? areAllHostsReportingSameCurrentVersion[s.Name] 
                        : true,
                    Type = s.Type,
                    Repository = s.Repository
                }).ToList(),
                ConfigurationProfiles = cluster.ConfigurationProfiles.Select(cp => new ConfigurationProfileOutputDto
                {
                    Id = cp.Id,
                    Name = cp.Name,
                    Version = cp.Version,
                    TargetSoftware = cp.TargetSoftware,
                    Description = cp.Description

                }).ToList(),
                ConfGroups = cluster.ConfGroups.Select(cg => new ConfGroupOutputDto
                {
                    Id = cg.Id,
                    Name = cg.Name,
                    Description = cg.Description,
                    Hosts = cg.Hosts.Select(host =>
                        new HostOutputDto
                        {
                            Id = host.Id,
                            FQDN = host.FQDN,
                            Architecture = host.Architecture,
                            Distribution = host.Distribution,
                            DistributionVersion = host.DistributionVersion,
                            Kernel = host.Kernel,
                            KernelVersion = host.KernelVersion,
                            PythonVersion = host.PythonVersion,
                            InterfacesToMonitor = host.InterfacesToMonitor,
                            ServicesVersion = host.ServicesVersion,
                            NeedsConfigUpdate = host.NeedsConfigUpdate,
                            LastHeartBeat = host.LastHeartBeat != null
                                ? new HostHeartbeatOutputDto
                                {
                                    Date = host.LastHeartBeat.Date,
                                    HostMetrics = host.LastHeartBeat?.HostMetrics,
                                    ServicesStatus = GetServicesStatus(host.LastHeartBeat?.ServiceStatus)
                                } : null,
                        }).ToList(),
                    ConfSets = cg.ConfSets.Select(cs => new ConfSetOutputDto
                    {
                        Id = cs.Id,
                        Version = cs.Version,
                        Notes = cs.Notes
                    }).ToList()
                }).ToList(),
                SSHUserAccount = cluster.SSHUserAccount,
                SSHPort = cluster.SSHPort,
                HostsNeedsConfigUpdate = cluster.ConfGroups
                    .SelectMany(cg => cg.Hosts)
                    .Any(host => host.NeedsConfigUpdate),
            };

            _logger.LogTraceIfDebugBuild("Exiting GetClusterAsync successfully.");
            // The entity is returned alongside the DTO, so callers get the loaded navigation data
            // without a second query.
            return
                new ServiceResponse<(Cluster, ClusterOutputDto)>(
                    true,
                    ResponseStatus.Ok,
                    (cluster, clusterOutputDto));
        }
        catch (Exception ex)
        {
            // Unlike GetClustersAsync, the error is logged with only its message. The full
            // exception text goes to the debug log on the next line.
            _logger.LogError("Error in GetClusterAsync: {Message}", ex.Message);
            _logger.LogDebug(ex.ToString());
            return
                new ServiceResponse<(Cluster, ClusterOutputDto)>(
                    false,
                    ResponseStatus.BackendError,
                    "Unexpected error encountered while retrieving cluster.");
        }
    }

}
