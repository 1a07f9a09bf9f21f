/*
 * Validates and applies two kinds of cluster edits through the shared EF Core context, and reports
 * each outcome as a ServiceResponse carrying a status instead of letting exceptions escape. Each
 * public method loads the cluster and checks all of its input before it changes any entity. It
 * then changes the tracked entities, marks the changed properties as modified by hand, and calls
 * SaveChangesAsync once, so every change in a request is written together. MatchPattern is a
 * private helper that turns every regex match into a dictionary of the requested named groups.
 */
using Cronos;
using BrameRix.Data;
using BrameRix.Dtos;
using BrameRix.Dtos.ClusterDtos;
using BrameRix.Helpers;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using BrameRix.Services.AnsiblePlaybookService;
using BrameRix.Services.ConfAttributeService;
using BrameRix.Services.ConfGroupService;
using BrameRix.Services.ConfSetService;
using BrameRix.Services.Interfaces;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace BrameRix.Services.ClusterService;

public partial class ClusterService : IClusterService
{
    /// <summary>
    /// The other members of this partial class use these fields. The AppConfig values are read from
    /// options.Value once, when the service is built.
    /// </summary>
    public ClusterService(BrameRixContext dbcontext, IConfGroupService confGroupService, IConfSetService confSetService,
        IConfAttributeService confAttributeService, IAnsiblePlaybookService ansiblePlaybook, IUserService userService,
        IEncryptionService encryptionService, IOptions<AppConfig> options, ILicenseService licenseService, IDateTimeProvider dateTimeProvider, ILogger<ClusterService> logger)
    {
        _dbcontext = dbcontext;
        _confGroupService = confGroupService;
        _confAttributeService = confAttributeService;
        _ansiblePlaybookService = ansiblePlaybook;
        _userService = userService;
        _encryptionService = encryptionService;
        _appConfig = options.Value;
        _licenseService = licenseService;
        _dateTimeProvider = dateTimeProvider;
        _logger = logger;
    }

    /// <summary>
    /// Works in two passes over the same instances. The first pass only validates and can return
    /// NotFound or BadRequest with nothing changed. The second pass writes changes only for
    /// instances whose set of monitored interfaces actually differs.
    /// </summary>
    public async Task<ServiceResponse<bool>> ChangeHostsInstancesMonitoredInterfacesAsync(long clusterId, ChangeHostsInstancesMonitoredInterfacesInputDto input)
    {
        try
        {
            _logger.LogDebug("Running ChangeHostsInstancesMonitoredInterfacesAsync with clusterId: {ClusterId} and Instances {Instances}", clusterId, input.GetDtoAsString());

            // Loads ConfGroups, then Hosts, then ServicesInstances eagerly, so the in-memory
            // search below sees every instance in this cluster. An instance ID from another
            // cluster is never loaded, so it is reported as not found.
            var getClusterFull = await _dbcontext.Clusters
                    .Where(c => c.Id == clusterId)
                    .Include(c => c.ConfGroups)
                    .ThenInclude(cg => cg.Hosts)
                    .ThenInclude(h => h.ServicesInstances)
                    .FirstOrDefaultAsync();

            if (getClusterFull == null)
                {
                    _logger.LogError("Cluster with id: {Id} not found", clusterId);
                    return new ServiceResponse<bool>(false, ResponseStatus.NotFound,
                        "Cluster was not found.");
                }

            _logger.LogDebug("making sure provided instances do already exist in the system && they belong to the same cluster");

            // For example, input IDs [7, 9] against a cluster that holds only instance 7 returns
            // NotFound for 9, before any instance is touched. A repeated ID passes this check, and
            // both of its entries are processed later in input order.
            List<long> inputInstancesIds = input.Instances.Select(i => i.Id ).ToList();
            var dbInstances = getClusterFull.ConfGroups
                                    .SelectMany(cg => cg.Hosts)
                                    .SelectMany(h => h.ServicesInstances)
                                    .Where(i => inputInstancesIds.Contains(i.Id))
                                    .ToList();

            var dbInstancesIds = dbInstances.Select(i => i.Id).ToList();

            foreach (var inputInstanceId in inputInstancesIds)
            {
                if (!dbInstancesIds.Contains(inputInstanceId))
                {
                    _logger.LogError("Instance with Id {Id} not found in Cluster {Name}.", inputInstanceId, getClusterFull.Name);
                    return new ServiceResponse<bool>(false, ResponseStatus.NotFound,
                        $"Instance with Id {inputInstanceId} not found in Cluster {getClusterFull.Name}.");
                }
            }
            // Loop through each instance to make sure the provided monitored interfaces settings
            // are the same as the db instance interfaces settings without any provided invalid interfaces
            foreach (var inputInstance in input.Instances)
            {
            var dbInstance = dbInstances.First(i => i.Id == inputInstance.Id);
            // Both name lists are sorted, so the order of the names does not matter, but the input
            // must list exactly the stored names. With stored [eth0, eth1], the input [eth1, eth0]
            // passes. The inputs [eth0] or [eth0, eth2] fail, and so does a repeated name such as
            // [eth0, eth0, eth1], because the lengths differ.
            var dbInstanceInterfacesNames = dbInstance.Interfaces.Select(i => i.Name).ToList().Order();
            var inputInstanceInterfacesNames = inputInstance.Interfaces.Select(i => i.Name).ToList().OrderBy(i => i);

                // Returns at the first instance that does not match. Instances validated earlier
                // in this loop have not been changed yet.
                if (!dbInstanceInterfacesNames.SequenceEqual(inputInstanceInterfacesNames))
                {
                    var invalidInterfaces = inputInstanceInterfacesNames.Where(n => !dbInstanceInterfacesNames.Contains(n)).ToList();
                    _logger.LogDebug("Monitored interfaces settings for instance {Id} on host {FQDN} do not match the interfaces settings in the database, invalid interfaces are: {InvalidInterfaces}", dbInstance.Id, dbInstance.Host.FQDN, string.Join(',', invalidInterfaces));
                    return new ServiceResponse<bool>(false, ResponseStatus.BadRequest,
                        $"Monitored interfaces settings for instance {inputInstance.Id} on host {dbInstance.Host.FQDN} do not match the interfaces settings in the database, invalid interfaces: {string.Join(',', invalidInterfaces)}");
                }
            }

            _logger.LogDebug("Loop through each instance and save the monitored interface changes.");

            // The names already match, so comparing only the sorted monitored subsets finds
            // instances where an IsMonitored flag was flipped. For example, stored monitored
            // [eth0] against input monitored [eth0, eth1] counts as a change, but an unchanged
            // subset is skipped and leaves the host untouched.
            input.Instances.ToList().ForEach(inputInstance =>
            {
                var dbInstance = dbInstances.First(i => i.Id == inputInstance.Id);
                var dbInstanceIsMonitoredInterfacesNames = dbInstance.Interfaces.Where(i => i.IsMonitored == true).Select(i => i.Name).Order();
                var inputInstanceIsMonitoredInterfacesNames = inputInstance.Interfaces.Where(i => i.IsMonitored == true).Select(i => i.Name).Order();

                if (!dbInstanceIsMonitoredInterfacesNames.SequenceEqual(inputInstanceIsMonitoredInterfacesNames))
                {
                    _logger.LogDebug("Instance {Instance} on Host {FQDN} has its monitored interfaces settings changed, saving changes in database...", dbInstance.Id, dbInstance.Host.FQDN);
                    // Replaces the whole Interfaces collection with new HostInterface objects
                    // built from the input, copying only Name and IsMonitored.
                    dbInstance.Interfaces = inputInstance.Interfaces.Select(i => new HostInterface {
                        Name = i.Name, IsMonitored = i.IsMonitored
                    }).ToList();

                    #region mark as modified
                    // NeedsConfigUpdate and UpdatedAt are set on the owning host. When several
                    // changed instances share a host, they set the same flag again and refresh the
                    // timestamp.
                    dbInstance.Host.NeedsConfigUpdate = true;
                    // The property is marked as modified by hand after the assignment, so
                    // SaveChangesAsync includes Interfaces, NeedsConfigUpdate and UpdatedAt in the
                    // update.
                    _dbcontext.Entry(dbInstance).Property(x => x.Interfaces).IsModified = true;
                    _dbcontext.Entry(dbInstance.Host).Property(x => x.NeedsConfigUpdate).IsModified = true;
                    dbInstance.Host.UpdatedAt = _dateTimeProvider.UtcNow;
                    _dbcontext.Entry(dbInstance.Host).Property(x => x.UpdatedAt).IsModified = true;
                    #endregion
                }
                else
                {
                    _logger.LogDebug("Instance {Instance} on Host {FQDN} monitored interfaces settings has not changed.", dbInstance.Id, dbInstance.Host.FQDN);
                }
            });

            // One save covers every instance changed in the loop above. When nothing changed, the
            // call still returns Ok.
            await _dbcontext.SaveChangesAsync();
            _logger.LogDebug("Exiting ChangeHostsInstancesMonitoredInterfacesAsync successfully.");
            return new ServiceResponse<bool>(true, ResponseStatus.Ok);
        }
        catch (Exception ex)
        {
            // Any exception, including one thrown by the save, becomes BackendError. The full
            // exception text is also logged at debug level.
            _logger.LogError(ex, "Error in ChangeHostsInstancesMonitoredInterfacesAsync: {Msg}", ex.Message);
            _logger.LogDebug(ex.ToString());
            return new ServiceResponse<bool>(false, ResponseStatus.BackendError,
                        "Unexpected error encountered while updating hosts monitored interfaces.");
        }
    }

    /// <summary>
    /// Finds the cluster by primary key, then finds the target software by name, then checks the
    /// repository type. Each check returns its own status before anything is changed.
    /// </summary>
    public async Task<ServiceResponse<bool>> ChangeTargetSoftwareRepositoryTypeAsync(long clusterId, ChangeTargetSoftwareRepositoryTypeInputDto input)
    {
        try
        {
            _logger.LogDebug("Running ChangeTargetSoftwareRepositoryTypeAsync with clusterId: {ClusterId} with input: {Input}", clusterId, input.GetDtoAsString());

            var getCluster = await _dbcontext.Clusters.FindAsync(clusterId);

            if (getCluster == null)
            {
                _logger.LogError("Cluster with id: {ClusterId} not found", clusterId);
                return new ServiceResponse<bool>(false, ResponseStatus.NotFound,
                    "Cluster not found.");
            }

            // Matches names without regard to case, so an input of "sensor" finds a stored
            // "Sensor". If several entries differ only by case, the first one wins.
            var targetSoftware = getCluster.TargetSoftwares.FirstOrDefault(ts => ts.Name.ToLower() == input.TargetSoftwareName.ToLower());
            if (targetSoftware == null)
            {
                _logger.LogError("Target Software {TargetSoftwareName} not found in Cluster {ClusterName}", input.TargetSoftwareName, getCluster.Name);
                return new ServiceResponse<bool>(false, ResponseStatus.NotFound,
                    $"Target Software {input.TargetSoftwareName} not found in Cluster {getCluster.Name}.");
            }
            // The software is looked up before this check, so a missing software reports NotFound
            // even when the type is also invalid. Enum.IsDefined rejects a numeric value that has
            // no named RepositoryType member.
            if (!Enum.IsDefined(typeof(RepositoryType), input.NewRepositoryType))
            {
                _logger.LogError("Invalid Repository Type: {RepositoryType}", input.NewRepositoryType);
                return new ServiceResponse<bool>(false, ResponseStatus.BadRequest,
                    $"Invalid Repository Type: {input.NewRepositoryType}");
            }

            // The same predicate is used again here, so this is the same entry that the lookup
            // above found.
            getCluster.TargetSoftwares.First(ts =>
                ts.Name.ToLower() == input.TargetSoftwareName.ToLower()).Repository = input.NewRepositoryType;

            // explictly mark the cluster as modified
            _dbcontext.Entry(getCluster).Property(c => c.TargetSoftwares).IsModified = true;
            // The timestamp comes from the injected provider. Like TargetSoftwares, it is marked
            // as modified by hand before the single save.
            getCluster.UpdatedAt = _dateTimeProvider.UtcNow;
            _dbcontext.Entry(getCluster).Property(c => c.UpdatedAt).IsModified = true;
            await _dbcontext.SaveChangesAsync();
            _logger.LogDebug("Exiting ChangeTargetSoftwareRepositoryTypeAsync successfully.");
            return new ServiceResponse<bool>(true, ResponseStatus.Ok);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in ChangeTargetSoftwareRepositoryTypeAsync: {Msg}", ex.Message);
            return new ServiceResponse<bool>(false, ResponseStatus.BackendError,
                        "Unexpected error encountered while changing target software repository type.");
        }
    }

    /// <summary>
    /// Builds one dictionary per regex match, keyed by the requested group names. For example,
    /// pattern (?&lt;k&gt;\w+)=(?&lt;v&gt;\w+) with text "a=1 b=2" and names [k, v] gives [{k:a,
    /// v:1}, {k:b, v:2}]. Zero matches returns ParseError, and so does any requested name that the
    /// pattern does not define. An invalid pattern or a null argument throws inside the try and
    /// also ends as ParseError.
    /// </summary>
    private ServiceResponse<ICollection<IDictionary<string, string>>> MatchPattern(string text, string pattern, ICollection<string> matchGroupName)
    {
        try
        {
            var regex = new Regex(pattern);
            var matches = regex.Matches(text);

            if (matches.Count == 0)
            {
                return new ServiceResponse<ICollection<IDictionary<string, string>>>(false, ResponseStatus.ParseError,
                    "No match found for provided regex: " + pattern + ", text: " + text);
            }
            ICollection<IDictionary<string, string>> capturedGroups = new List<IDictionary<string, string>>();
            foreach (var match in matches.Cast<Match>())
            {
                IDictionary<string, string> dict = new Dictionary<string, string>();
                // An empty collection of names produces one empty dictionary for each match.
                foreach (var name in matchGroupName)
                {
                    // ContainsKey tests whether the pattern defines the group, not whether the
                    // group captured anything. A defined optional group that did not take part in
                    // a match is stored as an empty string.
                    if (match.Groups.ContainsKey(name))
                    {
                        dict[name] = match.Groups[name].Value;
                    }
                    else
                    {
                        _logger.LogDebug("MatchPattern(): No match group found for provided regex");
                        // This returns from the whole method, so dictionaries already built for
                        // earlier matches are discarded.
                        return new ServiceResponse<ICollection<IDictionary<string, string>>>(false, ResponseStatus.ParseError,
                            "No match group found for provided regex: " + pattern + ", text: " + text);
                    }
                }
                capturedGroups.Add(dict);
            }
            return new ServiceResponse<ICollection<IDictionary<string, string>>>(true, ResponseStatus.Ok, capturedGroups);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in MatchPattern(): {Message}", ex.Message);
            _logger.LogDebug(ex.ToString());
            return new ServiceResponse<ICollection<IDictionary<string, string>>>(false, ResponseStatus.ParseError,
                        "Unexpected error encountered while matching regex pattern.");
        }
        
    }
}
