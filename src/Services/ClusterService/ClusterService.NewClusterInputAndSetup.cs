/*
 * Validates a new-cluster request before anything is created, running the checks in a fixed order
 * and returning the first failure as a ServiceResponse. The order is: applicability of
 * RulesManagement settings, licence limits on clusters, hosts and IDS instances, then uniqueness
 * of the cluster name and host FQDNs, per-host duplicate instance and service names, and finally
 * the instance path fields through the partial class's NormalizeInstanceFields and
 * ValidateInstancesPathFields. The checks read the shared _dbcontext, _licenseService and _logger
 * fields and only query the database, with tracking off. A nested outcome class collects per-host
 * failures and structured errors while service states are restored.
 */
using BrameRix.Data;
using BrameRix.Dtos;
using BrameRix.Dtos.ClusterDtos;
using BrameRix.Dtos.HostDtos;
using BrameRix.Helpers;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using BrameRix.Services.Interfaces;
using BrameRix.Services.LicenseService;
using Microsoft.EntityFrameworkCore;

namespace BrameRix.Services.ClusterService
{
    public partial class ClusterService : IClusterService
    {
        /// <summary>
        /// Returns as soon as one check fails, so later checks never run. A success carries no
        /// payload. Any exception, including a null Hosts list or a database failure, is caught
        /// below and becomes a BackendError.
        /// </summary>
        private async Task<ServiceResponse<ClusterTaskOutputDto>> ValidateNewClusterInputAsync(NewClusterInputDto input)
        {
            try
            {
                _logger.LogDebug("Running ValidateNewClusterInputAsync with input: {Input}", Utils.GetDtoAsString(input, 500));

                // RulesManagement settings are accepted only when DeploymentType is Existing, the
                // RulesManagement capability is on and ConfigurationManagement is off. For
                // example, Existing with both capabilities on is rejected, and so are settings
                // sent with null Capabilities. Requests without these settings pass this check.
                if (input.Settings?.RulesManagement != null
                    && !(input.DeploymentType == DeploymentType.Existing
                    && input.Capabilities != null
                    && input.Capabilities.RulesManagement
                    && !input.Capabilities.ConfigurationManagement))
                {
                    const string msg = "RulesManagement settings are only applicable on Existing clusters where the RulesManagement capability is enabled and ConfigurationManagement is disabled.";
                    _logger.LogDebug("Cluster Setup Wizard: RulesManagement settings supplied but not applicable for the selected DeploymentType/Capabilities combination.");
                    return ServiceResponse<ClusterTaskOutputDto>.Fail(ResponseStatus.BadRequest, msg);
                }

                var allowedClustersCount = _licenseService.GetLicensedClustersCount();
                int currentClusterCount = await _dbcontext.Clusters.AsNoTracking().CountAsync();
                // The comparison uses >= because this request adds one cluster: with a limit of 3
                // and 3 clusters stored, the request is refused.
                if (currentClusterCount >= allowedClustersCount)
                {
                    _logger.LogError("You will exceed the license limit of {Count} of allowed number of clusters.", allowedClustersCount);
                    return ServiceResponse<ClusterTaskOutputDto>.Fail(ResponseStatus.LicenseLimitReached, $"You will exceed the license limit of {allowedClustersCount} of allowed number of clusters.");
                }

                var allowedServersCount = _licenseService.GetLicensedServersCount();
                // Validate number of hosts does not exceed license limit
                int currentHostsCount = await _dbcontext.Hosts.AsNoTracking().CountAsync();
                // The check counts the stored hosts plus the hosts in the request. With a limit of
                // 10, 8 stored and 3 new, the total of 11 is refused, while a total of exactly 10
                // passes.
                if (currentHostsCount + input.Hosts.Count > allowedServersCount)
                {
                    _logger.LogError("You will exceed the license limit of allowed number of IDS Hosts of {Count}.", allowedServersCount);
                    return ServiceResponse<ClusterTaskOutputDto>.Fail(ResponseStatus.LicenseLimitReached, $"You will exceed the license limit of allowed number of IDS Hosts of {allowedServersCount}.");
                }
                // Suricata: #Number of suricata instances in DB + #Number of suricata instances in input hosts DTO, must not exceed license limit
                int currentSuricataInstancesCount = await _dbcontext.HostServiceInstances.AsNoTracking()
                    .Where(i => i.TargetSoftwareType == SoftwareType.IDS)
                    .CountAsync();
                // A host with null ServicesInstances adds nothing, and only instances whose
                // TargetSoftwareType is IDS are counted.
                int newSuricataInstancesCount = input.Hosts
                    .SelectMany(h => h.ServicesInstances ?? new List<HostServiceInstanceInputDto>())
                    .Count(si => si.TargetSoftwareType == SoftwareType.IDS);
                // IDS instances are checked against the same licensed servers count as hosts, so
                // stored plus new instances must not exceed that number.
                if (currentSuricataInstancesCount + newSuricataInstancesCount > allowedServersCount)
                {
                    _logger.LogError("You will exceed the license limit of allowed number of Suricata Instances of {Count}.", allowedServersCount);
                    return ServiceResponse<ClusterTaskOutputDto>
                        .Fail(ResponseStatus.LicenseLimitReached, $"You will exceed the license limit of allowed number of Suricata Instances of {allowedServersCount}.");
                }

                // Professional license restriction: Only allow 1 instance per host
                if (_licenseService.GetLicenseType() == LicenseService.LicenseType.Professional)
                {
                    // Only IDS instances are counted here. A host with one IDS instance and any
                    // number of instances of other types still passes.
                    var hostsWithMultiInstances = input.Hosts
                        .Where(h => h.ServicesInstances != null &&
                            h.ServicesInstances.Count(si => si.TargetSoftwareType == SoftwareType.IDS) > 1)
                        .ToList();

                    if (hostsWithMultiInstances.Any())
                    {
                        _logger.LogError("Professional license does not support multi-instances per host. Please upgrade to Enterprise license or configure only one instance per host.");
                        return ServiceResponse<ClusterTaskOutputDto>
                            .Fail(ResponseStatus.LicenseLimitReached, $"Professional license does not support multi-instances per host. Please upgrade to Enterprise license or configure only one instance per host.");
                    }
                }

                // Validate cluster name does not exist
                var existingClusterWithName = await _dbcontext.Clusters.AsNoTracking()
                    .Where(c => c.Name == input.Name)
                    .FirstOrDefaultAsync();
                // Any stored cluster with the same name rejects the request.
                if (existingClusterWithName != null)
                {
                    _logger.LogWarning("Cluster Setup Wizard: a cluster with the same name ({Name}) already exist, please choose another name.", input.Name);
                    return ServiceResponse<ClusterTaskOutputDto>.Fail(ResponseStatus.BadRequest, "a cluster with the same name (" + input.Name + ") already exist, please choose another name.");
                }

                // Validate hosts do not exist
                List<string> hostsFQDNs = input.Hosts.Select(h => h.FQDN).ToList();
                // The query returns only the input FQDNs that are already stored. A single match
                // aborts the whole request.
                List<string?> hostsExist = await _dbcontext.Hosts.AsNoTracking()
                    .Where(host => hostsFQDNs.Contains(host.FQDN))
                        .Select(host => host.FQDN)
                    .ToListAsync();
                _logger.LogDebug("{Count} host already exist in the system.", hostsExist.Count);
                if (hostsExist?.Count > 0)
                {
                    var returnDto = new ClusterTaskOutputDto
                    {
                        HostsStatus = new List<ClusterHostStatus>()
                    };
                    // One failed status is built for each FQDN that is already stored.
                    foreach (string? fqdn in hostsExist ?? [])
                    {
                        _logger.LogWarning("host: {FQDN} already exist in the system.", fqdn);
                        returnDto.HostsStatus.Add(new ClusterHostStatus
                        {
                            Success = false,
                            FQDN = fqdn,
                            Description = "Host already exist in another cluster."
                        });
                    }
                    var existingHostsResponse = ServiceResponse<ClusterTaskOutputDto>.Fail(ResponseStatus.BadRequest, "Host(s) already exist in another cluster.");
                    existingHostsResponse.Data = returnDto;
                    return existingHostsResponse;
                }

                // Validate duplicate service instance names within same host
                foreach (var host in input.Hosts)
                {
                    // Hosts with fewer than two instances cannot hold duplicates. A null list
                    // makes the count null, the comparison false, and the host is skipped.
                    if (host.ServicesInstances?.Count >= 2)
                    {
                        // Check Name conflicts
                        var duplicateName = host.ServicesInstances
                            .Where(i => !string.IsNullOrWhiteSpace(i?.Name))
                            .GroupBy(i => i.Name, StringComparer.OrdinalIgnoreCase)
                            .Where(g => g.Count() > 1)
                            .Select(g => g.Key)
                            .FirstOrDefault();

                        // Blank names are ignored and case is not: "Eth0" and "eth0" conflict.
                        // Only the first duplicate found is reported.
                        if (duplicateName != null)
                        {
                            _logger.LogDebug("Cluster Setup Wizard: host {FQDN} has duplicate service instance name '{Name}'.", host.FQDN, duplicateName);
                            return ServiceResponse<ClusterTaskOutputDto>.Fail(ResponseStatus.BadRequest,
                                $"Host {host.FQDN} has duplicate service instance name: {duplicateName}.");
                        }

                        // Check ServiceName conflicts
                        var duplicateServiceName = host.ServicesInstances
                            .Where(i => !string.IsNullOrWhiteSpace(i?.ServiceName))
                            .GroupBy(i => i.ServiceName, StringComparer.OrdinalIgnoreCase)
                            .Where(g => g.Count() > 1)
                            .Select(g => g.Key)
                            .FirstOrDefault();

                        // ServiceName follows the same rule as Name: blank values are skipped,
                        // case is ignored, and the first duplicate wins.
                        if (duplicateServiceName != null)
                        {
                            _logger.LogDebug("Cluster Setup Wizard: host {FQDN} has duplicate service name '{ServiceName}'.", host.FQDN, duplicateServiceName);
                            return ServiceResponse<ClusterTaskOutputDto>.Fail(ResponseStatus.BadRequest,
                                $"Host {host.FQDN} has duplicate service name: {duplicateServiceName}.");
                        }
                    }
                }

                // These flags are computed once for all hosts. Missing Capabilities counts as all
                // capabilities off.
                bool isExistingCluster = input.DeploymentType == DeploymentType.Existing;
                bool configurationManagementEnabled = input.Capabilities?.ConfigurationManagement ?? false;
                bool rulesManagementEnabled = input.Capabilities?.RulesManagement ?? false;
                bool logManagementEnabled = input.Capabilities?.LogManagement ?? false;

                foreach (HostInputDto host in input.Hosts)
                {
                    // Hosts with no instances have no path fields to check.
                    if (host.ServicesInstances == null || host.ServicesInstances.Count == 0) continue;
                    List<HostServiceInstanceInputDto> instances = host.ServicesInstances.ToList();
                    // Normalisation runs before validation so the path checks see the normalised
                    // fields. The deployment type, the capability flags and BackupExistingConfig
                    // decide which rules ValidateInstancesPathFields applies.
                    NormalizeInstanceFields(instances);
                    string? err = ValidateInstancesPathFields(
                        instances,
                        isExistingCluster,
                        configurationManagementEnabled, rulesManagementEnabled, logManagementEnabled,
                        input.BackupExistingConfig
                        );
                    // A non-null string is an error. The first failing host stops the loop, and
                    // its FQDN is prefixed to the message.
                    if (err != null)
                    {
                        _logger.LogWarning("Cluster Setup Wizard: host {FQDN} instance validation failed: {Error}", host.FQDN, err);
                        return ServiceResponse<ClusterTaskOutputDto>.Fail(ResponseStatus.BadRequest, $"Host {host.FQDN}: {err}");
                    }
                }

                _logger.LogDebug("Exiting ValidateNewClusterInputAsync successfully.");
                // Success carries null data, since validation produces no output of its own.
                return ServiceResponse<ClusterTaskOutputDto>.Succeed(null);
            }
            catch (Exception ex)
            {

                // The exception is logged in full, and its message is passed to the caller in the
                // BackendError text.
                _logger.LogError(ex, "Error in ValidateNewClusterInputAsync: {Msg}", ex.Message);
                _logger.LogDebug(ex.ToString());
                return ServiceResponse<ClusterTaskOutputDto>.Fail(ResponseStatus.BackendError, "Unexpected error encountered while validating new cluster input, details: " + ex.Message);
            }
        }

        /// <summary>
        /// Builds everything needed to create a cluster without persisting it: it returns the target
        /// software string and the merged configuration attributes from the configuration group
        /// service, plus a freshly generated SSH key pair. The input object is modified in place, so
        /// callers see the host API keys and any validation target software settings afterwards.
        /// </summary>
        public async Task<ServiceResponse<(string targetSoftwareSettings, List<ConfAttribute> confAttributes, SshKeyPair keyPair)>> PrepareNewClusterSetupAsync(NewClusterInputDto input, bool isValidation = false)
        {
            _logger.LogDebug($"Running {nameof(PrepareNewClusterSetupAsync)} with isValidation: {{IsValidation}}", isValidation);

            try
            {
                // In validation mode any caller-supplied TargetSoftwareSettings are replaced. Each
                // target software gets the highest-Version configuration profile whose TargetSoftware
                // equals its name, or a null profile reference when none exists, and an empty custom
                // settings list.
                if (isValidation == true)
                {
                    input.TargetSoftwareSettings = [];
                    // get the appropriate confprofile for each targetsoftware
                    foreach (var ts in input.TargetSoftwares)
                    {
                        // Sorting by Version descending and taking the first row picks the newest
                        // profile; for stored versions 1, 3 and 2 the profile with 3 is chosen.
                        var cp = await _dbcontext.ConfigurationProfiles
                            .Where(cp => cp.TargetSoftware == ts.Name)
                            .OrderByDescending(ts => ts.Version)
                            .FirstOrDefaultAsync();

                        input.TargetSoftwareSettings.Add(new TargetSoftwareSettings
                        {
                            TargetSoftwareName = ts.Name,
                            configurationProfile = cp is not null ? new ConfigurationProfileReferenceInputDto
                            {
                                Id = cp.Id,
                                Name = cp.Name
                            } : null,
                            CustomSettings = new Dictionary<string, string>()
                        });
                    }
                }

                _logger.LogDebug("generating hosts Api Keys for {Count} hosts.", input.Hosts.Count);
                // Each host gets a new random API key before the settings lookup, because the hosts
                // are passed into that lookup next; calling this method twice yields different keys
                // each time.
                foreach (var newHost in input.Hosts) newHost.ApiKey = Utils.GenerateRandomHostApiKey();

                _logger.LogDebug("getting the new cluster settings.");
                // The merged settings come back as a pair of target software string and attribute
                // list; -1 is passed in the group id position together with the new hosts and the
                // whole input.
                var newClusterSettings = await _confGroupService
                    .GetConfGroupLatestInheritedConfAttributesWithHostSpecificSettingsAsync(
                        -1,
                        input.Hosts,
                        input);

                // Both checks must pass: a response flagged Success but carrying a non-Ok status
                // code is still treated as a failure, and its status and error summary are passed
                // through unchanged.
                if (!newClusterSettings.Success || newClusterSettings.StatusCode != ResponseStatus.Ok)
                {
                    _logger.LogError("failed to get the new cluster settings");
                    _logger.LogError(newClusterSettings.ErrorSummary);
                    return ServiceResponse<(string, List<ConfAttribute>, SshKeyPair)>
                        .Fail(newClusterSettings.StatusCode, newClusterSettings.ErrorSummary);
                }

                SshKeyPair keyPair;
                // Only InvalidOperationException and ArgumentException from key generation become a
                // BackendError carrying the exception message here; any other exception falls through
                // to the outer catch and gets the generic unexpected-error text.
                try
                {
                    keyPair = await _encryptionService.GenerateSshKeyPairBasedOnAppConfigurationsAsync();
                }
                catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
                {
                    _logger.LogError(ex, "Could not prepare the cluster setup: {Msg}", ex.Message);
                    return ServiceResponse<(string, List<ConfAttribute>, SshKeyPair)>.Fail(ResponseStatus.BackendError, $"Could not prepare the cluster setup: {ex.Message}");
                }


                _logger.LogDebug($"Exiting {nameof(PrepareNewClusterSetupAsync)} successfully.");
                // Data is read only after the success check above, so the tuple fields come from a
                // response known to have succeeded.
                return ServiceResponse<(string, List<ConfAttribute>, SshKeyPair)>.Succeed((
                    newClusterSettings.Data.hostSpecificSettingsJson,
                    newClusterSettings.Data.latestInheritedConfAttributes,
                    keyPair));
            }
            catch (Exception ex)
            {
                // The template mixes string interpolation for the method name with doubled braces,
                // which leave a literal {Msg} placeholder for the logger to fill from ex.Message.
                _logger.LogError(ex, $"Error in {nameof(PrepareNewClusterSetupAsync)}: {{Msg}}", ex.Message);
                _logger.LogDebug(ex.ToString());
                return ServiceResponse<(string, List<ConfAttribute>, SshKeyPair)>
                    .Fail(ResponseStatus.BackendError, $"Unexpected error encountered while preparing new cluster setup, details: {ex.Message}");
            }
        }

        /// <summary>
        /// Collects per-host failures while service states are restored. HostFailures is keyed by
        /// FQDN without regard to case, so "HOST1" and "host1" share one entry.
        /// </summary>
        private sealed class ServiceStateRestoreOutcome
        {
            public Dictionary<string, string> HostFailures { get; } = new(StringComparer.OrdinalIgnoreCase);
            public List<StructuredErrorDetail> StructuredErrors { get; } = [];

            /// <summary>
            /// A second failure for the same host is appended after a space, so "a" then "b" gives
            /// "a b". A new host simply gets the description.
            /// </summary>
            public void AddHostFailure(string fqdn, string description) =>
                HostFailures[fqdn] = HostFailures.TryGetValue(fqdn, out var existing)
                    ? $"{existing} {description}" : description;

            /// <summary>
            /// Adds one entry per call. The failed step becomes the first TaskError, followed by
            /// the supplied details in their given order.
            /// </summary>
            public void AddStructuredError(string fqdn, string failedStep, IEnumerable<TaskError> details) =>
                StructuredErrors.Add(new StructuredErrorDetail { Host = fqdn, TaskErrors = [new TaskError { Message = failedStep }, .. details] });
        }
    }
}
