/*
 * Gives detection instances on each host fixed Suricata-style service, config, rules, log and
 * socket paths, and turns the result of a failed automation run into one status per host. It also
 * plans which hosts must start or stop a given software after an upgrade and asks the config group
 * service for the per-host settings JSON of each step. Instances without a name are always named
 * by their 1-based position in an Id-ordered list, so instance and service name lists stay aligned
 * across these steps.
 */
using BrameRix.Dtos;
using BrameRix.Dtos.ClusterDtos;
using BrameRix.Helpers;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using Microsoft.Extensions.Logging;

namespace BrameRix.Services.ClusterService
{
    public partial class ClusterService : IClusterService
    {
        /// <summary>
        /// Overwrites the paths of every IDS instance on each host, so calling it again just
        /// reapplies them. For example, IDS instances with Id 3 named "edge" and Id 7 with a blank
        /// name sort to 3, 7 and get "edge" and "2", giving suricata-instance-2.service for the
        /// second.
        /// </summary>
        private static void ApplyBrameRixConventionPaths(ICollection<Host> hosts)
        {
            foreach (Host host in hosts)
            {
                List<HostServiceInstance> suricataInstances = host.ServicesInstances
                    .Where(si => si.TargetSoftwareType == SoftwareType.IDS)
                    .OrderBy(si => si.Id)
                    .ToList();

                // The position counts every IDS instance on the host, named or not, so a blank
                // name takes the slot it holds in the Id order.
                for (int i = 0; i < suricataInstances.Count; i++)
                {
                    HostServiceInstance instance = suricataInstances[i];
                    string instanceName = !string.IsNullOrWhiteSpace(instance.Name)
                        ? instance.Name
                        : (i + 1).ToString();

                    instance.ServiceName = $"suricata-instance-{instanceName}.service";
                    instance.ConfigPath = $"/etc/suricata/instance-{instanceName}/suricata.yaml";
                    instance.RulesDir = $"/etc/suricata/instance-{instanceName}/rules/";
                    instance.LogDir = $"/var/log/suricata/instance-{instanceName}/";
                    instance.SocketPath = $"/var/run/suricata/instance-{instanceName}/suricata-instance-{instanceName}.socket";
                }
            }
        }

        /// <summary>
        /// A host counts as succeeded only when the run's status is HostsTasksFailed or
        /// ExistingInstallationDetected and no structured error names it; matching is
        /// case-insensitive on the host name. For any other status, every host is reported failed.
        /// </summary>
        internal List<ClusterHostStatus> BuildHostStatusesForFailedRun(
            IEnumerable<string> hostFQDNs,
            ServiceResponse<ClusterTaskOutputDto> ansibleResult,
            string fallbackDescription)
        {
            var runFailed = ansibleResult.StatusCode == ResponseStatus.HostsTasksFailed || ansibleResult.StatusCode == ResponseStatus.ExistingInstallationDetected;
            // The run's own ErrorSummary wins over the caller's fallback; this text is used for
            // hosts that have no task message of their own.
            var runFailureDetail = ansibleResult.ErrorSummary ?? fallbackDescription;
            var hostStatuses = new List<ClusterHostStatus>();
            foreach (var fqdn in hostFQDNs)
            {
                var failure = ansibleResult.StructuredErrors?.FirstOrDefault(e => string.Equals(e.Host, fqdn, StringComparison.OrdinalIgnoreCase));
                if (runFailed && failure == null)
                {
                    _logger.LogDebug("host {FQDN} completed its tasks, it is not reported as failed even though the run failed as a whole", fqdn);
                    hostStatuses.Add(new ClusterHostStatus
                    {
                        Success = true,
                        FQDN = fqdn
                    });
                    continue;
                }
                // Takes the first task error with a non-blank message, so hosts a and b failing
                // with "disk full" on a get "disk full" for a, while b gets the run-level detail.
                string? message = failure?.TaskErrors?.FirstOrDefault(t => !string.IsNullOrWhiteSpace(t?.Message))?.Message;
                var detail = message ?? runFailureDetail;
                _logger.LogError("host {FQDN} failed the ansible run: {Description}", fqdn, detail);
                hostStatuses.Add(new ClusterHostStatus
                {
                    Success = false,
                    FQDN = fqdn,
                    Description = detail
                });
            }

            // When the run failed but its errors named none of the given hosts, every host came
            // out as succeeded, so all are flipped to failed with the run-level detail. The Count
            // check matters because TrueForAll is true on an empty list, and an empty host list
            // must return an empty result.
            if (hostStatuses.Count > 0 && hostStatuses.TrueForAll(h => h.Success))
            {
                _logger.LogWarning("the ansible run failed but named no failed host, reporting every host of the config group as failed: {Description}", runFailureDetail);
                foreach (var hostStatus in hostStatuses)
                {
                    hostStatus.Success = false;
                    hostStatus.Description = runFailureDetail;
                }
            }
            return hostStatuses;
        }

        /// <summary>
        /// Selects instances whose software name matches case-insensitively, ordered by Id. A host
        /// with both running and stopped instances goes into both lists: instance Id 1 with an
        /// active status and an unnamed Id 2 set to stopped put the host in the start list with "1"
        /// and in the stop list with "2". Name maps are filled only for a "Suricata" plan and are
        /// passed as null otherwise.
        /// </summary>
        private ServiceResponse<PostUpgradeServiceStatePlanDto> BuildPostUpgradeServiceStatePlan(Cluster cluster, List<Host> hosts, string targetSoftwareName)
        {
            bool isSuricataPlan = targetSoftwareName.Equals("Suricata", StringComparison.OrdinalIgnoreCase);
            var hostsToStart = new List<Host>();
            var suricataInstanceNamesPerStartHost = new Dictionary<string, ICollection<string>>();
            var suricataServiceNamesPerStartHost = new Dictionary<string, ICollection<string>>();
            var hostsToStop = new List<Host>();
            var suricataInstanceNamesPerStopHost = new Dictionary<string, ICollection<string>>();
            var suricataServiceNamesPerStopHost = new Dictionary<string, ICollection<string>>();

            foreach (var hostWithFreshState in hosts)
            {
                var allSoftwareInstances = (hostWithFreshState.ServicesInstances ?? new List<HostServiceInstance>())
                    .Where(si => si.TargetSoftwareName != null && si.TargetSoftwareName.Equals(targetSoftwareName, StringComparison.OrdinalIgnoreCase))
                    .OrderBy(si => si.Id)
                    .ToList();
                // A host with no matching instances never gets an entry in the name maps; it is
                // stopped only if it has other instances and none of them should run. A host with
                // no instances at all is started.
                if (allSoftwareInstances.Count == 0)
                {
                    var anyOtherInstances = (hostWithFreshState.ServicesInstances ?? new List<HostServiceInstance>()).ToList();
                    if (anyOtherInstances.Count > 0 && !anyOtherInstances.Any(ShouldServiceInstanceBeRunning))
                    {
                        _logger.LogDebug("Host {Fqdn} has no {Name} service instances recorded and all of its other service instances are configured as stopped, leaving the service stopped after the upgrade",
                            hostWithFreshState.FQDN, targetSoftwareName);
                        hostsToStop.Add(hostWithFreshState);
                        continue;
                    }
                    _logger.LogDebug("Host {Fqdn} has no {Name} service instances recorded, following its other service instances and treating the service as one that should be running after the upgrade (other instances recorded: {OtherInstanceCount})",
                        hostWithFreshState.FQDN, targetSoftwareName, anyOtherInstances.Count);
                    hostsToStart.Add(hostWithFreshState);
                    continue;
                }
                var instancesConfiguredToBeRunning = allSoftwareInstances.Where(si => ShouldServiceInstanceBeRunning(si)).ToList();
                var instancesConfiguredToBeStopped = allSoftwareInstances.Where(si => !ShouldServiceInstanceBeRunning(si)).ToList();
                if (instancesConfiguredToBeRunning.Count > 0)
                {
                    hostsToStart.Add(hostWithFreshState);
                    if (isSuricataPlan)
                        CollectSuricataInstanceNames(cluster, hostWithFreshState, allSoftwareInstances, instancesConfiguredToBeRunning, suricataInstanceNamesPerStartHost, suricataServiceNamesPerStartHost);
                }
                if (instancesConfiguredToBeStopped.Count > 0)
                {
                    _logger.LogDebug("{Count} {Name} instance(s) on host {Fqdn} are configured as stopped and will be stopped after the upgrade",
                        instancesConfiguredToBeStopped.Count, targetSoftwareName, hostWithFreshState.FQDN);
                    hostsToStop.Add(hostWithFreshState);
                    if (isSuricataPlan)
                        CollectSuricataInstanceNames(cluster, hostWithFreshState, allSoftwareInstances, instancesConfiguredToBeStopped, suricataInstanceNamesPerStopHost, suricataServiceNamesPerStopHost);
                }
            }

            var plan = new PostUpgradeServiceStatePlanDto
            {
                HostsToStart = hostsToStart,
                HostsToStop = hostsToStop

            };
            if (plan.IsEmpty)
            {
                _logger.LogDebug("No {Name} service state changes are needed after the upgrade", targetSoftwareName);
                return ServiceResponse<PostUpgradeServiceStatePlanDto>.Succeed(plan);
            }
            // Start and stop settings are built one after the other, and a failure in either drops
            // the whole plan and passes on the settings call's status and message.
            if (hostsToStart.Count > 0)
            {
                var startSettings = BuildHostsSpecificSettings(hostsToStart, isSuricataPlan ? suricataInstanceNamesPerStartHost : null, isSuricataPlan ? suricataServiceNamesPerStartHost : null, targetSoftwareName);
                if (!startSettings.Success)
                    return ServiceResponse<PostUpgradeServiceStatePlanDto>.Fail(startSettings.StatusCode, startSettings.ErrorSummary);
                plan.HostsToStartSpecificSettings = startSettings.Data;
            }
            if (hostsToStop.Count > 0)
            {
                var stopSettings = BuildHostsSpecificSettings(hostsToStop, isSuricataPlan ? suricataInstanceNamesPerStopHost : null, isSuricataPlan ? suricataServiceNamesPerStopHost : null, targetSoftwareName);
                if (!stopSettings.Success)
                    return ServiceResponse<PostUpgradeServiceStatePlanDto>.Fail(stopSettings.StatusCode, stopSettings.ErrorSummary);
                plan.HostsToStopSpecificSettings = stopSettings.Data;
            }
            return ServiceResponse<PostUpgradeServiceStatePlanDto>.Succeed(plan);
        }

        /// <summary>
        /// A blank configured status counts as running, so instances with no recorded status are
        /// started.
        /// </summary>
        private static bool ShouldServiceInstanceBeRunning(HostServiceInstance instance)
            => string.IsNullOrWhiteSpace(instance.ConfiguredServiceStatus)
                || ServiceStatusValues.IsActive(instance.ConfiguredServiceStatus);

        /// <summary>
        /// Assigns fresh lists for the host, replacing any earlier entry under its FQDN in these
        /// maps. The fallback number is the position among all matching instances, not among the
        /// selected ones, so an unnamed instance keeps the same number in the start and stop maps.
        /// The name and service name for each instance are added together, so both lists stay in
        /// step by index.
        /// </summary>
        private static void CollectSuricataInstanceNames(Cluster cluster, Host host, List<HostServiceInstance> allSoftwareInstances, List<HostServiceInstance> selectedInstances, Dictionary<string, ICollection<string>> instanceNamesPerHost, Dictionary<string, ICollection<string>> serviceNamesPerHost)
        {
            instanceNamesPerHost[host.FQDN] = new List<string>();
            serviceNamesPerHost[host.FQDN] = new List<string>();
            foreach (var instance in selectedInstances)
            {
                var name = !string.IsNullOrWhiteSpace(instance.Name)
                    ? instance.Name
                    : (allSoftwareInstances.IndexOf(instance) + 1).ToString();
                instanceNamesPerHost[host.FQDN].Add(name);
                serviceNamesPerHost[host.FQDN].Add(ResolveSuricataServiceName(instance, name, cluster));
            }
        }

        /// <summary>
        /// On failure, the underlying error is logged and the caller gets BackendError with a
        /// step-level message; on success the response is returned unchanged.
        /// </summary>
        private ServiceResponse<string> BuildHostsSpecificSettings(List<Host> hosts, Dictionary<string, ICollection<string>>? suricataInstanceNamesPerHost, Dictionary<string, ICollection<string>>? suricataServiceNamesPerHost, string targetSoftwareName)
        {
            var settingsResponse = _confGroupService.GetHostSpecificSettingsAsJson(hosts, suricataInstanceNamesPerHost, suricataServiceNamesPerHost);
            if (!settingsResponse.Success)
            {
                _logger.LogError("Failed to build host-specific settings for the post-upgrade {Name} service state: {Error}",
                    targetSoftwareName, settingsResponse.ErrorSummary);
                return ServiceResponse<string>.Fail(
                    ResponseStatus.BackendError,
                    $"Failed to prepare the {targetSoftwareName} service state step of the upgrade.");
            }
            return settingsResponse;
        }

        /// <summary>
        /// Every host gets an entry, even an empty one when none of its instances pass isTargeted.
        /// Position is counted among instances of the same software type and case-insensitive
        /// software name, ordered by Id, so numbering restarts for each software on the host.
        /// </summary>
        private (Dictionary<string, ICollection<string>> instanceNamesPerHost, Dictionary<string, ICollection<string>> serviceNamesPerHost)
            BuildTargetInstancesMaps(
                Cluster cluster,
                IEnumerable<Host> hosts,
                Func<HostServiceInstance, bool> isTargeted)
        {
            var instanceNamesPerHost = new Dictionary<string, ICollection<string>>();
            var serviceNamesPerHost = new Dictionary<string, ICollection<string>>();
            foreach (var host in hosts)
            {
                // A host FQDN seen twice in the input adds to the lists it already has instead of
                // replacing them.
                if (!instanceNamesPerHost.ContainsKey(host.FQDN))
                {
                    instanceNamesPerHost[host.FQDN] = new List<string>();
                    serviceNamesPerHost[host.FQDN] = new List<string>();
                }

                var allSoftwareInstances = host.ServicesInstances ?? new List<HostServiceInstance>();
                foreach (var instance in allSoftwareInstances.Where(isTargeted))
                {
                    var softwareInstancesForHost = allSoftwareInstances
                        .Where(si => si.TargetSoftwareType == instance.TargetSoftwareType)
                        .Where(si => string.Equals(si.TargetSoftwareName, instance.TargetSoftwareName, StringComparison.OrdinalIgnoreCase))
                        .OrderBy(si => si.Id)
                        .ToList();
                    // The instance always passes both filters itself, so the index is never
                    // negative and the fallback name starts at "1".
                    var instanceIndex = softwareInstancesForHost.IndexOf(instance);
                    var instanceName = !string.IsNullOrWhiteSpace(instance.Name)
                        ? instance.Name
                        : (instanceIndex + 1).ToString();
                    var serviceName = ResolveSuricataServiceName(instance, instanceName, cluster);

                    // When a resolved name repeats on the host, the first one is kept and the
                    // later one's service name is skipped as well, so the two lists keep matching
                    // positions.
                    if (!instanceNamesPerHost[host.FQDN].Contains(instanceName))
                    {
                        instanceNamesPerHost[host.FQDN].Add(instanceName);
                        serviceNamesPerHost[host.FQDN].Add(serviceName);
                        _logger.LogDebug("Added instance {InstanceId} with name {InstanceName}, serviceName {ServiceName} (Software: {Software}, Index: {Index})",
                            instance.Id, instanceName, serviceName, instance.TargetSoftwareName, instanceIndex + 1);
                    }
                    else
                    {
                        _logger.LogWarning("Duplicate resolved instance name {InstanceName} on host {Host} (InstanceId={InstanceId}, Software={Software}, Index={Index}). Per-host instance identity uniqueness should have rejected this earlier.",
                            instanceName, host.FQDN, instance.Id, instance.TargetSoftwareName, instanceIndex + 1);
                    }
                }
            }

            return (instanceNamesPerHost, serviceNamesPerHost);
        }

    }
}
