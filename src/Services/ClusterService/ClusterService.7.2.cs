/*
 * Reads clusters and configuration profiles from the database as untracked entities and turns them
 * into output DTOs wrapped in a ServiceResponse. The single-cluster read loads the cluster with
 * its profiles, groups, hosts and attribute sets. It then works out version facts for each service
 * from what the hosts list in ServicesVersion, and compares them with the cluster's
 * TargetSoftwares before mapping. Each method catches any exception, logs it and returns a
 * BackendError response instead of throwing. The methods share only the injected _dbcontext and
 * _logger.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using BrameRix.Data;
using BrameRix.Dtos;
using BrameRix.Dtos.ClusterDtos;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Infrastructure.Extensions;
using BrameRix.Infrastructure.Extensions.DtoMapping;
using BrameRix.Models;
using System.Linq;

namespace BrameRix.Services.ClusterService {
  public partial class ClusterService : IClusterService {

    /// <summary>
    /// Returns NotFound when no cluster has this id. On success the result pairs the loaded entity
    /// graph with its DTO.
    /// </summary>
    public async Task<ServiceResponse<(Cluster, ClusterOutputDto)>> GetClusterAsync(long clusterId) {
      try {
        // The query below uses AsSplitQuery, which sends a separate SQL query for each Include
        // branch instead of one wide join. AsNoTracking means later changes to the returned
        // entities are not saved unless the caller attaches them.
        _logger.LogTraceIfDebugBuild($"Running GetClusterAsync with clusterId: {clusterId}.");

        // Fetch the cluster
        var foundCluster = await _dbcontext.Clusters.Where(c => c.Id == clusterId)
                    .AsNoTracking()
                    .AsSplitQuery()
                    .Include(c => c.ConfigurationProfiles) // Include ConfigurationProfiles
                    .Include(c => c.ConfGroups)
                        .ThenInclude(cg => cg.Hosts)
                            .ThenInclude(h => h.ServicesInstances) // Include ServicesInstances for each host
                    .Include(c => c.ConfGroups)
                        .ThenInclude(cg => cg.ConfSets)
                            .ThenInclude(cs => cs.ConfAttributes)
                                .ThenInclude(ca => ca.ConfigurationProfile)
                    .FirstOrDefaultAsync();

        // Handle cluster not found
        if (foundCluster == null) {
          _logger.LogError("Cluster with clusterId: {Id} was not found.", clusterId);
          return new ServiceResponse<(Cluster, ClusterOutputDto)>(false, ResponseStatus.NotFound, "cluster not found");
        }

        // Hosts are flattened from every configuration group, and all the version steps below work
        // over this one list.
        var hosts = foundCluster.ConfGroups.SelectMany(cg => cg.Hosts).ToList();
        _logger.LogTraceIfDebugBuild("Creating associative array of service name and versions available in the cluster hosts.");
        // Maps each service name to the distinct parsed versions reported across all hosts.
        // Strings that Version.TryParse rejects, such as "1" or "v1.2", are dropped silently. A
        // key is still created when none of its strings parse, so a name can map to an empty list.
        Dictionary<string, List<Version>> versionsAvailableInClusterHosts = new();
        foreach (var host in hosts) {
          var serviceVersions = host.ServicesVersion ?? new List<ServiceVersion>(); // Handle null ServicesVersion

          foreach (var serviceVersion in serviceVersions) {
            _logger.LogTraceIfDebugBuild("Checking if AvailableVersions is null or empty for service: {ServiceName}", serviceVersion.Name);

            // Check if AvailableVersions is null or empty
            if (serviceVersion.AvailableVersions == null || serviceVersion.AvailableVersions.Count == 0) {
              _logger.LogTraceIfDebugBuild("AvailableVersions is null or empty for service: {ServiceName}", serviceVersion.Name);
              continue; // Skip this service version if AvailableVersions is empty
            }

            // Names are matched case-sensitively here, unlike the current-version check further
            // down, which lowercases both sides.
            if (!versionsAvailableInClusterHosts.ContainsKey(serviceVersion.Name)) {
              versionsAvailableInClusterHosts[serviceVersion.Name] = new List<Version>();
            }
            serviceVersion.AvailableVersions.ToList().ForEach(v => {
              // Uniqueness relies on Version equality, so "1.2" and "1.2.0" count as two entries,
              // because the first has no build component. The list keeps insertion order and is
              // not sorted.
              if (Version.TryParse(v, out var parsedVersion) && // Use out var
                  !versionsAvailableInClusterHosts[serviceVersion.Name].Contains(parsedVersion)) // Check for uniqueness
              {
                versionsAvailableInClusterHosts[serviceVersion.Name].Add(parsedVersion);
              }
            });
          }
        }

        _logger.LogTraceIfDebugBuild("Creating associative array of latest version available in the cluster hosts for each service.");
        // Versions compare numerically, so from {"1.9.0", "1.10.0"} the latest is 1.10.0. Services
        // whose list is empty get no entry.
        Dictionary<string, Version> latestVersionsAvailableInClusterHosts = new();
        foreach (var service in versionsAvailableInClusterHosts) {
          if (service.Value.Count > 0) {
            latestVersionsAvailableInClusterHosts[service.Key] = service.Value
                .OrderByDescending(v => v)
                .First();
          }
        }

        _logger.LogTraceIfDebugBuild("Creating associative array of whether a new version is available for each service in the cluster hosts.");
        // The flag is true only when the latest reported version is greater than the cluster's
        // target version, for example target "1.2.0" against latest 1.3.0. A target that is
        // missing (matched case-sensitively), null or unparsable gives false.
        Dictionary<string, bool> isNewVersionAvailableForServiceInClusterHosts = new();
        foreach (var service in versionsAvailableInClusterHosts) {
          var currentVersion = foundCluster.TargetSoftwares.FirstOrDefault(ts => ts.Name == service.Key)?.Version;

          if (latestVersionsAvailableInClusterHosts.ContainsKey(service.Key) &&
              currentVersion != null && Version.TryParse(currentVersion, out var parsedCurrentVersion)) {
            isNewVersionAvailableForServiceInClusterHosts[service.Key] =
                latestVersionsAvailableInClusterHosts[service.Key] > parsedCurrentVersion;
          } else {
            isNewVersionAvailableForServiceInClusterHosts[service.Key] = false;
          }
        }

        _logger.LogTraceIfDebugBuild("Creating associative array of whether all hosts are reporting the same latest version for each service.");
        // Takes each host's own highest parsable version of the service and requires all of them
        // to equal the cluster-wide latest. Hosts that do not list the service are ignored. A host
        // whose strings all fail to parse yields null and makes the result false.
        Dictionary<string, bool> areAllHostsReportingSameLatestVersion = new();
        foreach (var service in versionsAvailableInClusterHosts) {
          if (service.Value.Count > 0) {
            areAllHostsReportingSameLatestVersion[service.Key] = hosts
                .SelectMany(h => (h.ServicesVersion ?? new List<ServiceVersion>())
                    .Where(sv => sv.Name == service.Key && sv.AvailableVersions != null && sv.AvailableVersions.Count > 0)
                    .Select(sv => sv.AvailableVersions.Select(a => Version.TryParse(a, out var pv) ? pv : null).Max()))
                .All(v => v == latestVersionsAvailableInClusterHosts[service.Key]);
          } else {
            areAllHostsReportingSameLatestVersion[service.Key] = false;
          }
        }

        _logger.LogTraceIfDebugBuild("Creating associative array of whether all hosts are reporting the same current version for each service.");
        Dictionary<string, bool> areAllHostsReportingSameCurrentVersion = new();
        // True when every host with a non-null ServicesVersion lists the target software by name,
        // ignoring case, with either a null version or exactly the same version string. "1.2"
        // against "1.2.0" fails here. With no such hosts, All returns true.
        foreach (var targetSoftware in foundCluster.TargetSoftwares) {
          areAllHostsReportingSameCurrentVersion[targetSoftware.Name] = hosts
              .Where(h => h.ServicesVersion != null) // Ensure null check for ServicesVersion
              .All(host => host.ServicesVersion!.Any(sv => sv.Name.ToLower() == targetSoftware.Name.ToLower()
                         && (sv.Version == null || sv.Version == targetSoftware.Version)));
        }

        // Map to DTO
        _logger.LogTraceIfDebugBuild("Creating ClusterOutputDto.");

        // When a target software has no entry in a dictionary, it falls back to an empty version
        // list, false, a null latest version or false. HostsNeedsConfigUpdate is true if any host
        // in any group is flagged.
        var clusterOutputDto = new ClusterOutputDto {
          Id = foundCluster.Id,
          Name = foundCluster.Name,
          Description = foundCluster.Description,
          TargetSoftwares = foundCluster.TargetSoftwares.Select(s => s.ToDto(
              versionsAvailableInClusterHosts.ContainsKey(s.Name) ? versionsAvailableInClusterHosts[s.Name].Select(v => v.ToString()).ToList() : new List<String>(),
              isNewVersionAvailableForServiceInClusterHosts.ContainsKey(s.Name) ? isNewVersionAvailableForServiceInClusterHosts[s.Name] : false,
              latestVersionsAvailableInClusterHosts.ContainsKey(s.Name) ? latestVersionsAvailableInClusterHosts[s.Name].ToString() : null,
              areAllHostsReportingSameLatestVersion.ContainsKey(s.Name) ? areAllHostsReportingSameLatestVersion[s.Name] : false,
              areAllHostsReportingSameCurrentVersion.ContainsKey(s.Name) ? areAllHostsReportingSameCurrentVersion[s.Name] : true
          )).ToList(),
          ConfigurationProfiles = foundCluster.ConfigurationProfiles.ToDto(),
          ConfGroups = foundCluster.ConfGroups.ToDto(),
          SSHUserAccount = foundCluster.SSHUserAccount,
          SSHPort = foundCluster.SSHPort,
          HostsNeedsConfigUpdate = foundCluster.ConfGroups.SelectMany(cg => cg.Hosts).Any(host => host.NeedsConfigUpdate)
        };

        _logger.LogTraceIfDebugBuild("Exiting GetClusterAsync successfully.");
        return new ServiceResponse<(Cluster, ClusterOutputDto)>(true, ResponseStatus.Ok, (Cluster: foundCluster, ClusterOutputDto: clusterOutputDto));
      } catch (Exception ex) {
        // Any failure, including a database error, becomes BackendError with a generic message.
        // The exception details go only to the logs, with the full text at Debug level.
        _logger.LogError(ex, "Error in GetClusterAsync: {Message}", ex.Message);
        _logger.LogDebug(ex.ToString());
        return new ServiceResponse<(Cluster, ClusterOutputDto)>(false, ResponseStatus.BackendError, "Unexpected error encountered while retrieving cluster.");
      }
    }

    /// <summary>
    /// Loads every cluster with its groups, hosts and service instances, but without profiles or
    /// attribute sets, and maps them through the ToDto extension.
    /// </summary>
    public async Task<ServiceResponse<List<ClusterOutputDto>>> GetClustersAsync() {
      try {
        _logger.LogTraceIfDebugBuild($"Running {nameof(GetClustersAsync)}");

        var clustersFrom_Db = await _dbcontext.Clusters
               .AsNoTracking()
               .AsSplitQuery()
               .Include(c => c.ConfGroups)
                  .ThenInclude(cg => cg.Hosts)
                     .ThenInclude(h => h.ServicesInstances)
               .ToListAsync();

        _logger.LogTraceIfDebugBuild($"Exiting {nameof(GetClustersAsync)} successfully");
        return new ServiceResponse<List<ClusterOutputDto>>(true, ResponseStatus.Ok, clustersFrom_Db.ToDto().ToList());
      } catch (Exception ex) {
        _logger.LogError(ex, "Error in GetClustersAsync: {Msg}", ex.Message);
        _logger.LogDebug(ex.ToString());
        return new ServiceResponse<List<ClusterOutputDto>>(false, ResponseStatus.BackendError, "Unexpected error encountered while retrieving clusters.");
      }
    }

    public async Task<ServiceResponse<List<ConfigurationProfileOutputDto>>> GetConfigurationProfilesAsync() {
      try {
        _logger.LogTraceIfDebugBuild($"Running {nameof(GetConfigurationProfilesAsync)}");
        // Excludes profiles whose name contains "legacy" in any letter case. The filter runs in
        // the database query, and the DTO mapping runs in memory after ToListAsync.
        var foundProfiles = await _dbcontext.ConfigurationProfiles.Where(cp => !cp.Name.ToLower().Contains("legacy")).AsNoTracking().ToListAsync();
       
        _logger.LogTraceIfDebugBuild($"Exiting {nameof(GetConfigurationProfilesAsync)} successfully");
        return new ServiceResponse<List<ConfigurationProfileOutputDto>>(
            true, 
            ResponseStatus.Ok, 
            foundProfiles.Select(p => new ConfigurationProfileOutputDto {
              Id = p.Id,
              Name = p.Name,
              Version = p.Version,
              Description = p.Description,
              TargetSoftware = p.TargetSoftware
            }).ToList());
      } catch (Exception ex) {
        _logger.LogError(ex, "Error in GetConfigurationProfilesAsync: {Message}", ex.Message);
        _logger.LogDebug(ex.ToString());
        return new ServiceResponse<List<ConfigurationProfileOutputDto>>(false, ResponseStatus.BackendError, "Unexpected error encountered while retrieving Configuration Profiles.");
      }
    }


  } //! class
} //! namespace
