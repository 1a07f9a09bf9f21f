/*
 * Reconciles the service instances and their interfaces on chosen hosts of one cluster with the
 * caller's input. The cluster is loaded with its configuration groups, hosts and instances, and
 * every input host is checked to belong to it. A change check decides whether anything differs; if
 * nothing does, a per-host "no changes" result comes back. Otherwise multi-instance support and
 * license limits are checked, then instances are removed, rewritten or added, each host is flagged
 * for a config update, and everything is saved in one call.
 */
using BrameRix.Data;
using BrameRix.Dtos.ClusterDtos;
using BrameRix.Dtos.HostDtos;
using BrameRix.Helpers;
using BrameRix.Infrastructure.Extensions.DtoMapping;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using BrameRix.Services.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace BrameRix.Services.ClusterService;

public partial class ClusterService : IClusterService
{
    /// <inheritdoc/>
    public async Task<ServiceResponse<ClusterTaskOutputDto>> UpdateHostsInstances(long clusterId, UpdateHostsInstancesInputDto input)
    {
        // Any exception, including one from the final save, is caught below and turned into a
        // BackendError response rather than rethrown.
        try
        {
            _logger.LogDebug("Running UpdateHostsInstances with clusterId: {ClusterId} and input: {Input}", clusterId,
                input.GetDtoAsString());
            // Eager loading is needed because every later step reads dbHost.ServicesInstances in
            // memory rather than querying it again.
            var cluster = await _dbcontext.Clusters
            .Where(c => c.Id == clusterId)
            .Include(c => c.ConfGroups)
                .ThenInclude(cg => cg.Hosts)
                    .ThenInclude(h => h.ServicesInstances)
            .FirstOrDefaultAsync();

            // An unknown cluster id ends the call before any validation or write.
            if (cluster == null)
            {
                _logger.LogError("Cluster with id: {ClusterId} not found", clusterId);
                return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.NotFound, "Cluster not found.");
            }

            // Gather all hosts for the cluster (across confGroups)
            var dbHosts = cluster.ConfGroups.SelectMany(cg => cg.Hosts).ToList();

            // Validate that all input hosts belong to the cluster
            var inputHostIds = input.Hosts.Select(h => h.HostId).ToList();
            var dbHostIds = dbHosts.Select(h => h.Id).ToList();

            // Every input host must be one of the cluster's hosts; the first unknown id returns
            // NotFound and nothing is changed.
            foreach (var hostId in inputHostIds)
            {
                if (!dbHostIds.Contains(hostId))
                {
                    _logger.LogError("Host with Id {HostId} not found in Cluster {Name}.", hostId, cluster.Name);
                    return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.NotFound,
                        $"Host with Id {hostId} not found in Cluster {cluster.Name}.");
                }
            }

            // Check if there are any changes in the service instance configurations
            bool hasChanges = false;
            foreach (var inputHost in input.Hosts)
            {
                // First cannot throw here, because the loop above has already rejected any host id
                // missing from dbHosts.
                var dbHost = dbHosts.First(h => h.Id == inputHost.HostId);
                // Null instance lists on either side count as empty, so a host sent with no
                // instances is compared as having none.
                var dbInstances = dbHost.ServicesInstances?.ToList() ?? new List<HostServiceInstance>();
                var inputInstances = inputHost.Instances ?? new List<HostServiceInstanceInputDto>();

                // Check if counts differ or instances differ
                if (dbInstances.Count != inputInstances.Count ||
                    dbInstances.Any(dbInst => !inputInstances.Any(i => i.Id == dbInst.Id)) ||
                    inputInstances.Any(i => !dbInstances.Any(dbInst => dbInst.Id == i.Id)))
                {
                    // Instances are matched only by Id: db ids {1,2} and input ids {1,3} have
                    // equal counts, but id 2 is absent from the input, so this counts as a change.
                    hasChanges = true;
                    break;
                }

                // Check if interfaces differ for any instance
                foreach (var inputInstance in inputInstances)
                {
                    // Only interfaces of instances present on both sides are compared; other
                    // instance fields are not part of the check.
                    var dbInstance = dbInstances.FirstOrDefault(i => i.Id == inputInstance.Id);
                    if (dbInstance != null)
                    {
                        var dbInterfaces = dbInstance.Interfaces ?? new List<HostInterface>();
                        var inputInterfaces = inputInstance.Interfaces ?? new List<HostInterfaceInputDto>();
                        // Interfaces match when counts are equal and every input interface has a
                        // db interface with the same Name and the same IsMonitored flag.
                        if (dbInterfaces.Count != inputInterfaces.Count)
                        {
                            hasChanges = true;
                            break;
                        }
                        foreach (var inputInterface in inputInterfaces)
                        {
                            var dbInterface = dbInterfaces.FirstOrDefault(i => i.Name == inputInterface.Name);
                            if (dbInterface == null || dbInterface.IsMonitored != inputInterface.IsMonitored)
                            {
                                hasChanges = true;
                                break;
                            }
                        }
                        // These breaks carry the first detected difference out of the nested
                        // loops, so the scan stops at one difference.
                        if (hasChanges) break;
                    }
                }
                if (hasChanges) break;
            }

            // If no changes, return OK
            if (!hasChanges)
            {
                // With no differences, nothing is validated against licenses or written, and each
                // input host reports success with its FQDN.
                _logger.LogDebug("No changes detected in UpdateHostsInstances, returning OK.");
                var noChangeOutput = new ClusterTaskOutputDto
                {
                    HostsStatus = input.Hosts.Select(h =>
                    {
                        var dbHost = dbHosts.First(db => db.Id == h.HostId);
                        return new ClusterHostStatus
                        {
                            FQDN = dbHost.FQDN,
                            Success = true,
                            Description = "No changes detected."
                        };
                    }).ToList()
                };
                return new ServiceResponse<ClusterTaskOutputDto>(true, ResponseStatus.Ok, noChangeOutput);
            }

            // Validate multi-instance support
            bool hasMultipleSuricata = input.Hosts.Any(h =>
                h.Instances?.Count(si => si.TargetSoftwareType == SoftwareType.IDS &&
                    si.TargetSoftwareName.ToLower() == "Suricata".ToLower()) > 1);

            // The cluster-level multi-instance check runs only when some host asks for more than
            // one IDS instance named Suricata, compared case-insensitively.
            if (hasMultipleSuricata)
            {
                var multiInstanceCheck = await ValidateClusterSupportsMultiInstancesAsync(clusterId);
                if (!multiInstanceCheck.Success)
                {
                    _logger.LogError(multiInstanceCheck.Description);
                    return new ServiceResponse<ClusterTaskOutputDto>(false, multiInstanceCheck.StatusCode, multiInstanceCheck.Description);
                }
            }

            // Validate license limits
            var licensedIDSCount = _appConfig.GetLicensedServersCount();

            // This test counts any IDS instances per host, whatever their name, and requires an
            // Enterprise license once a host has more than one.
            if (input.Hosts.Any(h => h.Instances?.Count(si => si.TargetSoftwareType == SoftwareType.IDS) > 1) &&
                _appConfig.GetLicenseType() != LicenseType.Enterprise)
            {
                _logger.LogError("You need an Enterprise license to have more than one Suricata instance per host.");
                return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.LicenseLimitReached, "You need an Enterprise license to have more than one Suricata instance per host.");
            }

            // Validate IDS instance count against license limit
            var existingIDSInstances = await _dbcontext.HostServiceInstances
                .AsNoTracking()
                .Where(i => i.TargetSoftwareType == SoftwareType.IDS)
                .CountAsync();
             
            // The net change is the input IDS count minus the stored IDS count per host, summed: a
            // host going from 1 to 3 adds 2, one going from 2 to 0 adds -2, giving 0. The existing
            // count covers IDS rows in the whole table, not just this cluster.
            var newIDSInstances = input.Hosts
                .Select(inputHost =>
                {
                    var dbHost = dbHosts.First(h => h.Id == inputHost.HostId);
                    var dbInstancesCount = dbHost.ServicesInstances?.Count(si => si.TargetSoftwareType == SoftwareType.IDS) ?? 0;
                    var inputInstancesCount = inputHost.Instances?.Count(si => si.TargetSoftwareType == SoftwareType.IDS) ?? 0;
                    return inputInstancesCount - dbInstancesCount;
                })
                .Sum();

            // The test is strictly greater, so ending exactly at the licensed count is allowed: 5
            // existing plus 0 new against a limit of 5 passes.
            if (existingIDSInstances + newIDSInstances > licensedIDSCount)
            {
                _logger.LogError("You will exceed the license limit of allowed number of Suricata Instances of {Count}.", licensedIDSCount);
                return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.LicenseLimitReached,
                    $"You will exceed the license limit of allowed number of Suricata " +
                    $"Instances of {licensedIDSCount}.");
            }

            // Nothing has been written before this point, so every earlier return leaves the
            // database unchanged. Once any difference was found, every input host is rewritten and
            // flagged below, not only those that differ.
            var output = new ClusterTaskOutputDto
            {
                HostsStatus = new List<ClusterHostStatus>()
            };

            // Update hosts
            foreach (var inputHost in input.Hosts)
            {
                var dbHost = dbHosts.First(h => h.Id == inputHost.HostId);
                var dbInstances = dbHost.ServicesInstances?.ToList() ?? new List<HostServiceInstance>();
                var inputInstances = inputHost.Instances ?? new List<HostServiceInstanceInputDto>();

                // Remove instances not in input
                var instancesToRemove = dbInstances
                    .Where(dbInst => !inputInstances.Any(i => i.Id == dbInst.Id))
                    .ToList();

                // Stored instances whose Id is not in the input are deleted, so omitting an
                // instance from the request removes it.
                if (instancesToRemove.Any())
                {
                    _logger.LogDebug("Removing service instances: {Instances}.", inputInstances.GetDtoAsString());
                    _dbcontext.HostServiceInstances.RemoveRange(instancesToRemove);
                }

                // Update or add instances
                foreach (var inputInstance in inputInstances)
                {
                    // An input instance whose Id matches no stored instance on this host is
                    // treated as new and inserted.
                    var dbInstance = dbInstances.FirstOrDefault(i => i.Id == inputInstance.Id);
                    if (dbInstance != null)
                    {
                        // Update interfaces
                        dbInstance.Interfaces = (inputInstance.Interfaces ?? new List<HostInterfaceInputDto>()).Select(i => new HostInterface
                        {
                            Name = i.Name,
                            IsMonitored = i.IsMonitored
                        }).ToList();
                        // The interface list is replaced wholesale from the input, and the
                        // property is marked modified so the save includes it.
                        _dbcontext.Entry(dbInstance).Property(x => x.Interfaces).IsModified = true;
                        // Each matched instance gets a new UpdatedAt, even if its own interfaces
                        // did not differ.
                        dbInstance.UpdatedAt = _dateTimeProvider.UtcNow;
                        _dbcontext.Entry(dbInstance).Property(x => x.UpdatedAt).IsModified = true;
                    }
                    else
                    {
                        // Add new instance
                        var newInstance = inputInstance.ToEntity();
                        // New instances start with both actual and configured status set to
                        // "inactive".
                        newInstance.ActualServiceStatus = "inactive"; // NEW HOST ON-BOARDING
                        newInstance.ConfiguredServiceStatus = "inactive"; // NEW HOST ON-BOARDING
                        newInstance.CreatedAt = _dateTimeProvider.UtcNow;
                        newInstance.UpdatedAt = _dateTimeProvider.UtcNow;
                        // Linking the new entity to the tracked host ties the inserted row to that
                        // host.
                        newInstance.Host = dbHost;
                        await _dbcontext.HostServiceInstances.AddAsync(newInstance);
                    }
                }

                // Mark agent as needing update
                dbHost.NeedsConfigUpdate = true;
                // NeedsConfigUpdate is set on every processed host, and only this property is
                // marked for writing on the host row.
                _dbcontext.Entry(dbHost).Property(x => x.NeedsConfigUpdate).IsModified = true;

                // Each processed host gets one success entry; failures surface only as the single
                // error response from the catch block.
                output.HostsStatus.Add(new ClusterHostStatus
                {
                    FQDN = dbHost.FQDN,
                    Success = true,
                    Description = "Host service instances updated."
                });
            }

            // Save changes
            await _dbcontext.SaveChangesAsync();

            // Reaching this line means the single save above persisted all removals, rewrites,
            // additions and host flags.
            _logger.LogDebug("Exiting UpdateHostsInstances successfully.");
            return new ServiceResponse<ClusterTaskOutputDto>(true, ResponseStatus.Ok, output);
        }
        catch (Exception e)
        {
            // The message is logged at error level and the full exception text at debug level, and
            // the message is also returned to the caller.
            _logger.LogError(e, "Error in UpdateHostsInstances: {Message}", e.Message);
            _logger.LogDebug(e.ToString());
            return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BackendError,
                $"Unexpected error encountered while updating hosts instances: {e.Message}");
        }
    }
}
