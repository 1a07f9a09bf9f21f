/*
 * Starts or stops selected services on selected hosts of one cluster by running one automation
 * playbook per service, then records the new Suricata status in the database. The request is
 * validated first: the action, the cluster, the cluster's service-control capability and whether
 * every requested host belongs to the cluster. Hosts awaiting a configuration update are removed
 * from the run and later appended to the result as skipped. Host-specific settings are built once
 * for the remaining hosts and reused by every playbook call. Any exception is turned into a
 * generic backend failure.
 */
using BrameRix.Data;
using BrameRix.Dtos.ClusterDtos;
using BrameRix.Dtos.HostDtos;
using BrameRix.Helpers;
using BrameRix.Infrastructure.Extensions;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using BrameRix.Services.AnsiblePlaybookService;
using BrameRix.Services.ConfGroupService;
using BrameRix.Services.Interfaces;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace BrameRix.Services.ClusterService
{
    public partial class ClusterService : IClusterService
    {
        /// <summary>
        /// Returns the output of the last service whose playbook succeeded, or a failure from the
        /// first check or playbook that fails; earlier services in the loop have already been acted
        /// on and saved by then.
        /// </summary>
        public async Task<ServiceResponse<ClusterTaskOutputDto>> DoHostsServicesActionAsync(long clusterId, string action, StartHostsServicesInputDto input)
        {
            try
            {
                _logger.LogDebug("Running DoHostsServicesActionAsync with clusterId: {ClusterId} action: {Action}, input: {Input}", clusterId, action, Utils.GetDtoAsString(input));
                // Only the two known action constants pass; anything else is treated as a backend
                // error rather than a bad request.
                if (action != SuricataInstancesStartAction && action != SuricataInstancesStopAction)
                {
                    _logger.LogError("Unknown service action: {Action}", action);
                    return ServiceResponse<ClusterTaskOutputDto>.Fail(ResponseStatus.BackendError, $"Unknown service action: {action}");
                }

                // Hosts and their service instances are loaded with the cluster because the status
                // update below walks host.ServicesInstances.
                var cluster = await _dbcontext.Clusters
                    .Where(c => c.Id == clusterId)
                    .Include(c => c.ConfGroups)
                        .ThenInclude(cg => cg.Hosts)
                            .ThenInclude(h => h.ServicesInstances)
                    .FirstOrDefaultAsync();
                // An unknown cluster id returns NotFound before any host checks run.
                if (cluster == null)
                {
                    _logger.LogError("Cluster with id: {ClusterId} not found", clusterId);
                    return ServiceResponse<ClusterTaskOutputDto>.Fail(ResponseStatus.NotFound, "Cluster not found.");
                }

                // services control can only start, stop or restart services if its capability ServiceControl is set to true
                if (cluster.DeploymentType == DeploymentType.Existing &&
                    cluster.Capabilities?.ServiceControl != true)
                {
                    _logger.LogDebug("Service control is not enabled for Existing cluster {ClusterId}. Cannot {Action} services.", clusterId, action);
                    return ServiceResponse<ClusterTaskOutputDto>.Fail(ResponseStatus.BadRequest, "Service control is not enabled for this cluster. Please enable the Service Control capability in cluster settings to start, stop, or restart services.");
                }
                // Collects hosts from all configuration groups of the cluster; a cluster whose
                // groups hold no hosts is reported as NotFound.
                var hostsList = cluster.ConfGroups.SelectMany(cg => cg.Hosts)?.ToList();
                if (hostsList == null || hostsList.Count == 0)
                {
                    _logger.LogError("Cluster with id: {ClusterId} has no hosts", clusterId);
                    return ServiceResponse<ClusterTaskOutputDto>.Fail(ResponseStatus.NotFound, $"Cluster with id: {clusterId} has no hosts");
                }

                // making sure provided hosts do already exist in the system && they belong to the same cluster
                _logger.LogDebug("making sure provided hosts do already exist in the system && they belong to the same cluster");
                var inputFQDNs = input.Hosts.Select(h => h.FQDN).ToList();
                List<string> hostsListFQDNs = hostsList.Select(h => h.FQDN).ToList();

                // A single unknown FQDN fails the whole request, so no host is acted on when any
                // one of them is wrong; duplicate FQDNs in the input pass.
                foreach (var fqdn in inputFQDNs)
                {
                    if (!hostsListFQDNs.Contains(fqdn))
                    {
                        _logger.LogError("Hosts not found in the provided cluster");
                        return ServiceResponse<ClusterTaskOutputDto>.Fail(ResponseStatus.NotFound, "Host(s) not found in the provided cluster.");
                    }
                }

                // Keeps only the cluster's own host entities, so later updates act on the tracked
                // instances loaded above.
                var hostsListFiltered = hostsList.Where(h => inputFQDNs.Contains(h.FQDN)).ToList();

                // hosts with a pending configuration update are skipped; if all are pending the action is refused
                var pendingHosts = HostsWithPendingConfiguration(hostsListFiltered);
                // Refusal happens only when every targeted host is pending: with 3 targeted and 3
                // pending the call fails, with 3 targeted and 1 pending it goes on with 2. The
                // Count > 0 test keeps an empty target list from counting as all pending.
                if (pendingHosts.Count > 0 && pendingHosts.Count == hostsListFiltered.Count)
                {
                    _logger.LogDebug("Refusing to {Action} services: every targeted host needs a configuration update ({Fqdns})",
                        action, string.Join(", ", pendingHosts.Select(h => h.FQDN)));
                    return ServiceResponse<ClusterTaskOutputDto>.Fail(
                        ResponseStatus.BadRequest,
                        DescribePendingConfigurationRefusal($"{action} services", pendingHosts));
                }
                // Removes the pending hosts, so playbooks and status updates never touch them.
                hostsListFiltered = hostsListFiltered.Except(pendingHosts).ToList();

                // getting host specific settings
                _logger.LogDebug("getting host specific settings");
                // Computed once for the remaining hosts and passed unchanged to every playbook run
                // in the loop below.
                var hostSpecificSettingsJson = _confGroupService.GetHostSpecificSettingsAsJson(hostsListFiltered);
                if (!hostSpecificSettingsJson.Success)
                {
                    _logger.LogError(hostSpecificSettingsJson.ErrorSummary);
                    return ServiceResponse<ClusterTaskOutputDto>.Fail(hostSpecificSettingsJson.StatusCode, $"failed to get host specific settings: {hostSpecificSettingsJson.ErrorSummary}");
                }

                // running playbook to start or stop host services
                var stringSet = new HashSet<string>(input.Services.Select(s => s.ToLower()));
                // Names are compared case-insensitively; requested names absent from the cluster's
                // TargetSoftwares are silently ignored, and the run order follows the cluster's
                // list, not the input.
                var selectedServices = cluster.TargetSoftwares.Where(ts => stringSet.Contains(ts.Name.ToLower())).ToList();

                // Stays null when no service matched, which then becomes the Succeed payload or is
                // replaced by an empty DTO for skipped hosts.
                ClusterTaskOutputDto? lastSuccessfulOutput = null;
                foreach (var service in selectedServices)
                {
                    // Each playbook gets a single service, so a failure names the exact service
                    // that failed.
                    var selected = new List<TargetSoftware> { service };
                    _logger.LogDebug("running playbook to {Action} service: {ServiceName} on hosts: {Fqdns} in cluster: {ClusterName}",
                        action, service.Name, string.Join(", ", hostsListFiltered.Select(x => x.FQDN)), cluster.Name);
                    ServiceResponse<ClusterTaskOutputDto> playbookOutput;
                    if (action == SuricataInstancesStartAction)
                    {
                        playbookOutput = await _ansiblePlaybookService.StartHostsServicesAsync(cluster, hostsListFiltered, selected, hostSpecificSettingsJson.Data);
                    }
                    else
                    {
                        playbookOutput = await _ansiblePlaybookService.StopHostsServicesAsync(cluster, hostsListFiltered, selected, hostSpecificSettingsJson.Data);
                    }

                    // Returns at the first failing service; services earlier in the loop keep
                    // their new state and saved status.
                    if (!playbookOutput.Success)
                    {
                        _logger.LogDebug("Failed to {Action} service {ServiceName} on Hosts: {Description}", action, service.Name, playbookOutput.ErrorSummary ?? playbookOutput.StructuredErrors.ToShortSummary());
                        return playbookOutput.ToFailedAnsibleOperationResponse($"Failed to {action} {service.Name} service on hosts");
                    }
                    // Only the latest output is kept; outputs of earlier services are overwritten.
                    lastSuccessfulOutput = playbookOutput.Data;

                    // update the service instances' statuses in DB
                    if (service.Type == SoftwareType.IDS && service.Name.Equals("Suricata", StringComparison.OrdinalIgnoreCase))
                    {
                        // The configured and actual statuses are both set to the same value,
                        // because the playbook has just applied the action.
                        string newStatus = action == SuricataInstancesStartAction ? "active" : "inactive";
                        var instancesList = hostsListFiltered
                            .SelectMany(h => h.ServicesInstances)
                            .Where(s => s.TargetSoftwareType == SoftwareType.IDS)
                            .Where(s => s.TargetSoftwareName.Equals("Suricata", StringComparison.OrdinalIgnoreCase))
                            .ToList();

                        // Evaluated before the instances are changed below; after the change no
                        // configured status would differ from newStatus, so no host would be
                        // picked.
                        var hostsToUpdate = hostsListFiltered.Where(h => h.ServicesInstances.Any(s => instancesList.Contains(s) && s.ConfiguredServiceStatus != newStatus)).ToList();

                        instancesList.ForEach(i =>
                        {
                            _dbcontext.Attach(i);
                            i.ActualServiceStatus = newStatus;
                            i.ConfiguredServiceStatus = newStatus;
                            // Uptime is stamped on stop as well as on start.
                            i.Uptime = _dateTimeProvider.UtcNow;
                            i.UpdatedAt = _dateTimeProvider.UtcNow;
                        });

                        // A single timestamp is used, so every updated host gets the same
                        // UpdatedAt.
                        var now = _dateTimeProvider.UtcNow;
                        foreach (var host in hostsToUpdate)
                        {
                            host.UpdatedAt = now;
                            // Marks only UpdatedAt as changed, so saving writes just that column
                            // for these hosts.
                            _dbcontext.Entry(host).Property(x => x.UpdatedAt).IsModified = true;
                        }
                        // Saved per service, so a later playbook failure does not undo this
                        // update.
                        await _dbcontext.SaveChangesAsync();
                    }
                }

                _logger.LogDebug("Exiting DoHostsServicesActionAsync successfully.");
                if (pendingHosts.Count > 0)
                {
                    // the hosts with a pending configuration update are reported as skipped
                    var output = lastSuccessfulOutput ?? new ClusterTaskOutputDto { HostsStatus = new List<ClusterHostStatus>() };
                    // Skipped hosts are appended to whatever host statuses the last playbook
                    // reported, and a warning response names them.
                    output.HostsStatus.AddRange(pendingHosts.Select(SkippedForPendingConfiguration));
                    return ServiceResponse<ClusterTaskOutputDto>.SucceedWithWarnings(
                        DescribeHostsSkippedForPendingConfiguration(pendingHosts), output);
                }
                return ServiceResponse<ClusterTaskOutputDto>.Succeed(lastSuccessfulOutput);
            }
            catch (Exception e)
            {
                // Every exception becomes the same BackendError message; the full exception text
                // goes only to the debug log.
                _logger.LogError(e, "Error in DoHostsServicesActionAsync: {Msg}", e.Message);
                _logger.LogDebug(e.ToString());
                return ServiceResponse<ClusterTaskOutputDto>.Fail(ResponseStatus.BackendError, "Unexpected error encountered while running service action on Host(s).");
            }
        }
    }
}
