/*
 * Handles cluster operations through the EF Core context: changing which network interfaces of a
 * cluster's service instances are monitored, switching the repository type of a cluster's target
 * software, and a private regex helper that turns matches into dictionaries of named groups. The
 * public methods load the cluster, check the input against the stored data, change tracked
 * entities, mark the changed properties as modified, and save once. Errors and failed checks come
 * back as a ServiceResponse with a status instead of as thrown exceptions. The constructor stores
 * the injected dependencies in fields that the class's methods share.
 */
using BrameRix.Data;
using BrameRix.Dtos.AttributeDtos;
using BrameRix.Dtos.ClusterDtos;
using BrameRix.Dtos.HostDtos;
using BrameRix.Dtos.ReviewRequestDtos;
using BrameRix.Dtos.RuleDtosOld;
using BrameRix.Helpers;
using BrameRix.Infrastructure.Extensions;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using BrameRix.Services.AnsiblePlaybookService;
using BrameRix.Services.ConfAttributeService;
using BrameRix.Services.ConfGroupService;
using BrameRix.Services.ConfSetService;
using BrameRix.Services.Interfaces;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using System.Text.RegularExpressions;

namespace BrameRix.Services.ClusterService
{
    public partial class ClusterService : IClusterService
    {
        public ClusterService(BrameRixContext dbcontext, IConfGroupService confGroupService, IConfSetService confSetService,
            IConfAttributeService confAttributeService, IAnsiblePlaybookService ansiblePlaybook, IUserService userService,
            IEncryptionService encryptionService, IOptions<AppConfig> options, IDateTimeProvider dateTimeProvider,
            ILogger<ClusterService> logger)
        {
            _dbcontext = dbcontext;
            _confGroupService = confGroupService;
            _confAttributeService = confAttributeService;
            _ansiblePlaybookService = ansiblePlaybook;
            _userService = userService;
            _encryptionService = encryptionService;
            // The options value is read once here, and the methods use this snapshot for the life
            // of the service instance.
            _appConfig = options.Value;
            _dateTimeProvider = dateTimeProvider;
            _logger = logger;
        }

        /// <summary>
        /// Changes the monitored interfaces for the provided Instances under the provided cluster in the database.
        /// </summary>
        public async Task<ServiceResponse<bool>> ChangeHostsInstancesMonitoredInterfacesAsync(long clusterId, ChangeHostsInstancesMonitoredInterfacesInputDto input)
        {
            try
            {
                _logger.LogDebug("Running ChangeHostsInstancesMonitoredInterfacesAsync with clusterId: {ClusterId} and Instances {Instances}", clusterId, Utils.GetDtoAsString(input));

                // Conf groups, their hosts and the hosts' service instances are loaded eagerly, so
                // every lookup below runs in memory on this one tracked graph.
                var dbCluster = await _dbcontext.Clusters
                    .Where(c => c.Id == clusterId)
                    .Include(c => c.ConfGroups)
                        .ThenInclude(cg => cg.Hosts)
                            .ThenInclude(h => h.ServicesInstances)
                    .FirstOrDefaultAsync();

                if (dbCluster == null)
                {
                    _logger.LogError("Cluster with id: {Id} not found", clusterId);
                    return new ServiceResponse<bool>(false, ResponseStatus.NotFound, "Cluster was not found.");
                }

                // make sure all provided instances do exist in the system && they all belong to the same cluster
                _logger.LogDebug("making sure provided instances do already exist in the system && they belong to the same cluster");
                var inputInstancesIds = input.Instances.Select(i => i.Id).ToList();
                // Only instances reachable through this cluster's conf groups are searched, so an
                // instance id that belongs to another cluster counts as not found.
                var dbInstances = dbCluster.ConfGroups.SelectMany(cg => cg.Hosts).SelectMany(h => h.ServicesInstances).Where(i => inputInstancesIds.Contains(i.Id)).ToList();
                var dbInstancesIds = dbInstances.Select(i => i.Id).ToList();
                // Every id is checked before anything is changed, so one unknown id rejects the
                // whole request and nothing is saved.
                foreach (var id in inputInstancesIds)
                {
                    if (!dbInstancesIds.Contains(id))
                    {
                        _logger.LogError("Instance with Id {Id} not found in Cluster {Name}.", id, dbCluster.Name);
                        return new ServiceResponse<bool>(false, ResponseStatus.NotFound,
                            $"Instance with Id {id} not found in Cluster {dbCluster.Name}.");
                    }
                }

                // make sure the provided monitored interfaces (if provided) for each instance do match the interfaces 
                // in the database for each instance
                foreach (var inputInstance in input.Instances)
                {
                    var dbInstance = dbInstances.First(i => i.Id == inputInstance.Id);
                    // Both name lists are sorted before SequenceEqual, so order does not matter
                    // but the sets must match exactly. For example, stored [eth1, eth0] and input
                    // [eth0, eth1] match, while input [eth0] alone does not. The input must list
                    // all of the instance's interfaces, not only the monitored ones.
                    var dbInstanceInterfacesNames = dbInstance.Interfaces.Select(i => i.Name).ToList().Order();
                    var inputInstanceInterfacesNames = inputInstance.Interfaces.Select(i => i.Name).ToList().OrderBy(i => i);
                    if (!dbInstanceInterfacesNames.SequenceEqual(inputInstanceInterfacesNames))
                    {
                        var invalidInterfaces = inputInstance.Interfaces.Where(i => !dbInstanceInterfacesNames.Contains(i.Name)).Select(i => i.Name).ToList();
                        _logger.LogDebug("Monitored interfaces settings for instance {Id} on host {FQDN} do not match the interfaces settings in the database, invalid interfaces are: {InvalidInterfaces}", 
                            dbInstance.Id,
                            dbInstance.Host.FQDN,
                            string.Join(',', invalidInterfaces));
                        return new ServiceResponse<bool>(false, ResponseStatus.BadRequest,
                            $"Monitored interfaces settings for instance {inputInstance.Id} on host {dbInstance.Host.FQDN} do not match the interfaces settings in the database, invalid interfaces: {string.Join(',', invalidInterfaces)}");
                    }
                }

                // loop through each instance and save the monitored interface changes.
                _logger.LogDebug("Loop through each instance and save the monitored interface changes.");
                // This runs only after every instance has passed validation, so a rejected request
                // leaves the entities unchanged. If an id appears twice in the input, the second
                // entry is compared against the list the first one wrote, so the last entry wins.
                input.Instances.ToList().ForEach(inputInstance =>
                {
                    var dbInstance = dbInstances.First(i => i.Id == inputInstance.Id);
                    // Only the names of monitored interfaces are compared. For example, stored
                    // monitored [eth0] and input monitored [eth0, eth1] differ, so the list is
                    // replaced and the host is flagged. Identical monitored sets cause no write.
                    var existingMonitoredInterfacesNames = dbInstance.Interfaces.Where(i => i.IsMonitored).Select(i => i.Name).Order();
                    var inputMonitoredInterfacesNames = inputInstance.Interfaces.Where(i => i.IsMonitored).Select(i => i.Name).Order();
                    if (!existingMonitoredInterfacesNames.SequenceEqual(inputMonitoredInterfacesNames))
                    {
                        _logger.LogDebug("Instance {Instance} on Host {FQDN} has its monitored interfaces settings changed, saving changes in database...", dbInstance.Id, dbInstance.Host.FQDN);
                        // The whole interface list is replaced with new objects built from the
                        // input, rather than edited in place.
                        dbInstance.Interfaces = inputInstance.Interfaces.Select(i => new HostInterface()
                        {
                            Name = i.Name,
                            IsMonitored = i.IsMonitored
                        }).ToList();
                        dbInstance.Host.NeedsConfigUpdate = true;
                        // Interfaces is handled as a single property of the instance, so it is
                        // explicitly marked as modified to make sure the replaced list is written.
                        // The host's flag is marked the same way on the next line.
                        _dbcontext.Entry(dbInstance).Property(x => x.Interfaces).IsModified = true;
                        _dbcontext.Entry(dbInstance.Host).Property(x => x.NeedsConfigUpdate).IsModified = true;
                    }
                    else
                    {
                        _logger.LogDebug("Instance {Instance} on Host {FQDN} monitored interfaces settings has not changed.", dbInstance.Id, dbInstance.Host.FQDN);
                    }
                });

                // One save covers every instance changed in the loop, so all the updates are
                // written together.
                await _dbcontext.SaveChangesAsync();

                _logger.LogDebug("Exiting ChangeHostsInstancesMonitoredInterfacesAsync successfully.");
                return new ServiceResponse<bool>(true, ResponseStatus.Ok);
            }
            catch (Exception e)
            {
                // Any exception, including one from the save, is logged and turned into a
                // BackendError response.
                _logger.LogError(e, "Error in ChangeHostsInstancesMonitoredInterfacesAsync: {Msg}", e.Message);
                _logger.LogDebug(e.ToString());
                return new ServiceResponse<bool>(false, ResponseStatus.BackendError,
                    "Unexpected error encountered while updating hosts monitored interfaces.");
            }
        }


        /// <summary>
        /// Sets the repository type of one named target software in a cluster. It checks in this
        /// order: the cluster exists, then the software exists, then the new type is valid. An
        /// unknown software name is therefore reported as NotFound before a bad type is rejected.
        /// </summary>
        public async Task<ServiceResponse<bool>> ChangeTargetSoftwareRepositoryTypeAsync(long clusterId, ChangeTargetSoftwareRepositoryTypeInputDto input)
        {
            try
            {
                _logger.LogDebug("Running ChangeTargetSoftwareRepositoryTypeAsync with clusterId: {ClusterId} with input: {Input}", clusterId, Utils.GetDtoAsString(input));

                // FindAsync looks up the cluster by key. TargetSoftwares is then read straight
                // from the cluster entity without an Include.
                var dbCluster = await _dbcontext.Clusters.FindAsync(clusterId);
                if (dbCluster == null)
                {
                    _logger.LogError("Cluster with id: {ClusterId} not found", clusterId);
                    return new ServiceResponse<bool>(false, ResponseStatus.NotFound, "Cluster not found.");
                }

                // Names are matched without regard to case by lowering both sides, so an input of
                // "kafka" selects a stored "Kafka".
                var targetSoftware = dbCluster.TargetSoftwares
                    .FirstOrDefault(ts => ts.Name.ToLower() == input.TargetSoftwareName.ToLower());
                if (targetSoftware == null)
                {
                    _logger.LogError("Target Software {TargetSoftwareName} not found in Cluster {ClusterName}", input.TargetSoftwareName, dbCluster.Name);
                    return new ServiceResponse<bool>(false, ResponseStatus.NotFound,
                        $"Target Software {input.TargetSoftwareName} not found in Cluster {dbCluster.Name}.");
                }

                // Enum.IsDefined accepts only values that are declared members of RepositoryType.
                // An integer outside the declared values, sent as the enum, is rejected with
                // BadRequest.
                if (!Enum.IsDefined(typeof(RepositoryType), input.NewRepositoryType))
                {
                    _logger.LogError("Invalid Repository Type: {RepositoryType}", input.NewRepositoryType);
                    return new ServiceResponse<bool>(false, ResponseStatus.BadRequest, $"Invalid Repository Type: {input.NewRepositoryType}");
                }

                // This uses the same case-insensitive match as the lookup above, so it updates the
                // element already found.
                dbCluster.TargetSoftwares.First(ts => ts.Name.ToLower() == input.TargetSoftwareName.ToLower()).Repository = input.NewRepositoryType;
                // TargetSoftwares is marked as modified as a whole property, because only an
                // element inside it changed.
                _dbcontext.Entry(dbCluster).Property(c => c.TargetSoftwares).IsModified = true;
                await _dbcontext.SaveChangesAsync();

                _logger.LogDebug("Exiting ChangeTargetSoftwareRepositoryTypeAsync successfully.");
                return new ServiceResponse<bool>(true, ResponseStatus.Ok);
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error in ChangeTargetSoftwareRepositoryTypeAsync: {Msg}", e.Message);
                return new ServiceResponse<bool>(false, ResponseStatus.BackendError,
                    "Unexpected error encountered while changing target software repository type.");
            }
        }



        /// <summary>
        /// Runs the pattern over the whole text and returns one dictionary per match, each holding
        /// the value of every requested group name. For example, the pattern
        /// (?&lt;k&gt;\w+)=(?&lt;v&gt;\d+) on "a=1 b=2" with the names [k, v] gives [{k:a, v:1},
        /// {k:b, v:2}].
        /// </summary>
        private ServiceResponse<ICollection<IDictionary<string, string>>> MatchPattern(string text, string pattern,
            ICollection<string> matchGroupName)
        {
            try
            {
                // An invalid pattern makes the Regex constructor throw. The catch below turns that
                // into a ParseError response.
                var regex = new Regex(pattern);
                var matches = regex.Matches(text);
                // Finding no match at all is treated as a failure, not as an empty successful
                // result.
                if (matches.Count == 0)
                {
                    _logger.LogTraceIfDebugBuild("MatchPattern(): No match found for provided regex");
                    return new ServiceResponse<ICollection<IDictionary<string, string>>>(
                        false,
                        ResponseStatus.ParseError,
                        "No match found for provided regex: " + pattern + ", text: " + text
                    );
                }

                ICollection<IDictionary<string, string>> parsedResults = new List<IDictionary<string, string>>();
                foreach (Match match in matches)
                {
                    IDictionary<string, string> parsedResult = new Dictionary<string, string>();
                    // With an empty list of names, each match adds an empty dictionary.
                    foreach (var name in matchGroupName)
                    {
                        // ContainsKey tests whether the pattern defines the group, not whether the
                        // group took part in this match. A defined group that did not take part
                        // gives an empty string value.
                        if (match.Groups.ContainsKey(name))
                        {
                            parsedResult[name] = match.Groups[name].Value;
                        }
                        else
                        {
                            // A requested name that the pattern does not define fails the whole
                            // call on the first match, and any results already gathered are
                            // discarded.
                            _logger.LogDebug("MatchPattern(): No match group found for provided regex");
                            return new ServiceResponse<ICollection<IDictionary<string, string>>>(
                                false,
                                ResponseStatus.ParseError,
                                "No match group found for provided regex: " + pattern + ", text: " + text
                            );
                        }
                    }

                    parsedResults.Add(parsedResult);
                }

                return new ServiceResponse<ICollection<IDictionary<string, string>>>(
                    true,
                    ResponseStatus.Ok,
                    parsedResults
                );
            }
            catch (Exception e)
            {
                // Any unexpected exception, including one from an invalid pattern, is reported as
                // ParseError rather than BackendError.
                _logger.LogError(e, "Error in MatchPattern(): {Message}", e.Message);
                _logger.LogDebug(e.ToString());
                return new ServiceResponse<ICollection<IDictionary<string, string>>>(
                    false,
                    ResponseStatus.ParseError,
                    "Unexpected error encountered while matching regex pattern."
                );
            }
        }
    }
}
