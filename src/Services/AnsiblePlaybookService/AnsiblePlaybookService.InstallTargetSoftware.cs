/*
 * Drives ansible-playbook runs against a cluster's registered hosts and turns their outcome into
 * ServiceResponse results. The public methods (install, start/stop/restart, takeover preparation)
 * choose task names and extra-vars lists, then hand them to RunTasksOnRegisteredHosts and pass its
 * failures through unchanged. Helper methods turn raw playbook output into per-host or whole-run
 * errors, parse the JSON output, and log slow tasks. A process-wide registry of live temporary
 * paths, keyed by full path, marks the files that running playbooks still use.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using BrameRix.Dtos;
using BrameRix.Dtos.AnsibleDtos;
using BrameRix.Dtos.ClusterDtos;
using BrameRix.Helpers;
using BrameRix.Infrastructure;
using BrameRix.Infrastructure.Extensions;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;

namespace BrameRix.Services.AnsiblePlaybookService;

public partial class AnsiblePlaybookService : IAnsiblePlaybookService {

    // Builds the error for a failed host. When none of its failed tasks reported an
    // error message, the last failed task with a name is reported instead.
    internal static (StructuredErrorDetail, string) BuildFailedHostError(string hostKey,
        List<(string, SingleAnsibleTaskHostResult)> failures,
        AnsibleHostFacts? hostFacts,
        bool connectsWithClusterSshKey,
        ILogger logger) {
        (StructuredErrorDetail? hostError, string? hostSummary) =
            BuildHostStructuredError(hostKey, failures, hostFacts, connectsWithClusterSshKey, logger);
        // When the structured builder produced an error, it is used and the fallback below is
        // skipped.
        if (hostError != null)
            return (hostError, hostSummary!);

        // If no failure has a task name, LastOrDefault returns the default tuple, whose Item1 is
        // null, so the generic description is chosen. For failures [("Install",…), ("",…)] the
        // empty name is skipped and "Install" is reported.
        string? lastFailedTask = failures
            .LastOrDefault(failure => !string.IsNullOrWhiteSpace(failure.Item1)).Item1;
        string description = lastFailedTask == null
            ? "Host failed a task that reported no error message."
            : $"task: \"{lastFailedTask}\" failed without an error message";

        logger.LogWarning(
            "[{Host}] failed, but none of its failed tasks reported an error message: {Description}",
            hostKey, description);

        StructuredErrorDetail error = new() {
            Host = hostKey,
            TaskErrors = [new TaskError { Task = lastFailedTask, Message = description }]
        };
        return (error, description);
    }

    // Returns a failure response when ansible-playbook exited before reporting any host
    // stats; null when the playbook output holds host stats.
    internal static ServiceResponse<ClusterTaskOutputDto>? BuildPreExecutionFailureResponse(
        AnsiblePlaybookOutputDto? playbookOutput,
        string? stdErr,
        int exitCode,
        string hostsFQDNs) {
        // Host stats show that the playbook got far enough to report per-host results, which are
        // handled elsewhere, so no whole-run error is built here.
        if (playbookOutput?.HostsStats != null)
            return null;

        // The error is attributed to all targeted hosts at once, because no single host can be
        // blamed before execution.
        StructuredErrorDetail error = new() {
            Host = hostsFQDNs,
            TaskErrors = [
                new TaskError {
                    Task = "Ansible Playbook Execution",
                    Message = $"ansible-playbook exited with code {exitCode}",
                    StderrLines = stdErr?.Split('\n', StringSplitOptions.RemoveEmptyEntries).ToList() ?? []
                }
            ]
        };

        return ServiceResponse<ClusterTaskOutputDto>.Fail(
            ResponseStatus.InternalError,
            $"Ansible playbook failed to execute (exit code {exitCode}). Check error details below.",
            new List<StructuredErrorDetail> { error });
    }

    // Best-effort teardown of an ssh_connection control master.
    // `ssh -O exit -o ControlPath=<socket>` asks exactly that master to exit,
    // and a not-running master is a clean no-op.
    // Exits, BOUNDED: if the `-O exit` ssh itself hangs, it is killed after
    // SshMasterExitTimeout. A ProcessStartInfo with an explicit argv is passed, so
    // nothing runs through a shell.
    private async Task ExitSshMasterAsync(string controlSocket) {
        // Without an ssh binary the master cannot be told to exit, so the method only logs and
        // returns.
        string? sshBinary = Utils.GetCommandPath("ssh");
        if (string.IsNullOrWhiteSpace(sshBinary)) {
            _logger.LogDebug(
                "ssh not found, so the SSH master behind {ControlSocket} exits after its idle time instead.",
                controlSocket);
            return;
        }

        ProcessStartInfo startInfo = new() {
            FileName = sshBinary,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        // The trailing name fills ssh's required destination argument; ControlPath alone decides
        // which master socket is addressed. Each argument is added separately, so a socket path
        // with spaces stays one argument.
        string[] arguments = ["-O", "exit", "-o", $"ControlPath={controlSocket}", "bramerix"];
        foreach (string argument in arguments)
            startInfo.ArgumentList.Add(argument);

        using Process? process = Process.Start(startInfo);
        // Process.Start can return null when no new process is started; nothing is left to wait on
        // or clean up then.
        if (process == null) return;
        using CancellationTokenSource timeout = new(SshMasterExitTimeout);
        try {
            await process.WaitForExitAsync(timeout.Token);
        } catch (OperationCanceledException) {
            // The timeout fired before ssh exited; killing the whole tree keeps a stuck ssh from
            // outliving this call.
            process.Kill(entireProcessTree: true);
        }
    }

    // Helper method to generate a secure random string
    private static string GenerateSecureRandomString(int length = 32) {
        using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) {
            // Each random byte becomes two hex characters, so the default length of 32 gives a
            // 64-character lowercase string.
            byte[] randomBytes = new byte[length];
            rng.GetBytes(randomBytes);
            return Convert.ToHexString(randomBytes).ToLower();
        }
    }

    // Minimum age before an unreferenced temporary file is considered abandoned:
    // the longest configured operation timeout plus a safety margin.
    internal static TimeSpan GetStaleTemporaryFileMinimumAge(AppSettings? settings) {
        // The larger of the two timeouts wins; null settings fall back to the defaults. For
        // example, long=1800 and quick=300 give 1800 seconds plus the margin.
        int longestTimeoutSeconds = Math.Max(
            settings?.LongOperationTimeoutSeconds ?? DefaultLongOperationTimeoutSeconds,
            settings?.QuickOperationTimeoutSeconds ?? DefaultQuickOperationTimeoutSeconds);
        // Negative timeouts are clamped to zero, so with both timeouts at -5 the minimum age is
        // the margin alone.
        return TimeSpan.FromSeconds((long)Math.Max(longestTimeoutSeconds, 0)) + StaleTemporaryFileAgeMargin;
    }

    /// <summary>
    /// Installs target software to the hosts in the cluster.
    /// </summary>
    /// <param name="cluster"></param>
    /// <param name="hosts"></param>
    /// <param name="targetSoftware"></param>
    /// <param name="targetSoftwareSettings"></param>
    /// <param name="hostSpecificSettings"></param>
    /// <returns>Service Response with Data - STDOUT Console output</returns>
    public async Task<ServiceResponse<ClusterTaskOutputDto>> InstallTargetSoftwareToHostsAsync(Cluster cluster,
        List<Host> hosts,
        TargetSoftware targetSoftware,
        string? targetSoftwareSettings,
        string? hostSpecificSettings) {
        try {
            _logger.LogDebug(
                "Running InstallTargetSoftwareToHostsAsync to Cluster: {Name} with hosts: {Hosts}, targetSoftware: {TargetSoftware}",
                cluster.Name,
                hosts.GetDtoAsString(500),
                targetSoftware
            );

            // Settings are passed as extra-vars documents in this order: cluster-wide target
            // software settings first, then host-specific ones. Blank values are left out
            // entirely.
            List<string> optionalJsonExtraVars = new();

            if (!string.IsNullOrWhiteSpace(targetSoftwareSettings))
                optionalJsonExtraVars.Add(targetSoftwareSettings);
            if (!string.IsNullOrWhiteSpace(hostSpecificSettings))
                optionalJsonExtraVars.Add(hostSpecificSettings);

            // A version ending in ".x" is first resolved to a concrete version by
            // validating the hosts, then installed and configured with that version.
            if (targetSoftware.Repository == RepositoryType.OSDefault &&
                targetSoftware.Version.ToLower().EndsWith(".x")) {
                ServiceResponse<ClusterTaskOutputDto> validationResult =
                    await RunTasksOnRegisteredHosts(cluster,
                        hosts,
                        ["validateTargetSoftwareRequirements"],
                        [targetSoftware],
                        optionalJsonExtraVars);

                // A failed validation stops the process before anything is installed, and its
                // status and structured errors are passed on unchanged.
                if (!validationResult.Success) {
                    _logger.LogDebug(
                        "Validation of target software requirements failed for target software {TargetSoftware} on hosts in cluster {ClusterName}, details {Details}",
                        targetSoftware,
                        cluster.Name,
                        validationResult.StructuredErrors.ToLogString()
                    );
                    return ServiceResponse<ClusterTaskOutputDto>.Fail(
                        validationResult.StatusCode,
                        validationResult.ErrorSummary, validationResult.StructuredErrors);
                }

                // Version the hosts' validation resolved the ".x" release to.
                Version? resolvedVersion =
                    validationResult.Data!.GetLatestTargetSoftwareVersionAcrossHosts(
                        targetSoftware.Name);

                // This overwrites Version on the caller's TargetSoftware object, so the caller
                // sees the resolved version after the call.
                targetSoftware.Version = resolvedVersion!.ToString();

                // The second run gets the same extra vars as validation, but the TargetSoftware
                // object now carries the concrete version.
                ServiceResponse<ClusterTaskOutputDto> installResult =
                    await RunTasksOnRegisteredHosts(cluster,
                        hosts,
                        [
                            "InstallTargetSoftware",
                            "ConfigureTargetSoftware"
                        ],
                        [targetSoftware],
                        optionalJsonExtraVars);

                if (!installResult.Success) {
                    _logger.LogDebug(
                        "Installation or configuration of target software failed for target software {TargetSoftware} on hosts in cluster {ClusterName}, details {Details}",
                        targetSoftware,
                        cluster.Name,
                        installResult.StructuredErrors.ToLogString()
                    );
                    return ServiceResponse<ClusterTaskOutputDto>.Fail(
                        installResult.StatusCode,
                        installResult.ErrorSummary, installResult.StructuredErrors);
                }

                _logger.LogDebug(
                    "Successfully installed and configured target software {TargetSoftware} on hosts in cluster {ClusterName}",
                    targetSoftware, cluster.Name);
                return ServiceResponse<ClusterTaskOutputDto>.Succeed(installResult.Data);
            }

            // Validate, install and configure a specific version in a single run.
            ServiceResponse<ClusterTaskOutputDto> result =
                await RunTasksOnRegisteredHosts(cluster,
                    hosts,
                    [
                        "validateTargetSoftwareRequirements",
                        "InstallTargetSoftware",
                        "ConfigureTargetSoftware"
                    ], [targetSoftware], optionalJsonExtraVars);

            if (!result.Success) {
                _logger.LogDebug(
                    "Installation or configuration of target software failed for target software {TargetSoftware} on hosts in cluster {ClusterName}, details {Details}",
                    targetSoftware,
                    cluster.Name,
                    result.StructuredErrors.ToLogString()
                );
                return ServiceResponse<ClusterTaskOutputDto>.Fail(
                    result.StatusCode,
                    result.ErrorSummary, result.StructuredErrors);
            }

            _logger.LogDebug(
                "Successfully installed and configured target software {TargetSoftware} on hosts in cluster {ClusterName}",
                targetSoftware, cluster.Name);
            return ServiceResponse<ClusterTaskOutputDto>.Succeed(result.Data);
        } catch (Exception e) {
            _logger.LogError(e, "Error in InstallTargetSoftwareToHostsAsync: {Message}",
                e.Message);
            _logger.LogDebug(e.ToString());
            string msg = "Unexpected error encountered while installing " +
                         targetSoftware.Name +
                         " on hosts.";
            return ServiceResponse<ClusterTaskOutputDto>.Fail(ResponseStatus.BackendError,
                msg);
        }
    }

    // Test seam: isolates the SSH connections of each playbook run.
    internal void IsolateSshConnectionsPerRun() {
        // Only this setter is shown here; nothing in this code sets the flag back to false.
        isolateSshConnectionsPerRun = true;
    }

    // Registry of temporary paths owned by live playbook runs (see LiveTemporaryPaths).
    internal static void RegisterLiveTemporaryPath(string path) {
        // Paths are normalized to full paths, so "tmp/a.json" and its absolute form, relative to
        // the current directory, count as one entry. Adding a path twice keeps one entry, and the
        // stored value is unused.
        LiveTemporaryPaths.TryAdd(Path.GetFullPath(path), 0);
    }
    internal static void UnregisterLiveTemporaryPath(string path) {
        // Removing a path that was never registered does nothing.
        LiveTemporaryPaths.TryRemove(Path.GetFullPath(path), out _);
    }

    /// <summary>
    /// The check uses the same full-path normalization as register and unregister, so a stored path
    /// matches in either relative or absolute form.
    /// </summary>
    internal static bool IsLiveTemporaryPath(string path) {
        return LiveTemporaryPaths.ContainsKey(Path.GetFullPath(path));
    }

    private void LogSlowAnsibleTasks(AnsiblePlaybookOutputDto? playbookOutput) {
        // Profiling runs in development, or when the advanced setting turns it on; otherwise the
        // method does nothing.
        if (!Utils.IsDevelopmentEnvironment() && !_appConfig.AdvancedSettings.EnableAnsibleTaskProfiling)
            return;

        if (playbookOutput?.Plays == null) return;

        List<(string Name, string Path, double DurationSec)> slowTasks = new();
        foreach (SinglePlay play in playbookOutput.Plays)
        {
            if (play.Tasks == null) continue;
            foreach (SingleAnsibleTask wrapper in play.Tasks)
            {
                // Tasks without usable timing are skipped rather than counted as slow: no
                // duration, blank timestamps, or text that does not parse.
                if (wrapper.Task?.Duration == null) continue;
                string? start = wrapper.Task.Duration.Start;
                string? end = wrapper.Task.Duration.End;
                if (string.IsNullOrWhiteSpace(start) || string.IsNullOrWhiteSpace(end))
                    continue;

                // RoundtripKind keeps the UTC or offset marker of each timestamp, so end minus
                // start compares the two instants as they were written.
                if (!DateTime.TryParse(start, System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.RoundtripKind, out DateTime startTime))
                    continue;
                if (!DateTime.TryParse(end, System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.RoundtripKind, out DateTime endTime))
                    continue;

                // Example: start 10:00:00 and end 10:00:03.5 give 3.5 seconds, which is over the
                // 2-second threshold and is reported. A task that took exactly 2.0 seconds is not
                // reported.
                double durationSec = (endTime - startTime).TotalSeconds;
                string taskName = wrapper.Task.Name ?? "unnamed task";
                string taskPath = wrapper.Task.Path ?? "unknown path";

                if (durationSec > SlowTaskThresholdSeconds)
                {
                    slowTasks.Add((taskName, taskPath, durationSec));
                }
            }
        }

        if (slowTasks.Count == 0)
        {
            // The same 2.0 threshold is repeated here as a literal, so it must change together
            // with the constant above.
            _logger.LogDebug("Ansible task profiling: no tasks exceeded {Threshold}s threshold.", 2.0);
            return;
        }

        // Sort descending by duration
        slowTasks.Sort((a, b) => b.DurationSec.CompareTo(a.DurationSec));

        // The slowest task is logged first because of the descending sort above.
        _logger.LogWarning("Ansible task profiling: {Count} task(s) exceeded {Threshold}s threshold.",
            slowTasks.Count, 2.0);
        foreach ((string name, string path, double duration) in slowTasks)
        {
            _logger.LogWarning("  Slow Ansible task: \"{TaskName}\" took {Duration:F2}s (path: {TaskPath})",
                name, duration, path);
        }
    }

    /// <summary>
    /// Starts, stops or restarts the target software's service instances on the given hosts.
    /// </summary>
    public async Task<ServiceResponse<ClusterTaskOutputDto>>
        ManageHostsServicesInstancesAsync(Cluster cluster,
            List<Host> hosts,
            TargetSoftware targetSoftware,
            string action,
            string? hostSpecificSettings) {
        try {
            _logger.LogDebug(
                "Running ManageHostsServicesInstancesAsync on Cluster: {Name} with hosts: {Hosts}, action: {Action}, targetSoftware: {TargetSoftware}",
                cluster.Name,
                string.Join(",", hosts.Select(h => h.FQDN)),
                action,
                targetSoftware?.Name
            );

            // The action must match exactly and is case-sensitive, so "Start" is rejected with
            // BadRequest before any host is touched.
            if (action != "start" && action != "stop" && action != "restart") {
                _logger.LogError("Invalid action: {Action}. Must be one of: start, stop, restart",
                    action);
                return ServiceResponse<ClusterTaskOutputDto>.Fail(ResponseStatus.BadRequest,
                    $"Invalid action: {action}. Must be one of: start, stop, restart");
            }

            // The checks run in this order, so an invalid action is reported even when the host
            // list is empty or the software is missing.
            if (hosts.Count == 0) {
                _logger.LogError("No hosts or service instances to act on");
                return ServiceResponse<ClusterTaskOutputDto>.Fail(ResponseStatus.BadRequest,
                    "No hosts or service instances to act on");
            }

            if (targetSoftware == null) {
                _logger.LogError("Target software not specified");
                return ServiceResponse<ClusterTaskOutputDto>.Fail(ResponseStatus.BadRequest,
                    "Target software not specified");
            }

            // Only start and stop tasks exist at the host level, so restart
            // runs the start task.
            string serviceTask;
            // Start and restart both map to the "start" task.
            if (action == "start" || action == "restart") {
                serviceTask = "start";
            } else if (action == "stop") {
                serviceTask = "stop";
            } else {
                _logger.LogError("Invalid action: {Action}. Must be one of: start, stop, restart",
                    action);
                return ServiceResponse<ClusterTaskOutputDto>.Fail(ResponseStatus.BadRequest,
                    $"Invalid action: {action}. Must be one of: start, stop, restart");
            }

            // Execute the task on all hosts
            ServiceResponse<ClusterTaskOutputDto> result =
                await RunTasksOnRegisteredHosts(cluster,
                    hosts,
                    [serviceTask],
                    [targetSoftware],
                    [hostSpecificSettings]);

            if (!result.Success) {
                _logger.LogDebug(
                    "Failed to {Action} {TargetSoftware} service instances on hosts. Error: {ErrorSummary}, Details {Details}",
                    action,
                    targetSoftware?.Name,
                    result.ErrorSummary,
                    result.StructuredErrors.ToLogString());
                return ServiceResponse<ClusterTaskOutputDto>.Fail(
                    result.StatusCode,
                    result.ErrorSummary, result.StructuredErrors);
            }

            _logger.LogDebug(
                "Successfully completed {Action} action on service instances on hosts. Result: {Result}",
                action,
                result.Data);
            return ServiceResponse<ClusterTaskOutputDto>.Succeed(result.Data);
        } catch (Exception e) {
            _logger.LogError(e, "Error in ManageHostsServicesInstancesAsync: {Message}",
                e.Message);
            _logger.LogDebug(e.ToString());

            // Unlike the install method, this message includes the exception text.
            string msg = $"Unexpected error encountered while performing {action} action on service instances: {e.Message}";
            return ServiceResponse<ClusterTaskOutputDto>.Fail(ResponseStatus.BackendError, msg);
        }
    }

    internal static FileStream OpenNewPrivateFile(string path) {
        // CreateNew makes the open fail if the file already exists, so an existing file is never
        // reused or truncated. Share None keeps other opens out while this stream is open, and
        // WriteThrough asks for writes to go straight to storage.
        FileStreamOptions options = new() {
            Mode = FileMode.CreateNew,
            Access = FileAccess.Write,
            Share = FileShare.None,
            Options = FileOptions.WriteThrough
        };
        // On Unix the new file is readable and writable by its owner only.
        if (!OperatingSystem.IsWindows())
            options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        // The caller owns the returned stream and must dispose it.
        return new FileStream(path, options);
    }

    /// <summary>
    /// Deserializes the JSON output of an ansible-playbook run. Returns null when the
    /// output is empty or cannot be parsed.
    /// </summary>
    private async Task<AnsiblePlaybookOutputDto?> ParseAnsiblePlaybookOutputAsync(string ansibleOutput) {
        // Empty output means ansible printed nothing to parse, so the method returns null without
        // logging an error.
        if (string.IsNullOrEmpty(ansibleOutput)) {
            _logger.LogDebug("ansibleOutput is null or empty.");
            return null;
        }

        try {
            // Stream deserialization directly from in-memory output
            _logger.LogDebug("Start parsing ansibleOutput.");

            MemoryStream stream = new MemoryStream();
            // StreamWriter encodes as UTF-8 by default, which is what the JSON deserializer
            // expects.
            StreamWriter writer = new StreamWriter(stream);
            await writer.WriteAsync(ansibleOutput);
            await writer.FlushAsync();
            // Reset the stream position to the beginning
            stream.Position = 0;

            // The whole output must be one JSON document. Any other text, such as non-JSON lines,
            // makes deserialization throw, and the catch below turns that into null.
            AnsiblePlaybookOutputDto? firstAnsiblePlaybookOutput =
                await System.Text.Json.JsonSerializer.DeserializeAsync<AnsiblePlaybookOutputDto>(stream);

            _logger.LogDebug("Finished parsing ansibleOutput.");
            return firstAnsiblePlaybookOutput;
        } catch (Exception e) {
            _logger.LogError(e, "Error while parsing ansible json output, Message: {Msg}",
                    e.Message);
            // The full raw output is logged only at debug level, for diagnosing parse failures.
            _logger.LogDebug("Ansible Json Output: {Json}, StackTrace: {Trace}", ansibleOutput, e.StackTrace);
            return null;
        }
    }

    /// <summary>
    /// Prepares a cluster for a CM takeover by backing up the hosts' configuration and
    /// cleaning up the existing installation on every cluster host.
    /// </summary>
    /// <param name="cluster">A single cluster, will run on all cluster hosts.</param>
    /// <param name="hosts">Cluster hosts.</param>
    /// <param name="targetSoftwareSettings"></param>
    /// <param name="performBackup">Pass false to skip the backup step and only run the cleanup.</param>
    /// <returns>Service Response with STDOUT output.</returns>
    public async Task<ServiceResponse<ClusterTaskOutputDto>> PrepareForCmTakeoverAsync(Cluster cluster,
        List<Host> hosts,
        string? targetSoftwareSettings,
        bool performBackup = true) {
        _logger.LogDebug(
            "Running PrepareForCmTakeoverAsync for cluster {ClusterName} ({ClusterId}) on {HostCount} host(s) (performBackup={PerformBackup})",
            cluster.Name, cluster.Id, hosts.Count, performBackup);

        // The backup runs before the cleanup in the same run, so the configuration is saved before
        // the installation is removed.
        List<string> backupTasks = performBackup
            ? ["backupConfig", "cleanupExistingInstallation"]
            : ["cleanupExistingInstallation"];

        // No target software is passed, and the settings go in as a one-element list even when
        // null.
        ServiceResponse<ClusterTaskOutputDto> result = await RunTasksOnRegisteredHosts(cluster,
            hosts,
            backupTasks, null,
            [targetSoftwareSettings]);

        if (!result.Success)
            _logger.LogDebug(
                "PrepareForCmTakeoverAsync failed for cluster {ClusterName} (performBackup={PerformBackup}). Error: {Error}, Details: {Details}",
                cluster.Name, performBackup, result.ErrorSummary, result.StructuredErrors.ToLogString());

        // There is no catch here, so exceptions from the run reach the caller, and failures are
        // returned unchanged after being logged.
        return result;
    }
}
