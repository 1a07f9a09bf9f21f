/*
 * Adds a batch of hosts to an existing cluster, or only dry-runs the deployment when ValidateOnly
 * is set. The method runs a fixed chain of gates: licence limits, cluster lookup, a multi-instance
 * capability check, configuration group lookup, a duplicate FQDN check and, for real runs only,
 * per-instance field validation. Any failing gate returns a failed response before anything is
 * written. Hosts that pass get new API keys, the group's merged settings are fetched, and the
 * cluster's decrypted SSH key pair is passed to the playbook service. After a real run, the
 * successful hosts, their service instances and the group's update time are saved in one call, and
 * identity markers are recorded after that.
 */
using BrameRix.Data;
using BrameRix.Dtos.ClusterDtos;
using BrameRix.Dtos.HostDtos;
using BrameRix.Helpers;
using BrameRix.Infrastructure.Extensions;
using BrameRix.Infrastructure.Extensions.DtoMapping;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using BrameRix.Services.AnsiblePlaybookService;
using BrameRix.Services.ConfGroupService;
using BrameRix.Services.Interfaces;
using BrameRix.Services.LicenseService;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using static BrameRix.Infrastructure.Extensions.DtoMapping.HostServiceInstanceMappingExtensions;

namespace BrameRix.Services.ClusterService
{
    public partial class ClusterService : IClusterService
    {
        /// <summary>
        /// Returns the playbook's per-host output on success. With ValidateOnly true, the same
        /// gates and playbook call run, but instance fields are not checked and nothing is stored.
        /// Every expected failure returns a failed ServiceResponse rather than throwing.
        /// </summary>
        public async Task<ServiceResponse<ClusterTaskOutputDto>> AddNewHostsToClusterAsync(
            long clusterId, AddNewHostsToClusterDto input, bool ValidateOnly)
        {
            // Any exception not handled inside, such as database errors or decryption errors other
            // than ArgumentException, ends in the catch at the bottom with a generic BackendError.
            try
            {
                _logger.LogDebug(
                    "Running AddNewHostsToClusterAsync with clusterId: {Id} with input: {Input} , ValidateOnly: {ValidateOnly}",
                    clusterId, Utils.GetDtoAsString(input, 500), ValidateOnly);

                // licensing check:
                // 1. too many servers added
                var totalExistingHosts = await _dbcontext.Hosts
                    .AsNoTracking().CountAsync();
                // The count covers every stored host in all clusters, so the limit applies to the
                // whole system rather than to this cluster.
                int count = totalExistingHosts;
                int allowedCount = _licenseService.GetLicensedServersCount();
                // Example: 8 stored hosts plus 3 new ones gives 11, which exceeds a limit of 10,
                // so the request is rejected before the cluster is looked up.
                if (count + input.Hosts.Count > allowedCount)
                {
                    _logger.LogError(
                        "You will exceed the license limit of allowed number of IDS Hosts of {Count}.", allowedCount);
                    return ServiceResponse<ClusterTaskOutputDto>.Fail(ResponseStatus.LicenseLimitReached,
                        $"You will exceed the license limit of allowed number of IDS Hosts " +
                        $"of {allowedCount}.");
                }

                // 2. one host over 1 suricata instance
                bool firstHostMoreThan1Suricata = input.Hosts.Any(h =>
                    h.ServicesInstances?.Count(si => si.TargetSoftwareType == SoftwareType.IDS) > 1);
                // A host counts here when it has two or more IDS instances of any software name. A
                // host with a null instance list gives a null count, and the lifted comparison
                // null > 1 is false, so such a host never triggers this check.
                if (firstHostMoreThan1Suricata &&
                    _licenseService.GetLicenseType() != LicenseType.Enterprise)
                {
                    _logger.LogError(
                        "You need an Enterprise license to add a host with more than one Suricata instance.");
                    return ServiceResponse<ClusterTaskOutputDto>.Fail(
                        ResponseStatus.LicenseLimitReached,
                        "You need an Enterprise license to add a host with more than one Suricata instance.");
                }

                // 3. too many suricata services
                var existingTotalSuricata = await _dbcontext.HostServiceInstances.AsNoTracking()
                    .Where(i => i.TargetSoftwareType == SoftwareType.IDS)
                    .CountAsync();
                // This counts stored IDS instances in every cluster, not only the target cluster.
                var numOfSuricata = existingTotalSuricata;
                var numberOfNewSuricata = input.Hosts.SelectMany(h => h.ServicesInstances ?? [])
                    .Count(si => si.TargetSoftwareType == SoftwareType.IDS);
                // New IDS instances are checked against the same allowedCount read for hosts.
                // Example: 9 stored IDS instances plus two hosts with one each gives 11, which
                // fails a limit of 10.
                if (numOfSuricata + numberOfNewSuricata > allowedCount)
                {
                    _logger.LogError(
                        "You will exceed the license limit of allowed number of Suricata Instances" +
                        " of {Count}.", allowedCount);
                    return ServiceResponse<ClusterTaskOutputDto>.Fail(
                        ResponseStatus.LicenseLimitReached,
                        $"You will exceed the license limit of allowed number of Suricata Instances" +
                        $" of {allowedCount}.");
                }


                // make sure cluster id exists
                var cluster = await _dbcontext.Clusters.FindAsync(clusterId);
                // FindAsync returns a tracked entity. Its deployment type, capabilities and
                // encrypted keys are all read later.
                if (cluster == null)
                {
                    _logger.LogError("Cluster with id: {Id} not found",
                        clusterId);
                    return ServiceResponse<ClusterTaskOutputDto>.Fail(ResponseStatus.NotFound,
                        "Cluster not found.");
                }

                /****** MultiInstance GUARD BEFORE PLAYBOOK CALL *******/
                bool multipleSuricataInstances = input.Hosts.Any(h =>
                    h.ServicesInstances?.Count(si =>
                        si.TargetSoftwareType == SoftwareType.IDS &&
                        si.TargetSoftwareName.ToLower() == "Suricata".ToLower()) > 1);

                // Unlike the licence check, this check only counts IDS instances named Suricata in
                // any letter case, so a host with one Suricata instance and one other IDS instance
                // passes here. The cluster capability check runs only when some host has two or
                // more Suricata instances.
                if (multipleSuricataInstances)
                {
                    var multiInstancesCapabilityCheckResponse =
                        await ValidateClusterSupportsMultiInstancesAsync(clusterId);

                    if (!multiInstancesCapabilityCheckResponse.Success)
                    {
                        // The capability check's status code and summary are passed through to the
                        // caller unchanged.
                        _logger.LogError(multiInstancesCapabilityCheckResponse.ErrorSummary);
                        return ServiceResponse<ClusterTaskOutputDto>.Fail(
                            multiInstancesCapabilityCheckResponse.StatusCode,
                            multiInstancesCapabilityCheckResponse.ErrorSummary);
                    }
                }

                // make sure config group id exists
                var confGroup = await _dbcontext.ConfGroups.FindAsync(input.ConfGroupId);
                // The group is tracked, so its UpdatedAt change later is saved together with the
                // new hosts.
                if (confGroup == null)
                {
                    _logger.LogError("Config Group with id: {ConfGroupId} not found",
                        input.ConfGroupId);
                    return ServiceResponse<ClusterTaskOutputDto>.Fail(ResponseStatus.NotFound,
                        "Config Group not found.");
                }

                // validation that there are not hosts that are already in the system
                _logger.LogDebug("making sure provided hosts do not already exist in the system");
                // The lookup matches exact FQDNs through Contains. Any match in any cluster
                // rejects the whole batch.
                var hostsFQDNs = input.Hosts.Select(h => h.FQDN).ToList();
                var existingHosts = await _dbcontext.Hosts
                    .AsNoTracking().Where(host => hostsFQDNs.Contains(host.FQDN))
                    .ToListAsync();
                _logger.LogDebug("{Count} already exist in the system.", existingHosts.Count);
                if (existingHosts != null && existingHosts.Count > 0)
                {
                    var output = new ClusterTaskOutputDto
                    {
                        HostsStatus = []
                    };
                    foreach (var host in existingHosts)
                    {
                        _logger.LogWarning("host: {FQDN} already exist in the system.",
                            host.FQDN);
                        output.HostsStatus.Add(new ClusterHostStatus
                        {
                            Success = false,
                            FQDN = host.FQDN,
                            Description = "Host already exist in another cluster."
                        });
                    }

                    _logger.LogDebug("{Count} hosts already exist in the system.",
                        existingHosts.Count);
                    var existingHostsResponse = ServiceResponse<ClusterTaskOutputDto>.Fail(
                        ResponseStatus.BadRequest,
                        "Host(s) already exist in another cluster.");
                    existingHostsResponse.Data = output;
                    return existingHostsResponse;
                }

                // validate service instances fields
                if (!ValidateOnly)
                {
                    // Field validation runs only for real deployments; a validate-only call goes
                    // straight on to the playbook. Each capability defaults to false when the
                    // cluster has no capabilities recorded.
                    var isManualCluster = cluster.DeploymentType == DeploymentType.Existing;
                    var hasConfigManagement = cluster.Capabilities?.ConfigurationManagement ?? false;
                    var hasRulesManagement = cluster.Capabilities?.RulesManagement ?? false;
                    var hasLogManagement = cluster.Capabilities?.LogManagement ?? false;

                    foreach (var host in input.Hosts)
                    {
                        // Hosts are checked in input order, and the first problem found ends the
                        // request, so problems on later hosts are not reported.
                        if (host.ServicesInstances == null || host.ServicesInstances.Count == 0)
                        {
                            _logger.LogWarning("Host: {FQDN} has no instances.", host.FQDN);
                            return ServiceResponse<ClusterTaskOutputDto>.Fail(ResponseStatus.BadRequest,
                                $"Host {host.FQDN} has no instances.");
                        }

                        // An instance passes only when at least one of its interfaces is marked as
                        // monitored. A null or empty interface list fails in the same way.
                        foreach (var instance in host.ServicesInstances)
                        {
                            // each instance must have at least one interface selected to monitor
                            if (instance.Interfaces == null || instance.Interfaces.Count == 0 ||
                                !instance.Interfaces.Any(i => i.IsMonitored))
                            {
                                _logger.LogWarning(
                                    "Host: {FQDN} has no interface selected for service " +
                                    "instance: {ServiceInstance}, please select at least " +
                                    "one interface to monitor per instance.", host.FQDN,
                                    instance.Name);
                                return ServiceResponse<ClusterTaskOutputDto>.Fail(ResponseStatus.BadRequest,
                                    $"Host {host.FQDN} has no interface selected for service " +
                                    $"instance: {instance.Name}, please select at least " +
                                    $"one interface to monitor per instance.");
                            }
                        }

                        var instancesList = host.ServicesInstances.ToList();
                        // Normalization runs on the list before the path validator. The validator
                        // returns null when all instances are acceptable; otherwise its message is
                        // returned with the host FQDN in front.
                        NormalizeInstanceFields(instancesList);
                        var validationError = ValidateInstancesPathFields(instancesList, isManualCluster,
                            hasConfigManagement, hasRulesManagement, hasLogManagement,
                            input.BackupExistingConfig);
                        if (validationError != null)
                        {
                            _logger.LogWarning(
                                "Host: {FQDN} instance validation failed: {Error}", host.FQDN,
                                validationError);
                            return ServiceResponse<ClusterTaskOutputDto>.Fail(ResponseStatus.BadRequest,
                                $"Host {host.FQDN}: {validationError}");
                        }
                    }
                }

                // generate hosts Api Keys
                _logger.LogDebug("generating hosts Api Keys for {Count} hosts.", input.Hosts.Count);
                // Keys are written onto the input DTOs, so the playbook receives them and the save
                // step can copy each key back by FQDN. This also happens in validate-only mode.
                foreach (var host in input.Hosts)
                {
                    host.ApiKey = Utils.GenerateRandomHostApiKey();
                }

                // get full config group ( to be sent with playbook )
                _logger.LogDebug("getting Config Group {Name} settings.", confGroup.Name);
                // The group's inherited settings are merged with the hosts' own settings. Only the
                // first tuple item is later passed to the playbook.
                var configGroupProps =
                    await _confGroupService.GetConfGroupLatestInheritedConfAttributesWithHostSpecificSettingsAsync(input.ConfGroupId,
                        input.Hosts);

                // A failure here is always reported as BackendError, whatever status the group
                // service returned.
                if (!configGroupProps.Success)
                {
                    _logger.LogError("failed to get Config Group {Name} settings",
                        confGroup.Name);
                    _logger.LogError(configGroupProps.ErrorSummary);
                    return ServiceResponse<ClusterTaskOutputDto>.Fail(ResponseStatus.BackendError, configGroupProps.ErrorSummary);
                }

                // run play book
                _logger.LogDebug("running the playbook");
                string publicKey;
                string privateKey;
                // Only an ArgumentException from decryption is turned into the recovery message
                // here; any other exception reaches the outer catch.
                try
                {
                    publicKey = _encryptionService.Decrypt(cluster.EncryptedPublicKey);
                    privateKey = _encryptionService.Decrypt(cluster.EncryptedPrivateKey);
                }
                catch (ArgumentException ex)
                {
                    _logger.LogError(ex,
                        "Could not add host(s) to the cluster, the cluster's stored SSH " +
                        "credentials could not be decrypted: {Msg}", ex.Message);
                    return ServiceResponse<ClusterTaskOutputDto>.Fail(
                        ResponseStatus.BackendError,
                        "Could not add host(s) to the cluster: the cluster's stored SSH " +
                        "credentials could not be decrypted with the configured EncryptionKey. " +
                        "Restore the EncryptionKey they were encrypted with, or reset the SSH " +
                        "trust from the Cluster Actions menu to replace them with a new key pair.");
                }

                // In the shown code, the decrypted keys are passed only to this call and are
                // neither stored nor returned.
                var ansibleOutput = await _ansiblePlaybookService.AddNewHostsToCluster(
                    cluster,
                    input, configGroupProps.Data.Item1, ValidateOnly, publicKey, privateKey);

                // When ErrorSummary is null, the log falls back to a short summary of the
                // structured errors.
                if (!ansibleOutput.Success)
                {
                    _logger.LogDebug(
                        "Failed to add new hosts to cluster due to playbook error: {ErrorSummary}, details: {StructuredErrors}",
                        ansibleOutput.ErrorSummary ?? ansibleOutput.StructuredErrors.ToShortSummary(),
                        ansibleOutput.StructuredErrors.ToLogString());
                    return ansibleOutput.ToFailedAnsibleOperationResponse("Failed to add hosts to cluster.");
                }
                if (!ValidateOnly)
                {
                    var successfullHosts = ansibleOutput.Data.GetSuccessfulHosts();
                    _logger.LogDebug(
                        "there was {SuccessfulCount} successful host out of {AllCount} hosts",
                        successfullHosts.Count, input.Hosts.Count);
                    // If every host failed, the request fails. If only some failed, only the
                    // successful hosts are saved, and the failed ones appear only in the returned
                    // playbook output.
                    if (successfullHosts.Count == 0)
                    {
                        _logger.LogDebug(
                            "no host were successful, no Host were add to the cluster.");
                        // no successful hosts were added to the cluster
                        return ServiceResponse<ClusterTaskOutputDto>.Fail(ResponseStatus.BackendError,
                            "No Host were successfully added to the cluster.");
                    }

                    // One timestamp is shared by the group update and every host row. Service
                    // instance timestamps read the clock separately for each value.
                    var addedAt = _dateTimeProvider.UtcNow;

                    // update cluster's config group update date
                    confGroup.UpdatedAt = addedAt;
                    // Setting the flag explicitly makes sure UpdatedAt is included in the update
                    // sent to the database at save time.
                    _dbcontext.Entry(confGroup).Property(x => x.UpdatedAt).IsModified = true;

                    // create and add host and service to database
                    foreach (var hostStatus in successfullHosts)
                    {
                        _logger.LogDebug("adding host: {FQDN} to database", hostStatus.FQDN);
                        // The host's Name is set to its FQDN, and its facts come from the playbook
                        // output. The API key is looked up by FQDN with FirstOrDefault, so if the
                        // input repeats an FQDN, the first entry's key is used.
                        var host = new Host
                        {
                            Name = hostStatus.FQDN,
                            FQDN = hostStatus.FQDN,
                            ApiKey = input.Hosts.FirstOrDefault(h => h.FQDN == hostStatus.FQDN)?.ApiKey,
                            Architecture = hostStatus.Facts.Architecture,
                            Distribution = hostStatus.Facts.Distribution,
                            DistributionVersion = hostStatus.Facts.DistributionVersion,
                            Kernel = hostStatus.Facts.Kernel,
                            KernelVersion = hostStatus.Facts.KernelVersion,
                            PythonVersion = hostStatus.Facts.PythonVersion,
                            NetworkInterfaces = hostStatus.Facts.Interfaces,
                            ConfGroup = confGroup,
                            CreatedAt = addedAt,
                            UpdatedAt = addedAt,
                        };

                        // add services to host
                        await _dbcontext.Hosts.AddAsync(host);
                        var successHostInput = input.Hosts.FirstOrDefault(h => h.FQDN == hostStatus.FQDN)
                            ?.ServicesInstances;
                        foreach (var serviceInstanceDto in successHostInput ?? [])
                        {
                            var service = serviceInstanceDto.ToEntity();
                            // Example: an Existing deployment gives both actual and configured
                            // status "active"; any other deployment type gives "inactive" for
                            // both.
                            var status = cluster.DeploymentType == DeploymentType.Existing
                                ? "active"
                                : "inactive";
                            service.ActualServiceStatus = status;
                            service.ConfiguredServiceStatus = status;
                            service.Uptime = _dateTimeProvider.UtcNow;
                            service.CreatedAt = _dateTimeProvider.UtcNow;
                            service.UpdatedAt = _dateTimeProvider.UtcNow;
                            // Setting the navigation links the instance to the new host, so Entity
                            // Framework fills the foreign key when saving.
                            service.Host = host;
                            await _dbcontext.HostServiceInstances.AddAsync(service);
                        }

                        _logger.LogDebug("Host {FQDN} has been successfully deployed to the cluster",
                            hostStatus.FQDN);
                        // The description is set on the status object from the successful-host
                        // list, for the host that was just staged.
                        hostStatus.Description =
                            $"Host {hostStatus.FQDN} has been successfully deployed to the cluster";
                    }

                    _logger.LogDebug("save all changes to database.");
                    // Hosts, instances and the group timestamp are written in one call. Because
                    // SaveChangesAsync uses a transaction by default, a failure here stores none
                    // of them and is reported through the outer catch.
                    await _dbcontext.SaveChangesAsync();

                    // Re-record the identity markers of the instances that were just
                    // adopted, now that their new rows exist in the database.
                    var markerWarnings = new List<string>();
                    // Only the FQDNs of the hosts saved above are passed. Problems come back as
                    // warnings in the list and do not fail the request.
                    await RecordInstanceIdentityMarkersAfterDeploymentAsync(cluster,
                        input.ConfGroupId, markerWarnings,
                        successfullHosts.Select(h => h.FQDN).ToList());
                    foreach (var w in markerWarnings)
                    {
                        _logger.LogWarning(
                            "Adding hosts to cluster {Name}: {Warning}",
                            cluster.Name, w);
                    }
                }

                _logger.LogDebug("Exiting AddNewHostsToClusterAsync successfully.");
                // The playbook output is returned in both modes, so a validate-only call reports
                // per-host results without storing anything.
                return ServiceResponse<ClusterTaskOutputDto>.Succeed(ansibleOutput.Data);
            }
            catch (Exception e)
            {
                // The exception is logged twice: with its message at error level, and as full text
                // at debug level. The caller only receives a generic message.
                _logger.LogError(e, "Error in AddNewHostsToClusterAsync: {Message}", e.Message);
                _logger.LogDebug("{Exception}", e.ToString());
                return ServiceResponse<ClusterTaskOutputDto>.Fail(ResponseStatus.BackendError, "Unexpected error encountered while adding host(s) to cluster.");
            }
        }
    }
}
