/*
 * Creates a new cluster, or only checks that one could be created when ValidateOnly is true. The
 * input first passes license limits, a unique cluster name and host FQDNs not yet stored, then
 * checks specific to the mode. Hosts then get fresh API keys, inherited settings and an SSH key
 * pair are fetched, and the cluster playbook runs in both modes. A validation run then checks that
 * available software versions match across hosts. A real run adds the cluster, its Default conf
 * group, the successful hosts with their service instances, a first ConfSet and its conf
 * attributes, and writes them with one SaveChangesAsync call.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BrameRix.Dtos.ClusterDtos;
using BrameRix.Dtos.HostDtos;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Helpers;
using BrameRix.Infrastructure.Extensions.DtoMapping;

namespace BrameRix.Services.ClusterService;

public partial class ClusterService : IClusterService
{
    /// <summary>
    /// Returns the playbook's ClusterTaskOutputDto as Data on success; its Id is set to the new
    /// cluster's Id only in a real run. Each rejection returns a ServiceResponse with Success false
    /// and a status code rather than throwing.
    /// </summary>
    public async Task<ServiceResponse<ClusterTaskOutputDto>?> NewClusterSetupAsync(NewClusterInputDto input, bool ValidateOnly)
    {

        _logger.LogDebug("Running NewClusterSetupAsync with input: {Input} and ValidateOnly: {ValidateOnly}",
            Utils.GetDtoAsString(input), ValidateOnly);

        // Any exception thrown below, from the database, the helper services or the playbook, is
        // caught at the end and turned into a BackendError response.
        try
        {
            #region License check

            var licensedClusters = _appConfig.GetLicensedClustersCount();
            var currentClusters = await _dbcontext.Clusters.AsNoTracking().CountAsync();
            // Uses >= because the new cluster adds one: with 5 licensed and 5 stored the request
            // is refused, with 4 stored it passes.
            if (currentClusters >= licensedClusters)
            {
                _logger.LogError("You will exceed the license limit of {Count} of allowed number of clusters.", licensedClusters);
                return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.LicenseLimitReached, $"You will exceed the license limit of {licensedClusters} of allowed number of clusters.");
            }
            var licensedHosts = _appConfig.GetLicensedServersCount();
            var currentHostsCount = await _dbcontext.Hosts.AsNoTracking().CountAsync();
            // Counts every requested host, including any that the duplicate-FQDN check below would
            // reject: 8 stored plus 3 requested against 10 licensed gives 11 > 10 and is refused.
            if (currentHostsCount + input.Hosts.Count > licensedHosts)
            {
                _logger.LogError("You will exceed the license limit of allowed number of IDS Hosts of {Count}.", licensedHosts);
                return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.LicenseLimitReached, $"You will exceed the license limit of allowed number of IDS Hosts of {licensedHosts}.");
            }
            // Only stored instances whose TargetSoftwareType is IDS are counted, to match the
            // count taken from the request.
            var currentInstancesCount = await _dbcontext.HostServiceInstances.AsNoTracking().Where(i => i.TargetSoftwareType == SoftwareType.IDS).CountAsync();

            #region counting IDS service instances in the request
            // if we are counting only IDS instances, we need to check that
            var instancesCount = input.Hosts.SelectMany(h => h.ServicesInstances ?? [])
                                .Where(si => si.TargetSoftwareType == SoftwareType.IDS)
                                .Count();
            #endregion
            // IDS instances are capped by the same licensed server count as hosts: 7 stored plus 4
            // requested against 10 licensed gives 11 and is refused. Hosts with null
            // ServicesInstances add nothing through the ?? [] fallback.
            if (currentInstancesCount + instancesCount > licensedHosts)
            {
                _logger.LogError("You will exceed the license limit of allowed number of Suricata Instances of {Count}.", licensedHosts);
                return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.LicenseLimitReached, $"You will exceed the license limit of allowed number of Suricata Instances of {licensedHosts}.");
            }
            
            // A host with null ServicesInstances yields null from Count, and null > 1 is false, so
            // it is never flagged. A host with two IDS instances is flagged and the whole request
            // is refused.
            if (_appConfig.GetLicenseType() == Helpers.LicenseType.Professional)
            {
                // Check if any host has multiple Suricata instances
                var hostsWithMultipleInstances = input.Hosts.Where(h => 
                    h.ServicesInstances?.Count(si => si.TargetSoftwareType == SoftwareType.IDS) > 1).ToList();
                
                if (hostsWithMultipleInstances.Any())
                {
                    _logger.LogError("Professional license does not support multi-instances per host. Please upgrade to Enterprise license or configure only one instance per host.");
                    return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.LicenseLimitReached, "Professional license does not support multi-instances per host. Please upgrade to Enterprise license or configure only one instance per host.");
                }
            }
            #endregion

            // Only stored clusters are searched, and a name match ends the request before any host
            // lookup or playbook run.
            var preExistingCluster = await _dbcontext.Clusters.AsNoTracking().Where(c => c.Name == input.Name).FirstOrDefaultAsync();

            if (preExistingCluster != null)
            {
                _logger.LogWarning("Cluster Setup Wizard: a cluster with the same name ({Name}) already exist, please choose another name.", input.Name);
                return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BadRequest, $"a cluster with the same name ({input.Name}) already exist, please choose another name.");
            }

            var hostsFQDNs = input.Hosts.Select(h => h.FQDN).ToList();
            #region Validate Hosts Not Already in the System
            // Returns only the requested FQDNs that are already stored, so the list holds exactly
            // the duplicates.
            var preExistingHostsFQDN = await _dbcontext.Hosts.AsNoTracking().Where(host => hostsFQDNs.Contains(host.FQDN)).Select(host => host.FQDN).ToListAsync();
            _logger.LogDebug("{Count} host already exist in the system.", preExistingHostsFQDN?.Count);

            // Each duplicate gets its own failed ClusterHostStatus, returned as Data so the caller
            // can see which hosts clash. Hosts that are not duplicates are not listed.
            if (preExistingHostsFQDN?.Count != 0)
            {

                var clusterTaskOutputDto = new ClusterTaskOutputDto
                {
                    HostsStatus = new List<ClusterHostStatus>()
                };

                // Iterate over each HostDto in the input and check if it already exists in the system
                foreach (var dupFQDN in preExistingHostsFQDN ?? [])
                {
                    _logger.LogWarning("host: {FQDN} already exist in the system.", dupFQDN);
                    clusterTaskOutputDto.HostsStatus.Add(new ClusterHostStatus()
                    {
                        Success = false,
                        FQDN = dupFQDN,
                        Description = "Host already exist in another cluster."
                    });

                }
                return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BadRequest, "Host(s) already exist in another cluster.", clusterTaskOutputDto);
            }

            #endregion

            #region validating input
            // A real run needs at least one service instance on every host. The first host with a
            // null or empty list ends the request. Validation runs skip this check.
            if (!ValidateOnly)
            {
                foreach (var host in input.Hosts)
                {
                    if (host.ServicesInstances == null || host.ServicesInstances.Count == 0)
                    {
                        _logger.LogWarning("Host: {FQDN} has no instances.", host.FQDN);
                        return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BadRequest, $"Host: {host.FQDN} has no instances.");
                    }
                }
            }

            if (!ValidateOnly)
            {
                _logger.LogDebug("making sure provided configuration profiles exists.");
                var selectedConfigurationProfiles = input.TargetSoftwareSettings.Select(tss => tss.configurationProfile.Id).ToList();
                var configurationProfiles = await _dbcontext.ConfigurationProfiles.Where(cp => selectedConfigurationProfiles.Contains(cp.Id)).ToListAsync();

                // The query returns each matching profile once, so selecting the same Id twice
                // also fails: two settings with Id 3 give 2 requested but 1 found.
                if (configurationProfiles.Count != selectedConfigurationProfiles.Count)
                {
                    _logger.LogWarning("Selected Configuration Profiles: {ConfigurationProfiles} were not found", string.Join(",", input.TargetSoftwareSettings.Select(tss => tss.configurationProfile.Name).ToList()));
                    return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BadRequest, $"Selected Configuration Profiles: {string.Join(",", input.TargetSoftwareSettings.Select(tss => tss.configurationProfile.Name).ToList())} were not found");
                }
            }
            #endregion

            #region prepare Target Softwares
            // Validation runs replace whatever settings were sent. Each target software gets the
            // profile with the highest Version whose TargetSoftware equals its name, plus empty
            // custom settings. If none match, configurationProfile is left null.
            if (ValidateOnly)
            {
                input.TargetSoftwareSettings = new List<TargetSoftwareSettings>();
                foreach (var ts in input.TargetSoftwares)
                {
                    var cp = await _dbcontext.ConfigurationProfiles.Where(cp => cp.TargetSoftware == ts.Name).OrderByDescending(ts => ts.Version).FirstOrDefaultAsync();
                    input.TargetSoftwareSettings.Add(new TargetSoftwareSettings
                    {
                        TargetSoftwareName = ts.Name,
                        configurationProfile = cp,
                        CustomSettings = new Dictionary<string, string>()
                    });
                }
            }
            #endregion

            #region installing software is just to check end user connection
            #region generate hosts ApiKeys
            _logger.LogDebug("generating hosts Api Keys for {Count} hosts.", input.Hosts.Count);
            // The keys are set on the input host DTOs before those hosts are passed on. In a real
            // run, each saved Host later copies its key from the DTO with the same FQDN.
            foreach (var host in input.Hosts)
            {
                host.ApiKey = Utils.GenerateRandomHostApiKey();
            }
            #endregion

            // get the new cluster settings
            _logger.LogDebug("getting the new cluster settings.");
            // Item1 of the returned tuple is passed to the playbook as conf. Item2 holds the conf
            // attributes stored later under the initial ConfSet.
            var newClusterSettingsResponse = await _confGroupService.GetConfGroupLatestInheritedConfAttributesWithHostSpecificSettingsAsync(-1, input.Hosts, input);

            // Both Success and an Ok status are required. The helper's status code and description
            // are passed through unchanged.
            if (!newClusterSettingsResponse.Success || newClusterSettingsResponse.StatusCode != ResponseStatus.Ok)
            {
                _logger.LogError("failed to get the new cluster settings");
                _logger.LogError(newClusterSettingsResponse.Description);
                return new ServiceResponse<ClusterTaskOutputDto>(false, newClusterSettingsResponse.StatusCode, newClusterSettingsResponse.Description);
            }

            // The plain key pair goes to the playbook, while only encrypted copies are stored on
            // the cluster in a real run.
            var sshKeys = await _encryptionService.GenerateSshKeyPairBasedOnAppConfigurationsAsync();
            if (sshKeys == null)
            {
                _logger.LogError("failed to generate ssh key pair");
                return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BackendError, "failed to generate ssh key pair");
            }

            _logger.LogDebug("running the playbook");
            // Runs in both modes, and ValidateOnly is forwarded. The returned Data carries
            // per-host results and facts, which are used by the checks and entity creation below.
            var response = await _ansiblePlaybookService.SetupNewClusterAsync(
                    input,
                    ValidateOnly,
                    conf: newClusterSettingsResponse.Data.Item1,
                    sshPublicKeyString: sshKeys.PublicKey,
                    sshPrivateKeyString: sshKeys.PrivateKey
                );
            _logger.LogDebug("finished running the playbook");

            // A failed run ends the request with the playbook's description and no Data.
            if (!response.Success)
            {
                _logger.LogError("Installation Failed: {Description}", response.Description);
                return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BackendError, response.Description);
            }

            #region Software can be installed on different available versions, so, if OSDefault we need to get version from host facts and update.
            if (ValidateOnly)
            {
                foreach (var ts in input.TargetSoftwares)
                {
                    if (ts.Repository == RepositoryType.OSDefault)
                    {
                        // Only OSDefault repositories are checked. If hosts report different
                        // available versions, the request ends with
                        // AvailableSoftwareVersionsAreNotUniform and the per-host versions in the
                        // message.
                        if (!response.Data.AreAvailableTargetSoftwareVersionsUniformInHosts(ts.Name))
                        {
                            _logger.LogWarning("available {Name} versions are not the same on target hosts, reported versions are: {Versions}.", ts.Name, string.Join(", ", response.Data.GetAvailableTargetSoftwareVersionPerHost(ts.Name)));
                            return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.AvailableSoftwareVersionsAreNotUniform, $"available {ts.Name} versions are not the same on target hosts, reported versions are: {string.Join(", ", response.Data.GetAvailableTargetSoftwareVersionPerHost(ts.Name))}.");
                        }
                    }
                }
            }
            #endregion

            #endregion

            if (!ValidateOnly)
            {
                _logger.LogDebug("This is an actual deployment, not validation");

                #region if no host successfully deployed, cluster was not created
                // Hosts that failed are left out of the saved cluster, but at least one must
                // succeed. Data is returned here so the caller still sees each host's status.
                if (response.Data.GetSuccessfulHosts().Count == 0)
                {
                    _logger.LogWarning("No Host were successfully deployed, cluster was not created.");
                    return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BackendError, "No Host were successfully deployed, cluster was not created.", response.Data);
                }
                #endregion
                // software was installed or can be installed
                #region update target software with discovered versions from hosts facts
                var targetSoftwares = input.TargetSoftwares.ToEntity();
                // For OSDefault software, the version comes from the installed version in the
                // first successful host's facts. Names are compared case-insensitively, so
                // "suricata" matches "Suricata".
                foreach (var ts in targetSoftwares)
                {
                    if (ts.Repository == RepositoryType.OSDefault)
                    {
                        if (ts.Name.ToLower() == "Suricata".ToLower())
                        {
                            ts.Version = response.Data.GetSuccessfulHosts()[0]
                                                       .Facts.InstalledSuricataVersion;
                        }
                        else if (ts.Name.ToLower() == "Filebeat".ToLower())
                        {
                            ts.Version = response.Data.GetSuccessfulHosts()[0]
                                                       .Facts.InstalledFilebeatVersion;
                        }
                        else
                        {
                            // Unknown software keeps the version it had after ToEntity; only a
                            // warning is logged.
                            _logger.LogWarning("Unknown Software: {Name}", ts.Name);
                        }
                    }
                }
                #endregion

                #region save to database
                // The selected profiles are loaded again without AsNoTracking, so the cluster's
                // ConfigurationProfiles relation points to tracked entities.
                var selectedConfigurationProfiles = input.TargetSoftwareSettings.Select(tss => tss.configurationProfile.Id).ToList();
                var cpe = await _dbcontext.ConfigurationProfiles.Where(cp => selectedConfigurationProfiles.Contains(cp.Id)).ToListAsync();

                // Only encrypted forms of the generated SSH keys are stored on the cluster entity.
                var clusterToAdd = new Models.Cluster
                {
                    Name = input.Name,
                    Description = input.Description,
                    TargetSoftwares = targetSoftwares,
                    ConfigurationProfiles = cpe,
                    SSHUserAccount = input.SSHUserAccount,
                    SSHPort = input.SSHPort,
                    EncryptedPublicKey = _encryptionService.Encrypt(sshKeys.PublicKey),
                    EncryptedPrivateKey = _encryptionService.Encrypt(sshKeys.PrivateKey)
                };

                #region save Cluster
                _logger.LogDebug("adding new cluster: {Name}", clusterToAdd.Name);
                await _dbcontext.Clusters.AddAsync(clusterToAdd);
                #endregion

                #region save Conf Group
                // Each new cluster gets one conf group named Default. It is linked through the
                // Cluster navigation, so no key has to be set by hand before saving.
                var confGroup = new Models.ConfGroup
                {
                    Name = "Default",
                    Description = "Default hosts config group",
                    Cluster = clusterToAdd
                };

                _logger.LogDebug("adding Config Group: {Name}", confGroup.Name);
                await _dbcontext.ConfGroups.AddAsync(confGroup);
                #endregion

                #region save Hosts
                // Only hosts the playbook marked successful become Host entities. The same list is
                // read again here after the checks above.
                var successfulHosts = response.Data.GetSuccessfulHosts();

                _logger.LogDebug("adding successful host to Config Group: {Name}", confGroup.Name);
                _logger.LogDebug("{Count} hosts where successfully out of {HostsCount} hosts", successfulHosts.Count, input.Hosts.Count);

                foreach (var host in successfulHosts)
                {
                    _logger.LogDebug("adding host: {FQDN}", host.FQDN);

                    var hostToAdd = new Models.Host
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

                    await _dbcontext.Hosts.AddAsync(hostToAdd);

                    #region add Host Service Instances
                    // Update Host Service Instances
                    var ids = input.Hosts.FirstOrDefault(h => h.FQDN == host.FQDN)?.ServicesInstances;

                    // Instances come from the input host with the same FQDN. A missing list is
                    // replaced by an empty one, so the host is saved without instances.
                    foreach (var hostServiceInstance in (ids ?? new List<HostServiceInstanceInputDto>()))
                    {
                        var hostServiceInstanceToCreate = hostServiceInstance.ToEntity();

                        // New instances start with both configured and actual status "inactive".
                        // Their timestamps come from the injected date-time provider.
                        hostServiceInstanceToCreate.ConfiguredServiceStatus = "inactive";
                        hostServiceInstanceToCreate.ActualServiceStatus = "inactive";
                        hostServiceInstanceToCreate.Uptime = _dateTimeProvider.UtcNow;
                        hostServiceInstanceToCreate.CreatedAt = _dateTimeProvider.UtcNow;
                        hostServiceInstanceToCreate.UpdatedAt = _dateTimeProvider.UtcNow;
                        hostServiceInstanceToCreate.Host = hostToAdd;

                        await _dbcontext.HostServiceInstances.AddAsync(hostServiceInstanceToCreate);
                    }
                    #endregion
                    // Updates the entry in the playbook output, so the success response tells the
                    // caller the host was deployed.
                    host.Description = "Host has been successfully deployed to the cluster";
                }
                #endregion

                #region save ConfSet

                // there will be always one ConfSet after the first setup of a cluster
                // namely version = 1, Notes = "Initial Configuration."
                var userServiceResponse = await _userService.GetLoggedInUserDetailsAsync();

                // The first ConfSet is always version 1 and records the logged-in user's name as
                // its creator.
                var confSetToAdd = new Models.ConfSet
                {
                    Version = 1,
                    Notes = "Initial Configuration.",
                    CreatedBy = userServiceResponse.Data.UserName,
                    CreatedAt = _dateTimeProvider.UtcNow,
                    ConfGroup = confGroup
                };

                _logger.LogDebug("adding ConfSet with version: {Version} and Notes: {Notes}", confSetToAdd.Version, confSetToAdd.Notes);
                await _dbcontext.ConfSets.AddAsync(confSetToAdd);
                #endregion

                #region save ConfAttributes
                _logger.LogDebug("adding config attributes");

                foreach (var confAttribute in newClusterSettingsResponse.Data.Item2)
                {
                    // Values are cut to 20 characters for logging: a 35-character value logs its
                    // first 20 characters plus "...", while a 12-character value logs whole with
                    // an empty suffix.
                    _logger.LogDebug("adding config attribute with key: {Key}, ConfigurationProfileId: {ConfigurationProfileId} value: {Value}{Etc}",
                            confAttribute.Key,
                            confAttribute.ConfigurationProfile.Id,
                            confAttribute.Value[..Math.Min(20, confAttribute.Value.Length)],
                            confAttribute.Value.Length > 20 ? "..." : ""
                        );
                    var confAttributeResult = await _confAttributeService.CreateConfAttributeAsync(confAttribute.Key,
                                                                            confAttribute.Value,
                                                                            confAttribute.ConfigurationProfile.Id,
                                                                            confSetToAdd);
                    // The first attribute that fails ends the request with that service's status.
                    // Control never reaches the SaveChangesAsync call below.
                    if (!confAttributeResult.Success)
                    {
                        _logger.LogWarning("failed to create config attribute with key: {Key} and value: {Val1}{Val2}",
                                confAttribute.Key,
                                confAttribute.Value[..Math.Min(20, confAttribute.Value.Length)],
                                confAttribute.Value.Length > 20 ? "..." : ""
                            );

                        _logger.LogWarning(confAttributeResult.Description);
                        return new ServiceResponse<ClusterTaskOutputDto>(false, confAttributeResult.StatusCode, confAttributeResult.Description);
                    }
                }
                #endregion


                _logger.LogDebug("save all changes to database.");
                // This method saves all added entities together in this one call. The cluster's Id
                // is read only after the save.
                await _dbcontext.SaveChangesAsync();

                _logger.LogDebug("new cluster id: {Id}", clusterToAdd.Id);
                // Setting Id on the playbook output lets the caller refer to the stored cluster.
                // Validation runs return the output without it.
                response.Data.Id = clusterToAdd.Id;
                #endregion
            }

            _logger.LogDebug("Exiting NewClusterSetupAsync successfully.");
            // Reached by validation runs after the playbook and version checks, and by real runs
            // after the save.
            return new ServiceResponse<ClusterTaskOutputDto>(true, ResponseStatus.Ok, response.Data);
        }
        catch (Exception ex)
        {
            // The full exception goes to the error log and its ToString to debug. The caller
            // receives only the message text.
            _logger.LogError(ex, "Error in NewClusterSetupAsync: {Msg}", ex.Message);
            _logger.LogDebug("{ExString}", ex.ToString());
            return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BackendError, "Unexpected error encountered while setting up a new cluster, details: " + ex.Message);
        }
    }
}
