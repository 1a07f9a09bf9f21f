/*
 * Renames clusters and uninstalls them, working through the Entity Framework context and the
 * logger, configuration-group and Ansible playbook services held as fields of the partial class.
 * Uninstall loads a cluster with its groups, hosts and service instances. It builds per-host
 * settings, runs the uninstall playbook on every host, and deletes the cluster's database records
 * only when the removal worked or was forced. Rename checks the new name against the current one
 * and against other clusters before saving. Both methods catch any exception and return it as a
 * BackendError response instead of throwing.
 */
using BrameRix.Data;
using BrameRix.Services.AnsiblePlaybookService;
using BrameRix.Services.ConfGroupService;
using BrameRix.Services.ClusterService;
using BrameRix.Infrastructure.ResponseHandler;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BrameRix.Models;
using BrameRix.Dtos.ClusterDtos;
using BrameRix.Helpers;
using BrameRix.Dtos.HostDtos;

namespace BrameRix.Services.ClusterService;
public partial class ClusterService : IClusterService {

    /// <summary>
    /// Returns NotFound for an unknown id and passes on any settings, playbook or delete failure
    /// with its status code. Example: with three hosts, no force flag and a playbook that reports
    /// Ok with two successful hosts, nothing is deleted and BackendError comes back with the
    /// playbook's per-host data.
    /// </summary>
    public async Task<ServiceResponse<ClusterTaskOutputDto>> UninstallClusterAsync(long clusterId, UninstallClusterInputDto input)
    {
        try
        {
            _logger.LogDebug("Running UninstallClusterAsync to clusterId: {ClusterId} and input: {Input}", clusterId, Utils.GetDtoAsString(input));
            // Eager-loads groups, hosts and their service instances in one query, so the host list
            // and the objects handed to the playbook are filled in.
            var cluster = await _dbcontext.Clusters
                .Where(c => c.Id == clusterId)
                .Include(c => c.ConfGroups)
                .ThenInclude(cg => cg.Hosts)
                .ThenInclude(h => h.ServicesInstances)
                .FirstOrDefaultAsync();
            if (cluster == null)
            {
                _logger.LogWarning("Cluster with clusterId: {Id} was not found.", clusterId);
                return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.NotFound, "Cluster not found.");
            }
            _logger.LogDebug("Cluster is: {Name}", cluster.Name);

            // getting all hosts from the cluster
            var hosts = cluster.ConfGroups.SelectMany(cg => cg.Hosts).ToList();

            // Stays null when the cluster has no hosts, which is why the later checks read it
            // through null-conditional access.
            ServiceResponse<ClusterTaskOutputDto> uninstallResult = null;

            // first we need to uninstall the services from the hosts
            if(hosts.Count > 0)
            {
                _logger.LogDebug("getting host specific settings");
                // A failure here returns before any playbook runs, so no host has been touched
                // yet.
                var hostSpecificSettings = _confGroupService.GetHostSpecificSettingsAsJson(hosts, null);
                if (!hostSpecificSettings.Success)
                {
                    _logger.LogError(hostSpecificSettings.Description);
                    return new ServiceResponse<ClusterTaskOutputDto>(false, hostSpecificSettings.StatusCode, "failed to get host specific settings: " + hostSpecificSettings.Description);
                }
                _logger.LogDebug("running playbook to uninstall hosts: {Hosts} from cluster: {Name}", string.Join(", ", hosts.Select(x => x.FQDN)), cluster.Name);
                uninstallResult = await _ansiblePlaybookService.UninstallHostsFromClusterAsync(cluster, hosts, hostSpecificSettings.Data);
                // With the force flag set, a failed or non-Ok playbook result is not returned
                // here; control falls through to the deletion below.
                if (!input.ForceRemoveUnresponsiveHosts)
                {
                    if (!uninstallResult.Success || uninstallResult.StatusCode != ResponseStatus.Ok)
                    {
                        _logger.LogError("Cluster uninstallation failed: {Description}", uninstallResult.Description);
                        return new ServiceResponse<ClusterTaskOutputDto>(false, uninstallResult.StatusCode, uninstallResult.Description);
                    }
                }
            }

            // Deletes when there were no hosts to uninstall, when every host is reported
            // successful, or when forced. A null result or null data never equals the host count,
            // so only the first or third condition can apply then.
            if (hosts.Count == 0 || uninstallResult?.Data?.GetSuccessfulHosts().Count == hosts.Count || input.ForceRemoveUnresponsiveHosts)
            {
                _logger.LogDebug("Deleting cluster {Name} records from database.", cluster.Name);
                // Runs only after the playbook step, so the database records go once the hosts are
                // uninstalled or the caller has forced removal.
                var deleteResult = await DeleteClusterAsync(cluster.Id);
                if (!deleteResult.Success || deleteResult.StatusCode != ResponseStatus.Ok)
                {
                    _logger.LogError("failed to delete cluster {Name} records from database.", cluster.Name);
                    _logger.LogError(deleteResult.Description);
                    return new ServiceResponse<ClusterTaskOutputDto>(false, deleteResult.StatusCode, deleteResult.Description);
                }
            }
            else
            {
                // Reached only with hosts present, no force flag and a successful playbook run
                // whose successful-host count falls short of the host total.
                _logger.LogWarning("failed to uninstall hosts from cluster {Name}, cluster was not deleted.", cluster.Name);
                _logger.LogWarning(uninstallResult?.Description);
                // Returns the playbook's per-host data so the caller can see which hosts failed,
                // while the cluster records are kept.
                return new ServiceResponse<ClusterTaskOutputDto>(
                    false,
                    ResponseStatus.BackendError,
                    "Some hosts failed to be removed, cluster was not deleted: " + uninstallResult?.Description,
                    uninstallResult?.Data);
            }
            _logger.LogDebug("Exiting UninstallClusterAsync successfully.");
            return new ServiceResponse<ClusterTaskOutputDto>(true, ResponseStatus.Ok, "Cluster Successfully Deleted");
        }
        catch (Exception e)
        {
            // The caller gets a generic message, while the full exception is logged.
            _logger.LogError(e, "Error in UninstallClusterAsync: {Message}", e.Message);
            _logger.LogDebug(e.ToString());
            return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BackendError, "Unexpected error encountered while removing cluster.");
        }
    }


    /// <summary>
    /// Fails with BadRequest when the new name equals the current one or belongs to another
    /// cluster, with NotFound for an unknown id, and otherwise saves only the changed name.
    /// </summary>
    public async Task<ServiceResponse<bool>> UpdateClusterNameAsync(long clusterId, UpdateClusterNameRequest input)
    {
        try {
            _logger.LogDebug("Running UpdateClusterNameAsync with clusterId: {ClusterId} with input: {Input}",
                clusterId, Utils.GetDtoAsString(input));

            // first verify that the cluster exists
            var cluster = await _dbcontext.Clusters
                .Where(c => c.Id == clusterId)
                .FirstOrDefaultAsync();

            if (cluster == null)
            {
                _logger.LogError("Cluster with id: {ClusterId} not found", clusterId);
                return new ServiceResponse<bool>(false, ResponseStatus.NotFound, "Cluster not found.");
            }

            // Plain C# string equality on the loaded entity, so the comparison is exact and
            // case-sensitive.
            if (cluster.Name == input.NewName)
            {
                _logger.LogDebug("New cluster name is the same as current one, please provide a different name.");
                return new ServiceResponse<bool>(
                    false,
                    ResponseStatus.BadRequest,
                    "The new cluster name is the same as the current name.");
            }

            // Check if another cluster already has the new name
            var conflictingCluster = await _dbcontext.Clusters
                .AsNoTracking()
                .Where(c => c.Name == input.NewName && c.Id != clusterId)
                .FirstOrDefaultAsync();

            // The query leaves out the cluster's own id, so only a different cluster holding the
            // name counts as a conflict.
            if (conflictingCluster != null)
            {
                _logger.LogWarning("Cluster with name '{NewName}' already exists (ID: {ExistingId})",
                    input.NewName, conflictingCluster.Id);
                return new ServiceResponse<bool>(
                    false,
                    ResponseStatus.BadRequest,
                    $"A cluster with the name '{input.NewName}' already exists, please choose another name.");
            }

            // Store old name for response message
            var oldName = cluster.Name;

            // Update the cluster name
            cluster.Name = input.NewName;

            // Mark only the Name property as modified
            _dbcontext.Entry(cluster).Property(c => c.Name).IsModified = true;

            // The cluster was loaded with tracking, so this save writes the Name column that was
            // flagged as modified just above.
            await _dbcontext.SaveChangesAsync();

            _logger.LogDebug("Successfully updated cluster name from '{OldName}' to '{NewName}' for cluster {ClusterId}",
                oldName, input.NewName, clusterId);

            _logger.LogDebug("Exiting UpdateClusterNameAsync successfully.");
            return new ServiceResponse<bool>(
                true,
                ResponseStatus.Ok,
                $"Successfully updated cluster name from '{oldName}' to '{input.NewName}'.");

        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error in UpdateClusterNameAsync: {Message}", e.Message);
            _logger.LogDebug(e.ToString());
            return new ServiceResponse<bool>(false, ResponseStatus.BackendError, "Unexpected error encountered while updating cluster name.");
        }
    }
}
