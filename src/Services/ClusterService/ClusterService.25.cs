/*
 * Adds new hosts to an existing cluster, checking license limits, cluster and config group
 * existence, duplicate FQDNs and, unless only validating, that every service instance monitors at
 * least one interface. It then gives each input host a new API key, fetches the config group's
 * inherited settings for those hosts, decrypts the cluster key pair and passes everything to the
 * Ansible playbook service. Only outside validate-only mode are the hosts the playbook reports as
 * successful stored, with their service instances, in one SaveChangesAsync call. Each failure,
 * including any exception, returns a ServiceResponse with success false rather than throwing.
 */
using BrameRix.Data;
using BrameRix.Dtos.ClusterDtos;
using BrameRix.Dtos.HostDtos;
using BrameRix.Helpers;
using BrameRix.Infrastructure.Extensions.DtoMapping;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using BrameRix.Services.AnsiblePlaybookService;
using BrameRix.Services.ConfAttributeService;
using BrameRix.Services.ConfGroupService;
using BrameRix.Services.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace BrameRix.Services.ClusterService;
public partial class ClusterService : IClusterService
{
    /// <summary>
    /// Used for the license counts, the cluster and config group lookups and the duplicate check,
    /// and to track the new hosts and instances until the single save at the end.
    /// </summary>
    private readonly BrameRixContext _dbcontext;
    private readonly IConfGroupService _confGroupService;
    private readonly IConfAttributeService _confAttributeService;
    private readonly IAnsiblePlaybookService _ansiblePlaybookService;
    private readonly IUserService _userService;
    /// <summary>
    /// Decrypts the cluster's stored public and private keys right before they are handed to the
    /// playbook.
    /// </summary>
    private readonly IEncryptionService _encryptionService;
    /// <summary>
    /// Supplies the licensed server count and the license type used by the limit checks.
    /// </summary>
    private readonly AppConfig _appConfig;
    /// <summary>
    /// Source of the UTC timestamps put on new service instances.
    /// </summary>
    private readonly IDateTimeProvider _dateTimeProvider;

    private readonly ILogger<ClusterService> _logger;

    /// <summary>
    /// When ValidateOnly is true the flag is passed to the playbook, the monitored-interface check
    /// is skipped and nothing is written to the database. API keys are still written onto the input
    /// DTOs in both modes.
    /// </summary>
    public async Task<ServiceResponse<ClusterTaskOutputDto>> AddNewHostsToClusterAsync(long clusterId, 
        AddNewHostsToClusterDto input, bool ValidateOnly)
    {
        try
        {
            _logger.LogDebug("Running AddNewHostsToClusterAsync with clusterId: {Id} with input: {Input} , ValidateOnly: {ValidateOnly}",
                clusterId, Utils.GetDtoAsString(input, 500), ValidateOnly);

            #region validate license limit
            // Counts hosts across every cluster, not just this one. Example: 8 stored hosts plus 3
            // in the input against a limit of 10 gives 11, so the request is rejected.
            var totalHostsBefore = await _dbcontext.Hosts.AsNoTracking().CountAsync();
            var totalHostsAfter = totalHostsBefore + input.Hosts.Count;

            int serversAllocated =  _appConfig.GetLicensedServersCount();

            if (totalHostsAfter > serversAllocated)
            {
                _logger.LogError("You will exceed the license limit of allowed number of IDS Hosts of {Count}.", serversAllocated);
                return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.LicenseLimitReached,
                    $"You will exceed the license limit of allowed number of IDS Hosts " +
                        $"of {serversAllocated}.");
            }

            // A host with more than one IDS-type instance needs an Enterprise license; a host with
            // null ServicesInstances counts as zero here.
            var isAddingMultiIDSInstanceHost = input.Hosts.Any(h => (h.ServicesInstances?.Count(si =>
            si.TargetSoftwareType == SoftwareType.IDS)??0) > 1);

            if (isAddingMultiIDSInstanceHost && _appConfig.GetLicenseType() != LicenseType.Enterprise)
            {
                _logger.LogError("You need an Enterprise license to add a host with more than one Suricata instance.");
                return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.LicenseLimitReached,
                    "You need an Enterprise license to add a host with more than one Suricata instance.");
            }

            // The IDS instance total is checked against the same licensed server count. Example: 9
            // stored IDS instances plus input hosts with 1 and 2 IDS instances gives 12, above a
            // limit of 10.
            var AllserviceInstancesBefore = await _dbcontext.HostServiceInstances.AsNoTracking()
                .Where(i => i.TargetSoftwareType == SoftwareType.IDS).CountAsync();
            var IDSInstancesAfter = AllserviceInstancesBefore + input.Hosts.SelectMany(h => h.ServicesInstances ?? new List<HostServiceInstanceInputDto>())
                .Count(si => si.TargetSoftwareType == SoftwareType.IDS);

            if (IDSInstancesAfter > serversAllocated)
            {
                _logger.LogError("You will exceed the license limit of allowed number of Suricata Instances of {Count}.", serversAllocated);
                return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.LicenseLimitReached,
                    $"You will exceed the license limit of allowed number of Suricata Instances of {serversAllocated}.");
            }
            #endregion

            // Looked up by primary key; the cluster's encrypted key pair is needed later for the
            // playbook.
            var cluster = await _dbcontext.Clusters
               .FindAsync(clusterId);
            if (cluster == null)
            {
                _logger.LogError("Cluster with id: {Id} not found", clusterId);
                return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.NotFound,
                    "Cluster not found.");
            }

            // Narrower than the license check: only IDS instances whose software name is Suricata,
            // compared case-insensitively through ToLower on both sides.
            var isAddingMultiInstancesHost = input.Hosts.Any(h => (h.ServicesInstances?.Count(si =>
            si.TargetSoftwareType == SoftwareType.IDS &&
            si.TargetSoftwareName.ToLower() == "Suricata".ToLower()) ?? 0) > 1);

            if (isAddingMultiInstancesHost)
            {
                // check cluster supports multiple Suricatas on the same Host.
                var clusterSupportMultipleSuricataOnSameHostResponse =
                    await ValidateClusterSupportsMultiInstancesAsync(clusterId);

                // The validation's own status code and description are passed through unchanged to
                // the caller.
                if (!clusterSupportMultipleSuricataOnSameHostResponse.Success)
                {
                    _logger.LogError(clusterSupportMultipleSuricataOnSameHostResponse.Description);
                    return new ServiceResponse<ClusterTaskOutputDto>(false,
                        clusterSupportMultipleSuricataOnSameHostResponse.StatusCode,
                        clusterSupportMultipleSuricataOnSameHostResponse.Description);
                }
            }
            // The tracked config group is later set as the navigation on each new Host.
            var confGroup = await _dbcontext.ConfGroups.FindAsync(input.ConfGroupId);
            if (confGroup == null)
            {
                _logger.LogError("Config Group with id: {ConfGroupId} not found", input.ConfGroupId);
                return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.NotFound,
                    "ConfGroup not found.");
            }

            _logger.LogDebug("making sure provided hosts do not already exist in the system");
            // FQDNs are matched exactly against hosts in any cluster, not only the target one.
            var hostsFQDNs = input.Hosts.Select(h => h.FQDN).ToList();
            List<Host>? hosts = await _dbcontext.Hosts.AsNoTracking().Where(host => hostsFQDNs.Contains(host.FQDN))
                .ToListAsync();
            
            _logger.LogDebug("{Count} already exist in the system.", hosts.Count);
            // Only the clashing hosts get an entry in HostsStatus; the rest of the input is not
            // reported because the whole request is refused.
            if (hosts != null && hosts.Count > 0)
            {
                var output = new ClusterTaskOutputDto
                {
                    HostsStatus = new List<ClusterHostStatus>()
                };

                foreach (Host host in hosts)
                {
                    _logger.LogWarning("host: {FQDN} already exist in the system.", host.FQDN);
                    output.HostsStatus.Add(
                        new ClusterHostStatus
                        {
                            Success = false,
                            FQDN = host.FQDN,
                            Description = "Host already exist in another cluster."
                        });
                }
                _logger.LogWarning("{Count} hosts already exist in the system.", hosts.Count);
                return new ServiceResponse<ClusterTaskOutputDto>(false,
                    ResponseStatus.BadRequest, "Host(s) already exist in another cluster.", output);
            }

            #region validate input is all monitored
            // In validate-only mode hosts with no instances or no monitored interface are not
            // rejected here and go on to the playbook.
            if (!ValidateOnly)
            {
                foreach (var hostInput in input.Hosts)
                {
                    // The first failing host ends the whole request, so no host from the batch is
                    // accepted.
                    if (hostInput.ServicesInstances == null || hostInput.ServicesInstances.Count == 0)
                    {
                        _logger.LogWarning("Host: {FQDN} has no instances.", hostInput.FQDN);
                        return new ServiceResponse<ClusterTaskOutputDto>(false,
                            ResponseStatus.BadRequest,
                            "Host: " + hostInput.FQDN + " has no instances.");
                    }

                    foreach (var hostSevInstance in hostInput.ServicesInstances)
                    {
                        // Each instance needs at least one interface flagged IsMonitored; a null
                        // or empty interface list also fails.
                        if (hostSevInstance.Interfaces == null || hostSevInstance.Interfaces.Count == 0 ||
                            !hostSevInstance.Interfaces.Any(i => i.IsMonitored))
                        {
                            _logger.LogWarning("Host: {FQDN} has no interface selected for service instance: {ServiceInstance}, please select at least one interface to monitor per instance.",
                                hostInput.FQDN, hostSevInstance.Name);
                            return new ServiceResponse<ClusterTaskOutputDto>(false,
                            ResponseStatus.BadRequest,
                            $"Host: {hostInput.FQDN} has no interface selected for service instance: {hostSevInstance.Name}, please select at least one interface to monitor per instance.");
                        }
                    }
                }
            }
            #endregion
            #region Generate host api keys
            _logger.LogDebug("generating hosts Api Keys for {Count} hosts.", input.Hosts.Count); 
            // Keys are written onto the input DTOs so the settings lookup and the playbook see
            // them, and they are later copied to the Host entity by matching FQDN.
            foreach (var hostInput in input.Hosts)
            {
                hostInput.ApiKey = Utils.GenerateRandomHostApiKey();
            }
            #endregion

            _logger.LogDebug("getting Config Group {Name} settings.", confGroup.Name);
            // get first run settings
            var confsResponse = await _confGroupService.GetConfGroupLatestInheritedConfAttributesWithHostSpecificSettingsAsync(
                input.ConfGroupId, input.Hosts, null, null, null);

            // Only Item1 of the returned data is used, as the settings passed to the playbook.
            if (!confsResponse.Success)
            {
                _logger.LogError("failed to get Config Group {Name} settings", confGroup.Name);

                _logger.LogError(confsResponse.Description);

                return new ServiceResponse<ClusterTaskOutputDto>(false,
                   ResponseStatus.BackendError,
                   confsResponse.Description);
            }

            _logger.LogDebug("running the playbook");
            // The plaintext keys stay in local variables and are only given to the playbook call.
            var clusterPublicKey = _encryptionService.Decrypt(cluster.EncryptedPublicKey);
            var clusterPrivateKey = _encryptionService.Decrypt(cluster.EncryptedPrivateKey);
            //run ansible playbook
            var ansibleOutput = await _ansiblePlaybookService.AddNewHostsToCluster(
                        cluster,
                        input,
                        confsResponse.Data.Item1,
                        ValidateOnly,
                        clusterPublicKey,
                        clusterPrivateKey);

            // This covers a failure of the playbook call as a whole; per-host failures come back
            // inside Data and are handled below.
            if (!ansibleOutput.Success)
            {
                _logger.LogError("Failed adding new hosts to cluster: {Description}", ansibleOutput.Description);

                return new ServiceResponse<ClusterTaskOutputDto>(false,
                    ResponseStatus.BackendError,
                    ansibleOutput.Description);
            }
            if (!ValidateOnly)
            {
                // save successful hosts to database
                var successfulHosts = ansibleOutput.Data.GetSuccessfulHosts();

                _logger.LogDebug("there was {SuccessfulCount} successful host out of {AllCount} hosts",
                    successfulHosts.Count, input.Hosts.Count);

                // With no successful host nothing is saved, but the playbook output is still
                // returned so the caller sees each host's status.
                if (successfulHosts.Count == 0)
                {
                    _logger.LogError("no host were successful, no Host were add to the cluster.");

                    return new ServiceResponse<ClusterTaskOutputDto>(false,
                                      ResponseStatus.BackendError,
                                      "No Host were successfully added to the cluster.",
                                      ansibleOutput.Data);
                }

                foreach (var host in successfulHosts)
                {
                    _logger.LogDebug("adding host: {FQDN} to database", host.FQDN);

                    // Name is set to the FQDN, the API key is taken from the first input host with
                    // the same FQDN, and the system facts come from what the playbook gathered.
                    var newHost = new Host
                    {
                        Name = host.FQDN,
                        FQDN = host.FQDN,
                        ApiKey = input.Hosts.FirstOrDefault(h => h.FQDN == host.FQDN)?.ApiKey,
                        Architecture = host.Facts.Architecture,
                        Distribution = host.Facts.Distribution,
                        DistributionVersion = host.Facts.DistributionVersion,
                        Kernel = host.Facts.Kernel,
                        KernelVersion = host.Facts.KernelVersion,
                        PythonVersion = host.Facts.PythonVersion,
                        NetworkInterfaces = host.Facts.Interfaces,
                        ConfGroup = confGroup
                    };
                    // AddAsync only starts tracking the entity; nothing is written until
                    // SaveChangesAsync below.
                    await _dbcontext.Hosts.AddAsync(newHost);

                    // adding host service instances to database
                    var serviceInputInstances = input.Hosts.FirstOrDefault(h => h.FQDN == host.FQDN)?.ServicesInstances;

                    // Instances are built from the caller's input for this FQDN, not from the
                    // playbook facts; no input match yields no instances.
                    foreach(var hostInstance in serviceInputInstances ?? new List<HostServiceInstanceInputDto>())
                    {
                        var hostServiceInstance = hostInstance.ToEntity();
                        // New instances start with both actual and configured status set to
                        // inactive.
                        hostServiceInstance.ActualServiceStatus = "inactive";
                        hostServiceInstance.ConfiguredServiceStatus = "inactive";
                        hostServiceInstance.Uptime = _dateTimeProvider.UtcNow;
                        hostServiceInstance.CreatedAt = _dateTimeProvider.UtcNow;
                        hostServiceInstance.UpdatedAt = _dateTimeProvider.UtcNow;
                        // Linking through the navigation lets EF Core set the foreign key to the
                        // not-yet-saved host when saving.
                        hostServiceInstance.Host = newHost;

                        await _dbcontext.HostServiceInstances.AddAsync(hostServiceInstance);
                    }

                    _logger.LogDebug("Host {FQDN} has been successfully deployed to the cluster", host.FQDN);
                    // This text ends up in the output entry returned to the caller.
                    host.Description = $"Host {host.FQDN} has been successfully deployed to the cluster";
                }
                _logger.LogDebug("save all changes to database.");
                // All hosts and instances are written in one call; if it throws, the catch below
                // returns a generic error even though the playbook step has already run.
                await _dbcontext.SaveChangesAsync();
            }

            _logger.LogDebug("Exiting AddNewHostsToClusterAsync successfully.");

            // In validate-only mode this returns the playbook output with no database changes.
            return new ServiceResponse<ClusterTaskOutputDto>(true,
                    ResponseStatus.Ok,
                    ansibleOutput.Data);
        }
        catch (Exception ex)
        {
            // Any exception becomes a generic BackendError response; the details are only logged.
            _logger.LogError(ex, "Error in AddNewHostsToClusterAsync: {Message}", ex.Message);
            _logger.LogDebug(ex.ToString());

            return new ServiceResponse<ClusterTaskOutputDto>(false,
                ResponseStatus.BackendError,
                "Unexpected error encountered while adding host(s) to cluster.");
        }
    }
}
