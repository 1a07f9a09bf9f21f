/*
 * Updates configuration on chosen hosts of one cluster. It loads the cluster with its config
 * groups, hosts and service instances, and stops if any requested FQDN is not a host of that
 * cluster. It then works through the hosts one config group at a time: it fetches the group's
 * inherited settings together with host-specific settings, runs the playbook for that group, and
 * clears NeedsConfigUpdate on the hosts the playbook reports as successful. A failing group only
 * marks its hosts as failed, and the next group still runs. The response is an error if any host
 * failed.
 */
using BrameRix.Data;
using BrameRix.Dtos.ClusterDtos;
using BrameRix.Dtos.HostDtos;
using BrameRix.Enums;
using BrameRix.Helpers;
using BrameRix.Infrastructure.Extensions.DtoMapping;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using BrameRix.Services.AnsiblePlaybookService;
using BrameRix.Services.ConfGroupService;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;

namespace BrameRix.Services.ClusterService;

public partial class ClusterService : IClusterService
{
    /// <summary>
    /// Takes a cluster id and a list of host FQDNs, and returns per-host failures in
    /// ClusterTaskOutputDto.HostsStatus.
    /// </summary>
    public async Task<ServiceResponse<ClusterTaskOutputDto>> UpdateHostsConfigAsync(long clusterId, UpdateHostsConfigDto input)
    {
        try
        {
            _logger.LogDebug("Running UpdateHostsConfigAsync with clusterId: {Id} with input: {Input}",
                clusterId, Utils.GetDtoAsString(input));

            // The includes go down to service instances because later steps need each host's
            // ConfGroup, ApiKey and ServicesInstances without further queries.
            var cluster = await _dbcontext.Clusters
                    .Where(c => c.Id == clusterId)
                    .Include(c => c.ConfGroups)!
                    .ThenInclude(cg => cg.Hosts)
                    .ThenInclude(h => h.ServicesInstances)
                    .FirstOrDefaultAsync();

            if (cluster == null)
            {
                _logger.LogError("Cluster with id: {Id} not found", clusterId);
                return new ServiceResponse<ClusterTaskOutputDto>(
                    success: false,
                    status: ResponseStatus.NotFound,
                    description: "Cluster was not found."
                );
            }

            var inputFQDNs = input.Hosts.Select(h => h.FQDN).ToList();

            _logger.LogDebug("making sure provided hosts do already exist in the system" +
                " && they belong to the same cluster");
            // Takes hosts from all config groups of the cluster, so hosts from several groups can
            // be updated in one call.
            var dbHosts = cluster.ConfGroups.SelectMany(cg => cg.Hosts).Where(h => inputFQDNs.Contains(h.FQDN)).ToList();
            // Checks the requested FQDNs one by one and returns NotFound on the first one missing.
            // An empty Hosts list passes, runs no groups and returns Ok with an empty status list.
            foreach (var inputFqdn in input.Hosts.Select(h => h.FQDN))
            {
                if (dbHosts.FirstOrDefault(h => h.FQDN == inputFqdn) == null)
                {
                    _logger.LogError("Host {FQND} not found in Cluster {Name}.", inputFqdn, cluster.Name);
                    return new ServiceResponse<ClusterTaskOutputDto>(
                        success: false,
                        status: ResponseStatus.NotFound,
                        description: $"Host {inputFqdn} not found in Cluster {cluster.Name}."
                    );
                }
            }

            var output = new ClusterTaskOutputDto()
            {
                HostsStatus = []
            };

            _logger.LogDebug("running playbook one config group per time since their settings can differ differs.");
            // Each group is processed once, in ascending Id order, so failures are recorded group
            // by group in that order.
            var configGroups = dbHosts.Select(h => h.ConfGroup).Distinct().OrderBy(cg => cg.Id).ToList();
            foreach (var configGroup in configGroups)
            {
                _logger.LogDebug("working on config group {Name}", configGroup.Name);

                // Builds input DTOs from the stored FQDN, ApiKey and service instances, so the
                // settings lookup can apply host-specific settings for exactly these hosts.
                var cgHostsToUpdate = dbHosts.Where(h => h.ConfGroup.Id == configGroup.Id).Select(
                    h => new HostInputDto
                    {
                        FQDN = h.FQDN,
                        ApiKey = h.ApiKey,
                        ServicesInstances = h.ServicesInstances.ToInputDto()
                    }).ToList();
                _logger.LogDebug("{HostsToUpdate} hosts needs to be updated in this config group: {Fqdns}",
                    cgHostsToUpdate.Count,
                    string.Join(", ", cgHostsToUpdate.Select(x => x.FQDN)));

                _logger.LogDebug("getting config group {Name} settings", configGroup.Name);
                var confGroupCurrentSettings = await
                    _confGroupService.GetConfGroupLatestInheritedConfAttributesWithHostSpecificSettingsAsync(
                        configId: configGroup.Id,
                        hosts: cgHostsToUpdate);

                if (!confGroupCurrentSettings.Success)
                {
                    _logger.LogError("failed to get config group {Name} settings", configGroup.Name);
                    _logger.LogError(confGroupCurrentSettings.Description!);
                    // If the settings cannot be fetched, every requested host in this group is
                    // marked failed with the lookup's description. The loop then moves on, so
                    // other groups are still attempted.
                    cgHostsToUpdate!.ForEach(h =>
                    output.HostsStatus!.Add(new ClusterHostStatus
                    {
                        Success = false,
                        FQDN = h.FQDN,
                        Description = confGroupCurrentSettings.Description
                    }));
                    continue;
                }

                _logger.LogDebug("config group {Name} settings: {ConfAttrsWithHostSpecificSettingsJsonString}",
                    configGroup.Name, confGroupCurrentSettings.Data.Item1);

                // One ConfiguredServiceStatus, taken from the first service instance of the first
                // requested host in the group, is used for the whole group's playbook. If that
                // host has no service instances, First throws and the catch block returns
                // BackendError.
                var configuredServiceStatus = configGroup.Hosts.First(h => inputFQDNs.Contains(h.FQDN)).ServicesInstances.First().ConfiguredServiceStatus;

                _logger.LogDebug("running playbook to update hosts config");
                // Passes the same requested hosts of this group that cgHostsToUpdate was built
                // from, along with the settings from Item1.
                var ansibleOutput = await _ansiblePlaybookService.UpdateHostsConfigAsync(
                    cluster,
                    configGroup.Hosts.Where(h => inputFQDNs.Contains(h.FQDN)).ToList(),
                    confGroupCurrentSettings.Data.Item1,
                    configuredServiceStatus);

                // On a failed run, no flags are cleared for this group, even for hosts the
                // playbook itself may have reported as successful.
                if (!ansibleOutput.Success)
                {
                    _logger.LogDebug("Failed to update hosts configurations files.");
                    cgHostsToUpdate.ForEach(h =>
                    {
                        _logger.LogDebug("{Description}, {HostDescription}", ansibleOutput.Description,
                        ansibleOutput.Data?.HostsStatus?.Find(x => x.FQDN == h.FQDN)?.Description);
                        var hostDescription = ansibleOutput.Data?.HostsStatus?.Find(x => x.FQDN == h.FQDN)?.Description;
                        var description = ansibleOutput.Description;
                        // Appends the host's own message only when it adds something. For example,
                        // "Playbook failed" plus "unreachable" becomes "Playbook failed,
                        // unreachable", but a host message already contained in the general one is
                        // not repeated.
                        if (!string.IsNullOrEmpty(hostDescription) && !ansibleOutput.Description.Contains(hostDescription))
                        {
                            description += ", " + hostDescription;
                        }

                        output.HostsStatus!.Add(new ClusterHostStatus
                        {
                            Success = false,
                            FQDN = h.FQDN,
                            Description = description
                        });
                    });
                    continue;
                }

                _logger.LogDebug("clearing need-to-be-updated flag from successful hosts");
                // Each successful host is saved separately. Only NeedsConfigUpdate is marked
                // modified, so the update writes that column alone, and hosts saved earlier keep
                // their cleared flag if a later save throws.
                foreach (ClusterHostStatus successfullHost in ansibleOutput.Data!.GetSuccessfulHosts())
                {
                    _logger.LogDebug("clearing need-to-be-updated flag host: {FQDN}", successfullHost.FQDN);
                    var dbHost = cluster.ConfGroups.SelectMany(cg => cg.Hosts)
                        .FirstOrDefault(h => h.FQDN == successfullHost.FQDN);
                    _dbcontext.Attach(dbHost!);
                    dbHost!.NeedsConfigUpdate = false;
                    _dbcontext.Entry(dbHost).Property(x => x.NeedsConfigUpdate).IsModified = true;
                    await _dbcontext.SaveChangesAsync();
                }
            }

            _logger.LogDebug("{Count} hosts failed", output.GetFailedHosts().Count);
            // Only the failure branches add entries to output, so a fully successful run returns
            // Ok with an empty HostsStatus list.
            if (output.GetFailedHosts().Count > 0)
            {
                _logger.LogDebug("failed to update config of hosts: {FQDNs}",
                    string.Join(", ", output.GetFailedHosts().Select(x => x.FQDN + ": " + x.Description)));
                // The failed hosts are joined as "fqdn: description" with "," between them, for
                // example "failed to update config of hosts: h1: x,h2: y". The partial output is
                // returned as data.
                return new ServiceResponse<ClusterTaskOutputDto>(
                    success: false,
                    status: ResponseStatus.BackendError,
                    description: "failed to update config of hosts: " +
                        string.Join(",", output.GetFailedHosts().Select(x => x.FQDN + ": " + x.Description)),
                    data: output
                );
            }

            _logger.LogDebug("Exiting UpdateHostsConfigAsync successfully.");
            return new ServiceResponse<ClusterTaskOutputDto>(
                success: true,
                status: ResponseStatus.Ok,
                data: output
            );
        }
        catch (Exception e)
        {
            // Any exception, including ones from the database or the called services, becomes a
            // BackendError response and is not rethrown.
            _logger.LogError(e, "Error in UpdateHostsConfigAsync: {Message}", e.Message);
            _logger.LogDebug(e.ToString());
            return new ServiceResponse<ClusterTaskOutputDto>(
                success: false,
                status: ResponseStatus.BackendError,
                description: "Unexpected error encountered while updating hosts config, error: " + e.Message
            );
        }
    }
}
