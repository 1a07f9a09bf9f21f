/*
 * Implements three cluster operations that share one pattern: load the cluster and its hosts from
 * the database, build per-host settings JSON through the configuration-group service, and run an
 * Ansible playbook through the playbook service. Database changes are made only after the playbook
 * result has been checked. Removing hosts uninstalls them remotely and then deletes their rows.
 * Removing target software uninstalls a product from every host and then flags each host for a
 * configuration update. Recording identity markers is a best-effort step that can only add
 * warnings. Every method catches all exceptions and turns them into a failed ServiceResponse or a
 * warning, so none of them throws.
 */
using BrameRix.Data;
using BrameRix.Dtos;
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
        /// Best-effort step run after a successful deployment: builds the deployed hosts' settings, then asks Ansible to record which instance each service directory belongs to.
        /// </summary>
        /// <remarks>
        /// A failure here is logged and reported as a warning -- it never rolls back or fails an otherwise successful deployment.
        /// <paramref name="onlyFqdns"/> restricts the step to the hosts that were actually deployed. When <see langword="null"/>, every host in the configuration group is updated.
        /// </remarks>
        private async Task RecordInstanceIdentityMarkersAfterDeploymentAsync(
            Cluster cluster,
            long confGroupId,
            List<string> warnings,
            ICollection<string>? onlyFqdns = null)
        {
            try
            {
                // The "!= true" comparison treats a null TargetSoftwares collection the same as
                // one without Suricata. The name match ignores case, so "suricata" also passes.
                if (cluster.TargetSoftwares?.Any(ts => string.Equals(ts.Name, "Suricata", StringComparison.OrdinalIgnoreCase)) != true)
                {
                    _logger.LogDebug("Cluster {Name} has no Suricata target software; no instance identity markers to record.", cluster.Name);
                    return;
                }

                // Hosts are matched through their conf group's Id and loaded with their service
                // instances. The list handed to the settings builder and the playbook therefore
                // carries those instances.
                var deployedHostsQuery = _dbcontext.Hosts
                    .Include(h => h.ServicesInstances)
                    .Where(h => h.ConfGroup.Id == confGroupId);

                // An empty collection is treated like null: the filter is skipped and every host
                // in the group is processed. For example, onlyFqdns = [] updates all hosts, not
                // none.
                if (onlyFqdns is { Count: > 0 })
                    deployedHostsQuery = deployedHostsQuery.Where(h => onlyFqdns.Contains(h.FQDN));

                var deployedHosts = await deployedHostsQuery.ToListAsync();

                // The result can be empty when none of the given FQDNs belong to this group. That
                // case is quietly skipped and adds no warning.
                if (deployedHosts.Count == 0)
                {
                    _logger.LogDebug("No hosts found for configuration group {ConfGroupId}; no instance identity markers to record.", confGroupId);
                    return;
                }

                // The settings are built from the same host list that is later passed to the
                // playbook, so both cover exactly the same hosts.
                var hostSettingsResult = _confGroupService.GetHostSpecificSettingsAsJson(deployedHosts);

                if (!hostSettingsResult.Success)
                {
                    _logger.LogWarning("Could not build host settings to record instance identity markers for cluster {Name}: {Error}", cluster.Name, hostSettingsResult.ErrorSummary);
                    // The warning goes into the caller's list, and the method returns normally, so
                    // the caller's deployment result stays successful.
                    warnings.Add("BrameRix could not record which instance owns each directory on the deployed hosts. This does not affect the deployment, and the identities are recorded the next time these hosts' configuration is updated. Until then, renaming an instance leaves its log directory under the previous name instead of moving it.");
                    return;
                }

                // Data is dereferenced with "!" because the Success check above is taken to
                // guarantee it is present.
                var identityResult = await _ansiblePlaybookService.RecordInstanceIdentityMarkersAsync(
                    cluster,
                    deployedHosts,
                    hostSettingsResult.Data!);

                if (!identityResult.Success)
                {
                    _logger.LogWarning("Failed to record instance identity markers for cluster {Name}: {Error}", cluster.Name, identityResult.ErrorSummary);
                    // This warning places the playbook's ErrorSummary between the fixed sentences,
                    // so the user sees why the playbook failed.
                    warnings.Add("BrameRix could not record which instance owns each directory on the deployed hosts: " + identityResult.ErrorSummary + " This does not affect the deployment, and the identities are recorded the next time these hosts' configuration is updated. Until then, renaming an instance leaves its log directory under the previous name instead of moving it.");
                    return;
                }

                _logger.LogDebug("Recorded instance identity markers on {Count} host(s) of cluster {Name}.", deployedHosts.Count, cluster.Name);
            }
            catch (Exception ex)
            {
                // Any exception, including a failed database query, is downgraded to a logged
                // warning plus the same generic user-facing message.
                _logger.LogWarning(ex, "Error while recording instance identity markers for cluster {Name}: {Message}", cluster.Name, ex.Message);
                warnings.Add("BrameRix could not record which instance owns each directory on the deployed hosts. This does not affect the deployment, and the identities are recorded the next time these hosts' configuration is updated. Until then, renaming an instance leaves its log directory under the previous name instead of moving it.");
            }
        }

        /// <summary>
        /// Validates that every requested FQDN belongs to the cluster and runs the uninstall
        /// playbook. It then deletes the host rows and bumps UpdatedAt on their conf groups in a
        /// single SaveChanges. When ForceRemoveUnresponsiveHosts is set, the database deletion goes
        /// ahead even if the playbook failed.
        /// </summary>
        public async Task<ServiceResponse<ClusterTaskOutputDto>> RemoveHostsFromClusterAsync(long clusterId, RemoveHostsFromClusterDto input)
        {
            try
            {
                _logger.LogDebug("Running RemoveHostsFromClusterAsync with clusterId: {ClusterId} with input: {Input}", clusterId, Utils.GetDtoAsString(input));

                // The graph is loaded without tracking. For that reason the hosts are later
                // re-queried by FQDN through the tracked context instead of removing these
                // instances.
                var cluster = await _dbcontext.Clusters
                    .AsNoTracking()
                    .Where(c => c.Id == clusterId)
                    .Include(c => c.ConfGroups)
                        .ThenInclude(cg => cg.Hosts)
                            .ThenInclude(h => h.ServicesInstances)
                    .FirstOrDefaultAsync();

                if (cluster == null)
                {
                    _logger.LogError("Cluster with id: {Id} not found", clusterId);
                    return ServiceResponse<ClusterTaskOutputDto>.Fail(ResponseStatus.NotFound, "Cluster not found.");
                }

                // Hosts are flattened across every conf group of the cluster, so a host is found
                // whichever group it sits in.
                var hosts = cluster.ConfGroups.SelectMany(cg => cg.Hosts).ToList();

                if (hosts.Count == 0)
                {
                    _logger.LogWarning("Couldn't get Cluster hosts.");
                    return ServiceResponse<ClusterTaskOutputDto>.Fail(ResponseStatus.NotFound, "Couldn't get Cluster hosts.");
                }

                _logger.LogDebug("making sure provided hosts do already exist in the system && they belong to the same cluster");

                var inputFQDNs = input.Hosts.Select(h => h.FQDN).ToList();
                var hostFQDNs = hosts.Select(h => h.FQDN).ToList();

                // The check is all-or-nothing: one unknown FQDN rejects the whole request before
                // any playbook runs. With cluster hosts a and b and input a and c, the loop fails
                // at c and nothing is uninstalled. Duplicate FQDNs in the input pass this check.
                foreach (var fqdn in inputFQDNs)
                {
                    if (!hostFQDNs.Contains(fqdn))
                    {
                        _logger.LogWarning("Hosts {InputFQDNs} not found in the provided cluster", string.Join(", ", inputFQDNs));
                        return ServiceResponse<ClusterTaskOutputDto>.Fail(ResponseStatus.NotFound, "Host(s) not found in the provided cluster.");
                    }
                }

                // The list is built from the cluster's hosts rather than from the input, so each
                // host appears once even when the input repeats an FQDN.
                var hostsToRemove = hosts.Where(h => inputFQDNs.Contains(h.FQDN)).ToList();

                _logger.LogDebug("getting host specific settings");
                var hostSpecificSettingsResult = _confGroupService.GetHostSpecificSettingsAsJson(hostsToRemove);

                if (!hostSpecificSettingsResult.Success)
                {
                    _logger.LogError(hostSpecificSettingsResult.ErrorSummary);
                    return ServiceResponse<ClusterTaskOutputDto>.Fail(hostSpecificSettingsResult.StatusCode, "failed to get host specific settings: " + hostSpecificSettingsResult.ErrorSummary);
                }

                _logger.LogDebug("running playbook to uninstall hosts from cluster");
                var ansibleOutput = await _ansiblePlaybookService.UninstallHostsFromClusterAsync(cluster, hostsToRemove, hostSpecificSettingsResult.Data!);

                // With the force flag set, a failed playbook is logged nowhere here and the hosts
                // are still deleted from the database. The playbook's output is then still
                // returned as success.
                if (!ansibleOutput.Success && !input.ForceRemoveUnresponsiveHosts)
                {
                    _logger.LogError("Failed to remove hosts from cluster: {Description}", ansibleOutput.ErrorSummary ?? ansibleOutput.StructuredErrors.ToShortSummary());
                    return ansibleOutput.ToFailedAnsibleOperationResponse("Failed to remove hosts from cluster");
                }

                // One timestamp is shared by every conf group touched in this removal.
                var removedAt = _dateTimeProvider.UtcNow;
                // These conf groups are loaded with tracking and matched only by whether they
                // contain one of the input FQDNs. Setting IsModified forces UpdatedAt into the
                // generated UPDATE.
                var confGroups = await _dbcontext.ConfGroups
                    .Where(cg => cg.Hosts.Any(h => inputFQDNs.Contains(h.FQDN)))
                    .ToListAsync();

                foreach (var cg in confGroups)
                {
                    cg.UpdatedAt = removedAt;
                    _dbcontext.Entry(cg).Property(x => x.UpdatedAt).IsModified = true;
                }

                _logger.LogDebug("removing hosts from database");

                // Each host is fetched again with tracking, by FQDN. FirstOrDefault removes only
                // the first row that matches. The else branch returns before SaveChanges, so the
                // pending timestamp updates and deletions from earlier iterations are never
                // written.
                foreach (var fqdn in inputFQDNs)
                {
                    var cpeHost = await _dbcontext.Hosts.FirstOrDefaultAsync(h => h.FQDN == fqdn);

                    if (cpeHost != null)
                    {
                        _logger.LogDebug("removing host: {FQDN}", cpeHost.FQDN);
                        _dbcontext.Hosts.Remove(cpeHost);
                    }
                    else
                    {
                        _logger.LogError("Host(s) not found in the provided cluster");
                        return ServiceResponse<ClusterTaskOutputDto>.Fail(ResponseStatus.NotFound, "Host(s) not found in the provided cluster.");
                    }
                }

                _logger.LogDebug("saving all changes to database");
                // A single SaveChanges commits the conf-group timestamps and all host deletions
                // together.
                await _dbcontext.SaveChangesAsync();

                _logger.LogDebug("Exiting RemoveHostsFromClusterAsync successfully.");
                return ServiceResponse<ClusterTaskOutputDto>.Succeed(ansibleOutput.Data!);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in RemoveHostsFromClusterAsync: {Message}", ex.Message);
                // The full exception text goes to the debug log, while the caller only gets a
                // generic BackendError message.
                _logger.LogDebug(ex.ToString());
                return ServiceResponse<ClusterTaskOutputDto>.Fail(ResponseStatus.BackendError, "Unexpected error encountered while removing host(s) from cluster.");
            }
        }

        /// <summary>
        /// Uninstalls the named product from every host in all of the cluster's conf groups. It
        /// then drops the product from the cluster, updates the cluster's UpdatedAt and flags each
        /// host NeedsConfigUpdate. All of these changes are saved together.
        /// </summary>
        public async Task<ServiceResponse<ClusterTaskOutputDto>> RemoveTargetSoftwareAsync(long clusterId, RemoveTargetSoftwareInputDto input)
        {
            try
            {
                _logger.LogDebug("Running RemoveTargetSoftwareAsync with clusterId: {ClusterId} with input: {Input}", clusterId, Utils.GetDtoAsString(input));

                // The cluster is loaded with tracking, because the cluster and its hosts are
                // modified and saved at the end of this method.
                var cluster = await _dbcontext.Clusters
                    .Where(c => c.Id == clusterId)
                    .Include(c => c.ConfGroups)
                        .ThenInclude(cg => cg.Hosts)
                    .FirstOrDefaultAsync();

                if (cluster == null)
                {
                    _logger.LogError("Cluster with id: {ClusterId} not found", clusterId);
                    return ServiceResponse<ClusterTaskOutputDto>.Fail(ResponseStatus.NotFound, "Cluster not found.");
                }

                // An empty cluster is rejected before any settings are built or any playbook runs.
                var dbHosts = cluster.ConfGroups.SelectMany(cg => cg.Hosts).ToList();

                if (dbHosts.Count == 0)
                {
                    _logger.LogError("Cluster with id: {ClusterId} has no hosts", clusterId);
                    return ServiceResponse<ClusterTaskOutputDto>.Fail(ResponseStatus.NotFound, $"Cluster with id: {clusterId} has no hosts");
                }

                // The match is case-insensitive because ToLower is applied to both sides. If
                // several entries match, the first one wins.
                var targetSoftware = cluster.TargetSoftwares.FirstOrDefault(ts => ts.Name.ToLower() == input.TargetSoftwareName.ToLower());

                if (targetSoftware == null)
                {
                    _logger.LogError("Target Software {TargetSoftwareName} not found in Cluster {ClusterName}", input.TargetSoftwareName, cluster.Name);
                    return ServiceResponse<ClusterTaskOutputDto>.Fail(ResponseStatus.NotFound, $"Target Software {input.TargetSoftwareName} not found in Cluster {cluster.Name}.");
                }

                _logger.LogDebug("Getting host specific settings");
                // Settings are built for all cluster hosts, because the removal playbook targets
                // every one of them.
                var hostSpecificSettingsResult = _confGroupService.GetHostSpecificSettingsAsJson(dbHosts);

                if (!hostSpecificSettingsResult.Success)
                {
                    _logger.LogError(hostSpecificSettingsResult.ErrorSummary);
                    return ServiceResponse<ClusterTaskOutputDto>.Fail(hostSpecificSettingsResult.StatusCode, "Failed to get host specific settings: " + hostSpecificSettingsResult.ErrorSummary);
                }

                _logger.LogDebug("Removing {TargetSoftwareName} from all hosts in cluster: {ClusterName}", input.TargetSoftwareName, cluster.Name);

                var removeResults = await _ansiblePlaybookService.RemoveTargetSoftwareFromHostsAsync(cluster, dbHosts, targetSoftware, hostSpecificSettingsResult.Data!);

                // On failure the method returns before any entity is changed, so the software
                // stays attached to the cluster and the hosts keep their flags.
                if (!removeResults.Success)
                {
                    _logger.LogDebug("Failed to remove target software: {Name}, Error {ErrorSummary}, Details {Details}", input.TargetSoftwareName, removeResults.ErrorSummary ?? removeResults.StructuredErrors.ToShortSummary(), removeResults.StructuredErrors.ToLogString());

                    return removeResults.ToFailedAnsibleOperationResponse("Failed to remove target software: " + input.TargetSoftwareName);
                }

                // Removing the entry from the tracked collection is picked up by change tracking
                // and saved by the SaveChanges below.
                cluster.TargetSoftwares.Remove(targetSoftware);
                cluster.UpdatedAt = _dateTimeProvider.UtcNow;
                _dbcontext.Entry(cluster).Property(c => c.UpdatedAt).IsModified = true;

                // Every host is flagged as needing a configuration update, since the product has
                // just been removed from it.
                foreach (var host in dbHosts)
                {
                    host.NeedsConfigUpdate = true;
                    _dbcontext.Entry(host).Property(x => x.NeedsConfigUpdate).IsModified = true;
                }

                await _dbcontext.SaveChangesAsync();

                return ServiceResponse<ClusterTaskOutputDto>.Succeed(removeResults.Data!);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in RemoveTargetSoftwareAsync: {Msg}", ex.Message);
                // The error message uses the name from the input, because the cluster may not have
                // been loaded when the exception was thrown.
                return ServiceResponse<ClusterTaskOutputDto>.Fail(ResponseStatus.BackendError, "Unexpected error encountered while removing " + input.TargetSoftwareName + ".");
            }
        }
    }
}
