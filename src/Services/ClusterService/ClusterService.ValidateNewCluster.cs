/*
 * Checks cluster and per-instance input before provisioning.
 * ValidateClusterSupportsMultiInstancesAsync loads a cluster with its configuration profiles. It
 * passes when the IDS engine is present and either configuration management is off on an existing
 * cluster or the engine's profile version is at least 3.0. NormalizeInstanceFields turns blank
 * instance strings into null, which matters because the path checks test optional fields with !=
 * null. ValidateInstancesPathFields walks the instances in order and returns the first rule
 * message from ValidateInstancePathFieldsForScenario, or null. ValidateNewClusterAsync runs input
 * checks, setup, the validation playbook and, for new multi-host clusters, a per-host version
 * check, stopping at the first failure.
 */
using BrameRix.Data;
using BrameRix.Dtos.ClusterDtos;
using BrameRix.Dtos.HostDtos;
using BrameRix.Dtos.UserDtos;
using BrameRix.Helpers;
using BrameRix.Infrastructure;
using BrameRix.Infrastructure.Extensions;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using BrameRix.Services.AnsiblePlaybookService;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Text.Json;

namespace BrameRix.Services.ClusterService
{
	public partial class ClusterService : IClusterService
	{
		/// <summary>
		/// Either returns Succeed(true) or a Fail with a user-facing message; it never returns
		/// Succeed(false), so callers decide on Success alone. Any exception, including one from
		/// the database query, becomes a BackendError response rather than propagating.
		/// </summary>
		private async Task<ServiceResponse<bool>> ValidateClusterSupportsMultiInstancesAsync(long clusterId)
		{
			try
			{
				_logger.LogDebug("Running ValidateClusterSupportsMultiInstancesAsync for cluster {ClusterId}", clusterId);

				// Get cluster with its configuration profiles
				var cluster = await _dbcontext.Clusters
					.AsNoTracking()
					.Where(c => c.Id == clusterId)
					.Include(c => c.ConfigurationProfiles)
					.FirstOrDefaultAsync();
			   
				if (cluster == null)
				{
					_logger.LogError("Cluster with id: {ClusterId} not found", clusterId);
					return ServiceResponse<bool>.Fail(ResponseStatus.NotFound, "Cluster not found.");
				}

				// Check if cluster has Suricata
				bool hasSuricataSoftware = cluster.TargetSoftwares?.Any(ts =>
					ts.Name.ToLower() == IDSSoftware.Suricata.ToString().ToLower() && ts.Type == SoftwareType.IDS) ?? false;

				// The software match ignores case because both sides are lowered, and it also
				// requires Type IDS. A null TargetSoftwares collection counts the same as no
				// match.
				if (!hasSuricataSoftware)
				{
					_logger.LogDebug("Cluster {ClusterName} (ID: {ClusterId}) does not have Suricata configured",
					cluster.Name, clusterId);
					return ServiceResponse<bool>.Fail(ResponseStatus.BadRequest,
						$"Cluster {cluster.Name} does not have Suricata configured.");
				}

				// When Configuration Management is disabled on an existing cluster, the
				// configuration profile version check is skipped.
				if (cluster.DeploymentType == DeploymentType.Existing && cluster.Capabilities != null && !cluster.Capabilities.ConfigurationManagement)
				{
					_logger.LogDebug("Cluster {ClusterName} (ID: {ClusterId}) has ConfigurationManagement disabled; skipping Suricata configuration profile version check for multi-instances support.",
						cluster.Name, clusterId);
					// This early success skips the profile lookup entirely. A cluster whose
					// Capabilities is null does not take this path and falls through to the
					// version check.
					return ServiceResponse<bool>.Succeed(true);
				}

				// Get Suricata configuration profile to check version
				var suricataProfile = cluster.ConfigurationProfiles?
					.FirstOrDefault(cp => cp.TargetSoftware.ToLower() == IDSSoftware.Suricata.ToString().ToLower());

				// FirstOrDefault means that only the first matching profile in the loaded
				// collection is checked when several target the engine. A null
				// ConfigurationProfiles collection also ends up here.
				if (suricataProfile == null)
				{
					_logger.LogWarning("Cluster {ClusterName} (ID: {ClusterId}) has Suricata configured but no Suricata configuration profile found. This may indicate a data integrity issue.",
						cluster.Name, clusterId);
					return ServiceResponse<bool>.Fail(ResponseStatus.BadRequest,
						$"Cluster {cluster.Name} has Suricata configured but no Suricata configuration profile found. " +
						$"This may indicate a data integrity issue, please contact support@vendor.example for assistance.");
				}

				// Parse Suricata configuration profile version
				if (!System.Version.TryParse(suricataProfile.Version, out System.Version version))
				{
					_logger.LogError("Invalid version format '{Version}' for Suricata configuration profile {ProfileName} in cluster {ClusterName}",
						suricataProfile.Version, suricataProfile.Name, cluster.Name);
					// Version.TryParse needs two to four numeric components, so a profile version
					// of "3" fails here while "3.0" and "3.0.1" parse.
					return ServiceResponse<bool>.Fail(ResponseStatus.BadRequest,
						$"Invalid version format '{suricataProfile.Version}' for Suricata configuration profile {suricataProfile.Name}.");
				}

				// Check if Suricata configuration profile version is 3.0 or higher
				var minVersion = new System.Version("3.0");  // Multi-instances feature minimum Suricata configuration profile version
				// The comparison is component by component: "3.0", "3.0.1" and "4.2" pass, while
				// "2.9.9" fails because its major part 2 is below 3.
				bool supportsInstances = version >= minVersion;

				if (supportsInstances)
				{
					_logger.LogDebug("Cluster {ClusterName} (ID: {ClusterId}) supports multi-instances feature. " +
						"Suricata configuration profile {ProfileName} version {ProfileVersion} meets minimum requirement v{MinVersion}",
						cluster.Name, clusterId, suricataProfile.Name, version, minVersion);
					return ServiceResponse<bool>.Succeed(true);
				}
				else
				{
					_logger.LogDebug("Cluster {ClusterName} (ID: {ClusterId}) does not support multi-instances feature. " +
						"Suricata configuration profile {ProfileName} version {ProfileVersion} is below minimum requirement v{MinVersion}",
						cluster.Name, clusterId, suricataProfile.Name, version, minVersion);
					return ServiceResponse<bool>.Fail(ResponseStatus.BadRequest,
						$"Cluster {cluster.Name} does not support Suricata multi-instances feature. " +
						$"Current Suricata configuration profile {suricataProfile.Name} version {version} " +
						$"is below the minimum requirement v{minVersion}. " +
						$"Please upgrade to a Suricata configuration profile version 3.0 or higher to enable multi-instances support.");
				}
			}
			catch (Exception ex)
			{
				_logger.LogError(ex, "Error in ValidateClusterSupportsMultiInstancesAsync for cluster {ClusterId}: {Message}", clusterId, ex.Message);
				_logger.LogDebug(ex.ToString());
				// The exception message is copied into the response text as well as into the logs.
				return ServiceResponse<bool>.Fail(ResponseStatus.BackendError,
					$"Unexpected error during cluster multi-instances support validation: {ex.Message}");
			}
		}

		/// <summary>
		/// Changes the DTOs in place: empty or whitespace-only values in these seven fields become
		/// null. The later != null checks then treat them as absent instead of rejecting "  " as a
		/// relative path or a forbidden field. TargetSoftwareName is left alone because its own
		/// check already uses IsNullOrWhiteSpace.
		/// </summary>
		private static void NormalizeInstanceFields(IEnumerable<HostServiceInstanceInputDto> instances)
		{
			foreach (var instance in instances)
			{
				if (string.IsNullOrWhiteSpace(instance.Name)) instance.Name = null;
				if (string.IsNullOrWhiteSpace(instance.ServiceName)) instance.ServiceName = null;
				if (string.IsNullOrWhiteSpace(instance.BinaryPath)) instance.BinaryPath = null;
				if (string.IsNullOrWhiteSpace(instance.ConfigPath)) instance.ConfigPath = null;
				if (string.IsNullOrWhiteSpace(instance.RulesDir)) instance.RulesDir = null;
				if (string.IsNullOrWhiteSpace(instance.LogDir)) instance.LogDir = null;
				if (string.IsNullOrWhiteSpace(instance.SocketPath)) instance.SocketPath = null;
			}
		}

		/// <summary>
		/// Labels are one-based: the first instance with no name is "#1" and the third is "#3". A
		/// named instance shows its name in single quotes.
		/// </summary>
		private static string GetInstanceLabel(HostServiceInstanceInputDto instance, int index)
		{
			return string.IsNullOrWhiteSpace(instance.Name) ? $"#{index + 1}" : $"'{instance.Name}'";
		}

		/// <summary>
		/// Returns the first error message found, or null when every instance passes. Instances
		/// after the first failing one are not checked, and an empty list returns null. The
		/// capability flags and backupExistingConfig apply to all instances alike.
		/// </summary>
		private static string ValidateInstancesPathFields(
			IList<HostServiceInstanceInputDto> instances,
			bool isExisting,
			bool cmEnabled,
			bool rulesManagementEnabled,
			bool logManagementEnabled,
			bool backupExistingConfig = false)
		{
			for (int index = 0; index < instances.Count; index++)
			{
				var instance = instances[index];
				string instanceLabel = GetInstanceLabel(instance, index);

				// TargetSoftwareName is required for every instance, IDS or not, before any path
				// rule runs.
				if (string.IsNullOrWhiteSpace(instance.TargetSoftwareName))
				{
					return $"Target Software is required for instance {instanceLabel}.";
				}

				// Only TargetSoftwareType decides which rule set applies; the software name is
				// checked only for presence.
				bool isIDS = instance.TargetSoftwareType == SoftwareType.IDS;

				string error = ValidateInstancePathFieldsForScenario(
					instance, instanceLabel, isIDS, isExisting, cmEnabled,
					rulesManagementEnabled, logManagementEnabled, backupExistingConfig);
				if (error != null)
				{
					return error;
				}
			}
			return null;
		}

		/// <summary>
		/// Picks one of four rule sets: not an IDS, fresh deployment, existing cluster with CM, or
		/// existing cluster without CM. Example: existing cluster, CM on, no backup, BinaryPath
		/// "/usr/bin/x" and ConfigPath "/etc/x.yaml" is rejected because ConfigPath is set.
		/// Dropping the ConfigPath makes the same instance pass.
		/// </summary>
		private static string ValidateInstancePathFieldsForScenario(
			HostServiceInstanceInputDto instance, string instanceLabel, bool isIDS,
			bool isExisting, bool cmEnabled,
			bool rulesManagementEnabled, bool logManagementEnabled, bool backupExistingConfig = false)
		{
			// Non-IDS instances or fresh deployments never get host paths.
			if (!isIDS)
			{
				// The IDS test comes first, so a non-IDS instance on a fresh cluster is reported
				// with the "not an IDS" reason.
				return RejectAnyPathField(instance, instanceLabel, "the instance is not an IDS");
			}
			if (!isExisting)
			{
				return RejectAnyPathField(instance, instanceLabel, "the cluster uses a fresh deployment");
			}

			// Existing cluster (pre-created paths):
			if (cmEnabled)
			{
				// CM enabled: BinaryPath required; LogDir/SocketPath optional.
				// ConfigPath rejected unless backupExistingConfig is true
				// (in which case ConfigPath, ServiceName and RulesDir are all required).
				if (string.IsNullOrWhiteSpace(instance.BinaryPath))
				{
					return $"Binary Path is required for instance {instanceLabel}.";
				}
				// An absolute path here means only that the first character is '/'; the rest of
				// the string is not examined.
				if (!instance.BinaryPath.StartsWith('/'))
				{
					return $"Binary Path must be an absolute path (start with '/'). Got: '{instance.BinaryPath}'";
				}
				// In backup mode ServiceName gets only a presence check, with no path rule, while
				// ConfigPath and RulesDir must also start with '/'.
				if (backupExistingConfig)
				{
					// When backing up an existing config, the config path, service name
					// and rules dir must all be supplied.
					if (string.IsNullOrWhiteSpace(instance.ConfigPath))
					{
						return $"Config File Path is required for instance {instanceLabel} when backing up existing configuration.";
					}
					if (!instance.ConfigPath.StartsWith('/'))
					{
						return $"Config File Path must be an absolute path (start with '/'). Got: '{instance.ConfigPath}'";
					}
					if (string.IsNullOrWhiteSpace(instance.ServiceName))
					{
						return $"Service Name is required for instance {instanceLabel} when backing up existing configuration.";
					}
					if (string.IsNullOrWhiteSpace(instance.RulesDir))
					{
						return $"Rules Directory is required for instance {instanceLabel} when backing up existing configuration.";
					}
					if (!instance.RulesDir.StartsWith('/'))
					{
						return $"Rules Directory must be an absolute path (start with '/'). Got: '{instance.RulesDir}'";
					}
				}
				else
				{
					// CM enabled and not backing up: ConfigPath rejected, RulesDir optional
					// but if set must be an absolute path. ServiceName is not validated.
					if (instance.ConfigPath != null)
					{
						// This tests != null rather than blankness, so a whitespace-only
						// ConfigPath that was not normalized is rejected too.
						return $"Config File Path must not be set for instance {instanceLabel} when Configuration Management is enabled.";
					}
					if (instance.RulesDir != null && !instance.RulesDir.StartsWith('/'))
					{
						return $"Rules Directory must be an absolute path (start with '/'). Got: '{instance.RulesDir}'";
					}
				}
				// LogDir and SocketPath are optional but must be absolute paths when set.
				if (instance.LogDir != null && !instance.LogDir.StartsWith('/'))
				{
					return $"Log Directory must be an absolute path (start with '/'). Got: '{instance.LogDir}'";
				}
				if (instance.SocketPath != null && !instance.SocketPath.StartsWith('/'))
				{
					return $"Socket Path must be an absolute path (start with '/'). Got: '{instance.SocketPath}'";
				}
				// On the CM-enabled branch rulesManagementEnabled and logManagementEnabled are
				// never consulted; RulesDir and LogDir stay optional whatever the capabilities
				// say.
				return null;
			}

			// CM disabled: BinaryPath, ConfigPath and ServiceName required; RulesDir and LogDir
			// required when the matching capability is enabled.
			if (string.IsNullOrWhiteSpace(instance.BinaryPath))
			{
				// Without CM the same Binary Path rules repeat, then ConfigPath and ServiceName
				// become mandatory regardless of backupExistingConfig.
				return $"Binary Path is required for instance {instanceLabel}.";
			}
			if (!instance.BinaryPath.StartsWith('/'))
			{
				return $"Binary Path must be an absolute path (start with '/'). Got: '{instance.BinaryPath}'";
			}
			if (string.IsNullOrWhiteSpace(instance.ConfigPath))
			{
				return $"Config File Path is required for instance {instanceLabel}.";
			}
			if (!instance.ConfigPath.StartsWith('/'))
			{
				return $"Config File Path must be an absolute path (start with '/'). Got: '{instance.ConfigPath}'";
			}
			if (string.IsNullOrWhiteSpace(instance.ServiceName))
			{
				return $"Service Name is required for instance {instanceLabel}.";
			}
			// A capability flag only makes its directory required. When the capability is off,
			// RulesDir or LogDir may still be given but must then start with '/'.
			if (rulesManagementEnabled && string.IsNullOrWhiteSpace(instance.RulesDir))
			{
				return $"Rules Directory is required for instance {instanceLabel} when the Rules Management capability is enabled for the cluster.";
			}
			if (instance.RulesDir != null && !instance.RulesDir.StartsWith('/'))
			{
				return $"Rules Directory must be an absolute path (start with '/'). Got: '{instance.RulesDir}'";
			}
			if (logManagementEnabled && string.IsNullOrWhiteSpace(instance.LogDir))
			{
				return $"Log Directory is required for instance {instanceLabel} when the Log Management capability is enabled for the cluster.";
			}
			if (instance.LogDir != null && !instance.LogDir.StartsWith('/'))
			{
				return $"Log Directory must be an absolute path (start with '/'). Got: '{instance.LogDir}'";
			}
			if (instance.SocketPath != null && !instance.SocketPath.StartsWith('/'))
			{
				return $"Socket Path must be an absolute path (start with '/'). Got: '{instance.SocketPath}'";
			}
			return null;
		}

		/// <summary>
		/// The ?? chain checks fields in a fixed order and reports only the first one set. For
		/// example, if both BinaryPath and ServiceName are set, the message names Binary Path.
		/// ServiceName is rejected here too, though it is not a path.
		/// </summary>
		private static string RejectAnyPathField(HostServiceInstanceInputDto instance, string instanceLabel, string scenarioReason)
		{
			return RejectFieldIfPresent(instance.BinaryPath, "Binary Path", instanceLabel, scenarioReason)
				?? RejectFieldIfPresent(instance.ConfigPath, "Config File Path", instanceLabel, scenarioReason)
				?? RejectFieldIfPresent(instance.RulesDir, "Rules Directory", instanceLabel, scenarioReason)
				?? RejectFieldIfPresent(instance.LogDir, "Log Directory", instanceLabel, scenarioReason)
				?? RejectFieldIfPresent(instance.SocketPath, "Socket Path", instanceLabel, scenarioReason)
				?? RejectFieldIfPresent(instance.ServiceName, "Service Name", instanceLabel, scenarioReason);
		}

		/// <summary>
		/// Any non-null value counts as present, including an empty string, so blank input passes
		/// only after normalization has turned it into null.
		/// </summary>
		private static string RejectFieldIfPresent(string value, string fieldName, string instanceLabel, string scenarioReason)
		{
			return value != null
				? $"{fieldName} cannot be set for instance {instanceLabel} when {scenarioReason}."
				: null;
		}

		/// <summary>
		/// The steps run in order and each failure returns at once: input checks, setup, playbook,
		/// then version uniformity. The setup result supplies the repository token and key pair
		/// handed to the playbook, so it must succeed first.
		/// </summary>
		public async Task<ServiceResponse<ClusterTaskOutputDto>> ValidateNewClusterAsync(NewClusterInputDto input)
		{
			try
			{
				_logger.LogDebug("Running ValidateNewClusterAsync with input: {Input}", Utils.GetDtoAsString(input, 500));

				var inputValidation = await ValidateNewClusterInputAsync(input);
				if (!inputValidation.Success)
				{
					// The input check already has the ClusterTaskOutputDto result type, so its
					// failure is returned unchanged.
					return inputValidation;
				}

				var setup = await PrepareNewClusterSetupAsync(input, true);
				if (!setup.Success)
				{
					// Setup returns a different data type, so its failure is rebuilt with the same
					// status code and summary.
					return ServiceResponse<ClusterTaskOutputDto>.Fail(setup.StatusCode, setup.ErrorSummary);
				}

				_logger.LogDebug("running the validation playbook");
				var validationResponse = await _ansiblePlaybookService.ValidateNewClusterAsync(
					input, setup.Data.targetSoftwareSettings, setup.Data.keyPair.PublicKey, setup.Data.keyPair.PrivateKey);
				_logger.LogDebug("finished running the validation playbook");

				if (!validationResponse.Success)
				{
					// When ErrorSummary is null, the log falls back to a short summary of the
					// structured errors of up to 300 characters.
					_logger.LogDebug("Validating new cluster failed: {ErrorSummary}, Details: {Details}",
						validationResponse.ErrorSummary ?? validationResponse.StructuredErrors.ToShortSummary(300),
						validationResponse.StructuredErrors.ToLogString());
					return validationResponse.ToFailedAnsibleOperationResponse("New cluster validation failed");
				}

				// validation successful, check the availability of software versions (for new multi-host deployments only).
				if (input.DeploymentType == DeploymentType.Fresh && input.Hosts.Count > 1)
				{
					// Only software whose Repository is OSDefault is compared across hosts; other
					// repository types are skipped. Existing deployments and single-host clusters
					// never reach this loop. The first non-uniform software ends the call with
					// AvailableSoftwareVersionsAreNotUniform and lists the per-host versions.
					foreach (var targetSoftware in input.TargetSoftwares)
					{
						if (targetSoftware.Repository == RepositoryType.OSDefault &&
							!validationResponse.Data.AreAvailableTargetSoftwareVersionsUniformInHosts(targetSoftware.Name))
						{
							_logger.LogDebug("available {Name} versions are not the same on target hosts, reported versions are: {Versions}.",
								targetSoftware.Name,
								string.Join(", ", validationResponse.Data.GetAvailableTargetSoftwareVersionPerHost(targetSoftware.Name)));
							return ServiceResponse<ClusterTaskOutputDto>.Fail(
								ResponseStatus.AvailableSoftwareVersionsAreNotUniform,
								$"available {targetSoftware.Name} versions are not the same on target hosts, reported versions are: {string.Join(", ", validationResponse.Data.GetAvailableTargetSoftwareVersionPerHost(targetSoftware.Name))}.");
						}
					}
				}

				_logger.LogDebug("Exiting ValidateNewClusterAsync successfully.");
				// The playbook output becomes the result only after every earlier check has
				// passed.
				return ServiceResponse<ClusterTaskOutputDto>.Succeed(validationResponse.Data);
			}
			catch (Exception ex)
			{
				_logger.LogError(ex, "Error in ValidateNewClusterAsync: {Msg}", ex.Message);
				_logger.LogDebug(ex.ToString());
				// Any exception from the steps above, including the playbook call, ends as a
				// BackendError whose text includes the exception message.
				return ServiceResponse<ClusterTaskOutputDto>.Fail(ResponseStatus.BackendError, $"Unexpected error encountered while validating a new cluster, details: {ex.Message}");
			}
		}
	}
}
