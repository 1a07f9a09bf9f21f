/*
 * Records changes to hosts' monitored interfaces and pushes configuration files to the hosts of
 * one cluster through the playbook service. Both methods load the cluster with its config groups
 * and their hosts. If any requested FQDN is not a host of that cluster, they reject the whole
 * request with NotFound. ChangeHostsMonitoredInterfacesAsync only stores new interface lists and
 * sets NeedsConfigUpdate, while UpdateHostsConfigAsync builds settings per config group from
 * stored host data, runs the playbook and clears that flag for hosts reported successful.
 * Exceptions are caught and turned into a BackendError response with a generic message.
 */
using BrameRix.Data;
using BrameRix.Dtos.ClusterDtos;
using BrameRix.Dtos.HostDtos;
using BrameRix.Helpers;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using BrameRix.Services.Interfaces;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace BrameRix.Services
{
    public partial class ClusterService : IClusterService
    {
        /// <summary>
        /// Update config files of hosts in a cluster.
        /// </summary>
        /// <param name="clusterId"></param>
        /// <param name="input"></param>
        /// <returns>task execution output</returns>
        public async Task<ServiceResponse<ClusterTaskOutputDto>> UpdateHostsConfigAsync(long clusterId, UpdateHostsConfigDto input)
        {
            try
            {
                _logger.LogDebug("Running UpdateHostsConfigAsync with clusterId: {Id} with input: {Input}", clusterId, Utils.GetDtoAsString(input, 500));

                // Config groups and hosts are loaded eagerly because the checks, the grouping by
                // h.ConfGroup and the later flag updates all work on these in-memory entities
                // instead of issuing further queries.
                var cluster = await _dbcontext.Clusters
                    .Where(c => c.Id == clusterId)
                    .Include(c => c.ConfGroups)
                    .ThenInclude(cg => cg.Hosts).FirstOrDefaultAsync();
                if (cluster is null)
                {
                    _logger.LogError("Cluster with id: {Id} not found", clusterId);
                    return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.NotFound, "Cluster was not found.");
                }
                // FQDN matching here and below uses ordinary string equality, so "Node1.lan" and
                // "node1.lan" count as different hosts.
                List<string> inputFQDNs = input.Hosts.Select(h => h.FQDN).ToList();


                #region checks
                _logger.LogDebug("making sure provided hosts do already exist in the system && they belong to the same cluster");
                // dbHosts holds the cluster's entities for the requested FQDNs, and the loop
                // returns at the first input FQDN without a match, before any playbook runs or any
                // database write happens.
                var dbHosts = cluster.ConfGroups.SelectMany(cg => cg.Hosts).Where(h => inputFQDNs.Contains(h.FQDN)).ToList();
                foreach (var inputHost in input.Hosts)
                {
                    var dbHost = dbHosts.FirstOrDefault(h => h.FQDN == inputHost.FQDN);
                    if (dbHost is null)
                    {
                        _logger.LogError("Host {FQND} not found in Cluster {Name}.", inputHost.FQDN, cluster.Name);
                        return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.NotFound, $"Host {inputHost.FQDN} not found in Cluster {cluster.Name}.");
                    }
                }
                #endregion checks

                // HostsStatus receives entries only in the two failure branches below, so on full
                // success the returned output carries no per-host entries.
                ClusterTaskOutputDto output = new ClusterTaskOutputDto()
                {
                    HostsStatus = new()
                };


                // getting list of config groups to work on (we can use distinct because they are already loaded in dbHosts)
                _logger.LogDebug("running playbook one config group per time since their settings can differ differs.");
                // Tracked entities of the same group are one instance, so Distinct removes repeats
                // by reference, and ordering by Id makes groups run in a fixed order. For example,
                // hosts a and c in group 1 and b in group 2 give two playbook runs, first for a
                // and c, then for b.
                foreach (var configGroup in dbHosts.Select(h => h.ConfGroup).Distinct().OrderBy(cg => cg.Id).ToList())
                {
                    #region get hosts in this config group that will be updated
                    // The DTOs below are built from the stored ApiKey and InterfacesToMonitor, not
                    // from input.Hosts, so the settings reflect what is already in the database,
                    // such as interfaces saved by ChangeHostsMonitoredInterfacesAsync.
                    _logger.LogDebug("working on config group {Name}", configGroup.Name);
                    // List of HostInputDto objects is being used to store the hosts that need to be updated in the config group.
                    var cgHostsToUpdate = dbHosts
                        .Where(h => h.ConfGroup.Id == configGroup.Id)
                        .Select(h => new HostInputDto()
                        {
                            FQDN = h.FQDN,
                            ApiKey = h.ApiKey,
                            InterfacesToMonitor = h.InterfacesToMonitor.Select(i => new HostInterfaceInputDto() { Name = i.Name, IsMonitored = i.IsMonitored }).ToList()
                        }).ToList();
                    _logger.LogDebug("{HostsToUpdate} hosts needs to be updated in this config group: {Fqdns}", cgHostsToUpdate.Count, string.Join(", ", cgHostsToUpdate.Select(x => x.FQDN)));
                    #endregion get hosts in this config group that will be updated

                    // If fetching this group's settings fails, each of the group's requested hosts
                    // is marked failed with the service's description and the loop moves on, so
                    // other groups are still updated.
                    _logger.LogDebug("getting config group {Name} settings", configGroup.Name);
                    //getting latest complete configAttributes of the current configGroup with then updated host settings replacing the old ones
                    var confGroupCurrentSettings = await _confGroupService.GetConfGroupLatestInheritedConfAttributesWithHostSpecificSettingsAsync(configGroup.Id, cgHostsToUpdate, null);
                    if (!confGroupCurrentSettings.Success)
                    {
                        _logger.LogError("failed to get config group {Name} settings", configGroup.Name);
                        _logger.LogError(confGroupCurrentSettings.Description);
                        cgHostsToUpdate?.ForEach(h => output.HostsStatus.Add(new ClusterHostStatus() { Success = false, FQDN = h.FQDN, Description = confGroupCurrentSettings.Description }));
                        continue;
                    }
                    _logger.LogDebug("config group {Name} settings: {ConfAttrsWithHostSpecificSettingsJsonString}", configGroup.Name, confGroupCurrentSettings.Data.Item1);


                    // The playbook receives this group's host entities filtered by the requested
                    // FQDNs, which are the same hosts as cgHostsToUpdate, together with Item1 of
                    // the settings result, the value the log line above prints.
                    _logger.LogDebug("running playbook to update hosts config");
                    // run playbook
                    ServiceResponse<ClusterTaskOutputDto> ansibleOutput = await _ansiblePlaybookService.UpdateHostsConfigAsync(cluster, configGroup.Hosts.Where(h => inputFQDNs.Contains(h.FQDN)).ToList(), confGroupCurrentSettings.Data.Item1);
                    if (!ansibleOutput.Success)
                    {
                        _logger.LogError("Failed to update hosts configurations files.");
                        // Each host's description joins the overall error with that host's own
                        // entry from the playbook output when one exists; with no such entry the
                        // text ends in ", ", e.g. "error, ".
                        cgHostsToUpdate.ForEach(h =>
                        {
                            _logger.LogError("{Description}, {HostDescription}", ansibleOutput.Description, ansibleOutput.Data?.HostsStatus?.Find(x => x.FQDN == h.FQDN)?.Description);
                            output.HostsStatus.Add(new ClusterHostStatus() { Success = false, FQDN = h.FQDN, Description = ansibleOutput.Description + ", " + ansibleOutput.Data?.HostsStatus?.Find(x => x.FQDN == h.FQDN)?.Description });
                        });
                        continue;
                    }

                    // Only hosts that the playbook output lists as successful get
                    // NeedsConfigUpdate cleared; any other requested host keeps the flag set.
                    _logger.LogDebug("clearing need-to-be-updated flag from successful hosts");
                    // now success is equal to ansibleOutput.Success
                    // thus we can update hosts db entry to reflect successfull confgiuration
                    foreach (var successfullHost in ansibleOutput.Data?.GetSuccessfulHosts()!)
                    {
                        _logger.LogDebug("clearing need-to-be-updated flag host: {FQDN}", successfullHost.FQDN);
                        // The host is looked up by FQDN in the already-loaded cluster graph
                        // instead of being queried again.
                        var host = cluster.ConfGroups.SelectMany(cg => cg.Hosts).FirstOrDefault(h => h.FQDN == successfullHost.FQDN);
                        _dbcontext.Attach(host);
                        host!.NeedsConfigUpdate = false;
                        // Marking only NeedsConfigUpdate as modified limits the update to that
                        // column.
                        _dbcontext.Entry(host).Property(x => x.NeedsConfigUpdate).IsModified = true;
                        // SaveChangesAsync runs once per successful host, so each cleared flag is
                        // persisted at once. If b's group later fails after a and c succeeded, the
                        // response is BackendError but a and c already no longer need an update.
                        await _dbcontext.SaveChangesAsync();
                    }

                }
                // An empty input.Hosts runs no group and adds no status entries.
                _logger.LogDebug("{Count} hosts failed", output.GetFailedHosts().Count);
                // Any failed host makes the whole call report BackendError, but the output is
                // still returned so callers see which FQDNs failed and why, joined as "fqdn:
                // description" pairs.
                if (output.GetFailedHosts().Count > 0)
                {
                    _logger.LogError("failed to update config of hosts: {FQDNs}", string.Join(", ", output.GetFailedHosts().Select(x => x.FQDN + ": " + x.Description)));
                    return new ServiceResponse<ClusterTaskOutputDto>(
                        false,
                        ResponseStatus.BackendError,
                        "failed to update config of hosts: " + string.Join(",", output.GetFailedHosts().Select(x => x.FQDN + ": " + x.Description)),
                        output);
                }

                _logger.LogDebug("Exiting UpdateHostsConfigAsync successfully.");
                return new ServiceResponse<ClusterTaskOutputDto>(true, ResponseStatus.Ok, output);
            }
            catch (Exception ex)
            {
                // The exception is logged in full, while the caller only gets a generic message.
                _logger.LogError(ex, "Error in UpdateHostsConfigAsync: {Message}", ex.Message);
                _logger.LogDebug(ex.ToString());
                return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BackendError, "Unexpected error encountered while updating hosts config.");
            }
        }

        /// <summary>
        /// Change monitored interfaces of hosts in a cluster.
        /// </summary>
        /// <param name="clusterId"></param>
        /// <param name="input"></param>
        /// <returns></returns>
        public async Task<ServiceResponse<bool>> ChangeHostsMonitoredInterfacesAsync(long clusterId, ChangeHostsMonitoredInterfacesInputDto input)
        {
            try
            {
                _logger.LogDebug("Running ChangeHostsMonitoredInterfacesAsync with clusterId: {ClusterId} with hosts: {Fqdns}", clusterId, Utils.GetDtoAsString(input, 500));

                // Loading and validation match UpdateHostsConfigAsync, so a single unknown FQDN
                // rejects the request before any host is changed.
                var cs = await _dbcontext.Clusters
                    .Where(c => c.Id == clusterId)
                    .Include(c => c.ConfGroups)
                    .ThenInclude(cg => cg.Hosts).FirstOrDefaultAsync();
                if (cs is null)
                {
                    _logger.LogError("Cluster with id: {Id} not found", clusterId);
                    return new ServiceResponse<bool>(false, ResponseStatus.NotFound, "Cluster was not found.");
                }
                List<string> inputFQDNs = input.Hosts.Select(h => h.FQDN).ToList();

                _logger.LogDebug("making sure provided hosts do already exist in the system && they belong to the same cluster");
                var dbHosts = cs.ConfGroups.SelectMany(cg => cg.Hosts).Where(h => inputFQDNs.Contains(h.FQDN)).ToList();
                foreach (var inputHost in input.Hosts)
                {
                    var dbHost = dbHosts.FirstOrDefault(h => h.FQDN == inputHost.FQDN);
                    if (dbHost is null)
                    {
                        _logger.LogError("Host {FQDN} not found in Cluster {Name}.", inputHost.FQDN, cs.Name);
                        return new ServiceResponse<bool>(false, ResponseStatus.NotFound, $"Host {inputHost.FQDN} not found in Cluster {cs.Name}.");
                    }
                }

                _logger.LogDebug("Loop through each host and save the monitored interface changes.");
                // Changes are only staged on tracked entities inside this loop; nothing is written
                // until the single SaveChangesAsync after it.
                input.Hosts.ToList().ForEach(
                    inputHost =>
                    {
                        // The earlier check guarantees a match here. If an FQDN appears twice in
                        // the input, both entries resolve to the same entity, and the second
                        // compares against the list the first already assigned, so the last entry
                        // wins.
                        var dbHost = dbHosts.FirstOrDefault(h => h.FQDN == inputHost.FQDN);
                        List<HostInterface> inputHostInterfaces = inputHost.InterfacesToMonitor.Select(i => new BrameRix.Models.HostInterface() { Name = i.Name, IsMonitored = i.IsMonitored }).ToList();
                        // SequenceEqual compares element by element in order, so the same
                        // interfaces listed in a different order count as a change and mark the
                        // host for update.
                        if (!dbHost.InterfacesToMonitor.SequenceEqual(inputHostInterfaces))
                        {
                            _logger.LogDebug("host {FQDN} has his monitored interfaces settings changed, saving changed in database...", inputHost.FQDN);
                            // update in db
                            dbHost.InterfacesToMonitor = inputHostInterfaces;
                            // This method runs no playbook. The flag set here is what
                            // UpdateHostsConfigAsync clears after a successful playbook run for
                            // the host.
                            dbHost.NeedsConfigUpdate = true;
                            _dbcontext.Entry(dbHost).Property(x => x.InterfacesToMonitor).IsModified = true;
                            _dbcontext.Entry(dbHost).Property(x => x.NeedsConfigUpdate).IsModified = true;
                            // no need to save here -> will be done in _dbcontext.SaveChangesAsync(); outside the loop
                        }
                        else
                            _logger.LogDebug("host {FQDN} monitored interfaces settings has not changed.", inputHost.FQDN);
                    }
                );
                // One SaveChangesAsync writes every changed host together. If no host changed,
                // nothing is modified and the method still reports success.
                await _dbcontext.SaveChangesAsync();

                _logger.LogDebug("Exiting ChangeHostsMonitoredInterfacesAsync successfully.");
                // No data value is passed, so the outcome is carried by Success and the status.
                return new ServiceResponse<bool>(true, ResponseStatus.Ok);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in ChangeHostsMonitoredInterfacesAsync: {Msg}", ex.Message);
                _logger.LogDebug(ex.ToString());
                return new ServiceResponse<bool>(false, ResponseStatus.BackendError, "Unexpected error encountered while updating hosts monitored interfaces.");
            }
        }


    }
}
