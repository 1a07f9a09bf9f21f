/*
 * Applies a requested set of service instances to hosts of one cluster and returns a per-host
 * status list. The cluster is loaded once, with its configuration groups, hosts and instances, and
 * that in-memory graph is used for every later check. Validation runs in this order, and the first
 * failure returns: host membership, instance input, multi-instance support, Enterprise licence,
 * then the total IDS instance cap. Changes are then staged host by host on the tracked entities. A
 * single SaveChangesAsync at the end commits them, and any exception becomes a BackendError
 * response.
 */
using BrameRix.Dtos.ClusterDtos; 
using BrameRix.Dtos.HostDtos; 
using BrameRix.Helpers; 
using BrameRix.Infrastructure.Extensions.DtoMapping; 
using BrameRix.Infrastructure.ResponseHandler; 
using BrameRix.Models; 
using Microsoft.EntityFrameworkCore; 
 
namespace BrameRix.Services.ClusterService;

public partial class ClusterService : IClusterService
{
    public async Task<ServiceResponse<ClusterTaskOutputDto>> UpdateHostsInstances
    (long clusterId, UpdateHostsInstancesInputDto input)
    {
        try
        {
            _logger.LogDebug
                ("Running UpdateHostsInstances with clusterId: {ClusterId} and input: {Input}",
                 clusterId,
                 Utils.GetDtoAsString(input, 500));

            // The eager Include chain matters because every later lookup, including the early
            // no-change exit, reads hosts and instances from this graph instead of querying again.
            var dbCluster =
                await _dbcontext.Clusters
                                .Include(c => c.ConfGroups)
                                .ThenInclude(cg => cg.Hosts)
                                .ThenInclude(h => h.ServicesInstances)
                                .FirstOrDefaultAsync(c => c.Id == clusterId);

            if (dbCluster == null)
            {
                _logger.LogError("Cluster with id: {ClusterId} not found", clusterId);

                return ServiceResponse<ClusterTaskOutputDto>.Fail
                    (ResponseStatus.NotFound, "Cluster not found.");
            }

            // This is true for every deployment type other than Existing. For Existing it is true
            // only when Capabilities reports ConfigurationManagement, and null Capabilities counts
            // as false.
            bool canEditMonitoredInterfaces =
                dbCluster.DeploymentType != DeploymentType.Existing ||
                (dbCluster.Capabilities?.ConfigurationManagement ?? false);

            // Hosts are spread across configuration groups, so they are flattened into one list.
            // This list is what makes a host belong to the cluster.
            var dbHosts = dbCluster.ConfGroups.SelectMany(cg => cg.Hosts).ToList();

            // Check that all input hosts exist in the DB cluster
            var inputHostIds = input.Hosts.Select(h => h.HostId).ToList();
            var dbHostIds = dbHosts.Select(h => h.Id).ToList();
            
            // The loop returns NotFound at the first input host id that is not in this cluster.
            // Because every id is checked here, the later First and FirstOrDefault(...)! lookups
            // on dbHosts cannot miss.
            foreach (var hostId in inputHostIds)
            {
                if (!dbHostIds.Contains(hostId))
                {
                    _logger.LogError("Host with Id {HostId} not found in Cluster {Name}.",
                                     hostId,
                                     dbCluster.Name);

                    return ServiceResponse<ClusterTaskOutputDto>.Fail
                        (ResponseStatus.NotFound,
                         $"Host with Id {hostId} not found in " +
                         $"Cluster {dbCluster.Name}.");
                }
            }

            // Validate the instance input
            string? validationError = ValidateInstanceInputs(dbCluster, input);

            // ValidateInstanceInputs reports failure by returning a non-null message, which is
            // passed through unchanged as a BadRequest.
            if (validationError != null)
            {
                _logger.LogDebug
                    ("Instance input validation failed: {Error}", validationError);

                return ServiceResponse<ClusterTaskOutputDto>.Fail
                    (ResponseStatus.BadRequest, validationError);
            }

            // A host counts as affected when HasInstanceChanges finds an added, removed, renamed
            // or otherwise changed instance, with a null list counting as empty.
            var affectedHosts = input.Hosts.Where(
                                          h => HasInstanceChanges(
                                              dbHosts.First(dbHost => dbHost.Id == h.HostId),
                                              h.Instances ?? new List<HostServiceInstanceInputDto>(),
                                              canEditMonitoredInterfaces))
                                     .Select(h => h.HostId).ToHashSet();

            // If no input host meets the affected rule, the method returns success at this point,
            // before any licence check or database write.
            if (affectedHosts.Count <= 0)
            {
                _logger.LogDebug
                    ("No changes detected in UpdateHostsInstances, returning OK.");

                var outputNoChanges = new ClusterTaskOutputDto
                {
                    HostsStatus = input.Hosts.Select(
                                           inputHost => new ClusterHostStatus
                                           {
                                               FQDN = dbHosts.FirstOrDefault(
                                                                 h =>
                                                                     h.Id == inputHost.HostId)!
                                                            .FQDN,
                                               Success = true,
                                               Description = "No changes needed."
                                           })
                                       .ToList()
                };

                return ServiceResponse<
                        ClusterTaskOutputDto>.Succeed(
                        outputNoChanges);
            }

            // The multi-instance check applies only when a single host asks for more than one IDS
            // instance named Suricata, compared case-insensitively. A failure keeps the status
            // code and summary returned by ValidateClusterSupportsMultiInstancesAsync.
            if (input.Hosts.Any(
                    h => h.Instances?.Count(
                              si => si.TargetSoftwareType == SoftwareType.IDS &&
                                    si.TargetSoftwareName.ToLower() == "Suricata".ToLower()) >
                         1))
            {
                var validationResp = await ValidateClusterSupportsMultiInstancesAsync(
                                         clusterId);

                if (!validationResp.Success)
                {
                    _logger.LogError(validationResp.ErrorSummary);

                    return ServiceResponse<ClusterTaskOutputDto>.Fail
                        (validationResp.StatusCode, validationResp.ErrorSummary);
                }
            }

            // The value from GetLicensedServersCount is used below as the cap on the total number
            // of IDS instances.
            int maxLicensedSuricataInstancesCount =
                _licenseService.GetLicensedServersCount();

            // This check counts every IDS instance whatever its software name. Any host with two
            // or more of them fails unless the licence type is Enterprise.
            if (input.Hosts.Any(
                    h => h.Instances?.Count(
                              si => si.TargetSoftwareType == SoftwareType.IDS) >
                         1) &&
                _licenseService.GetLicenseType() != LicenseService.LicenseType.Enterprise)
            {
                _logger.LogError
                ("You need an Enterprise license to have more " +
                 "than one Suricata instance per host.");

                return ServiceResponse<ClusterTaskOutputDto>.Fail(
                    ResponseStatus.LicenseLimitReached,
                    "You need an Enterprise license to have more " +
                    "than one Suricata instance per host.");
            }

            // The count covers IDS instances in the whole table, not just this cluster.
            // AsNoTracking keeps this read-only query out of the change tracker.
            int dbSuricataInstancesCount = await _dbcontext.HostServiceInstances
                                                           .AsNoTracking()
                                                           .Where(
                                                               i => i.TargetSoftwareType ==
                                                                    SoftwareType.IDS)
                                                           .CountAsync();

            int diff = 0;

            // diff adds up, for each input host, the requested IDS count minus the stored IDS
            // count, with a null list counting as zero. For example, with 8 stored in total and a
            // limit of 10, raising one host from 1 to 3 gives 10 and passes, while raising it to 4
            // gives 11 and fails.
            foreach (var inputHost in input.Hosts)
            {
                var host = dbHosts.First(h => h.Id == inputHost.HostId);

                diff +=
                    (inputHost.Instances?.Count(
                         si => si.TargetSoftwareType == SoftwareType.IDS) ??
                     0) -
                    (host.ServicesInstances?.Count(
                         si => si.TargetSoftwareType == SoftwareType.IDS) ??
                     0);
            }

            if (dbSuricataInstancesCount + diff >
                maxLicensedSuricataInstancesCount)
            {
                _logger.LogError("You will exceed the license limit of " +
                                 "allowed number of Suricata Instances of {Count}.",
                                 maxLicensedSuricataInstancesCount);

                return ServiceResponse<ClusterTaskOutputDto>.Fail
                    (ResponseStatus.LicenseLimitReached,
                     "You will exceed the license limit of allowed number of Suricata " +
                     $"Instances of {maxLicensedSuricataInstancesCount}.");
            }

            var output = new ClusterTaskOutputDto { HostsStatus = new() };

            foreach (var inputHost in input.Hosts)
            {
                // From here on, changes are only staged on tracked entities. Nothing reaches the
                // database until SaveChangesAsync.
                var host = dbHosts.First(h => h.Id == inputHost.HostId);

                // b) existing instances list (List<HostServiceInstance>)
                var dbInstances = host.ServicesInstances?.ToList() ??
                                  new List<HostServiceInstance>();

                // c) input list (may be null)
                var inputInstances = inputHost.Instances ??
                                     new List<HostServiceInstanceInputDto>();

                // 1) Remove DB instances that are NOT listed in the input.
                var instancesToRemove = dbInstances
                                       .Where(dbInst => !inputInstances.Any(
                                                           i => i.Id == dbInst.Id))
                                       .ToList();

                // Every stored instance of this host whose Id is missing from the input is
                // deleted. A null or empty Instances list therefore removes all of them.
                if (instancesToRemove.Any())
                {
                    _logger.LogDebug
                        ("Removing service instances: {Instances}.",
                         Utils.GetDtoAsString(inputInstances, 500));
                    _dbcontext.HostServiceInstances.RemoveRange(instancesToRemove);
                }

                // 2) Update existing or add new instances.
                foreach (var inputInstance in inputInstances)
                {
                    // Instances are matched by Id, within this host only. An input instance whose
                    // Id matches none of this host's instances takes the add branch.
                    var instanceToUpdate =
                        dbInstances.FirstOrDefault(i => i.Id == inputInstance.Id);

                    if (instanceToUpdate != null)
                    {
                        // Interfaces are replaced as a whole list, and only when editing is
                        // allowed and a list was sent. A null list leaves the stored interfaces as
                        // they are. Setting IsModified makes EF include the property in the
                        // UPDATE.
                        if (canEditMonitoredInterfaces &&
                            inputInstance.Interfaces != null)
                        {
                            instanceToUpdate.Interfaces = inputInstance.Interfaces.Select(
                                                                           i => new
                                                                               HostInterface
                                                                           {
                                                                               Name =
                                                                                   i.Name,
                                                                               IsMonitored =
                                                                                   i.IsMonitored
                                                                           })
                                                                       .ToList();
                            _dbcontext.Entry(instanceToUpdate)
                                      .Property(x => x.Interfaces)
                                      .IsModified = true;
                        }

                        UpdatePathFieldIfProvided(instanceToUpdate, inputInstance);

                        // The name is written and marked modified only when it differs, so an
                        // unchanged name adds no column to the update.
                        if (inputInstance.Name != instanceToUpdate.Name)
                        {
                            instanceToUpdate.Name = inputInstance.Name;
                            _dbcontext.Entry(instanceToUpdate)
                                      .Property(x => x.Name)
                                      .IsModified = true;
                        }

                        // UpdatedAt is refreshed on every matched instance, even when no other
                        // field changed.
                        instanceToUpdate.UpdatedAt = _dateTimeProvider.UtcNow;
                        _dbcontext.Entry(instanceToUpdate)
                                  .Property(x => x.UpdatedAt)
                                  .IsModified = true;
                    }
                    else
                    {
                        var newInstance = inputInstance.ToEntity();
                        // New instances start as active on Existing deployments and as inactive
                        // otherwise. The actual and configured status get the same value.
                        var state = dbCluster.DeploymentType == DeploymentType.Existing
                                        ? "active"
                                        : "inactive";
                        newInstance.ActualServiceStatus = state;
                        newInstance.ConfiguredServiceStatus = state;
                        newInstance.CreatedAt = _dateTimeProvider.UtcNow;
                        newInstance.UpdatedAt = _dateTimeProvider.UtcNow;
                        // Setting the Host navigation is what links the new instance to this host
                        // when it is inserted.
                        newInstance.Host = host;
                        await _dbcontext.HostServiceInstances.AddAsync(newInstance);
                    }
                }

                // Every host named in the input is flagged for a configuration refresh, whether or
                // not it was affected. UpdatedAt below is only touched for affected hosts.
                host.NeedsConfigUpdate = true;
                _dbcontext.Entry(host).Property(x => x.NeedsConfigUpdate)
                          .IsModified = true;

                if (affectedHosts.Contains(host.Id))
                {
                    host.UpdatedAt = _dateTimeProvider.UtcNow;
                    _dbcontext.Entry(host).Property(x => x.UpdatedAt)
                              .IsModified = true;
                }

                // Success is recorded before the save. If SaveChangesAsync throws, the catch block
                // returns a BackendError and this list is never returned.
                output.HostsStatus.Add(
                    new ClusterHostStatus
                    {
                        FQDN = host.FQDN,
                        Success = true,
                        Description = "Host service instances updated."
                    });
            }

            // One save commits the removals, updates and inserts for all hosts together.
            await _dbcontext.SaveChangesAsync();
            _logger.LogDebug("Exiting UpdateHostsInstances successfully.");

            return ServiceResponse<ClusterTaskOutputDto>.Succeed(output);
        }
        catch (Exception ex)
        {
            // Every exception, from validation helpers or from the save, is turned into a
            // BackendError whose text includes the exception message. The full stack trace is
            // written only at debug level.
            _logger.LogError(ex, "Error in UpdateHostsInstances: {Message}", ex.Message);
            _logger.LogDebug(ex.ToString());

            return ServiceResponse<ClusterTaskOutputDto>.Fail(
                ResponseStatus.BackendError,
                "Unexpected error encountered while updating hosts instances: " +
                ex.Message);
        }
    }
}
