/*
 * Runs a start or stop action for chosen services on chosen hosts of one cluster. It loads the
 * cluster with its configuration groups, hosts and service instances, and checks that every
 * requested host belongs to that cluster. It then gets per-host settings from the configuration
 * group service and hands the cluster, hosts, services and settings to the Ansible playbook
 * service. After a successful run, it records the new state of Suricata IDS service instances in
 * the database.
 */
using BrameRix.Data;
using BrameRix.Dtos.ClusterDtos;
using BrameRix.Dtos.HostDtos;
using BrameRix.Dtos.SensorDtos;
using BrameRix.Helpers;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using BrameRix.Models.QueriesPaginationBase;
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
        /// Returns the playbook output on success; every failure comes back as an unsuccessful
        /// ServiceResponse instead of an exception, because the catch block converts anything
        /// thrown.
        /// </summary>
        public async Task<ServiceResponse<ClusterTaskOutputDto>> DoHostsServicesActionAsync(long clusterId, string action, StartHostsServicesInputDto input)
        {
            try
            {
                _logger.LogDebug("Running DoHostsServicesActionAsync with clusterId: {ClusterId} action: {Action}, input: {Input}", clusterId, action, Utils.GetDtoAsString(input));

                // check cluster availability && fetch it's details
                var cluster = await _dbcontext.Clusters
                            .Include(c => c.ConfGroups)
                            .ThenInclude(cg => cg.Hosts)
                            .ThenInclude(h => h.ServicesInstances)
                            .FirstOrDefaultAsync(c => c.Id == clusterId);

                # region validations
                if (cluster == null)
                {
                    _logger.LogError("Cluster with id: {ClusterId} not found", clusterId);
                    return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.NotFound, "Cluster not found.");
                }

                // check cluster has hosts
                var allHosts = cluster.ConfGroups.SelectMany(cg => cg.Hosts)?.ToList();
                // A cluster whose configuration groups hold no hosts is rejected as NotFound
                // before the input is even looked at.
                if (allHosts == null || allHosts.Count == 0)
                {
                    _logger.LogError("Cluster with id: {ClusterId} has no hosts", clusterId);
                    return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.NotFound, $"Cluster with id: {clusterId} has no hosts");
                }

                // make sure provided hosts do already exist in the system && they belong to the same cluster
                _logger.LogDebug("making sure provided hosts do already exist in the system && they belong to the same cluster");
                // Host matching compares FQDN strings exactly, so case differences count. For
                // example, input [a, d] against cluster hosts [a, b, c] fails on d. An empty input
                // host list passes this loop and leaves hostsList empty.
                List<string> inputFQDNs = input.Hosts.Select(h => (h.FQDN)).ToList();
                List<string> existingFQDNs = allHosts.Select(h => h.FQDN).ToList();
                foreach (var fqdn in inputFQDNs)
                    if (!existingFQDNs.Contains(fqdn))
                    {
                        _logger.LogError("Hosts not found in the provided cluster");
                        return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.NotFound, $"Host(s) not found in the provided cluster.");
                    }
                #endregion

                // This keeps the cluster's own Host entities, not the input DTOs, so the playbook
                // and the later state update work on tracked objects that carry their
                // ServicesInstances.
                var hostsList = allHosts.Where(h => inputFQDNs.Contains(h.FQDN)).ToList();

                // get host specific settings as Json Object (the {key: value} object to be used while running the playbook)
                _logger.LogDebug("getting host specific settings");
                // The settings object returned in Data is passed unchanged to whichever playbook
                // call runs below.
                var hostsSettingsRes = _confGroupService.GetHostSpecificSettingsAsJson(hostsList);
                if (!hostsSettingsRes.Success)
                {
                    _logger.LogError(hostsSettingsRes.Description);
                    return new ServiceResponse<ClusterTaskOutputDto>(false, hostsSettingsRes.StatusCode, "failed to get host specific settings: " + hostsSettingsRes.Description);
                }

                // Service names match without regard to case, so an input of "SURICATA" selects a
                // target software named "Suricata". Names that match nothing are dropped silently
                // instead of being reported.
                var services = cluster.TargetSoftwares.Where(ts => input.Services.Select(s => s.ToLower()).Contains(ts.Name.ToLower())).ToList();

                ServiceResponse<ClusterTaskOutputDto> ansibleOutput;

                // The action is checked only here, after the database load and the settings
                // lookup. An unknown action therefore still costs those steps before BackendError
                // is returned.
                if (action == "start") // Start Action
                {
                    _logger.LogDebug("running playbook to start services: {ServicesNames} on hosts: {Fqdns} in cluster: {ClusterName}",
                        string.Join(", ", services.Select(x => x.Name)),
                        string.Join(", ", hostsList.Select(x => x.FQDN)),
                        cluster.Name
                    );
                    ansibleOutput = await _ansiblePlaybookService.StartHostsServicesAsync(cluster, hostsList, services, hostsSettingsRes.Data);

                }
                else if (action == "stop") // Stop Action
                {
                    _logger.LogDebug("running playbook to stop services: {ServicesNames} on hosts: {Fqdns} in cluster: {ClusterName}",
                        string.Join(", ", services.Select(x => x.Name)),
                        string.Join(", ", hostsList.Select(x => x.FQDN)),
                        cluster.Name
                    );
                    ansibleOutput = await _ansiblePlaybookService.StopHostsServicesAsync(cluster, hostsList, services, hostsSettingsRes.Data);
                }
                else
                {
                    _logger.LogError("Unknown service action: {Action}", action);
                    return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BackendError, "Unknown service action" + action);
                }

                // A failed playbook run returns before any database change, so stored service
                // states are updated only after a successful run.
                if (!ansibleOutput.Success)
                {
                    _logger.LogDebug("Failed to run task on Hosts: {Description}", ansibleOutput.Description);
                    return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BackendError, ansibleOutput.Description);
                }

                // update hosts' services instances state accordingly (if targetSoftware type is Ids, update the state of created Sensors on hosts with the same values)
                if (services.Any(s => s.Type == SoftwareType.IDS && s.Name.ToLower() == "Suricata".ToLower()))
                {
                    // This collects Suricata IDS instances on the selected hosts only. Hosts
                    // outside the input keep their stored state even if they run the same
                    // software.
                    var ids = hostsList.SelectMany(h => h.ServicesInstances).Where(s => s.TargetSoftwareType == SoftwareType.IDS).Where(s => s.TargetSoftwareName.ToLower() == "Suricata".ToLower()).ToList();

                    ids.ForEach(i =>
                    {
                        // Attach makes sure the instance is tracked by the context, so the status
                        // changes below are picked up by SaveChangesAsync.
                        _dbcontext.Attach(i);

                        // Start and stop both reset Uptime to the current UTC time. Only the
                        // status strings differ: "active" or "inactive".
                        if (action == "start")
                        {
                            i.ActualServiceStatus = "active";
                            i.ConfiguredServiceStatus = "active";
                            i.Uptime = _dateTimeProvider.UtcNow;
                            i.UpdatedAt = _dateTimeProvider.UtcNow;
                        }
                        else if (action == "stop")
                        {
                            i.ActualServiceStatus = "inactive";
                            i.ConfiguredServiceStatus = "inactive";
                            i.Uptime = _dateTimeProvider.UtcNow;
                            i.UpdatedAt = _dateTimeProvider.UtcNow;
                        }
                        else throw new ArgumentException("Unknown action value: " + action);
                    });

                    // If saving throws, the catch block returns a generic error even though the
                    // playbook has already changed the hosts. The stored state can then differ
                    // from the real one.
                    await _dbcontext.SaveChangesAsync();
                }


                _logger.LogDebug("Exiting DoHostsServicesActionAsync successfully.");
                // On success the caller gets the playbook's ClusterTaskOutputDto unchanged.
                return new ServiceResponse<ClusterTaskOutputDto>(true, ResponseStatus.Ok, ansibleOutput.Data);
            }
            catch (Exception e)
            {
                // The full exception is logged, but the caller only gets a fixed message, so
                // internal details stay out of the response.
                _logger.LogError(e, "Error in DoHostsServicesActionAsync: {Msg}", e.Message);
                _logger.LogDebug(e.ToString());
                return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BackendError, "Unexpected error encountered while running service action on Host(s).");
            }
        }

    }
}
