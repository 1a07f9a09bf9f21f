/*
 * Deletes a whole cluster, or chosen service instances inside a cluster, through the Entity
 * Framework database context, and turns each outcome into a ServiceResponse carrying a status and
 * message. DeleteClusterAsync loads the cluster with its groups, hosts, configuration sets,
 * attributes and profile links, unlinks the profiles, marks the dependent rows for removal and
 * commits them with one SaveChangesAsync call. DeleteHostsServicesInstancesAsync reads the cluster
 * without change tracking and runs a chain of checks, each of which can return NotFound or
 * BadRequest early. Only when every check passes does it remove the requested Suricata instances
 * and flag their hosts through NeedsConfigUpdate. In both methods an exception is logged and
 * reported as BackendError instead of being thrown to the caller.
 */
using BrameRix.Data;
using BrameRix.Dtos.ClusterDtos;
using BrameRix.Infrastructure.ArgumentParsing;
using BrameRix.Infrastructure.PackageManager.Facts;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using BrameRix.Services.SoftwareValidationService;
using Microsoft.EntityFrameworkCore;
using System.Security.Cryptography;
using System.Text.Json;
using BrameRix.Services.PackageManagerService;
using BrameRix.Dtos.ConfigurationProfileDtos;
using BrameRix.Dtos.ConfigurationSetDtos;
using BrameRix.Helpers;
using BrameRix.Dtos.HostDtos;
using BrameRix.Infrastructure.PackageManager.Files;
using Cronos;
using BrameRix.Services.ConfigurationProfileService;
using System.Text.RegularExpressions;
using BrameRix.Infrastructure.PackageManager.Packages;
using Host = BrameRix.Models.Host;

namespace BrameRix.Services.ClusterService
{
    public partial class ClusterService : IClusterService
    {
        /// <summary>
        /// Returns NotFound when the id matches no cluster, and Ok after deletion. The Include
        /// chains matter because the removal loops below walk ConfGroups, Hosts, ConfSets and
        /// ConfAttributes in memory, so only rows loaded here are marked for deletion by this
        /// method.
        /// </summary>
        public async Task<ServiceResponse<ClusterOutputDto>> DeleteClusterAsync(long clusterId)
        {
            try
            {
                _logger.LogDebug("Running DeleteClusterAsync with clusterId: {ClusterId}", clusterId);

                // make sure cluster exists
                Cluster? cluster = await _dbcontext.Clusters
                    .Include(c => c.ConfGroups).ThenInclude(cg => cg.Hosts)
                    .Include(c => c.ConfGroups).ThenInclude(cg => cg.ConfSets).ThenInclude(cs => cs.ConfAttributes)
                    .Include(c => c.ConfigurationProfiles)
                    .FirstOrDefaultAsync(c => c.Id == clusterId);

                if (cluster == null)
                {
                    _logger.LogWarning("Cluster with clusterId: {ClusterId} was not found.", clusterId);
                    return new ServiceResponse<ClusterOutputDto>(false, ResponseStatus.NotFound, "Cluster not found");
                }

                // Handle Cluster Configuration Profile
                foreach (var profile in cluster.ConfigurationProfiles.ToList())
                {
                    // The loop runs over a ToList copy because removing items from the collection
                    // while enumerating it directly would throw.
                    _logger.LogDebug("Removing Cluster link with Configuration Profile {Id}:{Name}.", profile.Id, profile.Name);
                    // Removing the profile from the navigation collection drops only the link
                    // between cluster and profile; the profile itself is never passed to Remove
                    // here.
                    cluster.ConfigurationProfiles.Remove(profile);
                }

                // Remove only marks entities as Deleted in the change tracker, and nothing reaches
                // the database until the single SaveChangesAsync call below.
                _logger.LogDebug("Removing Cluster: {ClusterName}", cluster.Name);
                // remove cluster from database
                _dbcontext.Remove(cluster);

                // debug log the ConfGroups 
                foreach (ConfGroup confGroup in cluster.ConfGroups)
                {
                    _logger.LogDebug("Removing Cluster: {ClusterName} Config Group: Id: {GroupId}, {GroupName}, {GroupDescription}",
                                        cluster.Name, confGroup.Id, confGroup.Name, confGroup.Description);
                    _dbcontext.Remove(confGroup);
                }

                // Hosts, sets and attributes are gathered by walking the groups loaded above, so
                // each one reached through those includes is marked for removal.
                IEnumerable<Host> hosts = cluster.ConfGroups.SelectMany(cg => cg.Hosts);
                foreach (var host in hosts)
                {
                    _logger.LogDebug("Removing host with Id: {HostId} and FQDN: {Fqdn}", host.Id, host.FQDN);
                    _dbcontext.Remove(host);
                }

                IEnumerable<ConfSet> confSets = cluster.ConfGroups.SelectMany(cg => cg.ConfSets);
                foreach (var cs in confSets)
                {
                    _logger.LogDebug("Removing ConfSet with id: {ConfSetId} and version: {ConfSetVersion}", cs.Id, cs.Version);
                    _dbcontext.Remove(cs);
                }

                // Attributes are reached through two SelectMany steps, group to set and then set
                // to attribute. For example, two groups holding three sets between them, each set
                // with four attributes, yield twelve attribute removals.
                IEnumerable<ConfAttribute> confAttrs = cluster.ConfGroups.SelectMany(cg => cg.ConfSets).SelectMany(cs => cs.ConfAttributes);
                foreach (var ca in confAttrs)
                {
                    _logger.LogDebug("Removing Config Attribute with Id: {ConfAttrId} and Key: {ConfAttrKey} with target software: {ConfAttrTargetSoftware}",
                                                ca.Id, ca.Key, ca.TargetSoftware);
                    _dbcontext.Remove(ca);
                }

                // One SaveChangesAsync call commits every Deleted state marked above together; if
                // it throws, the catch block returns BackendError with a fixed message.
                _logger.LogDebug("Saving all changes to database");
                // save changes
                await _dbcontext.SaveChangesAsync();

                _logger.LogDebug("Exiting DeleteClusterAsync successfully.");
                return new ServiceResponse<ClusterOutputDto>(true, ResponseStatus.Ok, "Cluster was deleted successfully");
            }
            catch (Exception ex)
            {
                // The full exception goes to the log, while the caller receives only a generic
                // message.
                _logger.LogError(ex, "Error in DeleteClusterAsync: {Message}", ex.Message);
                _logger.LogDebug(ex.ToString());
                return new ServiceResponse<ClusterOutputDto>(false, ResponseStatus.BackendError, "Unexpected error encountered while deleting cluster.");
            }
        }

        /// <summary>
        /// input.Instances must be non-null, and its ids name the instances to remove. The first
        /// failing check returns at once, and nothing is changed unless every check passes.
        /// </summary>
        public async Task<ServiceResponse<ClusterTaskOutputDto>> DeleteHostsServicesInstancesAsync(long clusterId, HostsServicesInstancesActionInputDto input)
        {
            try
            {
                _logger.LogDebug("Running DeleteHostsServicesInstancesAsync with clusterId: {ClusterId}, input: {Input}", clusterId, input.GetDtoAsString(500));

                // We use AsNoTracking here because we don't need to track the cluster for scenario where no instances actually need to be removed
                // This is some instances were already gone before User issued the remove command
                Cluster? cluster = await _dbcontext.Clusters
                    .AsNoTracking()
                    .Where(c => c.Id == clusterId)
                    .Include(c => c.ConfGroups)
                    .ThenInclude(cg => cg.Hosts)
                    .ThenInclude(h => h.ServicesInstances)
                    .FirstOrDefaultAsync();

                // The cluster graph is read with AsNoTracking, so none of these entities are
                // tracked yet; the delete loop at the end attaches only the instances and hosts it
                // changes.
                if (cluster == null)
                {
                    _logger.LogError("Cluster with id: {ClusterId} not found", clusterId);
                    return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.NotFound, "Cluster not found.");
                }

                // find any hosts with input instances 
                IEnumerable<Host> hosts = cluster.ConfGroups.SelectMany(cg => cg.Hosts);

                // Count() enumerates the lazy SelectMany. A cluster whose groups hold no hosts
                // cannot contain any instance, so it is reported as NotFound before the ids are
                // checked.
                if (hosts.Count() == 0)
                {
                    _logger.LogError("Cluster with id: {ClusterId} has no hosts", clusterId);
                    return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.NotFound, $"Cluster with id: {clusterId} has no hosts");
                }

                // Get list of instance IDs from input
                var inputInstanceIds = input.Instances.Select(i => i.Id).ToList();

                // Find instances in the cluster that match the input IDs
                var clusterInstanceIds = hosts.SelectMany(h => h.ServicesInstances).Select(si => si.Id).ToList();
                // Except is a set difference, so any requested id that is absent from the cluster
                // fails the whole request. For example, input ids 5 and 8 against cluster ids 5, 6
                // and 7 leave 8 missing and return NotFound naming 8. Duplicate input ids collapse
                // and are not reported twice.
                var missingInstanceIds = inputInstanceIds.Except(clusterInstanceIds).ToList();
                if (missingInstanceIds.Count > 0)
                {
                    _logger.LogError("Service instances with IDs {InstanceIds} not found in the provided cluster", string.Join(", ", missingInstanceIds));
                    return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.NotFound, $"Service instances with IDs {string.Join(", ", missingInstanceIds)} not found in the provided cluster.");
                }

                // retrieve all the instances to delete
                var allTargetedInstances = hosts.SelectMany(h => h.ServicesInstances).Where(i => inputInstanceIds.Contains(i.Id)).ToList(); ;

                // Check if any instances were found
                HostServiceInstance? firstInstance = allTargetedInstances.FirstOrDefault();
                // Every input id was just shown to exist in the cluster, so the targeted list is
                // empty only when the input list was empty; this branch therefore catches an empty
                // request.
                if (firstInstance == null)
                {
                    _logger.LogError("No service instances found in the provided cluster");
                    return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.NotFound, "No service instances found in the provided cluster.");
                }

                // Check all the software service instance types are Suricata
                if (firstInstance.TargetSoftwareName.ToLower() != "Suricata".ToLower())
                {
                    // Only the first instance's name is compared here, ignoring case. The loop
                    // below then forces every other targeted instance to share that name and type,
                    // so together the two checks limit the request to Suricata instances.
                    _logger.LogError("Only Suricata instances can be deleted. Found {SoftwareName} instead.",
                                          firstInstance.TargetSoftwareName);
                    return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BadRequest,
                                            $"Only Suricata instances can be deleted. Found {firstInstance.TargetSoftwareName} instead.");
                }

                // Check all instances are the same type and name
                SoftwareType firstInstanceSoftwareType = firstInstance.TargetSoftwareType;
                string firstInstanceSoftwareName = firstInstance.TargetSoftwareName;
                // For example, a request that mixes a Suricata instance with an instance of
                // another name, or with one of the same name but a different TargetSoftwareType,
                // is rejected with BadRequest naming the first mismatching id.
                foreach (var instance in allTargetedInstances)
                {
                    if (instance.TargetSoftwareType != firstInstanceSoftwareType ||
                        instance.TargetSoftwareName.ToLower() != firstInstanceSoftwareName.ToLower())
                    {
                        _logger.LogError("Service instance with ID {InstanceId} does not match the software type and name of the first instance",
                                      instance.Id);
                        return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BadRequest,
                            $"Service instance with ID {instance.Id} does not match the software type and name of the first instance.");
                    }
                }

                // Get target software from cluster
                TargetSoftware? targetSoft = cluster.TargetSoftwares.FirstOrDefault(ts => ts.Type == firstInstanceSoftwareType &&
                                                                                    ts.Name.ToLower() == firstInstanceSoftwareName.ToLower());

                // The cluster must list a TargetSoftware with the same type and, ignoring case,
                // the same name as the instances; otherwise the request returns NotFound before
                // anything is changed.
                if (targetSoft == null)
                {
                    _logger.LogError("Target software {SoftwareName} not found in cluster configuration", firstInstanceSoftwareName);
                    return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.NotFound,
                        $"Target software {firstInstanceSoftwareName} not found in cluster configuration.");
                }

                // Get all hosts with instances that need to be deleted
                var hostsWithInstancesToDelete = hosts
                    .Where(h => h.ServicesInstances != null && h.ServicesInstances.Count > 0)
                    .Where(h => h.ServicesInstances.Any(si => inputInstanceIds.Contains(si.Id)))
                    .ToList();

                // Only hosts holding at least one requested instance are checked below. The null
                // and empty filter keeps Any from running on a host that has no instances.
                _logger.LogDebug("Found {Count} hosts with instances that need to be deleted", hostsWithInstancesToDelete.Count);

                // Validate - for each host, check if deleting the instances would leave it without any instances of the same type/name
                foreach (Host host in hostsWithInstancesToDelete)
                {
                    // Get all instances of this software type/name on the host
                    List<HostServiceInstance> allInstancesOnHost = host.ServicesInstances
                                                                    .Where(si => si.TargetSoftwareName.ToLower() == "Suricata".ToLower())
                                                                    .ToList();
                    // Find which ones we're deleting
                    List<HostServiceInstance> instancesBeingDeleted = allInstancesOnHost
                                                                    .Where(si => inputInstanceIds.Contains(si.Id))
                                                                    .ToList();

                    // If the host would have no instances of this type left after deletion, reject the request
                    if (allInstancesOnHost.Count == instancesBeingDeleted.Count)
                    {
                        // The rule applies per host: each affected host must keep at least one
                        // instance named Suricata, counted regardless of software type. For
                        // example, a host with Suricata instances 5 and 6 may lose 5 (two counted,
                        // one deleted), but a request for both gives two equal to two and is
                        // rejected. No host is changed, even if the other hosts would pass.
                        _logger.LogError("You cannot delete all Suricata instances from host {HostFQDN}. At least one instance must remain.",
                                       host.FQDN);
                        return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BadRequest,
                            $"You cannot delete all Suricata instances from host {host.FQDN}. At least one instance must remain.");
                    }
                }

                // All validations passed, proceed with deleting instances
                foreach (HostServiceInstance instance in allTargetedInstances)
                {
                    // This loop is reached only after every host has passed the check above, so a
                    // rejected request leaves the database untouched.
                    _logger.LogDebug("Removing instance ID {InstanceId} from host {HostFQDN}",
                                                      instance.Id, instance.Host.FQDN);

                    // set NeedConfigUpdate to true for the host
                    var host = instance.Host;
                    // A host that loses several instances is flagged once per instance, which
                    // leaves the same true value.
                    host.NeedsConfigUpdate = true;
                    // The host came from a no-tracking query, so Entry attaches it as Unchanged,
                    // and marking only this property as modified makes the save write that one
                    // column. Remove likewise attaches each untracked instance as Deleted, so one
                    // SaveChangesAsync call applies both kinds of change.
                    _dbcontext.Entry(host).Property(x => x.NeedsConfigUpdate).IsModified = true;

                    // remove the instance
                    _dbcontext.HostServiceInstances.Remove(instance);
                }

                // Save changes
                await _dbcontext.SaveChangesAsync();
                _logger.LogDebug("Successfully removed {Count} instances from the database", allTargetedInstances.Count);
                _logger.LogDebug("Exiting DeleteHostsServicesInstancesAsync successfully");
                return new ServiceResponse<ClusterTaskOutputDto>(true, ResponseStatus.Ok, "Service instances successfully deleted");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in DeleteHostsServicesInstancesAsync: {Message}", ex.Message);
                _logger.LogDebug(ex.ToString());
                // Unlike DeleteClusterAsync, the message returned here includes the exception
                // text.
                return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BackendError, "Unexpected error encountered while deleting service instances: " + ex.Message);
            }
        }
    }
}
