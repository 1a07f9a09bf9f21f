/*
 * Onboards a new cluster in two phases: it checks the input, runs the deployment playbook against
 * the hosts, and only after the playbook succeeds builds the database records. The setup step
 * supplies a storage path, the configuration attributes and an SSH key pair, all used later in the
 * method. Entities are only tracked until the single SaveChangesAsync near the end, so any early
 * return leaves no new rows from this method. Failed hosts get no records, while warnings are
 * collected only for existing deployments. This is one part of a partial class and uses the
 * class's shared context, logger and services.
 */
using Cronos;
using BrameRix.Data;
using BrameRix.Dtos.ClusterDtos;
using BrameRix.Dtos.HostDtos;
using BrameRix.Helpers;
using BrameRix.Infrastructure.Extensions;
using BrameRix.Infrastructure.Extensions.DtoMapping;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using BrameRix.Services.AnsiblePlaybookService;
using BrameRix.Services.ConfAttributeService;
using BrameRix.Services.Interfaces;
using Microsoft.EntityFrameworkCore;
using System.Text.Json;
using Host = BrameRix.Models.Host;
using Task = System.Threading.Tasks.Task;

namespace BrameRix.Services.ClusterService
{
    public partial class ClusterService : IClusterService
    {

        public async Task<ServiceResponse<ClusterTaskOutputDto>> DeployNewClusterAsync(NewClusterInputDto input)
        {
            // Every step, including the playbook run, sits inside this try, so any exception
            // becomes a BackendError response instead of being thrown to the caller.
            try
            {
                _logger.LogDebug("Running DeployNewClusterAsync with input: {Input}"
                ,Utils.GetDtoAsString(input, 500)); 
                // The validation result already has the same response type, so a failure is
                // returned as it is.
                var validation = await ValidateNewClusterInputAsync(input);
                if(!validation.Success){return validation;}

                // Additional validation: Ensure each host has at least one instance selected
                foreach (var host in input.Hosts!)
                {
                    
                    // The loop returns at the first host with a null or empty instance list, so
                    // later hosts are not checked.
                    if (host.ServicesInstances == null || host.ServicesInstances.Count == 0)
                    {
                        _logger.LogWarning("Host: {FQDN} has no instances.", host.FQDN);
                        return ServiceResponse<ClusterTaskOutputDto>.Fail(ResponseStatus.BadRequest, $"Host: {host.FQDN} has no instances.");
                        
                    }
                }



                _logger.LogDebug("making sure provided configuration profiles exists.");
                // One profile id is taken per target software setting, and duplicates are kept.
                var selectedConfigurationProfileIds = input.TargetSoftwareSettings
                .Select(tss => tss.configurationProfile.Id).ToList();
                var configurationProfilesResult = await _dbcontext.ConfigurationProfiles
                .Where(cp => selectedConfigurationProfileIds.Contains(cp.Id))
                .ToListAsync();

                // The query returns each matching row once, so the counts must agree. For example,
                // ids [3, 7] with only 3 in the database give 1 != 2. Ids [3, 3] also give 1 != 2
                // and are rejected.
                if (configurationProfilesResult.Count != selectedConfigurationProfileIds.Count)
                {
                    _logger.LogWarning("Selected Configuration Profiles: {ConfigurationProfiles} were not found",
                     string.Join(",", input.TargetSoftwareSettings.Select(tss => tss.configurationProfile.Name).ToList()));
                    return ServiceResponse<ClusterTaskOutputDto>.Fail(ResponseStatus.BadRequest,
                        $"Selected Configuration Profiles: {string.Join(",", input.TargetSoftwareSettings.Select(tss => tss.configurationProfile.Name).ToList())} were not found");
                }


                // The setup step must succeed before the playbook runs, because the playbook needs
                // its storage path and key pair. Its status code and summary are passed through
                // unchanged.
                var storedTargetSoftwareSettingsResult = await PrepareNewClusterSetupAsync(input, false);
                if (!storedTargetSoftwareSettingsResult.Success)
                { return ServiceResponse<ClusterTaskOutputDto>.Fail(storedTargetSoftwareSettingsResult.StatusCode, storedTargetSoftwareSettingsResult.ErrorSummary); }
                var (storagePath, configAttributesList, sshKeyPair) = storedTargetSoftwareSettingsResult.Data;

                _logger.LogDebug("running the deployment playbook");
                // The playbook receives the key pair in plain form. The cluster row below stores
                // only the encrypted form.
                var ansibleOutput = await _ansiblePlaybookService.DeployNewClusterAsync(input, storagePath, sshKeyPair.PublicKey
                , sshKeyPair.PrivateKey);

                _logger.LogDebug("finished running the deployment playbook");
                if (!ansibleOutput.Success)
                {
                    _logger.LogDebug("New cluster deployment playbook failed, Error: {ErrorSummary}, Details: {Details}", ansibleOutput.ErrorSummary ?? ansibleOutput.StructuredErrors.ToShortSummary(), ansibleOutput.StructuredErrors.ToLogString());
                    // A failed playbook returns before any entity is tracked, so nothing is added
                    // to the database.
                    return ansibleOutput.ToFailedAnsibleOperationResponse("New cluster deployment failed");
                }

                _logger.LogDebug("This is an actual deployment, persisting to database");


                // We continue with the others since deployment has been already done, and the idea is to create the cluster
                if (ansibleOutput.Data.GetSuccessfulHosts().Count == 0)
                {
                    // When the run succeeds but no host is reported as successful, the cluster is
                    // not created, even though the playbook has already run on the hosts.
                    _logger.LogWarning("No Host were successfully deployed, cluster was not created.");
                    return ServiceResponse<ClusterTaskOutputDto>.Fail(ResponseStatus.BackendError, "No Host were successfully deployed, cluster was not created.");
                }
                // The profiles are queried again here. The rows from this query, not the earlier
                // check's, are linked to the cluster.
                var targetSoftwares = input.TargetSoftwares.ToEntity();
                var successfulHosts = ansibleOutput.Data.GetSuccessfulHosts();
                var selectedConfigurationProfiles = input.TargetSoftwareSettings.Select(tss => tss.configurationProfile.Id).ToList();
                var chosenConfigurationProfiles = await _dbcontext.ConfigurationProfiles
                .Where(cp => selectedConfigurationProfiles.Contains(cp.Id))
                .ToListAsync();

                // One timestamp is shared by the cluster, the default group and the hosts. Service
                // instances and the ConfSet read UtcNow separately, so their times can differ
                // slightly.
                var createdAt = _dateTimeProvider.UtcNow;
                // AutoRegisterRulesInConfig falls back to false when Settings or RulesManagement
                // is missing. The Failed branch further down may still turn it off before the
                // save.
                var newCluster = new Cluster
                {
                    Name = input.Name,
                    Description = input.Description,
                    DeploymentType = input.DeploymentType,
                    Capabilities = input.Capabilities.ToEntity(input.DeploymentType), // InputDto to Capabilities Model
                    TargetSoftwares = targetSoftwares!,
                    ConfigurationProfiles = chosenConfigurationProfiles!,
                    SSHUserAccount = input.SSHUserAccount,
                    SSHPort = input.SSHPort,
                    EncryptedPublicKey = _encryptionService.Encrypt(sshKeyPair.PublicKey),
                    EncryptedPrivateKey = _encryptionService.Encrypt(sshKeyPair.PrivateKey),
                    CreatedAt = createdAt,
                    UpdatedAt = createdAt,
                    Settings = new ClusterSettings {
                        RulesManagement = new RulesManagementSettings {
                            AutoRegisterRulesInConfig = input.Settings?.RulesManagement?.AutoRegisterRulesInConfig ?? false
                        }
                    },
                };
                _logger.LogDebug("adding new cluster: {Name}", newCluster.Name);
                // AddAsync only starts tracking here. The insert happens in the single
                // SaveChangesAsync below, which also assigns the generated ids.
                await _dbcontext.Clusters.AddAsync(newCluster);

                // Every successful host is placed in this single group. The ConfSet that holds the
                // initial attributes also hangs off this group.
                var newConfGroup = new ConfGroup()
                {
                    Name = "Default",
                    Description = "Default hosts config group",
                    Cluster = newCluster,
                    CreatedAt = createdAt,
                    UpdatedAt = createdAt
                };
                _logger.LogDebug("adding Config Group: {Name}", newConfGroup.Name);
                await _dbcontext.ConfGroups.AddAsync(newConfGroup);
                //adding hosts
                _logger.LogDebug("adding successful host to Config Group: {Name}", newConfGroup.Name);
                _logger.LogDebug("{Count} hosts where successfully out of {HostsCount} hosts"
                , successfulHosts.Count, input.Hosts.Count);
                // Only hosts reported as successful are iterated. Input hosts that failed
                // deployment get no Host or instance rows, but the input list is still used in the
                // warning count later.
                foreach (var host in successfulHosts)
                {
                    _logger.LogDebug("adding host: {FQDN}", host.FQDN);
                    var newHost = new Host
                    {
                        Name = host.FQDN,
                        FQDN = host.FQDN,
                        ApiKey = input.Hosts.FirstOrDefault(h => h.FQDN == host.FQDN)?.ApiKey, // from UI
                        Architecture = host.Facts.Architecture,
                        Distribution = host.Facts.Distribution,
                        DistributionVersion = host.Facts.DistributionVersion,
                        Kernel = host.Facts.Kernel,
                        KernelVersion = host.Facts.KernelVersion,
                        PythonVersion = host.Facts.PythonVersion,
                        NetworkInterfaces = host.Facts.Interfaces,
                        DetectedSuricataBuildFlags = host.Facts.DetectedSuricataBuildFlags,
                        DetectedPlatformType = (HostPlatformType)host.Facts.DetectedPlatformType.GetValueOrDefault(),
                        IsSuricataConfigPlatformManaged = host.Facts.DetectedSuricataConfigPlatformManaged,
                        ConfGroup = newConfGroup,
                        CreatedAt = createdAt,
                        UpdatedAt = createdAt,

                    };
                    await _dbcontext.Hosts.AddAsync(newHost);

                    // Adding host services instances
                    var hostInput = input.Hosts.FirstOrDefault(h => h.FQDN == host.FQDN);
                    // If no input host matches this FQDN, the loop runs over an empty list and the
                    // host is saved with no instances.
                    foreach (var serviceInstance in hostInput?.ServicesInstances ?? new List<HostServiceInstanceInputDto>())
                    {
                        var instanceEntity = serviceInstance.ToEntity();
                        // In case of existing deployment: set backup info from playbook facts
                        if (input.DeploymentType == DeploymentType.Existing)
                        {
                            // The backup path and its time are set only for Existing deployments,
                            // and only when the facts report a non-blank path.
                            if (!string.IsNullOrWhiteSpace(host.Facts?.ConfigBackupPath))
                            {
                                instanceEntity.ConfigBackupPath = host.Facts.ConfigBackupPath;
                                instanceEntity.ConfigBackupTimestamp = _dateTimeProvider.UtcNow;
                            }
                        }

                        // add ConfiguredServiceStatus, ActualServiceStatus based on DeploymentType
                        var serviceStatus = input.DeploymentType == DeploymentType.Existing ? "active" : "inactive";
                        // For example, an Existing deployment gives "active" for both statuses,
                        // and any other deployment type gives "inactive" for both.
                        instanceEntity.ConfiguredServiceStatus = serviceStatus;
                        instanceEntity.ActualServiceStatus = serviceStatus;
                        instanceEntity.Uptime = _dateTimeProvider.UtcNow;
                        instanceEntity.CreatedAt = _dateTimeProvider.UtcNow;
                        instanceEntity.UpdatedAt = _dateTimeProvider.UtcNow;
                        // Setting the navigation property, not an id, links the instance to the
                        // host that is not yet saved.
                        instanceEntity.Host = newHost;
                        await _dbcontext.HostServiceInstances.AddAsync(instanceEntity);
                    }

                    // This changes the playbook output entry, which is later returned as the
                    // response data.
                    host.Description = "Host has been successfully deployed to the cluster";
                }

                // Create a ConfSet to store the new deployment config attributes
                var usernameLookup = await _userService.GetLoggedInUserDetailsAsync();

                // CreatedBy reads usernameLookup.Data directly, without checking the lookup's
                // result. Version 1 marks this set as the group's starting configuration.
                var newConfSet = new ConfSet
                {
                    Version = 1,
                    Notes = "Initial Configuration.",
                    CreatedBy = usernameLookup.Data.UserName,
                    CreatedAt = _dateTimeProvider.UtcNow,
                    ConfGroup = newConfGroup
                };
                _logger.LogDebug("adding ConfSet with version: {Version} and Notes: {Notes}",
                newConfSet.Version, newConfSet.Notes);

                await _dbcontext.ConfSets.AddAsync(newConfSet);
                _logger.LogDebug("adding config attributes");
                foreach (var entry in configAttributesList)
                {
                    // Only the first 20 characters of the value are logged. For example, a
                    // 35-character value logs its first 20 characters followed by "...", and a
                    // 12-character value is logged whole with no suffix.
                    _logger.LogDebug("adding config attribute with key: {Key}, ConfigurationProfileId: {ConfigurationProfileId} value: {Value}{Etc}",
                     entry.Key, entry.ConfigurationProfile.Id, entry.Value.Substring(0, Math.Min(20, entry.Value.Length)),
                      entry.Value.Length > 20 ? "..." : "");
                    // Each attribute is attached to the tracked newConfSet and its own profile id
                    // before the cluster has been saved.
                    var createConfAttributeResult = await _confAttributeService
                    .CreateConfAttributeAsync(entry.Key, entry.Value, entry.ConfigurationProfile.Id, newConfSet, true);
                    if (!createConfAttributeResult.Success)
                    {
                        _logger.LogWarning("failed to create config attribute with key: {Key} and value: {Val1}{Val2}",
                        entry.Key, (entry.Value.Substring(0, Math.Min(20, entry.Value.Length))), (entry.Value.Length > 20 ? "..." : ""));
                        _logger.LogWarning(createConfAttributeResult.ErrorSummary);
                        // The first attribute that fails stops the method, so the remaining
                        // attributes are skipped and this method's final save never runs.
                        return ServiceResponse<ClusterTaskOutputDto>.Fail(createConfAttributeResult.StatusCode, createConfAttributeResult.ErrorSummary);
                    }
                }

                // ------------------------------------------------------------------
                // Build deploy warnings (Existing mode only)
                // ------------------------------------------------------------------
                var deployWarnings = new List<string>();

                if (input.DeploymentType == DeploymentType.Existing
                    && input.Capabilities.RulesManagement)
                {
                    // The count covers instances from every input host, including hosts the
                    // playbook did not report as successful. For example, three IDS instances
                    // where one has a blank RulesDir give a count of 1.
                    var idsWithoutRulesDir = input.Hosts
                        .SelectMany(h => h.ServicesInstances ?? new List<HostServiceInstanceInputDto>())
                        .Count(i => i.TargetSoftwareType == SoftwareType.IDS
                                    && string.IsNullOrWhiteSpace(i.RulesDir));

                    if (idsWithoutRulesDir > 0)
                    {
                        deployWarnings.Add(
                            $"{idsWithoutRulesDir} IDS instance(s) have no rules directory detected. " +
                            $"BrameRix will write rules to its default path; ensure Suricata is configured to load rules from that location or set the rules directory on each instance.");
                    }
                }

                if (input.DeploymentType == DeploymentType.Existing
                    && input.Settings?.RulesManagement?.AutoRegisterRulesInConfig == true)
                {
                    // The playbook output is turned into one overall status plus the warning texts
                    // and the per-host failures used in the branches below.
                    var (registrationStatus, registrationWarnings, registrationFailures) =
                        EvaluateRulesRegistrationOutcomes(ansibleOutput.Data);

                    switch (registrationStatus)
                    {
                        case RulesRegistrationOverallStatus.Ok:
                            // Ok adds nothing, so a clean registration alone does not make the
                            // response carry warnings.
                            break;

                        case RulesRegistrationOverallStatus.OkWithWarnings:
                            deployWarnings.AddRange(registrationWarnings);
                            break;

                        case RulesRegistrationOverallStatus.Failed:
                            _logger.LogWarning(
                                "One or more rule-file registration instances failed during onboarding of cluster {ClusterName}; " +
                                "auto-registration will be disabled in the persisted cluster settings. Per-host outcomes: {Outcomes}",
                                newCluster.Name, registrationFailures.ToLogString());

                            // Persist auto-registration off so the save daemon does not retry against
                            // IDS instances whose yaml has not been patched
                            newCluster.Settings!.RulesManagement!.AutoRegisterRulesInConfig = false;

                            // The flag is changed on the tracked cluster before SaveChangesAsync,
                            // so the saved settings already hold false.
                            deployWarnings.Add(
                                "BrameRix could not register its rule files on one or more hosts during onboarding. " +
                                "Auto-registration has been disabled in the saved cluster settings. Resolve the per-host issues listed below, then re-enable 'Auto-register rule files in suricata.yaml' from Cluster Settings -> Rules Management.");

                            // One warning line is added per task error on each failed host. For
                            // example, two hosts with two errors each add four lines after the
                            // summary line.
                            foreach (var hostFailure in registrationFailures)
                            {
                                foreach (var te in hostFailure.TaskErrors)
                                {
                                    deployWarnings.Add($"Host {hostFailure.Host} - {te.Task}: {te.Message}");
                                }
                            }
                            break;
                    }
                }

                _logger.LogDebug("save all changes to database.");
                // This single save writes the cluster, group, hosts, instances and ConfSet
                // together.
                await _dbcontext.SaveChangesAsync();
                _logger.LogDebug("new cluster id: {Id}", newCluster.Id);
                // The output carries the new id only after the save has generated it. The marker
                // step that follows uses newConfGroup.Id in the same way and is given
                // deployWarnings, so the count checked below is taken after that step.
                ansibleOutput.Data.Id = newCluster.Id;

                // Baseline markers should reflect the cluster's configured state.
                await RecordInstanceIdentityMarkersAfterDeploymentAsync(newCluster, newConfGroup.Id, deployWarnings);

                _logger.LogDebug("Exiting DeployNewClusterAsync successfully.");
                // Any warning, from the rules checks or the marker step, turns the result into a
                // success with warnings and the same output data.
                if (deployWarnings.Count > 0)
                {
                    return ServiceResponse<ClusterTaskOutputDto>.SucceedWithWarnings(deployWarnings, ansibleOutput.Data);
                }

                return ServiceResponse<ClusterTaskOutputDto>.Succeed(ansibleOutput.Data);
            }
            catch (Exception ex)
            {
                // The playbook may already have changed the hosts by the time an exception reaches
                // here. The response reports only the exception message.
                _logger.LogError(ex, "Error in DeployNewClusterAsync: {Msg}",ex.Message);
                _logger.LogDebug( ex.ToString());
                return ServiceResponse<ClusterTaskOutputDto>.Fail(ResponseStatus.BackendError, "Unexpected error encountered while deploying a new cluster, details: " + ex.Message);
            }
        }
    }
}
