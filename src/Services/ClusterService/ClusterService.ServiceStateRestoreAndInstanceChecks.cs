/*
 * Restores the configured Suricata service states and checks and applies edits to service
 * instances. SplitSuricataInstancesByRecordedState sorts instances into inactive and active sets.
 * RunSuricataInstancesServiceStepAsync narrows hosts by such a set, fetches host-specific
 * settings, then runs a playbook. RestartOtherTargetSoftwaresAsync does the same for whole target
 * softwares. Both steps send failures through RecordServiceStepSettingsFailure or
 * RecordFailedServiceStepRun into a shared ServiceStateRestoreOutcome. ValidateInstanceInputs,
 * HasInstanceChanges and HasPathChanges check submitted instances; UpdatePathFieldIfProvided
 * copies provided paths into tracked entities, and ClearNeedsConfigUpdateFlagAsync saves each
 * host's cleared flag in turn.
 */
using BrameRix.Dtos;
using BrameRix.Dtos.ClusterDtos;
using BrameRix.Dtos.HostDtos;
using BrameRix.Helpers;
using BrameRix.Infrastructure.Extensions;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using Microsoft.EntityFrameworkCore;


namespace BrameRix.Services.ClusterService
{
	public partial class ClusterService : IClusterService
	{
		// Splits a cluster's Suricata service instances into those that should be inactive (configured
		// service status "inactive") and those that should be active (configured service status "active"
		// or anything else — unknown/missing statuses default to "active").
		private (HashSet<HostServiceInstance> Inactive, HashSet<HostServiceInstance> Active) SplitSuricataInstancesByRecordedState(List<Host> hosts)
		{
			// Sets rather than lists: the step runner tests each host's instances against them
			// with Contains.
			var inactive = new HashSet<HostServiceInstance>();
			var active = new HashSet<HostServiceInstance>();

			// Hosts with null ServicesInstances count as empty. Both filters must hold, so an IDS
			// instance named "suricata" or "SURICATA" matches, but other IDS software does not.
			// The query is lazy and runs once, in the foreach.
			var suricataInstances = hosts
				.SelectMany(h => h.ServicesInstances ?? new List<HostServiceInstance>())
				.Where(si => si.TargetSoftwareType == SoftwareType.IDS)
				.Where(si => string.Equals(si.TargetSoftwareName, "Suricata", StringComparison.OrdinalIgnoreCase));

			foreach (var instance in suricataInstances)
			{
				// The inactive test comes first, so any status neither helper recognizes is logged
				// below and still lands in the active set.
				if (ServiceStatusValues.IsInactive(instance.ConfiguredServiceStatus))
				{
					inactive.Add(instance);
				}
				else
				{
					if (!ServiceStatusValues.IsActive(instance.ConfiguredServiceStatus))
					{
						_logger.LogWarning("Unknown configured service status {ConfiguredServiceStatus} for service instance {InstanceId}, defaulting to '{Active}'", instance.ConfiguredServiceStatus, instance.Id, "active");
					}

					active.Add(instance);
				}
			}

			return (inactive, active);
		}

		// Runs the ansible playbook that manages a set of Suricata service instances (start/stop) on the
		// given hosts and records the outcome into the given ServiceStateRestoreOutcome.
		private async Task RunSuricataInstancesServiceStepAsync(Cluster cluster, List<Host> configuredHosts, TargetSoftware suricataTargetSoftware, string action, HashSet<HostServiceInstance> instances, ServiceStateRestoreOutcome outcome)
		{
			// Keeps only hosts holding at least one instance of the set. For example, with hosts
			// A, B and C and a set whose instances all sit on B, the list is just [B].
			var hosts = configuredHosts
				.Where(h => (h.ServicesInstances ?? new List<HostServiceInstance>()).Any(instances.Contains))
				.ToList();

			// An empty set or no matching host returns without touching the outcome or running
			// anything.
			if (hosts.Count == 0)
			{
				return;
			}

			var failedStep = $"Configuration applied, but failed to {action} Suricata instances";

			_logger.LogDebug("running playbook to {Action} {Count} Suricata instance(s) on hosts: {Fqdns}",
				action, instances.Count, string.Join(", ", hosts.Select(h => h.FQDN)));

			// The same membership test is passed on as the predicate, and both maps it returns go
			// to the settings call.
			var (instancesToStartMap, instancesToStopMap) = BuildTargetInstancesMaps(cluster, hosts, instances.Contains);

			// A settings failure stops the step before the playbook runs, and every narrowed host
			// is recorded as failed.
			var hostSpecificSettingsResponse = _confGroupService.GetHostSpecificSettingsAsJson(hosts, instancesToStartMap, instancesToStopMap);
			if (!hostSpecificSettingsResponse.Success)
			{
				RecordServiceStepSettingsFailure(hosts, failedStep, hostSpecificSettingsResponse.ErrorSummary, outcome);
				return;
			}

			// Only a failed run is recorded; a successful run leaves the outcome unchanged.
			var playbookOutput = await _ansiblePlaybookService.ManageHostsServicesInstancesAsync(cluster, hosts, suricataTargetSoftware, action, hostSpecificSettingsResponse.Data);
			if (!playbookOutput.Success)
			{
				RecordFailedServiceStepRun(hosts, playbookOutput, failedStep, outcome);
			}
		}

		// Starts the given target softwares on the cluster's hosts and records the outcome.
		private async Task RestartOtherTargetSoftwaresAsync(Cluster cluster, List<Host> configuredHosts, List<TargetSoftware> targetSoftwares, ServiceStateRestoreOutcome outcome)
		{
			// Names are joined in list order, so softwares named A and B give "failed to start A,
			// B".
			var softwareNames = string.Join(", ", targetSoftwares.Select(ts => ts.Name));
			var failedStep = $"Configuration applied, but failed to start {softwareNames}";

			_logger.LogDebug("running playbook to start {Softwares} on hosts: {Fqdns}",
				softwareNames, string.Join(", ", configuredHosts.Select(h => h.FQDN)));

			// Both maps are null here, unlike the Suricata step, and configuredHosts is used as
			// is. An empty list is not short-circuited.
			var hostSpecificSettingsResponse = _confGroupService.GetHostSpecificSettingsAsJson(configuredHosts, null, null);
			if (!hostSpecificSettingsResponse.Success)
			{
				RecordServiceStepSettingsFailure(configuredHosts, failedStep, hostSpecificSettingsResponse.ErrorSummary, outcome);
				return;
			}

			var playbookOutput = await _ansiblePlaybookService.StartHostsServicesAsync(cluster, configuredHosts, targetSoftwares, hostSpecificSettingsResponse.Data);

			if (!playbookOutput.Success)
			{
				RecordFailedServiceStepRun(configuredHosts, playbookOutput, failedStep, outcome);
			}
		}

		// Records a failed ansible run of a "stop/start instances/softwares" style step for every impacted
		// host: a single host failure entry and the individual typed errors.
		private void RecordFailedServiceStepRun(List<Host> hosts, ServiceResponse<ClusterTaskOutputDto> ansibleOutput, string failedStep, ServiceStateRestoreOutcome outcome)
		{
			// ErrorSummary is logged when present; otherwise a short summary of the structured
			// errors is logged.
			_logger.LogDebug("{FailedStep}: {Description}", failedStep,
				ansibleOutput.ErrorSummary ?? ansibleOutput.StructuredErrors.ToShortSummary());

			var hostStatuses = BuildHostStatusesForFailedRun(hosts.Select(h => h.FQDN), ansibleOutput, $"{failedStep}.");

			// Hosts reported as successful are skipped, so only failing hosts reach the outcome.
			foreach (var hostResult in hostStatuses.Where(r => !r.Success))
			{
				var specificInfoPresent = hostResult.Description != $"{failedStep}.";
				outcome.AddHostFailure(hostResult.FQDN, specificInfoPresent ? $"{failedStep}: {hostResult.Description}" : $"{failedStep}.");

				// Structured errors are matched to the host by FQDN, case-insensitively. Null
				// error or task lists count as empty.
				var hostErrors = (ansibleOutput.StructuredErrors ?? new List<StructuredErrorDetail>())
					.Where(e => string.Equals(e.Host, hostResult.FQDN, StringComparison.OrdinalIgnoreCase))
					.SelectMany(e => e.TaskErrors ?? new List<TaskError>())
					.ToList();

				// With no typed errors but a specific description, one TaskError is built from
				// that description. With neither, an empty list is recorded.
				if (hostErrors.Count == 0 && specificInfoPresent)
				{
					hostErrors.Add(new TaskError { Message = hostResult.Description });
				}

				outcome.AddStructuredError(hostResult.FQDN, failedStep, hostErrors);
			}
		}

		// Records a failed settings retrieval for a service step
		// ("{FailedStep}: failed to get host specific settings: {Error}").
		private void RecordServiceStepSettingsFailure(List<Host> hosts, string failedStep, string error, ServiceStateRestoreOutcome outcome)
		{
			// One description serves both the log and every host failure. The structured message
			// leaves out the step prefix.
			var description = $"{failedStep}: failed to get host specific settings: {error}";
			_logger.LogError("{Description}", description);

			foreach (var host in hosts.Select(h => h.FQDN))
			{
				outcome.AddHostFailure(host, description);
				outcome.AddStructuredError(host, failedStep, new[] { new TaskError { Message = $"Failed to get host specific settings: {error}" } });
			}
		}

		// Validates per-instance input shape rules and per-cluster capability gating. Returns a
		// client-safe error message on the first violation, or null if the input is valid.
		private static string? ValidateInstanceInputs(Cluster cluster, UpdateHostsInstancesInputDto input)
		{
			// The capability flags are null-safe: a missing Capabilities object makes all three
			// false.
			var isExistingCustomDeployment = cluster.DeploymentType == DeploymentType.Existing;
			var canUpdateConfigManagement = cluster.Capabilities?.ConfigurationManagement == true;
			var canUpdateRulesManagement = cluster.Capabilities?.RulesManagement == true;
			var canUpdateLogManagement = cluster.Capabilities?.LogManagement == true;

			// skip per-host (monitored-interface) validation only in that case
			var skipPerHostValidation = isExistingCustomDeployment && !canUpdateConfigManagement;

			foreach (var host in input.Hosts)
			{
				// A null Instances list counts as empty. Normalization runs before every check
				// below, so all checks see the normalized instances.
				var instances = (host.Instances ?? new List<HostServiceInstanceInputDto>()).ToList();
				NormalizeInstanceFields(instances);

				// Per-host interface monitoring rules
				if (!skipPerHostValidation)
				{
					// The zero-based idx is passed to GetInstanceLabel for the message. Instances
					// that are not IDS need no monitored interface.
					for (int idx = 0; idx < instances.Count; idx++)
					{
						var instance = instances[idx];

						if (instance.TargetSoftwareType == SoftwareType.IDS)
						{
							// Each IDS instance must monitor at least one interface.
							var hasMonitoredInterface = instance.Interfaces != null
								&& instance.Interfaces.Any(i => i.IsMonitored);

							if (!hasMonitoredInterface)
							{
								var instanceLabel = GetInstanceLabel(instance, idx);

								return $"Instance {instanceLabel} must have at least one monitored interface.";
							}
						}
					}
				}

				// Per-instance path/service requirements.
				var pathError = ValidateInstancesPathFields(instances, isExistingCustomDeployment, canUpdateConfigManagement, canUpdateRulesManagement, canUpdateLogManagement, false);

				if (pathError != null)
				{
					return pathError;
				}

				// Per-host independence: Name and ServiceName are unique among the instances
				// submitted for the same host.
				var uniquenessError = ValidatePerHostInstanceIdentityUniqueness(instances);

				if (uniquenessError != null)
				{
					return uniquenessError;
				}
			}

			return null;
		}

		// Name and ServiceName must be unique, per host, case-insensitively, among the instances a client submits for the same host.
		private static string? ValidatePerHostInstanceIdentityUniqueness(IReadOnlyList<HostServiceInstanceInputDto> instances)
		{
			// Names and service names use separate maps, so one instance's Name may equal another
			// instance's ServiceName. Null values are skipped, so several null names pass, but two
			// empty strings conflict.
			var nameToIndex = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
			var serviceNameToIndex = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

			for (int idx = 0; idx < instances.Count; idx++)
			{
				var instance = instances[idx];

				if (instance.Name != null)
				{
					// Messages count from one: names "a" at idx 0 and "A" at idx 2 report
					// instances #1 and #3.
					if (nameToIndex.TryGetValue(instance.Name, out var firstIdx))
					{
						return $"Instance Name '{instance.Name}' is used by multiple instances on the " +
							$"same host (instances #{firstIdx + 1} and #{idx + 1}). Instance " +
							"names must be unique per host (case-insensitive).";
					}

					nameToIndex[instance.Name] = idx;
				}

				if (instance.ServiceName != null)
				{
					if (serviceNameToIndex.TryGetValue(instance.ServiceName, out var firstIdx))
					{
						return $"Service Name '{instance.ServiceName}' is used by multiple instances " +
							$"on the same host (instances #{firstIdx + 1} and #{idx + 1}). " +
							"Service names must be unique per host (case-insensitive).";
					}

					serviceNameToIndex[instance.ServiceName] = idx;
				}
			}

			return null;
		}

		/// <summary>
		/// Returns true at the first difference found: instance membership by Id first, then per
		/// instance the interfaces, paths and Name.
		/// </summary>
		private static bool HasInstanceChanges(Host dbHost, ICollection<HostServiceInstanceInputDto> inputInstances, bool canEditMonitoredInterfaces)
		{
			var dbInstances = (dbHost.ServicesInstances ?? new List<HostServiceInstance>()).ToList();

			// Both directions are checked as well as the count. For example, stored Ids {1,2} and
			// input Ids {1,3} have equal counts, but Id 2 is missing, so this is a change.
			var instancesChanged =
				dbInstances.Count != inputInstances.Count ||
				dbInstances.Any(dbInst => !inputInstances.Any(i => i.Id == dbInst.Id)) ||
				inputInstances.Any(i => !dbInstances.Any(dbInst => dbInst.Id == i.Id));

			if (instancesChanged)
			{
				return true;
			}

			foreach (var inputInstance in inputInstances)
			{
				var dbInstance = dbInstances.FirstOrDefault(i => i.Id == inputInstance.Id);

				if (dbInstance == null)
				{
					continue;
				}

				// Interface monitoring changes (only evaluated when the caller is allowed to edit
				// monitored interfaces).
				if (canEditMonitoredInterfaces && inputInstance.Interfaces != null)
				{
					var dbInterfaces = dbInstance.Interfaces ?? new List<HostInterface>();

					// Interfaces are matched by Name with case-sensitive equality. A changed
					// count, an unknown name or a flipped IsMonitored counts as a change. A null
					// input Interfaces list skips this comparison.
					var interfacesMonitoringUpdated =
						dbInterfaces.Count != inputInstance.Interfaces.Count ||
						inputInstance.Interfaces.Any(inputInterface =>
						{
							var dbInterface = dbInterfaces.FirstOrDefault(i => i.Name == inputInterface.Name);
							return dbInterface == null || dbInterface.IsMonitored != inputInterface.IsMonitored;
						});

					if (interfacesMonitoringUpdated)
					{
						return true;
					}
				}

				// Path fields treat null as not provided. Name is compared as is below, so a null
				// input Name against a stored name counts as a change.
				if (HasPathChanges(dbInstance, inputInstance))
				{
					return true;
				}

				// Name
				if (inputInstance.Name != dbInstance.Name)
				{
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// For example, a stored ConfigPath of "/etc/x" with an input of "/etc/y" or "" returns
		/// true, while an input of null is ignored for that field.
		/// </summary>
		private static bool HasPathChanges(HostServiceInstance dbInstance, HostServiceInstanceInputDto inputInstance)
		{
			// `!= null` rather than IsNullOrEmpty: an empty string also counts as a "provided" update.
			return (inputInstance.BinaryPath != null && inputInstance.BinaryPath != dbInstance.BinaryPath)
				|| (inputInstance.ConfigPath != null && inputInstance.ConfigPath != dbInstance.ConfigPath)
				|| (inputInstance.RulesDir != null && inputInstance.RulesDir != dbInstance.RulesDir)
				|| (inputInstance.LogDir != null && inputInstance.LogDir != dbInstance.LogDir)
				|| (inputInstance.SocketPath != null && inputInstance.SocketPath != dbInstance.SocketPath)
				|| (inputInstance.ServiceName != null && inputInstance.ServiceName != dbInstance.ServiceName);
		}

		/// <summary>
		/// Covers the same six fields as HasPathChanges; Name is not set here. Each provided field
		/// is assigned and flagged modified, so the next save writes it even when the new value
		/// equals the old one.
		/// </summary>
		private void UpdatePathFieldIfProvided(HostServiceInstance dbInstance, HostServiceInstanceInputDto inputInstance)
		{
			if (inputInstance.BinaryPath != null)
			{
				dbInstance.BinaryPath = inputInstance.BinaryPath;
				_dbcontext.Entry(dbInstance).Property(x => x.BinaryPath).IsModified = true;
			}

			if (inputInstance.ConfigPath != null)
			{
				dbInstance.ConfigPath = inputInstance.ConfigPath;
				_dbcontext.Entry(dbInstance).Property(x => x.ConfigPath).IsModified = true;
			}

			if (inputInstance.RulesDir != null)
			{
				dbInstance.RulesDir = inputInstance.RulesDir;
				_dbcontext.Entry(dbInstance).Property(x => x.RulesDir).IsModified = true;
			}

			if (inputInstance.LogDir != null)
			{
				dbInstance.LogDir = inputInstance.LogDir;
				_dbcontext.Entry(dbInstance).Property(x => x.LogDir).IsModified = true;
			}

			if (inputInstance.SocketPath != null)
			{
				dbInstance.SocketPath = inputInstance.SocketPath;
				_dbcontext.Entry(dbInstance).Property(x => x.SocketPath).IsModified = true;
			}

			if (inputInstance.ServiceName != null)
			{
				dbInstance.ServiceName = inputInstance.ServiceName;
				_dbcontext.Entry(dbInstance).Property(x => x.ServiceName).IsModified = true;
			}
		}

		/// <summary>
		/// Clears the need-to-be-updated flag on the given successful hosts of the cluster.
		/// </summary>
		private async Task ClearNeedsConfigUpdateFlagAsync(Cluster cluster, IEnumerable<string> successfulHostFQDNs)
		{
			_logger.LogDebug("clearing need-to-be-updated flag from successful hosts");

			foreach (var successfullHostFQDN in successfulHostFQDNs)
			{
				_logger.LogDebug("clearing need-to-be-updated flag host: {FQDN}", successfullHostFQDN);

				// find dbHost in db
				var dbHost = cluster.ConfGroups
					.SelectMany(cg => cg.Hosts)
					.FirstOrDefault(h => h.FQDN == successfullHostFQDN);

				// An unknown FQDN is logged and skipped, and the remaining hosts are still
				// processed.
				if (dbHost == null)
				{
					_logger.LogWarning("host {FQDN} is not part of cluster {Name}, its need-to-be-updated flag cannot be cleared", successfullHostFQDN, cluster.Name);
					continue;
				}

				// Only NeedsConfigUpdate is flagged modified on the attached host, so the save
				// writes that flag for it.
				_dbcontext.Attach(dbHost);
				dbHost.NeedsConfigUpdate = false;
				_dbcontext.Entry(dbHost).Property(x => x.NeedsConfigUpdate).IsModified = true;

				// Each host is saved on its own, so flags already cleared stay saved if a later
				// save throws.
				await _dbcontext.SaveChangesAsync();
			}
		}
	}
}
