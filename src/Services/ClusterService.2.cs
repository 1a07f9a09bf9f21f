/*
 * Deletes a cluster and everything under it from the database, and can first uninstall its hosts
 * with a playbook. UninstallClusterAsync loads the cluster with its hosts, gets the host-specific
 * settings, runs the uninstall playbook, and then calls DeleteClusterAsync. DeleteClusterAsync
 * reloads the cluster with its full graph, marks each entity for removal and saves once. Both
 * methods share the database context and logger. Neither throws: every outcome, exceptions
 * included, comes back as a ServiceResponse, so callers must check Success and StatusCode.
 */
using BrameRix.Data;
using BrameRix.Dtos.ClusterDtos;
using BrameRix.Helpers;
using BrameRix.Infrastructure.ResponseHandler;
using Task = System.Threading.Tasks.Task;
using BrameRix.Services.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace BrameRix.Services;

public partial class ClusterService : IClusterService
{
    /// <summary>
    /// Returns NotFound when no cluster has this Id, Ok after the save, and BackendError on any
    /// exception. Data is never set in any of these responses.
    /// </summary>
    public async Task<ServiceResponse<ClusterOutputDto>> DeleteClusterAsync(long clusterId)
    {
        // We retrieve the cluster with this ID
        try
        {
            _logger.LogDebug("Running DeleteClusterAsync with clusterId: {ClusterId}", clusterId);
            // The cluster is loaded with its configuration groups, their hosts, their conf sets
            // with attributes, and its profiles, so that every entity removed below is tracked.
            // ConfGroups appears twice because each ThenInclude chain must start from its own
            // Include.
            var cluster = await _dbcontext.Clusters.Where(c => c.Id == clusterId)
                .Include(c => c.ConfGroups)
                .ThenInclude(cg => cg.Hosts)
                .Include(c => c.ConfGroups)
                .ThenInclude(cg => cg.ConfSets)
                .ThenInclude(cs => cs.ConfAttributes)
                .Include(c => c.ConfigurationProfiles)
                .FirstOrDefaultAsync();
            
            // FirstOrDefaultAsync gives null when no row matches, and the method stops before
            // anything is marked.
            if (cluster == null)
            {
                _logger.LogWarning("Cluster with clusterId: {ClusterId} was not found.", clusterId);
                return new ServiceResponse<ClusterOutputDto>(false, ResponseStatus.NotFound, "Cluster not found");
            }

            // We go through each configuration profile and unlink it from the cluster
            foreach (var cp in cluster.ConfigurationProfiles.ToList())
            {
                // The loop runs over a ToList copy because Remove changes the collection being
                // walked. Removing a profile from the navigation only unlinks it; the profile
                // itself is not deleted.
                _logger.LogDebug("Removing Cluster link with Configuration Profile {Id}:{Name}.", cp.Id, cp.Name);
                cluster.ConfigurationProfiles.Remove(cp);
            }

            // We remove the the cluster from the Db
            _logger.LogDebug("Removing Cluster: {ClusterName}", cluster.Name);
            // Remove only marks entities as Deleted in the change tracker. No DELETE is sent until
            // SaveChangesAsync, so the cluster and all the children marked below go out in the
            // same save.
            _dbcontext.Remove(cluster);

            // We go through every configuration group of the cluster
            foreach (var cg in cluster.ConfGroups)
            {
                // Conf groups are taken from the collection loaded above. A cluster with no groups
                // skips this loop and the three that follow.
                _logger.LogDebug("Removing Cluster: {ClusterName} Config Group: Id: {GroupId}, {GroupName}, {GroupDescription}", cluster.Name, cg.Id, cg.Name, cg.Description);
                // We remove the configuration group from the Db
                _dbcontext.Remove(cg);
            }
            
            // We go through each host belonging to the cluster
            foreach (var h in cluster.ConfGroups.SelectMany(cg => cg.Hosts))
            {
                // Hosts are flattened across all groups. A group with no hosts adds nothing here.
                _logger.LogDebug("Removing host with Id: {HostId} and FQDN: {Fqdn}", h.Id, h.FQDN);
                // We remove each host from the Db
                _dbcontext.Remove(h);
            }

            // We go through every configuration set in the cluster
            foreach (var cs in cluster.ConfGroups.SelectMany(cg => cg.ConfSets))
            {
                // Conf sets come from every group. Their attributes are handled in the next loop.
                _logger.LogDebug("Removing ConfSet with id: {ConfSetId} and version: {ConfSetVersion}", cs.Id, cs.Version);
                // We remove the conf set from the Db
                _dbcontext.Remove(cs);
            }
            
            // We go through every configuration attribute in the cluster
            foreach (var ca in cluster.ConfGroups.SelectMany(cg => cg.ConfSets).SelectMany(cs => cs.ConfAttributes))
            {
                // The attribute list is built by flattening twice, from groups to sets to
                // attributes. For example, 2 groups with 3 sets each and 4 attributes per set give
                // 24 removals.
                _logger.LogDebug("Removing Config Attribute with Id: {ConfAttrId} and Key: {ConfAttrKey} with target software: {ConfAttrTargetSoftware}", ca.Id, ca.Key, ca.TargetSoftware);
                // We remove the conf attribute from the Db
                _dbcontext.Remove(ca);
            }

            // If the save throws, the catch below turns the exception into a BackendError
            // response.
            _logger.LogDebug("Saving all changes to database");
            // We save changes to our database
            await _dbcontext.SaveChangesAsync();
            _logger.LogDebug("Exiting DeleteClusterAsync successfully.");
            return new ServiceResponse<ClusterOutputDto>(true, ResponseStatus.Ok, "Cluster was deleted successfully");
        }
        catch (Exception ex)
        {
            // The exception is logged and not rethrown. The full text goes only to debug output,
            // and the caller gets a generic message.
            _logger.LogError(ex, "Error in DeleteClusterAsync: {Message}", ex.Message);
            _logger.LogDebug(ex.ToString());
            return new ServiceResponse<ClusterOutputDto>(false, ResponseStatus.BackendError, $"Unexpected error encountered while deleting cluster.");
        }
    }

    /// <summary>
    /// Runs ansible playbooks to remove hosts and deletes cluster from database
    /// </summary>
    public async Task<ServiceResponse<ClusterTaskOutputDto>> UninstallClusterAsync(long clusterId, UninstallClusterInputDto input)
    {
        // The method runs the playbook only when the cluster has hosts. It then deletes the
        // database records if every host succeeded, if there were no hosts, or if forced removal
        // was requested.
        try
        {
            _logger.LogDebug("Running UninstallClusterAsync to clusterId: {ClusterId} and input: {Input}", clusterId, Utils.GetDtoAsString(input));
            // Retrieve the cluster
            var cluster = await _dbcontext.Clusters.Where(c => c.Id == clusterId)
                .Include(c => c.ConfGroups)
                .ThenInclude(cg => cg.Hosts)
                .FirstOrDefaultAsync();

            if (cluster == null)
            {
                _logger.LogWarning("Cluster with clusterId: {Id} was not found.", clusterId);
                return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.NotFound, "Cluster not found.");
            }
            
            _logger.LogDebug("Cluster is: {Name}", cluster.Name);
            
            // Retrieve a list of all hosts within the cluster
            var hosts = cluster.ConfGroups.SelectMany(cg => cg.Hosts).ToList();
            // This stays null when the cluster has no hosts. The null-conditional checks below
            // rely on that.
            ServiceResponse<ClusterTaskOutputDto>? ansibleResponse = null;

            if (hosts.Count > 0)
            {
                // Getting the host specific settings
                _logger.LogDebug("getting host specific settings");
                // The settings are built from the hosts. On failure the method returns before any
                // playbook runs, passing the settings call's status through.
                var hostSpec = _confGroupService.GetHostSpecificSettingsAsJson(hosts);
                if (!hostSpec.Success)
                {
                    _logger.LogError(hostSpec.Description);
                    return new ServiceResponse<ClusterTaskOutputDto>(false, hostSpec.StatusCode, "failed to get host specific settings: " + hostSpec.Description);
                }
            
                // Run the playbook to remove hosts from the cluster
                _logger.LogDebug("running playbook to uninstall hosts: {Hosts} from cluster: {Name}", string.Join(", ", hosts.Select(x => x.FQDN)), cluster.Name);
                // If ForceRemoveUnresponsiveHosts is false, any playbook failure or non-Ok status
                // returns at once with the playbook's status and description. If it is true,
                // execution goes on to the deletion check even after a failure.
                ansibleResponse = await _ansiblePlaybookService.UninstallHostsFromClusterAsync(cluster, hosts, hostSpec.Data);
            
                // Verify if the playbook for uninstallation was successful
                if (!input.ForceRemoveUnresponsiveHosts && (!ansibleResponse.Success || ansibleResponse.StatusCode != ResponseStatus.Ok))
                {
                    _logger.LogError("Cluster uninstallation failed: {Description}", ansibleResponse.Description);
                    return new ServiceResponse<ClusterTaskOutputDto>(false, ansibleResponse.StatusCode, ansibleResponse.Description);
                }
            }

            // Verify if hosts in the cluster were all removed, we leave the cluster for 
            // further handling if some hosts failed and their removal was not forced
            if (hosts.Count == 0
                || ansibleResponse?.Data?.GetSuccessfulHosts().Count == hosts.Count 
                || input.ForceRemoveUnresponsiveHosts)
            {
                // Delete cluster from Db
                _logger.LogDebug("Deleting cluster {Name} records from database.", cluster.Name);
                // Example: with 3 hosts, the playbook reports 2 successful. Unforced, that is 2 ≠
                // 3, so the cluster is kept. Forced, it is deleted anyway. If the playbook's Data
                // is null, the comparison is false. DeleteClusterAsync runs its own query by Id,
                // so it reloads the cluster with the full graph.
                var deleteClusterResult = await DeleteClusterAsync(cluster.Id);
                
                // Verify if the database was successfully updated
                if (!deleteClusterResult.Success || deleteClusterResult.StatusCode != ResponseStatus.Ok)
                {
                    // A database failure after the playbook has already run returns the delete
                    // result's status. By then the hosts may already be uninstalled.
                    _logger.LogError("failed to delete cluster {Name} records from database.", cluster.Name);
                    _logger.LogError(deleteClusterResult.Description);
                    return new ServiceResponse<ClusterTaskOutputDto>(false, deleteClusterResult.StatusCode, deleteClusterResult.Description);
                }
            }
            else
            {
                // This branch is reached only when there are hosts, removal is not forced, and the
                // successful-host count differs from the host count. That includes a playbook that
                // reported Ok but returned no Data.
                _logger.LogWarning("failed to uninstall hosts from cluster {Name}, cluster was not deleted.", cluster.Name);
                _logger.LogWarning(ansibleResponse?.Description);
                // The playbook's Data is passed back so the caller can see per-host results for
                // the hosts that failed.
                return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BackendError, "Some hosts failed to be removed, cluster was not deleted: " + ansibleResponse?.Description, ansibleResponse?.Data);
            }

            _logger.LogDebug("Exiting UninstallClusterAsync successfully.");
            // On success no task data is returned, even though a playbook ran.
            return new ServiceResponse<ClusterTaskOutputDto>(true, ResponseStatus.Ok, "Cluster Successfully Deleted");
        }
        catch (Exception ex)
        {
            // Any exception, whether from the query, the playbook call or the deletion, ends up
            // here and is reported as a BackendError.
            _logger.LogError(ex, "Error in UninstallClusterAsync: {Message}", ex.Message);
            _logger.LogDebug(ex.ToString());
            return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BackendError,
                $"Unexpected error encountered while removing cluster.");
        }
    }
}
