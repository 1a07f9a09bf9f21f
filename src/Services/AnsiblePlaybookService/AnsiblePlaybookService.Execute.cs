/*
 * Runs the ansible-playbook binary as a child process against the given hosts and turns its parsed
 * output into per-host results. A flag claimed atomically at entry allows only one run per
 * instance, and the finally block releases it after closing this run's SSH master connections.
 * Options and extra vars set on the instance become the command line, and passwords and the API
 * key are masked in the logged copy. The wait is bounded by configured timeouts, and the process
 * tree is killed on expiry. Each host is then classified by its recap counters as succeeded,
 * failed with structured details, or unknown.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using BrameRix.Data;
using BrameRix.Dtos;
using BrameRix.Dtos.AnsibleDtos;
using BrameRix.Dtos.ClusterDtos;
using BrameRix.Helpers;
using BrameRix.Infrastructure.ResponseHandler;
using Microsoft.Extensions.Logging;

namespace BrameRix.Services.AnsiblePlaybookService;

public partial class AnsiblePlaybookService : IAnsiblePlaybookService
{
    /// <summary>
    /// hostsFQDNs is passed unchanged as the inventory via -i, and isLongRunningOperation only
    /// chooses which configured timeout bounds the process wait. Failures come back as Fail
    /// responses: exceptions inside the try are caught and not rethrown.
    /// </summary>
    public async Task<ServiceResponse<ClusterTaskOutputDto>> ExecuteAsync(string hostsFQDNs, string playbookName,
        bool isLongRunningOperation = false)
    {
        // CompareExchange stores true only when the flag was false and returns the previous value,
        // so true means another run owns the flag. This return sits before the try, so the finally
        // block cannot clear a flag that the other run still holds.
        if (Interlocked.CompareExchange(ref playbookRunInProgress, true, false))
        {
            _logger.LogError(
                "Refusing to run playbook {Name} on {Hosts}: this AnsiblePlaybookService instance is already running one. Each concurrent operation needs an instance of its own.",
                playbookName, hostsFQDNs);
            return ServiceResponse<ClusterTaskOutputDto>.Fail(ResponseStatus.BackendError,
                "Another Ansible run of this operation is still in progress; please retry once it has finished.");
        }

        // Declared outside the try so the finally block can close the connections. It stays null
        // when isolation is off or no directory was created.
        string? runSshControlDirectory = null;
        try
        {
            _logger.LogDebug("Running ExecuteAsync with hostsFQDNs: {FQDNS} , playbookName: {Name}", hostsFQDNs,
                playbookName);

            // Key authentication counts as engaged only when the --private-key option currently
            // set equals this instance's key path. The result is later passed to
            // BuildFailedHostError, where it affects the failure text.
            var sshKeyAuthEngaged = privateSshKeyPath != null &&
                                    ToolOptions.TryGetValue("--private-key", out var usedKeyPath) &&
                                    usedKeyPath == privateSshKeyPath;

            // The package-manager timeout goes to the playbook as an extra var. Of the other two,
            // only one bounds the wait below: for example, isLongRunningOperation true picks
            // processTimeout, otherwise opsTimeout.
            var (pkgTimeout, opsTimeout, processTimeout) = await GetClusterOpsTimeoutsAsync();
            _logger.LogDebug(
                "Setting ansible-playbook extra-var pkg_manager_task_timeout={PkgTimeout}s", pkgTimeout);
            // This and the -c and -i options below must be set before
            // CreateCommandLineToolArguments runs at process setup, because the arguments are
            // built from whatever options and extra vars are set at that moment.
            SetToolExtraVars("pkg_manager_task_timeout", pkgTimeout.ToString());
            var timeoutSeconds = isLongRunningOperation ? processTimeout : opsTimeout;
            _logger.LogDebug(
                "Timeout config: pkgManagerTaskTimeout={PkgTimeout}s, processTimeout={ProcTimeout}s (isLongRunningOperation={IsLong})",
                pkgTimeout, timeoutSeconds, isLongRunningOperation);

            // Setting Connection to ssh
            SetToolOption("-c", "ssh");
            // Setting the host to access as inventory
            SetToolOption("-i", hostsFQDNs);
            string? ansiblePlaybookPath = null;

            // A configured path wins. A null, empty or whitespace setting falls back to looking
            // the command up on the system, and either result is checked for existence just below.
            if (string.IsNullOrWhiteSpace(_appConfig.AdvancedSettings.AnsiblePlaybookBinaryPath))
                ansiblePlaybookPath = Utils.GetCommandPath("ansible-playbook");
            else
                ansiblePlaybookPath = _appConfig.AdvancedSettings.AnsiblePlaybookBinaryPath;

            // Validate that the ansible-playbook binary exists
            if (string.IsNullOrWhiteSpace(ansiblePlaybookPath) || !File.Exists(ansiblePlaybookPath))
            {
                // Returning here happens before any process starts. The finally block still clears
                // the run flag.
                var validationError =
                    $"Failed to locate ansible-playbook binary. Checked configured path: {_appConfig.AdvancedSettings.AnsiblePlaybookBinaryPath ?? "not configured"} and common locations: /usr/bin/ansible-playbook, /usr/local/bin/ansible-playbook and /opt/bin/ansible-playbook. Please ensure ansible-core is installed on the system or configure the correct path in your settings, for help, please contact support@vendor.example";
                _logger.LogError(validationError);
                return ServiceResponse<ClusterTaskOutputDto>.Fail(
                    ResponseStatus.PlaybookExecutionFailed,
                    validationError
                );
            }

            // With isolation on, the run gets its own control directory, and SSH settings are
            // passed both as JSON extra vars and as environment variables further down.
            if (isolateSshConnectionsPerRun)
            {
                // A directory of its own for this run, so SSH connections are reused within this run only.
                runSshControlDirectory =
                    CreateRunSshControlDirectory(RunSshControlDirectoryParent, _logger);
                // Must come before the ProcessStartInfo is built, since the extra vars only reach
                // the process through the generated argument string.
                SetToolJsonExtraVars(CreateRunSshArgsExtraVars(runSshControlDirectory));
                _logger.LogDebug(
                    "SSH connections of this run are reused within it only, through {Directory}",
                    runSshControlDirectory ?? "no directory: every command logs in");
            }

            // Both output streams are redirected so they can be read concurrently below. Without
            // shell execution, the arguments go straight to the binary, with the playbook name
            // appended after all options.
            var processInfo = new ProcessStartInfo
            {
                FileName = ansiblePlaybookPath,
                Arguments = $"{CreateCommandLineToolArguments()} {playbookName}",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            if (EnvironmentVariables.Count > 0)
            {
                _logger.LogDebug(
                    "Setting environment variables for ansible-playbook execution: {EnvVars}",
                    string.Join(", ", EnvironmentVariables.Select(kv => $"{kv.Key}={kv.Value}")));
                // Copies the instance's environment variables onto the start info only when at
                // least one exists.
                SetToolEnvironmentVariables(processInfo);
            }

            // These assignments come after SetToolEnvironmentVariables, so they override any
            // same-named entries from EnvironmentVariables. When no directory could be created,
            // ControlPath is set to none, so every command opens its own connection.
            if (isolateSshConnectionsPerRun)
            {
                // %%C is ControlPath's connection hash, which %-sign doubling leaves ssh to expand,
                // naming one master connection of this run per remote host.
                processInfo.Environment[AnsibleSshControlPathVariable] =
                    runSshControlDirectory == null ? "none" : $"{runSshControlDirectory}/%%C";
                processInfo.Environment[AnsibleSshArgsVariable] = RunSshArgs(runSshControlDirectory);
            }

            // Masks values only in the logged copy; processInfo.Arguments keeps the real values.
            // The pattern consumes everything after the key up to the next unescaped double quote,
            // so in ansible_ssh_pass=a\"b" the whole a\"b is replaced. Exceeding the regex timeout
            // throws, and the outer catch turns that into a BackendError.
            var tempCommand = Regex.Replace(processInfo.Arguments,
                "ansible_ssh_pass=[^\"\\\\]*(?:\\\\.[^\"\\\\]*)*",
                "ansible_ssh_pass=[omitted for security reasons]",
                RegexOptions.None,
                CommandLineRedactionTimeout);
            tempCommand = Regex.Replace(tempCommand,
                "ansible_become_password=[^\"\\\\]*(?:\\\\.[^\"\\\\]*)*",
                "ansible_become_password=[omitted for security reasons]",
                RegexOptions.None,
                CommandLineRedactionTimeout);
            // Matches an ApiKey JSON property with optional whitespace around the colon and
            // backslash-escaped characters inside the quoted value, and rewrites it in compact
            // form.
            tempCommand = Regex.Replace(tempCommand,
                "\"ApiKey\"\\s*:\\s*\"(?:[^\"\\\\]|\\\\.)*\"",
                "\"ApiKey\":\"[omitted for security reasons]\"",
                RegexOptions.None,
                CommandLineRedactionTimeout);

            _logger.LogDebug("Ansible Command: {Path} {Args}", ansiblePlaybookPath, tempCommand);

            using var process = new Process();
            process.StartInfo = processInfo;

            process.Start();

            // Both reads start right after Start and before the wait. Otherwise a child blocked on
            // a full output pipe might never exit, and the wait would run into the timeout.
            var stdOutputTask = process.StandardOutput.ReadToEndAsync();
            var stdErrorTask = process.StandardError.ReadToEndAsync();

            // The token cancels the wait, not the process itself. For example, timeoutSeconds 600
            // cancels WaitForExitAsync after ten minutes, and the catch below then does the
            // killing.
            using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSeconds));
            try
            {
                await process.WaitForExitAsync(timeoutCts.Token);
            }
            catch (OperationCanceledException ex)
            {
                _logger.LogDebug(ex, "Ansible process exceeded the configured timeout of {TimeoutSeconds}s and was killed.",
                    timeoutSeconds);
                try
                {
                    // true kills the whole process tree, including SSH children that could
                    // otherwise keep the redirected pipes open.
                    process.Kill(true);
                }
                catch (Exception killEx)
                {
                    _logger.LogWarning(killEx, "Failed to kill timed-out ansible process: {Msg}", killEx.Message);
                }

                try
                {
                    // Gives the readers at most five seconds to drain after the kill. If they do
                    // not finish in time, no partial output is logged and the timeout response is
                    // returned anyway.
                    var allOutputTask = Task.WhenAll(stdOutputTask, stdErrorTask);
                    var completed = await Task.WhenAny(allOutputTask, Task.Delay(5000));
                    if (completed == allOutputTask)
                    {
                        _logger.LogDebug("Partial Ansible stdOut before timeout: {Output}", await stdOutputTask);
                        _logger.LogDebug("Partial Ansible stdErr before timeout: {Output}", await stdErrorTask);
                    }
                }
                catch (Exception partialEx)
                {
                    _logger.LogDebug(partialEx, "Could not capture partial output of the timed-out ansible process.");
                }

                // The finally block still runs after this return, closing SSH masters and clearing
                // the run flag.
                return ServiceResponse<ClusterTaskOutputDto>.Fail(
                    ResponseStatus.PlaybookTimedOut,
                    $"The operation timed out after {timeoutSeconds} seconds and was terminated. This can happen due to a temporary issue such as slow hosts, network latency, or busy package repositories, so please retry the operation first. If the issue persists and this operation is expected to take longer, increase the timeout value in Settings → Advanced and retry again."
                );
            }


            // After a normal exit the readers finish at end of stream, so these awaits collect the
            // full output.
            var stdOutput = await stdOutputTask;
            var stdError = await stdErrorTask;

            _logger.LogDebug("Ansible stdOut output: {Output}", stdOutput);
            _logger.LogDebug("Ansible stdErr output: {Output}", stdError);
            _logger.LogDebug("Ansible process.ExitCode: {Code}", process.ExitCode);

            _logger.LogDebug("Parsing Ansible Output.");
            // Only standard output is parsed. Standard error is used just for failure messages
            // below.
            var ansiblePlaybookOutput = await ParseAnsiblePlaybookOutputAsync(stdOutput);

            // A non-null result means the run produced nothing usable, and that response is
            // returned as is, with no per-host processing.
            var preExecutionFailure = BuildPreExecutionFailureResponse(
                ansiblePlaybookOutput,
                stdError,
                process.ExitCode,
                hostsFQDNs);
            if (preExecutionFailure != null)
            {
                _logger.LogError(
                    "ansible-playbook produced no parseable output. Exit code: {Code}, Msg: {Msg}",
                    process.ExitCode,
                    stdError);
                return preExecutionFailure;
            }

            LogSlowAnsibleTasks(ansiblePlaybookOutput);

            var resultObject = new ClusterTaskOutputDto
            {
                HostsStatus = []
            };

            // One entry per failed or unknown-state host. These are returned only on the failure
            // path.
            var structuredErrors = new List<StructuredErrorDetail>(); // For attaching structured error details if available
            var sawExistingInstallationGuardFailure = false;

            _logger.LogDebug("Crafting result object...");

            // Collect task-level failed host details across all plays once to avoid duplicate lookups per host
            var failedHostsByTask =
                new Dictionary<string, List<(string taskName, SingleAnsibleTaskHostResult? failure)>>();

            // Merges task failures per host across all plays. The first play's list for a host is
            // stored, and later plays' entries are appended to it, so a host failing in two plays
            // gets both sets of failures.
            foreach (var play in ansiblePlaybookOutput?.Plays ?? [])
            foreach (var kvp in play.GetFailedHostDetails())
                if (!failedHostsByTask.ContainsKey(kvp.Key))
                    failedHostsByTask[kvp.Key] = kvp.Value;
                else
                    failedHostsByTask[kvp.Key].AddRange(kvp.Value);

            // Each recap entry is one host. Hosts absent from the recap get no status at all.
            foreach (var hostStat in ansiblePlaybookOutput.HostsStats)
            {
                _logger.LogDebug("Working on Host {Key}", hostStat.Key);

                var hostStatus = new ClusterHostStatus
                {
                    FQDN = hostStat.Key
                };

                // Check failures first: a host could both succeed and fail within a playbook
                if (hostStat.Value.Failures > 0 ||
                    hostStat.Value.Unreachable > 0) // Host marked as Failed or unreachable
                {
                    // Any failure or unreachable count sends the host here, even when Ok is also
                    // positive.
                    hostStatus.Success = false;
                    _logger.LogDebug("Host {Key} Failed, Failures: {Failures}, Unreachable: {Unreachable}",
                        hostStat.Key, hostStat.Value.Failures, hostStat.Value.Unreachable);

                    // Look up the task-level failures captured for this host (if any)
                    failedHostsByTask.TryGetValue(hostStat.Key, out var task);

                    // A missing entry and an empty list are treated alike: the host gets a generic
                    // description and a single-message error.
                    if (task == null || task.Count == 0)
                    {
                        _logger.LogDebug(
                            "Host {Key} reported failures/unreachable in stats but no task-level failure details were found across plays.",
                            hostStat.Key);
                        hostStatus.Description =
                            "Host reported failures but no task-level error details were found.";
                        structuredErrors.Add(new StructuredErrorDetail
                        {
                            Host = hostStat.Key,
                            TaskErrors = new List<TaskError>
                            {
                                new() { Message = hostStatus.Description }
                            }
                        });
                    }
                    else
                    {
                        _logger.LogDebug(
                            "Host {Key} had {Count} failure(s): {Failures}.",
                            hostStat.Key,
                            task.Count,
                            string.Join(", ",
                                task.Select(f => $"task: {f.taskName}, msg: {f.failure?.Msg}")));

                        // Facts are read here only to detect the existing-installation guard,
                        // which later changes the overall response status.
                        var hostFacts = ansiblePlaybookOutput?.GetHostFacts(hostStat.Key);
                        if (hostFacts?.ExistingInstallationGuardTriggered == true)
                        {
                            sawExistingInstallationGuardFailure = true;
                            _logger.LogDebug(
                                "Host {Key} failed on the existing-installation guard.",
                                hostStat.Key);
                        }

                        // Returns both the structured error for the response and the short
                        // description stored on the host status.
                        var (errorDetail, hostDescription) = BuildFailedHostError(
                            hostStat.Key,
                            task,
                            hostFacts,
                            connectsWithClusterSshKey: sshKeyAuthEngaged,
                            _logger);
                        hostStatus.Description = hostDescription;
                        structuredErrors.Add(errorDetail);
                    }
                }
                else if (hostStat.Value.Ok > 0 && hostStat.Value.Unreachable == 0 &&
                         hostStat.Value.Failures == 0) // Host marked as Successful
                {
                    _logger.LogDebug("Host {Key} Had no failures.", hostStat.Key);
                    // Facts are attached only to successful hosts.
                    hostStatus.Facts = ansiblePlaybookOutput?.GetHostFacts(hostStat.Key);
                    hostStatus.Success = true;
                }
                else
                {
                    // This scenario here is for when a host doesn't fit in the above two scenarios
                    _logger.LogWarning("Host {Key} state Unknown, we marked it as failed.", hostStat.Key);
                    // Unknown hosts are treated like failures, so they also make the whole
                    // response fail below.
                    hostStatus.Success = false;
                    hostStatus.Description = "Unknown state.";
                    structuredErrors.Add(new StructuredErrorDetail
                    {
                        Host = hostStat.Key,
                        TaskErrors = new List<TaskError>
                        {
                            new() { Message = "Unknown state." }
                        }
                    });
                }

                resultObject.HostsStatus.Add(hostStatus);
            }


            _logger.LogDebug("Finished Crafting result object.");

            // One failed host fails the whole response, and resultObject is not passed to Fail, so
            // successful hosts' facts are dropped. If any host hit the installation guard, the
            // status becomes a precondition failure and telemetry reporting is skipped for all
            // hosts.
            if (resultObject.GetFailedHosts().Count > 0)
            {
                _logger.LogDebug("Number of Failed Hosts: {Count}.", resultObject.GetFailedHosts().Count);
                var failureStatus = sawExistingInstallationGuardFailure
                    ? ResponseStatus.PlaybookPreconditionFailed
                    : ResponseStatus.PlaybookExecutionFailed;
                if (!sawExistingInstallationGuardFailure)
                {
                    ReportPlaybookFailuresToTelemetry(structuredErrors, playbookName);
                }

                return ServiceResponse<ClusterTaskOutputDto>.Fail(
                    failureStatus,
                    null,
                    structuredErrors); // Including structured errors in the response
            }

            // No hosts together with non-blank standard error is a failure. No hosts with blank
            // standard error reaches the success return with an empty HostsStatus.
            if (resultObject.HostsStatus.Count == 0 && !string.IsNullOrWhiteSpace(stdError))
            {
                _logger.LogError(
                    "There was an unexpected error while executing ansible playbook, please report this to support@vendor.example, Description: {Description}",
                    stdError);
                return ServiceResponse<ClusterTaskOutputDto>.Fail(
                    ResponseStatus.PlaybookExecutionFailed,
                    "There was an unexpected error while executing ansible playbook, please report this to support@vendor.example, Description: " +
                    stdError);
            }

            _logger.LogDebug("Exiting ExecuteAsync with hostsFQDNs: {FQDNs} , playbookName: {Name}",
                hostsFQDNs, playbookName);

            return ServiceResponse<ClusterTaskOutputDto>.Succeed(resultObject);
        }
        catch (Exception ex)
        {
            // Covers any exception in the try, such as a failed process start or a redaction regex
            // timeout, and reports it as BackendError with the exception message.
            _logger.LogError(ex, "Error in ExecuteAsync: {Msg}", ex.Message);
            _logger.LogDebug(ex.ToString());
            return ServiceResponse<ClusterTaskOutputDto>.Fail(
                ResponseStatus.BackendError,
                "Unexpected error encountered while executing task, message: " + ex.Message);
        }
        finally
        {
            if (runSshControlDirectory != null)
            {
                // Ends this run's SSH master connections through ExitSshMasterAsync. This happens
                // on every path after the directory was created, including timeouts and
                // exceptions.
                await CloseRunSshConnectionsAsync(runSshControlDirectory, ExitSshMasterAsync, _logger);
            }

            // Cleared last, after connection cleanup, so a new run on this instance cannot start
            // while the old run's masters are still closing. The volatile write makes the cleared
            // flag visible to the next CompareExchange.
            Volatile.Write(ref playbookRunInProgress, false);
        }
    }
}
