/*
 * Checks and, unless only validating, deploys and stores a new cluster. License limits,
 * cluster-name clashes and hosts already registered are checked first. Each input host then gets a
 * random API key, the inherited settings come from the conf group service, an SSH key pair is
 * generated and the setup playbook runs. A validation run fills in the newest configuration
 * profiles, checks that software versions and interfaces match across hosts, and returns the
 * playbook output. A real deployment adds the cluster, a default conf group, the hosts that
 * deployed, a version-1 conf set and its attributes, then saves. Failures come back as a
 * ServiceResponse, and any exception is caught at the end.
 */
#region

using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using BrameRix.Dtos.ClusterDtos;
using BrameRix.Infrastructure;
using BrameRix.Infrastructure.Data;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using BrameRix.Services.Interfaces;
using Microsoft.EntityFrameworkCore;
using System;
using System.Security.Cryptography;
using Microsoft.Extensions.Logging;
using BrameRix.Helpers;

#endregion

namespace BrameRix.Services;

/// <summary>
///     ClusterService class.
/// </summary>
public partial class ClusterService : IClusterService
{
    #region Cluster

    /// <summary>
    ///     Create a new IDS Cluster.
    /// </summary>
    /// <param name="input">The new cluster input data.</param>
    /// <param name="ValidateOnly">Whether to only validate the setup without creating the cluster.</param>
    /// <returns>The newly created cluster.</returns>
    public async Task<ServiceResponse<ClusterTaskOutputDto?>> NewClusterSetupAsync(NewClusterInputDto input,
        bool ValidateOnly)
    {
        _logger.LogDebug("Running NewClusterSetupAsync with input: {Input} and ValidateOnly: {ValidateOnly}", Utils.GetDtoAsString(input,500), ValidateOnly);

        try
        {
            var licensedServersCount = _appConfig.GetLicensedClustersCount();

            // Clusters are rejected when the current count already equals the limit, because the
            // new one would go past it: a limit of 5 with 5 stored clusters fails here.
            if (await _dbcontext.Clusters.AsNoTracking().CountAsync() >= licensedServersCount)
            {
                _logger.LogError("You will exceed the license limit of {Count} of allowed number of clusters.",licensedServersCount);
                return new ServiceResponse<ClusterTaskOutputDto?>(false, ResponseStatus.LicenseLimitReached, $"You will exceed the license limit of {licensedServersCount} of allowed number of clusters.");
            }

            var licensedHostsCount = _appConfig.GetLicensedServersCount();
            // Hosts are counted against the limit together with the requested ones. With a limit
            // of 10 and 8 stored hosts, 3 requested make 11 and fail, while 2 requested make
            // exactly 10 and pass.
            if (await _dbcontext.Hosts.AsNoTracking().CountAsync() + input.Hosts.Count > licensedHostsCount)
            {
                _logger.LogError("You will exceed the license limit of allowed number of IDS Hosts of {Count}.",licensedHostsCount);
                return new ServiceResponse<ClusterTaskOutputDto?>(false, ResponseStatus.LicenseLimitReached, $"You will exceed the license limit of allowed number of IDS Hosts of {licensedHostsCount}.");
            }
            
            var cluster = await _dbcontext.Clusters.AsNoTracking()
                .FirstOrDefaultAsync(c => c.Name == input.Name);

            if (cluster != null)
            {
                _logger.LogWarning("Cluster Setup Wizard: a cluster with the same name ({Name}) already exist, please choose another name.",input.Name);

                return new ServiceResponse<ClusterTaskOutputDto?>(false, ResponseStatus.BadRequest,
                    $"a cluster with the same name ({input.Name}) already exist, please choose another name.");
            }
            
            var hostsFQDNs = input.Hosts.Select(h=> h.FQDN).ToList();
            // The FQDN lookup runs over every stored host, whatever cluster it belongs to, so any
            // overlap with an existing host blocks the whole request.
            var hosts = await _dbcontext.Hosts.AsNoTracking().Where(host => hostsFQDNs.Contains(host.FQDN)).ToListAsync();
            
            _logger.LogDebug("{Count} host already exist in the system.",hosts.Count);
            
            // Each conflicting FQDN gets a failed ClusterHostStatus entry in the returned data, so
            // the caller can show which hosts clash. Nothing after this point runs.
            if (hosts is{Count: > 0})
            {
                var err = new ClusterTaskOutputDto
                {
                    HostsStatus = new List<ClusterHostStatus>()
                };
                
                foreach (var host in hosts)
                {
                    _logger.LogWarning("host: {FQDN} already exist in the system.",host.FQDN);
                    
                    err.HostsStatus.Add(new ClusterHostStatus
                    {
                        Success = false,
                        FQDN = host.FQDN,
                        Description = "Host already exist in another cluster."
                    });
                }
                
                _logger.LogWarning("{Count} hosts already exist in the system.",hosts.Count);
                return new ServiceResponse<ClusterTaskOutputDto?>(false, ResponseStatus.BadRequest,
                    "Host(s) already exist in another cluster.",err);
            }

            // On a real deployment every profile ID in TargetSoftwareSettings must match a stored
            // row. The check compares counts, so a selection of [3, 3] finds one row, 1 differs
            // from 2, and the request is rejected. The message lists every selected profile name,
            // not only the ones that are missing.
            if (!ValidateOnly)
            {
                _logger.LogDebug("making sure provided configuration profiles exists.");

                var selectedConfigurationProfiles = input.TargetSoftwareSettings.Select(tss => tss.configurationProfile.Id).ToList();
                var foundConfigurationProfiles = await _dbcontext.ConfigurationProfiles
                    .Where(cp => selectedConfigurationProfiles.Contains(cp.Id)).ToListAsync();

                if(foundConfigurationProfiles.Count != selectedConfigurationProfiles.Count)
                {
                    _logger.LogWarning("Selected Configuration Profiles: {ConfigurationProfiles} were not found", string.Join(",", input.TargetSoftwareSettings.Select(tss=>tss.configurationProfile.Name).ToList()));
                    return new ServiceResponse<ClusterTaskOutputDto?>(false, ResponseStatus.BadRequest, $"Selected Configuration Profiles: {string.Join(",", input.TargetSoftwareSettings.Select(tss=>tss.configurationProfile.Name).ToList())} were not found");
                }
            }

            // A validation run throws away any settings the caller sent and builds one entry per
            // target software. Each entry uses the stored profile with the highest Version for
            // that software; when none exists, configurationProfile stays null.
            if (ValidateOnly)
            {
                input.TargetSoftwareSettings = new List<TargetSoftwareSettings>();
                foreach (var ts in input.TargetSoftwares)
                {
                    var latestConfigurationProfile = await _dbcontext.ConfigurationProfiles
                        .Where(cp => cp.TargetSoftware == ts.Name).OrderByDescending(ts => ts.Version).FirstOrDefaultAsync();
                    input.TargetSoftwareSettings.Add(new TargetSoftwareSettings
                    {
                        TargetSoftwareName = ts.Name,
                        configurationProfile = latestConfigurationProfile,
                        CustomSettings = new Dictionary<string, string>()
                    });
                }
            }

            _logger.LogDebug("generating hosts Api Keys for {Count} hosts.",input.Hosts.Count);
            
            // Every input host gets a key, in validation runs too. Each key is 32 random bytes
            // from the cryptographic generator, encoded as Base64, which gives 44 characters. The
            // key is written onto the input host, so the playbook and the Host records saved later
            // carry the same value.
            foreach (var host in input.Hosts)
            {
                var randomNumber = new byte[32];
                using (var rng = RandomNumberGenerator.Create())
                {
                    rng.GetBytes(randomNumber);
                    var apiKey = Convert.ToBase64String(randomNumber);
                    host.ApiKey = apiKey;
                }
            }
            
            _logger.LogDebug("getting the new cluster settings.");
            // Item1 of the result goes to the playbook. Item2 holds the attributes that are stored
            // later under the new ConfSet.
            var serviceResponse = await _confGroupService.GetConfGroupLatestInheritedConfAttributesWithHostSpecificSettingsAsync(-1, input.Hosts,input);

            // The call only counts as good when Success is true and the status is Ok. Any other
            // result ends setup and passes the service's own status code and description through.
            if (serviceResponse is not { Success: true, StatusCode: ResponseStatus.Ok })
            {
                _logger.LogError("failed to get the new cluster settings");
                _logger.LogError(serviceResponse.Description);
                return new ServiceResponse<ClusterTaskOutputDto?>(false, serviceResponse.StatusCode, serviceResponse.Description);
            }
            
            // The plain public and private keys go to the playbook. Only encrypted copies are
            // stored on the cluster further down.
            var keypair = await _encryptionService.GenerateSshKeyPairBasedOnAppConfigurationsAsync();
            
            if(keypair == null)
            {
                _logger.LogError("failed to generate ssh key pair");
                return new ServiceResponse<ClusterTaskOutputDto?>(false, ResponseStatus.BackendError, "failed to generate ssh key pair");
            }
            
            _logger.LogDebug("running the playbook");
            var playbookResult = await _ansiblePlaybookService.SetupNewClusterAsync(input, ValidateOnly,
                serviceResponse.Data.Item1,keypair.PublicKey, keypair.PrivateKey);
            _logger.LogDebug("finished running the playbook");
            
            // A failed playbook stops both modes with BackendError and the playbook's description,
            // before any version or interface check.
            if(playbookResult.Success == false)
            {
                _logger.LogError("Installation Failed: {Description}", playbookResult.Description);
                return new ServiceResponse<ClusterTaskOutputDto?>(false, ResponseStatus.BackendError, playbookResult.Description);
            }
            
            // Only software installed from the OS default repository is checked. Setup fails when
            // the hosts report different available versions, and the message lists the version
            // reported by each host.
            if (ValidateOnly)
            {
                foreach (var ts in input.TargetSoftwares)
                {
                    if (ts.Repository == RepositoryType.OSDefault)
                    {
                        if(!playbookResult.Data.AreAvailableTargetSoftwareVersionsUniformInHosts(ts.Name))
                        {
                            _logger.LogWarning("available {Name} versions are not the same on target hosts, reported versions are: {Versions}.", ts.Name, string.Join(", ", playbookResult.Data.GetAvailableTargetSoftwareVersionPerHost(ts.Name)));
                            return new ServiceResponse<ClusterTaskOutputDto?>(false, ResponseStatus.AvailableSoftwareVersionsAreNotUniform, $"available {ts.Name} versions are not the same on target hosts, reported versions are: {string.Join(", ", playbookResult.Data.GetAvailableTargetSoftwareVersionPerHost(ts.Name))}.");
                        }
                    }
                }
            }
            
            // Interfaces that differ between hosts do not count as a failure. The response has
            // Success true but the status InterfacesAreNotUniform, so the caller can tell it apart
            // from Ok and still read the playbook data.
            if(ValidateOnly && !playbookResult.Data.AreInterfacesUniformInHosts())
            {
                _logger.LogDebug("host interfaces are not uniform.");
                return new ServiceResponse<ClusterTaskOutputDto?>(true, ResponseStatus.InterfacesAreNotUniform, playbookResult.Data);
            }

            if (ValidateOnly)
            {
                return new ServiceResponse<ClusterTaskOutputDto?>(true, ResponseStatus.Ok, playbookResult.Data);
            }

            {
                _logger.LogDebug("This is an actual deployment, not validation");

                // When hosts only partly succeed, the deployment still goes ahead, but only the
                // successful hosts are stored. With none at all, nothing is added to the database.
                if (playbookResult.Data.GetSuccessfulHosts().Count == 0)
                {
                    _logger.LogWarning("No Host were successfully deployed, cluster was not created.");
                    return new ServiceResponse<ClusterTaskOutputDto?>(false, ResponseStatus.BackendError, "No Host were successfully deployed, cluster was not created.",
                        playbookResult.Data);
                }

                // ts refers to the same list as input.TargetSoftwares, so the versions set below
                // change the input objects, and those objects become the cluster's
                // TargetSoftwares.
                var ts = input.TargetSoftwares;

                // get installed versions on any of the successfully deployed hosts
                // use the first if for each target software as they all should have the same version
                foreach (var targetSoftware in ts)
                {
                    if (targetSoftware.Repository == RepositoryType.OSDefault)
                    {

                        // Names are compared in lower case. Only suricata and filebeat have an
                        // installed-version fact; any other software keeps the version it came in
                        // with. Index 0 always exists, because the case with no successful hosts
                        // returned above.
                        if (targetSoftware.Name.ToLower() == "suricata")
                        {
                            targetSoftware.Version = playbookResult.Data
                                .GetSuccessfulHosts()[0].Facts.InstalledSuricataVersion;
                        }
                        else if (targetSoftware.Name.ToLower() == "filebeat")
                        {
                            targetSoftware.Version = playbookResult.Data
                                .GetSuccessfulHosts()[0].Facts.InstalledFilebeatVersion;
                        }
                        else
                        {
                            _logger.LogWarning("Unknown Software: {Name}", targetSoftware.Name);
                        }
                    }
                }

                // This query does not use AsNoTracking, so the profiles are tracked and linked to
                // the new cluster as existing rows.
                var selectedConfigurationProfiles = input.TargetSoftwareSettings.Select(tss => tss.configurationProfile.Id).ToList();
                var foundConfigurationProfiles = await _dbcontext.ConfigurationProfiles.Where(cp => selectedConfigurationProfiles.Contains(cp.Id)).ToListAsync();
                
                // SSHPrivateKeyPath is left as an empty string. Both keys are stored only as the
                // encryption service's output.
                var newCluster = new Cluster
                {
                    Name = input.Name,
                    Description = input.Description,
                    TargetSoftwares = ts,
                    ConfigurationProfiles = foundConfigurationProfiles,
                    SSHUserAccount = input.SSHUserAccount,
                    SSHPort = input.SSHPort,
                    SSHPrivateKeyPath = "",
                    EncryptedPublicKey = _encryptionService.Encrypt(keypair.PublicKey),
                    EncryptedPrivateKey = _encryptionService.Encrypt(keypair.PrivateKey)
                };
                
                _logger.LogDebug("adding new cluster: {Name}",newCluster.Name);
                await _dbcontext.Clusters.AddAsync(newCluster);
                
                // confGroup will have the new cluster inside its settings
                var confGroup = new ConfGroup
                {
                    Name = "Default",
                    Description = "Default hosts config group",
                    Cluster = newCluster,
                };
                
                // The group points at the newCluster object rather than an ID, so Entity Framework
                // fills in the key relationship when the changes are saved.
                _logger.LogDebug("adding Config Group: {Name}",confGroup.Name);
                await _dbcontext.ConfGroups.AddAsync(confGroup);

                _logger.LogDebug("adding successful host to Config Group: {Name}",confGroup.Name);
                var successfulHosts = playbookResult.Data.GetSuccessfulHosts();
                
                _logger.LogDebug("{Count} hosts where successfully out of {HostsCount} hosts",successfulHosts.Count,input.Hosts.Count);
                foreach (var host in successfulHosts)
                {
                    _logger.LogDebug("adding host: {FQDN}",host.FQDN);

                    // Monitored interfaces are copied only when suricata is among the target
                    // software, in any letter case, and the matching input host has a non-empty
                    // InterfacesToMonitor list. A filebeat-only cluster therefore stores hosts
                    // without interfaces, even when the input lists some. Input hosts are matched
                    // by FQDN, taking the first match.
                    if (input.TargetSoftwares.Select(ts => ts.Name.ToLower()).Contains("suricata") &&  !(input.Hosts.Where(h=>h.FQDN == host.FQDN).FirstOrDefault()?.InterfacesToMonitor?.Count is null or 0))
                    {
                        var newhost = new Host
                        {
                            Name = host.FQDN,
                            FQDN = host.FQDN,
                            ApiKey = input.Hosts.Where(h=>h.FQDN == host.FQDN).FirstOrDefault()?.ApiKey,
                            InterfacesToMonitor = input.Hosts.Where(h=>h.FQDN == host.FQDN).FirstOrDefault()?.InterfacesToMonitor.Select(i => new HostInterface
                            {
                                Name = i.Name,
                                IsMonitored = i.IsMonitored
                            }).ToList(),
                            ConfGroup = confGroup
                        };
                        await _dbcontext.Hosts.AddAsync(newhost);
                    }
                    else
                    {
                        var newhost = new Host
                        {
                            Name = host.FQDN,
                            FQDN = host.FQDN,
                            ApiKey = input.Hosts.Where(h=>h.FQDN == host.FQDN).FirstOrDefault()?.ApiKey,
                            ConfGroup = confGroup
                        };
                        await _dbcontext.Hosts.AddAsync(newhost);
                    }
                    // This description goes on the playbook's output entry for the host, so it is
                    // part of the data returned to the caller.
                    host.Description = "Host has been successfully deployed to the cluster";
                }
                
                // The first configuration set for the default group always starts at version 1.
                var confSet = new ConfSet
                {
                    Version = 1,
                    Notes = "Initial Configuration.",
                    ConfGroup = confGroup
                };
                _logger.LogDebug("adding ConfSet with version: {Version} and Notes: {Notes}",confSet.Version,confSet.Notes);
                await _dbcontext.ConfSets.AddAsync(confSet);

                _logger.LogDebug("adding config attributes");
                
                // Each attribute from Item2 is created through the conf attribute service and
                // attached to the confSet object. The log shows at most 20 characters of the
                // value: a 35-character value logs its first 20 characters followed by "...".
                foreach (var confAttribute in serviceResponse.Data.Item2)
                {
                    _logger.LogDebug("adding config attribute with key: {Key}, ConfigurationProfileId: {ConfigurationProfileId} value: {Value}{Etc}",confAttribute.Key,confAttribute.ConfigurationProfile.Id,confAttribute.Value[..Math.Min(20, confAttribute.Value.Length)],confAttribute.Value.Length > 20 ? "...":"");
                    var response = await _confAttributeService.CreateConfAttributeAsync(confAttribute.Key,
                        confAttribute.Value, confAttribute.ConfigurationProfile.Id, confSet);
                    // When one attribute fails, the method returns that service's status straight
                    // away, and the SaveChangesAsync below is not reached.
                    if (response.Success == false)
                    {
                        _logger.LogWarning("failed to create config attribute with key: {Key} and value: {Val1}{Val2}",confAttribute.Key,confAttribute.Value[..Math.Min(20, confAttribute.Value.Length)],confAttribute.Value.Length > 20 ? "...":"");
                        _logger.LogWarning(response.Description);
                        return new ServiceResponse<ClusterTaskOutputDto?>(false, response.StatusCode, response.Description);
                    }
                }

                _logger.LogDebug("save all changes to database.");
                // The database assigns the cluster's Id during the save. It is copied into the
                // output afterwards so the caller gets the new cluster's identifier.
                await _dbcontext.SaveChangesAsync();
                _logger.LogDebug("new cluster id: {Id}",newCluster.Id);
                playbookResult.Data.Id = newCluster.Id;
            }

            _logger.LogDebug("Exiting NewClusterSetupAsync successfully.");
            return new ServiceResponse<ClusterTaskOutputDto?>(true, ResponseStatus.Ok, playbookResult.Data);
        }
        catch (Exception e)
        {
            // Any exception becomes a BackendError response carrying its message. The full
            // exception text is logged only at debug level.
            _logger.LogError(e,"Error in NewClusterSetupAsync: {Msg}",e.Message);
            _logger.LogDebug(e.ToString());
            return new ServiceResponse<ClusterTaskOutputDto?>(false, ResponseStatus.BackendError, "Unexpected error encountered while setting up a new cluster, details: " + e.Message);
        }
    }
    #endregion
}
