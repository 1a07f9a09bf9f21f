/*
 * Deletes a cluster and everything under it, and separately deletes chosen Suricata service
 * instances from a cluster's hosts. DeleteClusterAsync loads the cluster with its groups, hosts,
 * conf sets and attributes, unlinks its configuration profiles, marks every loaded entity for
 * deletion and commits once. DeleteHostsServicesInstancesAsync loads the cluster without tracking
 * and runs all its checks before touching the context, so a failed check leaves the database
 * unchanged. Both methods turn any exception into a BackendError response instead of throwing, and
 * both write everything in a single SaveChangesAsync call.
 */
using BrameRix.Data;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Dtos.ClusterDtos;
using BrameRix.Services.Interfaces;
using Microsoft.EntityFrameworkCore;
using System.Text.Json;
using BrameRix.Models;
using BrameRix.Helpers;

namespace BrameRix.Services.ClusterService;
public partial class ClusterService : IClusterService
{
    /// <summary>
    /// Removes the cluster, its conf groups, their hosts, conf sets and conf attributes in one
    /// save, while configuration profiles survive with only their link to this cluster dropped.
    /// Returns NotFound for an unknown id and a success response with no data otherwise.
    /// </summary>
    public async Task<ServiceResponse<ClusterOutputDto>> DeleteClusterAsync(long clusterId)
    {
        try
        {
            _logger.LogDebug("Running DeleteClusterAsync with clusterId: {ClusterId}", clusterId);
            // The two Include chains through ConfGroups load hosts and conf sets side by side;
            // every entity removed below must be in this graph, or it is not marked for deletion.
            var cluster = await _dbcontext.Clusters
                .Include(c => c.ConfGroups)
                .ThenInclude(cg => cg.Hosts)
                .Include(c => c.ConfGroups)
                .ThenInclude(cg => cg.ConfSets)
                .ThenInclude(cs => cs.ConfAttributes)
                .Include(c => c.ConfigurationProfiles)
                .FirstOrDefaultAsync(c => c.Id == clusterId);

            if (cluster == null)
            {
                _logger.LogWarning("Cluster with clusterId: {ClusterId} was not found.", clusterId);
                return ServiceResponse<ClusterOutputDto>.Fail(ResponseStatus.NotFound, "Cluster with the provided Id was not found.");
            }

            
            // Remove the conf profiles from clusters so that they are not deleted when deleting the cluster
            foreach (var profile in cluster.ConfigurationProfiles.ToList())
            {
                _logger.LogDebug("Removing Cluster link with Configuration Profile {Id}:{Name}.", profile.Id, profile.Name);
                // Iterating a ToList copy is required because removing from the collection being
                // enumerated would throw.
                cluster.ConfigurationProfiles.Remove(profile);
            }
            _logger.LogDebug("Removing Cluster: {ClusterName}", cluster.Name);
            // Each dependent below is removed explicitly, not left to the parent's removal, so
            // every loaded row is marked Deleted before the single save.
            _dbcontext.Remove(cluster);
            
            foreach (var cg in cluster.ConfGroups)
            {
                _logger.LogDebug("Removing Cluster: {ClusterName} Config Group: Id: {GroupId}, {GroupName}, {GroupDescription}", 
                    cluster.Name, cg.Id, cg.Name, cg.Description);
                _dbcontext.Remove(cg);
            }
            foreach (var host in cluster.ConfGroups.SelectMany(cg => cg.Hosts))
            {
                _logger.LogDebug("Removing host with Id: {HostId} and FQDN: {Fqdn}", host.Id, host.FQDN);
                _dbcontext.Remove(host);
            }
            foreach (var cs in cluster.ConfGroups.SelectMany(cg => cg.ConfSets))
            {
                _logger.LogDebug("Removing ConfSet with id: {ConfSetId} and version: {ConfSetVersion}", cs.Id, cs.Version);
                _dbcontext.Remove(cs);
            }
            foreach (var ca in cluster.ConfGroups.SelectMany(cg => cg.ConfSets)
                .SelectMany(cs => cs.ConfAttributes))
            {
                _logger.LogDebug("Removing Config Attribute with Id: {ConfAttrId} and Key: {ConfAttrKey} with target software: {ConfAttrTargetSoftware}",
                    ca.Id, ca.Key, ca.TargetSoftware);
                _dbcontext.Remove(ca);
            }


            _logger.LogDebug("Saving all changes to database");
            // All removals and the profile unlinking are committed together here; if this throws,
            // the catch returns BackendError.
            await _dbcontext.SaveChangesAsync();
            _logger.LogDebug("Exiting DeleteClusterAsync successfully.");

            return ServiceResponse<ClusterOutputDto>.Succeed();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in DeleteClusterAsync: {Message}", ex.Message);
            _logger.LogDebug("{ExceptionDetails}", ex.ToString());
            return ServiceResponse<ClusterOutputDto>.Fail(ResponseStatus.BackendError, "Unexpected error encountered while deleting cluster.");
        }
    }

    /// <summary>
    /// Deletes the listed service instances after checking that every id belongs to a host of this
    /// cluster, that all are Suricata of one software type, that the cluster is configured for that
    /// software, and that every affected host keeps at least one Suricata instance. Affected hosts
    /// are flagged with NeedsConfigUpdate.
    /// </summary>
    public async Task<ServiceResponse<ClusterTaskOutputDto>> DeleteHostsServicesInstancesAsync(long clusterId, HostsServicesInstancesActionInputDto input)
    {
        try
        {
            _logger.LogDebug("Running DeleteHostsServicesInstancesAsync with clusterId: {ClusterId}, input: {Input}", clusterId, 
                Utils.GetDtoAsString(input, 500));

            // Get the cluster with all hosts and their service instances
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
            
            // Get all hosts from all conf groups in the cluster
            var hosts = cluster.ConfGroups.SelectMany(cg => cg.Hosts).ToList();
            if (hosts.Count == 0)
            {
                _logger.LogError("Cluster with id: {ClusterId} has no hosts", clusterId);
                return ServiceResponse<ClusterTaskOutputDto>.Fail(ResponseStatus.NotFound, $"Cluster with id: {clusterId} has no hosts");
            }

            // Duplicate ids in the input are harmless: Except and Contains below treat them as
            // one.
            var inputInstanceIds = input.Instances.Select(i => i.Id).ToList();
            
            // Get IDs of all service instances across all hosts in the cluster
            var allInstanceIds = hosts.SelectMany(h => h.ServicesInstances)
                .Select(si => si.Id)
                .ToList();
                
            // Find service instances that are not part of the cluster's hosts
            var missingInstanceIds = inputInstanceIds.Except(allInstanceIds).ToList();
            
            if (missingInstanceIds.Count > 0)
            {
                _logger.LogDebug("Service instances with IDs {InstanceIds} not found in the provided cluster", 
                    string.Join(", ", missingInstanceIds));
                return ServiceResponse<ClusterTaskOutputDto>.Fail(ResponseStatus.NotFound, 
                    $"Service instances with IDs {string.Join(", ", missingInstanceIds)} not found in the provided cluster.");
            }

            // Get all targeted service instances across all hosts
            var allTargetedInstances = hosts
                .SelectMany(h => h.ServicesInstances)
                .Where(i => inputInstanceIds.Contains(i.Id))
                .ToList();
                
            var firstInstance = allTargetedInstances.FirstOrDefault();
            // Reached with null only when the input list is empty, because every id has already
            // been shown to exist in the cluster.
            if (firstInstance == null)
            {
                _logger.LogDebug("No service instances found in the provided cluster");
                return ServiceResponse<ClusterTaskOutputDto>.Fail(ResponseStatus.NotFound, $"No service instances found in the provided cluster.");
            }
            
            // Only the first instance is tested here, but the loop below requires every other
            // instance to match its name, so all targeted instances end up Suricata. ToLower on
            // both sides makes the match case-insensitive, so "suricata" also passes.
            if (firstInstance.TargetSoftwareName.ToLower() != "Suricata".ToLower())
            {
                _logger.LogError("Only Suricata instances can be deleted. Found {SoftwareName} instead.", firstInstance.TargetSoftwareName);
                return ServiceResponse<ClusterTaskOutputDto>.Fail(ResponseStatus.BadRequest, $"Only Suricata instances can be deleted. Found {firstInstance.TargetSoftwareName} instead.");
            }
            var firstInstanceSoftwareType = firstInstance.TargetSoftwareType;
            var firstInstanceSoftwareName = firstInstance.TargetSoftwareName;

            // Check that all instances have the same software type and name
            foreach (var instance in allTargetedInstances)
            {
                if (instance.TargetSoftwareType != firstInstanceSoftwareType || 
                    instance.TargetSoftwareName.ToLower() != firstInstanceSoftwareName.ToLower())
                {
                    _logger.LogError("Service instance with ID {InstanceId} does not match the software type and name of the first instance", instance.Id);
                    return ServiceResponse<ClusterTaskOutputDto>.Fail(ResponseStatus.BadRequest, $"Service instance with ID {instance.Id} does not match the software type and name of the first instance.");
                }
            }

            // Get the target software from the cluster
            var targetSoftware = cluster.TargetSoftwares.FirstOrDefault(ts => 
                ts.Type == firstInstanceSoftwareType && 
                ts.Name.ToLower() == firstInstanceSoftwareName.ToLower());

            if (targetSoftware == null)
            {
                _logger.LogError("Target software {SoftwareName} not found in cluster configuration", firstInstanceSoftwareName);
                return ServiceResponse<ClusterTaskOutputDto>.Fail(ResponseStatus.NotFound, $"Target software {firstInstanceSoftwareName} not found in cluster configuration.");
            }

            // Get the hosts that need to have instances deleted
            var hostsToUpdate = hosts
                .Where(h => h.ServicesInstances != null && h.ServicesInstances.Count > 0)
                .Where(h => h.ServicesInstances.Any(si => inputInstanceIds.Contains(si.Id)))
                .ToList();
                
            _logger.LogDebug("Found {Count} hosts with instances that need to be deleted", hostsToUpdate.Count);

            // Check to ensure that each host has at least 1 Suricata instance remaining.
            foreach (var host in hostsToUpdate)
            {
                var allSuricataInstances = host.ServicesInstances
                    .Where(si => si.TargetSoftwareName.ToLower() == "Suricata".ToLower()).ToList();
                var allTargetedInstancesForHost = allSuricataInstances
                    .Where(si => inputInstanceIds.Contains(si.Id))
                    .ToList();
                
                // Counts only Suricata instances on the host; with 3 Suricata instances and 2
                // targeted the host keeps one and passes, while targeting all 3 makes the counts
                // equal and rejects the whole request before anything is removed.
                if (allSuricataInstances.Count == allTargetedInstancesForHost.Count)
                {
                    _logger.LogError("You cannot delete all Suricata instances from host {HostFQDN}. At least one instance must remain.", host.FQDN);
                    return ServiceResponse<ClusterTaskOutputDto>.Fail(ResponseStatus.BadRequest, $"You cannot delete all Suricata instances from host {host.FQDN}. At least one instance must remain.");
                }
            }
            
            // One timestamp is read once and shared by every host touched in this batch.
            var now = _dateTimeProvider.UtcNow;
            // Delete the service instances and update hosts
            foreach (var instance in allTargetedInstances)
            {
                _logger.LogDebug("Removing instance ID {InstanceId} from host {HostFQDN}", instance.Id, instance.Host.FQDN);
                
                // Mark host as needing a config update
                var host = instance.Host;
                // A host with several targeted instances is flagged on each pass; the result is
                // the same.
                host.NeedsConfigUpdate = true;
                // The cluster was loaded with AsNoTracking, so edits to host are not detected on
                // their own; each changed property is flagged as modified so SaveChangesAsync
                // writes it.
                _dbcontext.Entry(host).Property(x => x.NeedsConfigUpdate).IsModified = true;
                host.UpdatedAt = now;
                _dbcontext.Entry(host).Property(x => x.UpdatedAt).IsModified = true;
                
                // Remove the instance
                _dbcontext.HostServiceInstances.Remove(instance);
            }

            // The instance deletions and host flag updates are written together in this one call.
            await _dbcontext.SaveChangesAsync();
            _logger.LogDebug("Successfully removed {Count} instances from the database", allTargetedInstances.Count);
            
            _logger.LogDebug("Exiting DeleteHostsServicesInstancesAsync successfully");
            return ServiceResponse<ClusterTaskOutputDto>.Succeed();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in DeleteHostsServicesInstancesAsync: {Message}", ex.Message);
            _logger.LogDebug("{ExceptionDetails}", ex.ToString());
            // Unlike DeleteClusterAsync, the exception message is passed through to the caller in
            // the failure text.
            return ServiceResponse<ClusterTaskOutputDto>.Fail(ResponseStatus.BackendError, $"Unexpected error encountered while deleting service instances: {ex.Message}");
        }
    }
}
