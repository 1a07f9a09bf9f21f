/*
 * Runs one Ansible playbook run that validates or installs new hosts for a cluster, and turns each
 * host's Ansible failures into structured and plain-text error reports. AddNewHostsToCluster
 * checks its inputs and picks the playbook tags. It then prepares SSH connection settings and, for
 * real installs, temporary key files. Next it passes cluster type, capabilities, settings, target
 * software and the API URL as extra vars, and finally calls ExecuteAsync on the comma-joined host
 * list. All of these setup calls write into tool options and instance fields that the run shares,
 * so they must come before ExecuteAsync, and its finally block always calls
 * CleanupTemporarySshKeysAsync. ApplyPostUpgradeServiceStateAsync runs start tasks before stop
 * tasks, and BuildHostStructuredError picks the most telling failure for a host.
 */
using BrameRix.Dtos;
using BrameRix.Dtos.AnsibleDtos;
using BrameRix.Dtos.ClusterDtos;
using BrameRix.Dtos.HostDtos;
using BrameRix.Helpers;
using BrameRix.Infrastructure.Extensions;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using BrameRix.Services.Interfaces;
using BrameRix.Services.SettingsService;
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;

namespace BrameRix.Services.AnsiblePlaybookService
{
    public partial class AnsiblePlaybookService : IAnsiblePlaybookService
    {
        private const string AnsibleSeeStdoutStderrHint = "See stdout/stderr for the exact error";

        /// <summary>
        /// Name of the host-level Ansible variable that is used to configure the
        /// SSH connection to hosts managed by IDS Tower.
        /// </summary>
        internal const string AnsibleSshArgsHostVariable = "ansible_ssh_args";

        /// <summary>
        /// LeftoverSearchPattern "bramerix_ssh_*" matches both this prefix and
        /// TemporarySshKeyFilePrefix, so one leftover search finds control directories and key
        /// files alike. On the directory limit, 107 minus 40 for the expanded %C name minus 17 for
        /// the temporary suffix leaves 50, so 49 keeps one character spare between the directory
        /// and the socket name.
        /// </summary>
        internal const string RunSshControlDirectoryPrefix = "bramerix_ssh_cp_";
        /// <summary>
        /// Maximum length of the full path to an OpenSSH ControlMaster socket.
        /// </summary>
        private const int MaxUnixSocketPathLength = 107;
        /// <summary>
        /// Length of the temporary suffix OpenSSH appends to a control socket path
        /// while it sets up the master connection.
        /// </summary>
        private const int SshTemporarySocketSuffixLength = 17;
        /// <summary>
        /// Longest run SSH control directory path that still leaves room for the
        /// socket name and the temporary suffix within
        /// <see cref="MaxUnixSocketPathLength"/>.
        /// </summary>
        internal const int MaxRunSshControlDirectoryLength = 49;
        /// <summary>
        /// Count of random bytes put into each run's SSH control directory name; with the prefix it
        /// must still fit within MaxRunSshControlDirectoryLength.
        /// </summary>
        private const int RunSshControlDirectoryRandomBytes = 6;
        /// <summary>
        /// Injected dependencies; AddNewHostsToCluster reads the API URL and the playbooks path
        /// from _appConfig.
        /// </summary>
        private readonly IEncryptionService _encryptionService;
        private readonly AppConfig _appConfig;
        private readonly ISettingsService _settingsService;
        private readonly ITelemetryFailureReporter _telemetryFailureReporter;
        private readonly ILogger<AnsiblePlaybookService> _logger;

        /// <summary>
        /// Mutable per-instance run state, so two runs on the same instance would share these
        /// values.
        /// </summary>
        private bool isolateSshConnectionsPerRun;
        private bool playbookRunInProgress;
        /// <summary>
        /// Paths of key files (or, without a key, the password file) for the current run; the
        /// finally block of AddNewHostsToCluster calls
        /// CleanupTemporarySshKeysAsync on every exit path, early returns included.
        /// </summary>
        private string userProvidedPrivateKeyFilePath;
        private string publicSshKeyPath;
        private string privateSshKeyPath;

        // Built-in default for the package-manager task timeout. Appropriate for the
        // default package manager (dnf/yum/apt); users on slow mirrors can raise it
        // per-installation on the Advanced settings page.
        private const int DefaultPkgManagerTaskTimeoutSeconds = 300;

        // Built-in default for short operational tasks (service start/stop/status,
        // file/stat checks, fact gathering and other single-host utility work).
        private const int DefaultQuickOperationTimeoutSeconds = 300;

        // Built-in default for long-running operational tasks (installer execution,
        // uninstallation, in-place upgrades and hotfix installation).
        private const int DefaultLongOperationTimeoutSeconds = 1800;

        // Tasks taking at least this long are worth highlighting as a potential bottleneck.
        private const double SlowTaskThresholdSeconds = 2.0;

        // Search pattern matching the temporary files this class writes under the
        // temp directory, used to clean up leftovers.
        private const string LeftoverSearchPattern = "bramerix_ssh_*";

        /// <summary>
        /// Environment variable Ansible reads to locate SSH ControlMaster sockets.
        /// </summary>
        internal const string AnsibleSshControlPathVariable = "ANSIBLE_SSH_CONTROL_PATH";

        /// <summary>Environment variable Ansible appends to its SSH command line.</summary>
        internal const string AnsibleSshArgsVariable = "ANSIBLE_SSH_ARGS";

        /// <summary>
        /// Token OpenSSH substitutes with a hash of the connection parameters when
        /// expanding a ControlMaster socket path.
        /// </summary>
        internal const string SshControlSocketName = "%C";

        /// <summary>Length of the 160-bit SHA-1 hash <see cref="SshControlSocketName"/> expands to.</summary>
        internal const int SshControlSocketNameLength = 40;

        /// <summary>SSH args that reuse a ControlMaster socket. Timing values are left at ssh defaults.</summary>
        internal const string ReusingSshArgs = "-C -o ControlMaster=auto -o ControlPersist=60s";

        /// <summary>
        /// SSH args that open a fresh connection for the single task that uses
        /// them.
        /// </summary>
        internal const string NonReusingSshArgs = "-C -o ControlMaster=no -o ControlPath=none -o ControlPersist=no";

        /// <summary>Filename prefix for the temporary SSH key files.</summary>
        internal const string TemporarySshKeyFilePrefix = "bramerix_ssh_key_";

        /// <summary>Random bytes in each temporary SSH key filename.</summary>
        internal const int TemporarySshKeyFileRandomBytes = 32;

        // RunTasksOnRegisteredHosts and RunTasksOnIndividualHosts lets us run playbooks that run specific roles on specific hosts, specific roles with extra config on specific hosts,
        // specific roles with extra config on all hosts and specific roles on all hosts

        public async Task<ServiceResponse<ClusterTaskOutputDto>> AddNewHostsToCluster(Cluster cluster, AddNewHostsToClusterDto input, string targetSoftwareSettings, bool ValidateOnly, string publicSshKeyContent, string privateSshKeyContent)
        {
            // The finally block attached to this try also runs for the early BadRequest returns
            // below and for validate-only runs, where no key files were written.
            try
            {
                _logger.LogDebug("Running AddNewHostsToCluster to Cluster: {Name} with input: {Input} ,ValidateOnly: {ValidateOnly} ,targetSoftwareSettings: {TargetSoftwareSettings}",
                                cluster.Name, Utils.GetDtoAsString(input, 500), ValidateOnly, targetSoftwareSettings);

                // An empty host list is rejected before any tool option or extra var is set, so
                // nothing is left half-configured.
                if (input?.Hosts.Count == 0)
                {
                    _logger.LogError("No hosts to act on.");
                    return ServiceResponse<ClusterTaskOutputDto>.Fail(ResponseStatus.BadRequest, "No hosts to act on");
                }

                // Both key contents are required even when ValidateOnly is true, although the key
                // files are only written for real installs.
                if (string.IsNullOrWhiteSpace(publicSshKeyContent))
                {
                    _logger.LogError("Public SSH Key content is empty.");
                    return ServiceResponse<ClusterTaskOutputDto>.Fail(ResponseStatus.BadRequest, "Public SSH Key content is empty.");
                }

                if (string.IsNullOrWhiteSpace(privateSshKeyContent))
                {
                    _logger.LogError("Private SSH Key content is empty.");
                    return ServiceResponse<ClusterTaskOutputDto>.Fail(ResponseStatus.BadRequest, "Private SSH Key content is empty.");
                }

                // Joins every FQDN with a comma after each one, keeping the trailing comma; hosts
                // a.example and b.example give "a.example,b.example,".
                var hostsFQDNBuilder = new StringBuilder();

                foreach (var host in input?.Hosts ?? new List<HostInputDto>())
                {
                    hostsFQDNBuilder.Append(host.FQDN).Append(',');
                }

                // since we don't know the hosts that will be added, pass the full list of fqdns and let the playbook determine
                // the new hosts to act upon.
                // Note: if we ever need specific extra variables for specific new hosts, we'll need to adjust it as done in RunTasksOnIndividualHosts

                string hostsFQDNs = hostsFQDNBuilder.ToString();

                // set the --tags
                if (ValidateOnly)
                {
                    // Validation tags run detection before validateHosts, so the checks can use
                    // the detected installation and platform type.
                    _logger.LogDebug("we are only validating the new hosts");
                    // Detect the existing installation and its platform type first, then
                    // validate, so validation can rely on the detected platform.
                    if (cluster.DeploymentType == DeploymentType.Existing)
                    {
                        SetToolOption("--tags", "\"detectExistingInstallation, detectPlatformType, validateHosts\"");
                    }
                    else
                    {
                        SetToolOption("--tags", "\"guardExistingInstallation, validateHosts, validateTargetSoftwareRequirements\"");
                    }
                }
                else
                {
                    _logger.LogDebug("we are setting up new hosts");
                    // Backup is added only when all four conditions hold; an existing cluster
                    // failing any of them takes the else branch and gets guardExistingInstallation
                    // instead.
                    if (cluster.DeploymentType == DeploymentType.Existing && cluster.Capabilities != null && cluster.Capabilities.ConfigurationManagement && input!.BackupExistingConfig)
                    {
                        SetToolOption("--tags", "\"setupSSHTrust, backupConfig, install\"");
                    }
                    else
                    {
                        SetToolOption("--tags", "\"guardExistingInstallation, setupSSHTrust, install\"");
                    }
                }

                _logger.LogDebug("Setting ansible ssh connection settings.");

                // Connection settings come before any key files, and a false result aborts with
                // BackendError before the playbook is touched.
                bool result = await SetupAnsibleConnectionSettingsForUnRegisteredHosts(cluster.SSHUserAccount, input!.SSHPassword, input.SSHPrivateKey, cluster.SSHPort);

                if (!result)
                {
                    _logger.LogError("Error while setting up ansible connection settings.");
                    return ServiceResponse<ClusterTaskOutputDto>.Fail(ResponseStatus.BackendError, "Error while setting up ansible connection settings.");
                }

                // Key files are written only for a real install; validation runs go without them.
                if (!ValidateOnly)
                {
                    _logger.LogDebug("setting up temporary SSH keys for Ansible.");
                    bool r = await SetupTemporarySshKeysFilesForAnsibleAsync(publicSshKeyContent, privateSshKeyContent);
                    if (!r)
                    {
                        _logger.LogError("Error while setting up temporary SSH keys for Ansible.");
                        return ServiceResponse<ClusterTaskOutputDto>.Fail(ResponseStatus.BackendError, "Error while setting up temporary SSH keys for Ansible.");
                    }
                }

                _logger.LogDebug("setting cluster deployment type: {DeploymentType}", cluster.DeploymentType);
                // The deployment type is sent as the numeric value of the enum, not its name, so
                // the playbook must compare against integers.
                SetToolExtraVars("clusterDeploymentType", ((int)cluster.DeploymentType).ToString());

                if (cluster.DeploymentType == DeploymentType.Fresh)
                {
                    _logger.LogDebug("setting acknowledgeExistingInstallation: {Value}", input.AcknowledgeExistingInstallation);
                    // Only new clusters get this flag, sent as the lowercase strings "true" or
                    // "false".
                    SetToolExtraVars("acknowledgeExistingInstallation", input.AcknowledgeExistingInstallation ? "true" : "false");
                }

                if (cluster.DeploymentType == DeploymentType.Existing)
                {
                    // This check runs after the SSH settings and key files are set up; returning
                    // here still reaches the finally cleanup.
                    if (cluster.Capabilities == null)
                    {
                        _logger.LogError("Cluster capabilities is null for an existing cluster.");
                        return ServiceResponse<ClusterTaskOutputDto>.Fail(ResponseStatus.BadRequest, "Cluster capabilities is null for an existing cluster.");
                    }

                    try
                    {
                        // Wrapping the object in a one-entry dictionary makes the JSON a top-level
                        // "clusterCapabilities" variable in the playbook.
                        SetToolJsonExtraVars(JsonSerializer.Serialize(new Dictionary<string, ClusterCapabilities>
                            {
                                { "clusterCapabilities", cluster.Capabilities }
                            }));

                        _logger.LogDebug("setting cluster capabilities: {Capabilities}", cluster.Capabilities);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Failed to Serialize clusterCapabilities: {Message}", ex.Message);
                        _logger.LogDebug("{Exceptions}", ex.ToString());
                        return ServiceResponse<ClusterTaskOutputDto>.Fail(ResponseStatus.BackendError, "Unexpected error encountered while serializing clusterCapabilities.");
                    }
                }

                // Always set clusterSettings, falling back to empty settings so the
                // playbook's defaults apply for clusters without stored settings.
                ClusterSettings effectiveClusterSettings = cluster.Settings ?? new ClusterSettings();

                try
                {
                    // The settings object is always sent, so playbook tasks can read
                    // clusterSettings without checking if it is defined.
                    SetToolJsonExtraVars(JsonSerializer.Serialize(new Dictionary<string, ClusterSettings>
                    {
                        { "clusterSettings", effectiveClusterSettings }
                    }));

                    _logger.LogDebug("setting cluster settings: {Settings}", effectiveClusterSettings);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to Serialize clusterSettings: {Message}", ex.Message);
                    _logger.LogDebug("{Exceptions}", ex.ToString());
                    return ServiceResponse<ClusterTaskOutputDto>.Fail(ResponseStatus.BackendError, "Unexpected error encountered while serializing clusterSettings.");
                }

                // The same one-key wrapping gives the playbook a "targetSoftwares" variable; a
                // null collection is serialized as JSON null.
                var dict = new Dictionary<string, ICollection<TargetSoftware>>
                {
                    { "targetSoftwares", cluster.TargetSoftwares }
                };

                try
                {
                    string targetSoftwaresJson = JsonSerializer.Serialize(dict);
                    _logger.LogDebug("settings target software: {Value}", targetSoftwaresJson);

                    SetToolJsonExtraVars(targetSoftwaresJson);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to Serialize target softwares, message: : {Message}", ex.Message);
                    _logger.LogDebug("{Exceptions}", ex.ToString());
                    return ServiceResponse<ClusterTaskOutputDto>.Fail(ResponseStatus.BackendError, "Unexpected error encountered while serializing targetSoftwares.");
                }

                _logger.LogDebug("settings target software settings: {Value}", targetSoftwareSettings);
                // Passed through unparsed, so the caller must supply a JSON object string; this
                // method does no checking of its content.
                SetToolJsonExtraVars(targetSoftwareSettings);

                var apiUrl = _appConfig.GetApiUrl();
                _logger.LogDebug("settings API URL: {Url}", apiUrl);

                SetToolExtraVars("ApiURL", apiUrl);

                // Only the host string, the playbooks path and a flag are passed; everything else
                // reaches the run through the tool options and extra vars set above.
                ServiceResponse<ClusterTaskOutputDto> analysisResult = await ExecuteAsync(hostsFQDNs, _appConfig.AdvancedSettings.AnsiblePlaybooksPath, true);
                // A result counts as a failure if either Success is false or the status is not
                // Success, and its summary and structured errors are passed on unchanged.
                if (!analysisResult.Success || analysisResult.StatusCode != ResponseStatus.Ok)
                {
                    _logger.LogDebug("Failed adding new hosts to cluster: {Description}", analysisResult.StructuredErrors.ToLogString());
                    return ServiceResponse<ClusterTaskOutputDto>.Fail(analysisResult.StatusCode, analysisResult.ErrorSummary, analysisResult.StructuredErrors);
                }

                _logger.LogDebug("Exiting AddNewHostsToCluster successfully.");
                return ServiceResponse<ClusterTaskOutputDto>.Succeed(analysisResult.Data);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in AddNewHostsToCluster: : {Message}", ex.Message);
                _logger.LogDebug("{Exceptions}", ex.ToString());
                return ServiceResponse<ClusterTaskOutputDto>.Fail(ResponseStatus.BackendError, "Unexpected error encountered while adding hosts to cluster.");
            }
            finally
            {
                // Runs on success, on failure and on every early return.
                await CleanupTemporarySshKeysAsync();
            }
        }

        /// <summary>
        /// After an upgrade has installed the new target software, brings each of the
        /// upgraded target software services into the state configured for its host
        /// (running or stopped) using the StartTargetSoftware / StopTargetSoftware tasks.
        /// </summary>
        private async Task<ServiceResponse<ClusterTaskOutputDto>> ApplyPostUpgradeServiceStateAsync(
            Cluster cluster,
            ICollection<TargetSoftware> targetSoftwares,
            PostUpgradeServiceStatePlanDto plan)
        {
            // For target softwares A 1.2 and B 3.4 these give "A, B" and "A (1.2), B (3.4)", used
            // in the log lines and the user-facing messages.
            string softwareNames = string.Join(", ", targetSoftwares.Select(t => t.Name));
            string softwareVersions = string.Join(", ", targetSoftwares.Select(t => $"{t.Name} ({t.Version})"));

            // Start runs before stop; if starting fails the method returns at once, so stop tasks
            // are never attempted in that call.
            if (plan.HostsToStart.Count > 0)
            {
                _logger.LogDebug("Starting {Softwares} on hosts configured as running: {Hosts}",
                    softwareNames, string.Join(",", plan.HostsToStart.Select(h => h.FQDN)));

                // The host-specific settings go as a one-element list, or as null when the plan
                // has none.
                var startResult = await RunTasksOnRegisteredHosts(cluster, plan.HostsToStart, ["StartTargetSoftware"], targetSoftwares,
                    plan.HostsToStartSpecificSettings is null ? null : [plan.HostsToStartSpecificSettings]);

                if (!startResult.Success)
                {
                    // The message tells the user that the upgrade itself succeeded and only the
                    // start failed, while the structured per-host errors from the task run are
                    // kept.
                    string message = $"{softwareNames} was upgraded to {softwareVersions} successfully, but the service did not " +
                        $"come back up afterwards. The hosts are running the new version's packages while the service " +
                        $"is down; check the service errors below and retry the upgrade to start it again.";
                    _logger.LogDebug("{Message} Error: {ErrorSummary}, Details: {Details}",
                        message, startResult.ErrorSummary, startResult.StructuredErrors.ToLogString());
                    return ServiceResponse<ClusterTaskOutputDto>.Fail(startResult.StatusCode, message, startResult.StructuredErrors);
                }
            }

            // Reached only if there were no hosts to start or all of them started.
            if (plan.HostsToStop.Count > 0)
            {
                _logger.LogDebug("Stopping {Softwares} on hosts configured as stopped: {Hosts}",
                    softwareNames, string.Join(",", plan.HostsToStop.Select(h => h.FQDN)));

                var stopResult = await RunTasksOnRegisteredHosts(cluster, plan.HostsToStop, ["StopTargetSoftware"], targetSoftwares,
                    plan.HostsToStopSpecificSettings is null ? null : [plan.HostsToStopSpecificSettings]);

                if (!stopResult.Success)
                {
                    string message = $"{softwareNames} was upgraded to {softwareVersions} successfully, but a service that is " +
                        $"configured as stopped could not be stopped afterwards. Check the service errors below " +
                        $"and stop it from the host's service instances, or retry the upgrade.";
                    _logger.LogDebug("{Message} Error: {ErrorSummary}, Details: {Details}",
                        message, stopResult.ErrorSummary, stopResult.StructuredErrors.ToLogString());
                    return ServiceResponse<ClusterTaskOutputDto>.Fail(stopResult.StatusCode, message, stopResult.StructuredErrors);
                }
            }

            _logger.LogDebug("Post-upgrade service state applied successfully for {Softwares}", softwareNames);
            // Success carries no output data, only the outcome.
            return ServiceResponse<ClusterTaskOutputDto>.Succeed(null);
        }

        /// <summary>
        /// Converts raw Ansible failure data into a structured error detail and a
        /// plain-text error string for a single host entry in the results map.
        /// </summary>
        internal static (StructuredErrorDetail?, string) BuildHostStructuredError(
            string hostKey,
            List<(string Key, SingleAnsibleTaskHostResult Value)> failures,
            AnsibleHostFacts? hostFacts,
            bool connectsWithClusterSshKey,
            ILogger logger)
        {
            // Reversed so the most-recently-executed task is examined first.
            var reversed = new List<(string Key, SingleAnsibleTaskHostResult Value)>(failures);
            // Reversing a copy leaves the caller's list untouched while putting the latest failure
            // first.
            reversed.Reverse();

            // Pass 1 — task name and a msg that is either specific or comes with
            // drillable results.
            // When pass 1 finds a candidate, pass 2 is skipped entirely.
            // When pass 1 finds nothing, pass 2 relaxes the results requirement.
            (string taskName, SingleAnsibleTaskHostResult msg)? fallback = null;
            // With zero or one failure no selection is made; a single failure is reported through
            // the all-failures loop below.
            if (reversed.Count > 1)
            {
                // A candidate needs a task name, must not be a " : fail" task, and needs a
                // message; a message with "One or more items failed" counts only if it carries
                // per-item results. For example, a loop task with that message and no results is
                // skipped in favour of an earlier task with a specific message.
                int pass1Index = reversed.FindIndex(f =>
                    !string.IsNullOrWhiteSpace(f.Key) &&
                    !f.Key.EndsWith(" : fail", StringComparison.Ordinal) &&
                    !string.IsNullOrWhiteSpace(f.Value?.Msg) &&
                    (!f.Value.Msg.Contains("One or more items failed", StringComparison.OrdinalIgnoreCase) ||
                     (f.Value.Results != null && f.Value.Results.Count > 0)));
                // FindIndex on the reversed list returns the most recent match, or -1 when none
                // fits.
                fallback = pass1Index >= 0 ? reversed[pass1Index] : null;

                if (fallback.HasValue)
                {
                    logger.LogDebug("[{Host}] Meaningful failure selected via pass 1: task=\"{Task}\", msg=\"{Msg}\", hasResults={HasResults}.",
                        hostKey, fallback.Value.taskName, fallback.Value.msg?.Msg, fallback.Value.msg?.Results?.Count > 0);
                }

                if (!fallback.HasValue)
                {
                    // Last-resort fallback: task name + non-generic msg, ignoring results.
                    int pass2Index = reversed.FindIndex(f =>
                        !string.IsNullOrWhiteSpace(f.Key) &&
                        !f.Key.EndsWith(" : fail", StringComparison.Ordinal) &&
                        !string.IsNullOrWhiteSpace(f.Value?.Msg));
                    // Pass 2 drops the results rule, so an "One or more items failed" message
                    // without results can now be chosen.
                    fallback = pass2Index >= 0 ? reversed[pass2Index] : null;

                    if (fallback.HasValue)
                    {
                        logger.LogDebug("[{Host}] Pass 1 found no drillable candidate; meaningful failure selected via pass 2 (fallback): task=\"{Task}\", msg=\"{Msg}\".",
                            hostKey, fallback.Value.taskName, fallback.Value.msg?.Msg);
                    }
                    else
                    {
                        logger.LogDebug("[{Host}] Both passes found no meaningful failure candidate; all failures will be included.", hostKey);
                    }
                }
            }

            // Built for every host, but returned only if at least one task error ends up in it.
            var structuredError = new StructuredErrorDetail { Host = hostKey };
            string plainText = string.Empty;

            // When present, synthesize a primary TaskErrorDetail from the meaningful failure.
            if (fallback.HasValue)
            {
                // A selected failure becomes the only task error; every other failure for the host
                // is left out of the report.
                var selectedFailure = fallback.Value;
                var selectedMessage = BuildTaskFailureMessage(selectedFailure.msg, connectsWithClusterSshKey, logger, hostKey);
                plainText += $"task: \"{selectedFailure.taskName}\" failed with error message: \"{selectedMessage}\"";
                structuredError.TaskErrors.Add(BuildTaskError(selectedFailure.taskName, selectedMessage, selectedFailure.msg, hostFacts));
            }
            else
            {
                // No meaningful failure found — emit all failures as supplementary detail.
                foreach (var (taskName, msg) in reversed)
                {
                    // Failures whose built message is blank are skipped, so they add neither text
                    // nor a task error.
                    string taskErrorMessage = BuildTaskFailureMessage(msg, connectsWithClusterSshKey, logger, hostKey);
                    if (string.IsNullOrWhiteSpace(taskErrorMessage))
                    {
                        continue;
                    }

                    // For fail tasks and unnamed tasks the message stands alone, with no task name
                    // prefix.
                    if (string.IsNullOrWhiteSpace(taskName) ||
                        taskName.EndsWith(" : fail", StringComparison.Ordinal))
                    {
                        // fail/assert task name already includes the error reason; append message as-is.
                        plainText += taskErrorMessage;
                        structuredError.TaskErrors.Add(BuildTaskError(null, taskErrorMessage, msg, hostFacts));
                    }
                    else
                    {
                        // Entries are appended with no separator, so several failures make one
                        // run-on plainText string.
                        plainText += $"task: \"{taskName}\" failed with error message: \"{taskErrorMessage}\"";
                        structuredError.TaskErrors.Add(BuildTaskError(taskName, taskErrorMessage, msg, hostFacts));
                    }
                }
            }

            // When nothing usable was found the detail is null while plainText may be empty, so
            // callers must handle both.
            return structuredError.TaskErrors.Count > 0 ? (structuredError, plainText) : (null, plainText);
        }

        /// <summary>
        /// Translates Ansible's opaque async timeout message into plain language
        /// that points the user at the 'Package Manager Task Timeout' setting.
        /// The seconds are taken from the original message.
        /// </summary>
        private static string? TranslateAnsibleAsyncTimeoutMessage(string? message)
        {
            // Null, empty and whitespace-only messages are returned unchanged.
            if (string.IsNullOrWhiteSpace(message))
            {
                return message;
            }

            // Each match is replaced using its "seconds" group, and a message with no match comes
            // back unchanged. For example, a match capturing 300 yields "...configured time limit
            // of 300 seconds and was stopped...".
            return AnsibleAsyncTimeoutRegex.Replace(message, m =>
                $"The task did not finish within the configured time limit of " +
                $"{m.Groups["seconds"].Value} seconds and was stopped. This can " +
                $"happen due to a temporary issue such as a slow network or busy package repositories, " +
                $"so please retry the operation first. If the issue persists, increase the " +
                $"'Package Manager Task Timeout' value in Settings → Advanced and retry again.");
        }
    }
}
