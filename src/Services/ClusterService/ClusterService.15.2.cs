/*
 * Runs a start, restart or stop action on a chosen set of service instances in one cluster and
 * records the new status in the database. The cluster is loaded once, with its configuration
 * groups, hosts and instances, and every check and lookup after that works on this in-memory
 * graph. The requested instances must all exist in the cluster and share one software type and
 * name. A per-host map of instance names and the host-specific settings are then built and handed
 * to the playbook service. The database is updated only when the playbook succeeds.
 */
using System.ComponentModel;
using BrameRix.Dtos.ClusterDtos;
using BrameRix.Dtos.ConfigurationDto;
using BrameRix.Dtos.HostDtos;
using BrameRix.Helpers;
using BrameRix.Infrastructure.CustomExceptions;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using BrameRix.Database;
using BrameRix.Database.Migrations;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace BrameRix.Services.ClusterService;

public partial class ClusterService : IClusterService
{
    /// <summary>
    /// Returns NotFound when the cluster, hosts, instances or target software are missing,
    /// BadRequest when the instances are of mixed software, and BackendError when the playbook
    /// fails or anything throws; on success the data is the playbook service's output.
    /// </summary>
    private async Task<ServiceResponse<ClusterTaskOutputDto>> DoHostsServicesInstancesActionAsync(
        long clusterId, string action, HostsServicesInstancesActionInputDto input)
    {
        _logger.LogDebug(
            "Running DoHostsServicesInstancesActionAsync with clusterId: {ClusterId}, action: {Action}, input: {Input}",
            clusterId, action, Utils.GetDtoAsString(input, 500));

        try
        {
            // The query is no-tracking, so the status assignments further down are not recorded by
            // change tracking; the save relies on marking each changed property by hand.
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
                return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.NotFound,
                    "Cluster not found.");
            }

            // Hosts are flattened from every configuration group, so all later lookups search
            // across the whole cluster rather than one group.
            var hosts = cluster.ConfGroups
                .SelectMany(cg => cg.Hosts)
                .ToList();
            if (hosts.Count == 0)
            {
                _logger.LogError("Cluster with id: {ClusterId} has no hosts", clusterId);
                return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.NotFound,
                    $"Cluster with id: {clusterId} has no hosts");
            }

            // Check that all instances are of same software type and name
            var inputInstanceIds = input.Instances.Select(i => i.Id).ToList();

            var foundInstances = hosts
                .SelectMany(h => h.ServicesInstances)
                .Select(si => si.Id)
                .ToList();

            // Except yields the distinct input IDs that no host holds, e.g. input 5, 7, 9 against
            // found 5, 9 gives 7, which is reported in both the log and the response.
            var notFoundInstances = inputInstanceIds.Except(foundInstances).ToList();

            if (notFoundInstances.Count > 0)
            {
                _logger.LogError("Service instances with IDs {InstanceIds} not found in the provided cluster",
                    string.Join(", ", notFoundInstances));
                return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.NotFound,
                    $"Service instances with IDs {string.Join(", ", notFoundInstances)} not found in the provided cluster.");
            }

            // Once every ID has been found, this can be null only when the input list is empty.
            // Otherwise it is the first match in host order, not in input order, and it sets the
            // reference type and name.
            var firstInstance = hosts
                .SelectMany(h => h.ServicesInstances)
                .FirstOrDefault(si => inputInstanceIds.Contains(si.Id));

            if (firstInstance == null)
            {
                _logger.LogError("No service instances found in the provided cluster");
                return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.NotFound,
                    "No service instances found in the provided cluster.");
            }

            var firstInstanceSoftwareType = firstInstance.TargetSoftwareType;
            var firstInstanceSoftwareName = firstInstance.TargetSoftwareName;

            // Verify all other instances match
            foreach (var instanceId in inputInstanceIds)
            {
                // Type and name are compared exactly here, so instances whose names differ only by
                // letter case are rejected as a mismatch.
                var instance = hosts
                    .SelectMany(h => h.ServicesInstances)
                    .FirstOrDefault(si => si.Id == instanceId);

                if (instance == null ||
                    instance.TargetSoftwareType != firstInstanceSoftwareType ||
                    instance.TargetSoftwareName != firstInstanceSoftwareName)
                {
                    _logger.LogError(
                        "Service instance with ID {InstanceId} does not match the software type and name of the first instance",
                        instanceId);
                    return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BadRequest,
                        $"Service instance with ID {instanceId} does not match the software type and name of the first instance.");
                }
            }

            // Find the target software
            var targetSoftware = cluster.TargetSoftwares.FirstOrDefault(ts => ts.Name == firstInstanceSoftwareName);

            if (targetSoftware == null)
            {
                _logger.LogError("Target software {SoftwareName} not found in cluster configuration",
                    firstInstanceSoftwareName);
                return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.NotFound,
                    $"Target software {firstInstanceSoftwareName} not found in cluster configuration.");
            }

            // Only hosts that hold at least one requested instance take part in the settings
            // lookup and the playbook run.
            var hostsWithInputInstances = hosts
                .Where(h => h.ServicesInstances is { Count: > 0 })
                .Where(h => h.ServicesInstances.Any(si => inputInstanceIds.Contains(si.Id)))
                .ToList();

            // Keys are host FQDNs and values are the names of the requested instances on that
            // host, used to build the host-specific settings.
            var instancesWithHostName = new Dictionary<string, ICollection<string>>();

            foreach (var host in hostsWithInputInstances ?? new List<Host>())
            {
                if (!instancesWithHostName.ContainsKey(host.FQDN))
                {
                    instancesWithHostName[host.FQDN] = new List<string>();
                }

                // Only the requested instances on this host are named; the host's other instances
                // count only when working out positions.
                var serviceInstances = host.ServicesInstances?
                    .Where(si => inputInstanceIds.Contains(si.Id))
                    .ToList();

                foreach (var instance in serviceInstances ?? new List<HostServiceInstance>())
                {
                    // Sort instances of the same software by Id
                    var sortedInstances = host?.ServicesInstances?
                        .Where(si => si.TargetSoftwareType == instance.TargetSoftwareType)
                        .Where(si => si.TargetSoftwareName.ToLower() == instance.TargetSoftwareName.ToLower())
                        .OrderBy(si => si.Id)
                        .ToList();

                    var indexInSortedList = sortedInstances.IndexOf(instance);

                    // An unnamed instance takes its 1-based position among instances of the same
                    // software on its host. For example, with IDs 12, 4 and 9, requesting 9 sorts
                    // them as 4, 9, 12 and gives the name "2".
                    var name = string.IsNullOrWhiteSpace(instance.Name)
                        ? (indexInSortedList + 1).ToString()
                        : instance.Name;

                    // A name already listed for this host is not added again, so each host's list
                    // holds distinct names.
                    if (host != null && !instancesWithHostName[host.FQDN].Contains(name))
                    {
                        instancesWithHostName[host.FQDN].Add(name);
                        _logger.LogDebug(
                            "Added instance {InstanceId} with name {InstanceName} (Service: {Service}, Index: {Index})",
                            instance.Id, name, instance.TargetSoftwareName, indexInSortedList + 1);
                    }
                    else
                    {
                        _logger.LogDebug(
                            "Instance {InstanceId} with name {InstanceName} (Service: {Service}, Index: {Index}) already exists in the map",
                            instance.Id, name, instance.TargetSoftwareName, indexInSortedList + 1);
                    }
                }
            }

            _logger.LogDebug("Getting host specific settings");
            // The settings come from the selected hosts and the name map; on success their JSON
            // data is passed straight to the playbook run.
            var hostSpecificSettingsResponse =
                _confGroupService.GetHostSpecificSettingsAsJson(hostsWithInputInstances, instancesWithHostName);

            if (!hostSpecificSettingsResponse.Success)
            {
                _logger.LogError(hostSpecificSettingsResponse.Description);
                // The settings service's own status code is passed through, with its description
                // added to the message.
                return new ServiceResponse<ClusterTaskOutputDto>(false, hostSpecificSettingsResponse.StatusCode,
                    $"Failed to get host specific settings: {hostSpecificSettingsResponse.Description}");
            }

            // Run the appropriate playbook based on the action
            _logger.LogDebug(
                "Running playbook to {Action} service instances on hosts in cluster: {ClusterName}",
                action, cluster.Name);

            // The playbook runs before any database change, so a failed run leaves every stored
            // status as it was.
            var actionResponse = await _ansiblePlaybookService.ManageHostsServicesInstancesAsync(
                cluster,
                hostsWithInputInstances,
                targetSoftware,
                action,
                hostSpecificSettingsResponse.Data);

            if (!actionResponse.Success)
            {
                _logger.LogDebug("Failed to {Action} service instances on hosts: {Description}",
                    action, actionResponse.Description);
                // Any playbook failure is reported as BackendError, whatever its cause, with the
                // playbook service's description.
                return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BackendError, actionResponse.Description);
            }

            // The same in-memory instance objects loaded at the start are modified and then saved.
            var instancesToUpdate = hosts
                .SelectMany(h => h.ServicesInstances)
                .Where(si => inputInstanceIds.Contains(si.Id))
                .ToList();

            foreach (var instance in instancesToUpdate)
            {
                // Action values are matched exactly and in lower case. Any other value throws,
                // which the catch below turns into BackendError, and by that point the playbook
                // has already run.
                if (action == "start" || action == "restart")
                {
                    instance.ActualServiceStatus = "active";
                    instance.ConfiguredServiceStatus = "active";
                    // Uptime is set to the current UTC time for both starting and stopping, and
                    // UpdatedAt is set to the same clock.
                    instance.Uptime = _dateTimeProvider.UtcNow;
                    instance.UpdatedAt = _dateTimeProvider.UtcNow;
                }
                else if (action == "stop")
                {
                    instance.ActualServiceStatus = "inactive";
                    instance.ConfiguredServiceStatus = "inactive";
                    instance.Uptime = _dateTimeProvider.UtcNow;
                    instance.UpdatedAt = _dateTimeProvider.UtcNow;
                }
                else
                {
                    throw new ArgumentException($"Unknown action value: {action}");
                }
                // These four columns are flagged as modified on each instance entry so the save
                // writes them even though the entity came from a no-tracking query.
                _dbcontext.HostServiceInstances.Entry(instance).Property(x => x.ActualServiceStatus).IsModified = true;
                _dbcontext.HostServiceInstances.Entry(instance).Property(x => x.ConfiguredServiceStatus).IsModified = true;
                _dbcontext.HostServiceInstances.Entry(instance).Property(x => x.Uptime).IsModified = true;
                _dbcontext.HostServiceInstances.Entry(instance).Property(x => x.UpdatedAt).IsModified = true;
            }

            // A single save writes the updates for all instances together.
            await _dbcontext.SaveChangesAsync();

            _logger.LogDebug("Exiting DoHostsServicesInstancesActionAsync successfully");
            // The playbook service's output is returned as the result data.
            return new ServiceResponse<ClusterTaskOutputDto>(true, ResponseStatus.Ok, actionResponse.Data);
        }
        catch (Exception e)
        {
            // Every exception, including the unknown-action error, is logged with its message and
            // full text and returned as BackendError naming the action.
            _logger.LogError(e, "Error in DoHostsServicesInstancesActionAsync: {Message}", e.Message);
            _logger.LogDebug(e.ToString());
            return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BackendError,
                $"Unexpected error encountered while performing {action} action on service instances: {e.Message}");
        }
    }
}
