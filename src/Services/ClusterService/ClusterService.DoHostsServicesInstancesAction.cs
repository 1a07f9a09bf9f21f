/*
 * Runs a start, stop or restart on chosen service instances across one cluster's hosts, then
 * records the resulting service states. The cluster graph of configuration groups, hosts and
 * instances is read once, untracked. The request is checked against that graph: the cluster
 * exists, service control is allowed, every requested instance is present, and all share one
 * software type and name. Hosts awaiting a configuration update are set aside before host settings
 * are built and the playbook runs. Only after the playbook succeeds are instance and host statuses
 * saved, and skipped hosts are reported back as warnings.
 */
using System.Text.Json;
using BrameRix.Dtos.ClusterDtos;
using BrameRix.Dtos.HostDtos;
using BrameRix.Helpers;
using BrameRix.Infrastructure.Extensions;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using BrameRix.Services.ClusterService;
using BrameRix.Services.ConfGroupService;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System.ComponentModel;
using BrameRix.Services.AnsiblePlaybookService;
using System.Linq;
using System.Collections.Concurrent;

namespace BrameRix.Services.ClusterService
{
    public partial class ClusterService : IClusterService
    {
        /// <summary>
        /// Returns NotFound or BadRequest for each failed check, the converted playbook failure, or
        /// success. Success carries warnings when some hosts were skipped. Any exception, including
        /// an unknown action, ends as a BackendError response.
        /// </summary>
        public async Task<ServiceResponse<ClusterTaskOutputDto>> DoHostsServicesInstancesActionAsync(
            long clusterId,
            string action,
            HostsServicesInstancesActionInputDto input)
        {
            try
            {
                _logger.LogDebug("Running DoHostsServicesInstancesActionAsync with clusterId: {ClusterId}, action: {Action}, input: {Input}",
                    clusterId, action, Utils.GetDtoAsString(input, 500));
                // The graph is loaded with AsNoTracking, so every later lookup runs in memory on
                // these objects, and edits to them are invisible to change detection unless
                // flagged explicitly.
                var cluster = await _dbcontext.Clusters
                    .AsNoTracking()
                    .Where(c => c.Id == clusterId)
                    .Include(c => c.ConfGroups)
                        .ThenInclude(cg => cg.Hosts)
                        .ThenInclude(h => h.ServicesInstances)
                    .FirstOrDefaultAsync();

                if (cluster == null)
                {
                    _logger.LogError("Cluster with id: {ClusterId} not found", clusterId);
                    return ServiceResponse<ClusterTaskOutputDto>.Fail(ResponseStatus.NotFound, "Cluster not found.");
                }

                // For existing clusters, check if service control capability is enabled
                if (cluster.DeploymentType == DeploymentType.Existing)
                {
                    // A null Capabilities object or a null ServiceControl flag counts as disabled.
                    // Clusters of any other deployment type skip this check.
                    bool? serviceControlEnabled = cluster.Capabilities?.ServiceControl;
                    if (!serviceControlEnabled.HasValue || serviceControlEnabled.Value == false)
                    {
                        _logger.LogWarning("Service control is not enabled for Existing cluster {ClusterId}. Cannot {Action} service instances.", 
                            clusterId, action);
                        return ServiceResponse<ClusterTaskOutputDto>.Fail(ResponseStatus.BadRequest,
                            $"Service control is not enabled for this cluster. Please enable the Service Control capability in cluster settings to start, stop, or restart services.");
                    }
                }

                // Hosts are gathered from every configuration group, so a cluster whose groups all
                // lack hosts is rejected here.
                var dbHosts = cluster.ConfGroups.SelectMany(cg => cg.Hosts).ToList();
                if (dbHosts.Count == 0)
                {
                    _logger.LogError("Cluster with id: {ClusterId} has no hosts", clusterId);
                    return ServiceResponse<ClusterTaskOutputDto>.Fail(ResponseStatus.NotFound,
                        $"Cluster with id: {clusterId} has no hosts");
                }


                var inputInstanceIds = input.Instances.Select(i => i.Id).ToList();
                var dbInstanceIds = dbHosts.SelectMany(h => h.ServicesInstances).Select(si => si.Id).ToList();
                // Except yields distinct ids, so duplicates in the input are reported once. For
                // example, input [4, 7, 9] against cluster instances [4, 7] gives missing [9] and
                // a NotFound.
                var missingInstanceIds = inputInstanceIds.Except(dbInstanceIds).ToList();
                if (missingInstanceIds.Count > 0)
                {
                    _logger.LogError("Service instances with IDs {InstanceIds} not found in the provided cluster",
                        string.Join(", ", missingInstanceIds));
                    return ServiceResponse<ClusterTaskOutputDto>.Fail(ResponseStatus.NotFound,
                        $"Service instances with IDs {string.Join(", ", missingInstanceIds)} not found in the provided cluster.");
                }

                // All instances must have the same software type and name
                var firstInstance = dbHosts.SelectMany(h => h.ServicesInstances)
                    .FirstOrDefault(si => inputInstanceIds.Contains(si.Id));
                // This branch is reached when the input list is empty: nothing is missing, yet no
                // instance matches.
                if (firstInstance == null)
                {
                    _logger.LogError("No service instances found in the provided cluster");
                    return ServiceResponse<ClusterTaskOutputDto>.Fail(ResponseStatus.NotFound,
                        "No service instances found in the provided cluster.");
                }
                var firstInstanceSoftwareType = firstInstance.TargetSoftwareType;
                var firstInstanceSoftwareName = firstInstance.TargetSoftwareName;

                // Every requested id must match the first found instance on both
                // TargetSoftwareType and TargetSoftwareName. One playbook run targets a single
                // software entry.
                foreach (var instanceId in inputInstanceIds)
                {
                    var instance = dbHosts.SelectMany(h => h.ServicesInstances).FirstOrDefault(si => si.Id == instanceId);
                    if (instance == null || instance.TargetSoftwareType != firstInstanceSoftwareType || instance.TargetSoftwareName != firstInstanceSoftwareName)
                    {
                        _logger.LogError("Service instance with ID {InstanceId} does not match the software type and name of the first instance", instanceId);
                        return ServiceResponse<ClusterTaskOutputDto>.Fail(ResponseStatus.BadRequest,
                            $"Service instance with ID {instanceId} does not match the software type and name of the first instance.");
                    }
                }

                // Find the target software
                var targetSoftware = cluster.TargetSoftwares
                    .FirstOrDefault(ts => ts.Type == firstInstanceSoftwareType && ts.Name.ToLower() == firstInstanceSoftwareName.ToLower());
                // The type must match exactly, while the name is compared after lowercasing both
                // sides, so "Suricata" and "suricata" match.
                if (targetSoftware == null)
                {
                    _logger.LogError("Target software {SoftwareName} not found in cluster configuration", firstInstanceSoftwareName);
                    return ServiceResponse<ClusterTaskOutputDto>.Fail(ResponseStatus.NotFound,
                        "Target software " + firstInstanceSoftwareName + " not found in cluster configuration.");
                }


                // Only hosts carrying at least one requested instance are acted on. Because the
                // first instance was found above, this list has at least one host.
                var hostsWithServices = dbHosts.Where(h => h.ServicesInstances != null && h.ServicesInstances.Count > 0)
                    .Where(h => h.ServicesInstances.Any(si => inputInstanceIds.Contains(si.Id))).ToList();

                // Hosts that still need a configuration update are skipped; if every affected host is waiting
                // for one, the request is refused.
                var pendingHosts = HostsWithPendingConfiguration(hostsWithServices);
                // With three affected hosts all pending, the request is refused. With one of three
                // pending, execution continues on the other two. The Count > 0 guard keeps an
                // empty pending list from matching.
                if (pendingHosts.Count > 0 && pendingHosts.Count == hostsWithServices.Count)
                {
                    _logger.LogDebug("Refusing to {Action} service instances: every host they are on needs a configuration update ({Fqdns})",
                        action, string.Join(", ", pendingHosts.Select(h => h.FQDN)));
                    return ServiceResponse<ClusterTaskOutputDto>.Fail(ResponseStatus.BadRequest,
                        DescribePendingConfigurationRefusal(action + " service instances", pendingHosts));
                }
                if (pendingHosts.Count > 0)
                {
                    // Every instance on a pending host is excluded, not only the requested ones.
                    // For example, a pending host holding instances {7, 12} turns input [4, 7]
                    // into [4].
                    var skippedInstanceIds = pendingHosts
                        .SelectMany(h => h.ServicesInstances)
                        .Select(si => si.Id)
                        .ToHashSet();
                    inputInstanceIds = inputInstanceIds.Where(id => !skippedInstanceIds.Contains(id)).ToList();
                    hostsWithServices = hostsWithServices.Except(pendingHosts).ToList();
                }

                // The predicate uses the already filtered id list, so the maps hold only requested
                // instances on hosts that were not skipped.
                var (targetInstancesForAllHosts, targetHostsVersionMap) =
                    BuildTargetInstancesMaps(cluster, hostsWithServices,
                        si => inputInstanceIds.Contains(si.Id));

                _logger.LogDebug("Getting host specific settings");
                // The JSON returned here is passed unchanged as the last argument to the playbook
                // call below.
                var result = _confGroupService.GetHostSpecificSettingsAsJson(hostsWithServices, targetInstancesForAllHosts, targetHostsVersionMap);
                if (!result.Success)
                {
                    _logger.LogError(result.ErrorSummary);
                    return ServiceResponse<ClusterTaskOutputDto>.Fail(result.StatusCode,
                        "Failed to get host specific settings: " + result.ErrorSummary);
                }


                _logger.LogDebug("Running playbook to {Action} service instances on hosts in cluster: {ClusterName}", action, cluster.Name);
                ServiceResponse<ClusterTaskOutputDto> ansibleOutput = await _ansiblePlaybookService.ManageHostsServicesInstancesAsync(cluster, hostsWithServices, targetSoftware, action, result.Data);
                // On failure nothing has been written to the database, so recorded statuses stay
                // as they were.
                if (!ansibleOutput.Success)
                {
                    _logger.LogDebug("Failed to {Action} service instances on hosts: {Description}", action,
                        ansibleOutput.ErrorSummary ?? ansibleOutput.StructuredErrors.ToShortSummary(300));
                    return ansibleOutput.ToFailedAnsibleOperationResponse("Failed to " + action + " service instances on hosts");
                }

                // Reads from the full host list, but inputInstanceIds no longer contains ids from
                // skipped hosts, so their instances are left untouched.
                var modifiedInstances = dbHosts
                    .SelectMany(h => h.ServicesInstances)
                    .Where(i => inputInstanceIds.Contains(i.Id)).ToList();

                // Instances whose configured status actually changes; only their hosts get a new update time.
                var instanceIdsWhoseConfiguredStatusChanges = new HashSet<long>();
                foreach (var instance in modifiedInstances)
                {
                    // Start and restart both leave an instance active. Restarting an already
                    // active instance still resets its Uptime and UpdatedAt, but it is not added
                    // to the changed set.
                    if (action == SuricataInstancesStartAction || action == "restart")
                    {
                        if (instance.ConfiguredServiceStatus != "active")
                            instanceIdsWhoseConfiguredStatusChanges.Add(instance.Id);
                        instance.ActualServiceStatus = "active";
                        instance.ConfiguredServiceStatus = "active";
                        instance.Uptime = _dateTimeProvider.UtcNow;
                        instance.UpdatedAt = _dateTimeProvider.UtcNow;
                    }
                    else if (action == SuricataInstancesStopAction)
                    {
                        if (instance.ConfiguredServiceStatus != "inactive")
                            instanceIdsWhoseConfiguredStatusChanges.Add(instance.Id);
                        instance.ActualServiceStatus = "inactive";
                        instance.ConfiguredServiceStatus = "inactive";
                        instance.Uptime = _dateTimeProvider.UtcNow;
                        instance.UpdatedAt = _dateTimeProvider.UtcNow;
                    }
                    else
                    {
                        // This throws after the playbook has run but before SaveChanges. The catch
                        // block turns it into a BackendError, and no status is saved.
                        throw new ArgumentException("Unknown action value: " + action);
                    }
                    // The instances are untracked, so the four columns are flagged by hand.
                    // Without these flags the assignments above would not reach SaveChangesAsync.
                    _dbcontext.HostServiceInstances.Entry(instance).Property(x => x.ActualServiceStatus).IsModified = true;
                    _dbcontext.HostServiceInstances.Entry(instance).Property(x => x.ConfiguredServiceStatus).IsModified = true;
                    _dbcontext.HostServiceInstances.Entry(instance).Property(x => x.Uptime).IsModified = true;
                    _dbcontext.HostServiceInstances.Entry(instance).Property(x => x.UpdatedAt).IsModified = true;
                }
                // One timestamp is shared by all touched hosts, while each instance reads the
                // clock separately.
                var now = _dateTimeProvider.UtcNow;
                // A host gets a new UpdatedAt only when at least one of its instances changed
                // configured status. A stop on instances that are already inactive leaves host
                // timestamps alone.
                foreach (var host in dbHosts.Where(h => h.ServicesInstances.Any(i => instanceIdsWhoseConfiguredStatusChanges.Contains(i.Id))))
                {
                    host.UpdatedAt = now;
                    _dbcontext.Entry(host).Property(x => x.UpdatedAt).IsModified = true;
                }
                await _dbcontext.SaveChangesAsync();

                _logger.LogDebug("Exiting DoHostsServicesInstancesActionAsync successfully");

                // A partial run is reported as success with warnings. Skipped hosts are added to
                // the playbook's host status list, or to a new empty list when the playbook
                // returned no data.
                if (pendingHosts.Count > 0)
                {
                    var partialOutput = ansibleOutput.Data ?? new ClusterTaskOutputDto { HostsStatus = new List<ClusterHostStatus>() };
                    partialOutput.HostsStatus.AddRange(pendingHosts.Select(SkippedForPendingConfiguration));
                    return ServiceResponse<ClusterTaskOutputDto>.SucceedWithWarnings(
                        DescribeHostsSkippedForPendingConfiguration(pendingHosts), partialOutput);
                }
                return ServiceResponse<ClusterTaskOutputDto>.Succeed(ansibleOutput.Data);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in DoHostsServicesInstancesActionAsync: {Message}", ex.Message);
                // The full exception text, including the stack trace, goes only to the debug log.
                // The error response carries just the message.
                _logger.LogDebug($"{ex.ToString()}");
                return ServiceResponse<ClusterTaskOutputDto>.Fail(ResponseStatus.BackendError,
                    $"Unexpected error encountered while performing {action} action on service instances: {ex.Message}");
            }
        }

        /// <summary>
        /// Determines the system service name for a Suricata instance.
        /// For Existing clusters without ConfigurationManagement capability,
        /// uses the ServiceName field from discovery if available.
        /// </summary>
        private static string ResolveSuricataServiceName(HostServiceInstance instance, string instanceName, Cluster cluster)
        {
            // A null Capabilities object or ConfigurationManagement flag counts as disabled. The
            // discovered name is used only when it is not blank.
            if (cluster.DeploymentType == DeploymentType.Existing)
            {
                bool? configMgmt = cluster.Capabilities?.ConfigurationManagement;
                if ((!configMgmt.HasValue || configMgmt.Value == false) && !string.IsNullOrWhiteSpace(instance.ServiceName))
                    return instance.ServiceName;
            }
            // Otherwise the name is built from the instance name. For example, "eth0" gives
            // "suricata-instance-eth0.service".
            return $"suricata-instance-{instanceName}.service";
        }
    }
}
