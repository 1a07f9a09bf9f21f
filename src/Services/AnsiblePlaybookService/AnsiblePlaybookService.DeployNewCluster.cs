/*
 * Deploys a new cluster with Ansible and turns failed playbook results into readable per-host
 * errors. DeployNewClusterAsync validates the input, prepares the inventory and SSH keys, picks
 * the playbook tags from the deployment type, runs ExecuteAsync, and deletes the temporary key
 * files in its finally block whatever the outcome. The instance collections ToolOptions,
 * ToolExtraVars and ToolJsonExtraVars are filled before a run and consumed by
 * CreateCommandLineToolArguments, which clears them. Failure messages and TaskErrors are built
 * from per-host task results, drilling into loop items when Ansible reports only a rollup. Each
 * run can get its own private SSH control directory, and every SSH master in it is asked to exit
 * once the run ends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using BrameRix.Dtos;
using BrameRix.Dtos.AnsibleDtos;
using BrameRix.Dtos.ClusterDtos;
using BrameRix.Helpers;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Infrastructure.Extensions;
using BrameRix.Models;
using BrameRix.Services.Interfaces;
using BrameRix.Services.SettingsService;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace BrameRix.Services.AnsiblePlaybookService;

public partial class AnsiblePlaybookService : IAnsiblePlaybookService
{
    /// <summary>
    /// Maps each command-line flag to its value. A null value makes CreateCommandLineToolArguments
    /// emit the flag bare, and because it is a dictionary each flag appears at most once in the
    /// built arguments.
    /// </summary>
    private Dictionary<string, string?> ToolOptions = new();
    /// <summary>
    /// Each pair becomes its own --extra-vars "key=value" argument. It is emptied after each
    /// argument build.
    /// </summary>
    private Dictionary<string, string> ToolExtraVars = new();
    /// <summary>
    /// Each entry is emitted inside double quotes as a separate --extra-vars argument, which is how
    /// JSON objects such as the one from CreateRunSshArgsExtraVars reach the playbook.
    /// </summary>
    private List<string> ToolJsonExtraVars = new();
    /// <summary>
    /// Filled in the constructor and, unlike the three collections above, never cleared by
    /// CreateCommandLineToolArguments, so these variables apply to every run of this instance.
    /// </summary>
    private Dictionary<string, string> EnvironmentVariables = new Dictionary<string, string>();

    private readonly List<string> transientOperationSecrets = new();

    /// <summary>
    /// Parent directory under which CreateRunSshControlDirectory creates each run's SSH control
    /// directory. It defaults to the system temp path.
    /// </summary>
    internal string RunSshControlDirectoryParent { get; set; } = Path.GetTempPath();

    internal Func<string, FileStream> OpenTemporarySshKeyFile { get; set; } = OpenNewPrivateFile;

    public AnsiblePlaybookService(IEncryptionService encryptionService,
                                  IOptions<AppConfig> options,
                                  ISettingsService settingsService,
                                  ITelemetryFailureReporter telemetryFailureReporter,
                                  ILogger<AnsiblePlaybookService> logger)
    {
        _encryptionService = encryptionService;
        _appConfig = options.Value;
        _settingsService = settingsService;
        _telemetryFailureReporter = telemetryFailureReporter;
        _logger = logger;
        // The json stdout callback makes ansible-playbook print its results as JSON, which the
        // output parser reads. Turning host key checking off keeps a host whose key is not yet
        // known from stopping the run at a prompt.
        EnvironmentVariables.Add("ANSIBLE_STDOUT_CALLBACK", "json");
        EnvironmentVariables.Add("ANSIBLE_HOST_KEY_CHECKING", "False");

        // Deprecation warnings are switched off everywhere except the development environment.
        if (!BrameRix.Helpers.Utils.IsDevelopmentEnvironment())
        {
            EnvironmentVariables.Add("ANSIBLE_DEPRECATION_WARNINGS", "False");
        }
    }

    /// <summary>
    /// Reads the ClusterOperations timeout settings.
    /// Returns (packageOpsTimeout, fastOpsTimeout, longOpsTimeout) in seconds, with defaults on failure.
    /// </summary>
    private async Task<(int PackageTimeout, int FastTimeout, int LongTimeout)> GetClusterOpsTimeoutsAsync()
    {
        // Only the ClusterOperations section is requested, since these three timeouts are all this
        // method reads.
        var settingsResponse = await _settingsService.GetAppSettingsAsync(new List<string> { "ClusterOperations" });

        // A failed or empty settings response falls back to all three defaults, so callers always
        // receive usable timeouts.
        if (!settingsResponse.Success || settingsResponse.Data == null)
        {
            _logger.LogWarning("Failed to load ClusterOperations settings, using defaults.");
            return (DefaultPkgManagerTaskTimeoutSeconds, DefaultQuickOperationTimeoutSeconds, DefaultLongOperationTimeoutSeconds);
        }

        // Each value also falls back on its own. For example, when only
        // QuickOperationTimeoutSeconds is set, the package and long timeouts use their defaults.
        var packageTimeout = settingsResponse.Data.PackageManagerTaskTimeoutSeconds ?? DefaultPkgManagerTaskTimeoutSeconds;
        var fastTimeout = settingsResponse.Data.QuickOperationTimeoutSeconds ?? DefaultQuickOperationTimeoutSeconds;
        var longTimeout = settingsResponse.Data.LongOperationTimeoutSeconds ?? DefaultLongOperationTimeoutSeconds;
        // The order is package, fast, long, and ExecuteAsync destructures it as pkgTimeout,
        // opsTimeout and processTimeout, so reordering the tuple would swap timeouts there.
        return (packageTimeout, fastTimeout, longTimeout);
    }

    /// <summary>
    /// Determines if any requested tags correspond to a long-running operation.
    /// </summary>
    internal static bool IsLongRunningOperation(ICollection<string>? tagsToExecute)
    {
        // A null collection is not long-running, and an empty one also yields false through Any.
        if (tagsToExecute == null) return false;

        return tagsToExecute.Any(tag => LongOperationTags.Contains(tag));
    }

    public async Task<ServiceResponse<ClusterTaskOutputDto>> DeployNewClusterAsync(NewClusterInputDto input,
                                               string targetSoftwareSettings,
                                               string? publicSshKeyContent,
                                               string? privateSshKeyContent)
    {
        try
        {
            _logger.LogDebug("Running DeployNewClusterAsync with input: {Input} ,targetSoftwareSettings: {Settings}", Utils.GetDtoAsString(input, maxLength: 500), targetSoftwareSettings);
            // Validation runs before any tool option is set, and its failure response is returned
            // unchanged.
            var validateResponse = ValidateNewClusterInputData(input, targetSoftwareSettings, publicSshKeyContent, privateSshKeyContent);
            if (!validateResponse.Success)
            {
                return validateResponse;
            }

            // On success, Data holds the hosts string that ExecuteAsync later passes as the
            // inventory through -i.
            var setupResult = await SetupAnsibleParametersForNewClusterAsync(input, targetSoftwareSettings, publicSshKeyContent, privateSshKeyContent, isClusterValidationStep: false);
            if (!setupResult.Success)
            {
                // Only the status code and error summary of the setup failure are carried into the
                // returned response.
                return ServiceResponse<ClusterTaskOutputDto>.Fail(setupResult.StatusCode, setupResult.ErrorSummary);
            }
            var ansibleHosts = setupResult.Data!;

            _logger.LogDebug("We are doing the actual setup on this new cluster.");
            if (input.DeploymentType == DeploymentType.Fresh)
            {
                // A fresh deployment always uses the same three tags, including the guard that
                // fails on hosts which already have an installation.
                SetToolOption("--tags", "\"guardExistingInstallation, setupSSHTrust, install\"");
            }
            else if (input.DeploymentType == DeploymentType.Existing)
            {
                // The case-insensitive set collapses tags that differ only in case. For example,
                // BackupExistingConfig and PackageManagement set, ConfigurationManagement off and
                // no log shipper yields setupSSHTrust, backupConfig,
                // validateTargetSoftwareRequirements and configure.
                var tags = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                {
                    "setupSSHTrust"
                };
                if (input.BackupExistingConfig)
                {
                    tags.Add("backupConfig");
                }
                if (input.Capabilities.ConfigurationManagement)
                {
                    tags.Add("cleanupExistingInstallation");
                }
                if (input.Capabilities.PackageManagement)
                {
                    tags.Add("validateTargetSoftwareRequirements");
                }
                // One or more log-shipper entries among the target software add installLogShipper
                // once, since the set ignores duplicates.
                if (input.TargetSoftwares.Any(ts => SupportedSoftware.IsLogShipperSoftware(ts.Name)))
                {
                    tags.Add("installLogShipper");
                }
                tags.Add("configure");

                var tagsString = string.Join(", ", tags);
                // The whole list is wrapped in double quotes so the comma-and-space separated tags
                // reach ansible-playbook as one --tags value.
                SetToolOption("--tags", $"\"{tagsString}\"");
            }
            else
            {
                // Any other deployment type returns BadRequest before the playbook runs. The
                // finally block still removes the key files written during setup.
                _logger.LogDebug("Unsupported deployment type: {DeploymentType}", input.DeploymentType);
                return ServiceResponse<ClusterTaskOutputDto>.Fail(
                    ResponseStatus.BadRequest,
                    $"Unsupported deployment type: {input.DeploymentType}");
            }

            _logger.LogDebug("Executing Playbook: {AnsiblePlaybooksPath} against hosts: {List}", _appConfig.AdvancedSettings.AnsiblePlaybooksPath, ansibleHosts);
            
            // Deployment always uses the long-operation timeout. ExecuteAsync builds its command
            // line from the options set above and clears them.
            var response = await ExecuteAsync(
                ansibleHosts,
                _appConfig.AdvancedSettings.AnsiblePlaybooksPath,
                isLongRunningOperation: true);

            if (!response.Success)
            {
                // A failed run passes its status code, summary and per-host structured errors
                // straight through.
                _logger.LogDebug("DeployNewClusterAsync failed. Error Summary: {ErrorSummary}, Details: {StructuredErrors}", response.ErrorSummary, response.StructuredErrors.ToLogString());
                return ServiceResponse<ClusterTaskOutputDto>.Fail(
                    response.StatusCode,
                    response.ErrorSummary,
                    response.StructuredErrors);
            }

            _logger.LogDebug("Exiting DeployNewClusterAsync successfully.");
            return ServiceResponse<ClusterTaskOutputDto>.Succeed(response.Data!);
        }
        catch (Exception ex)
        {
            // The caller gets only a generic BackendError. The exception message and stack trace
            // are written only to the logs.
            _logger.LogError(ex, "Error in DeployNewClusterAsync: {Message}", ex.Message);
            _logger.LogDebug(ex.ToString());
            return ServiceResponse<ClusterTaskOutputDto>.Fail(ResponseStatus.BackendError, "Unexpected error encountered while setting up new cluster.");
        }
        finally
        {
            // Runs on every path, including validation failures and exceptions, so key files
            // written during setup do not outlive the operation.
            await CleanupTemporarySshKeysAsync();
        }
    }

    /// <summary>
    /// Rewrites the "Permission denied (publickey...)" failure of an unreachable host into a message that says what
    /// was rejected and how to fix it: a rejected cluster SSH key points at Reset SSH Trust, otherwise the message names
    /// the account whose credentials were refused. Any other message passes through unchanged.
    /// </summary>
    private static string? TranslateAnsibleSshPermissionDeniedMessage(
        string? message,
        bool hostIsUnreachable,
        bool connectsWithClusterSshKey)
    {
        // The message passes through unchanged unless the host was unreachable and the text
        // contains both "Permission denied" and "publickey", in any case. For example, a reachable
        // host's permission-denied message is returned as is.
        if (!hostIsUnreachable ||
            string.IsNullOrWhiteSpace(message) ||
            !message.Contains("Permission denied", StringComparison.OrdinalIgnoreCase) ||
            !message.Contains("publickey", StringComparison.OrdinalIgnoreCase))
        {
            return message;
        }

        // When the pattern does not match, user stays empty and both branches fall back to wording
        // that names no account.
        var authTarget = AnsibleSshPermissionDeniedRegex.Match(message);
        var user = authTarget.Success ? authTarget.Groups["user"].Value : string.Empty;

        if (connectsWithClusterSshKey)
        {
            // The rejected account is shown as user@host taken from the regex groups, or left out
            // entirely when there was no match.
            var rejectedAccount = authTarget.Success ? $"{user}@{authTarget.Groups["host"].Value}" : string.Empty;
            var heading = rejectedAccount.Length > 0
                ? $"The host rejected the cluster's SSH key ({rejectedAccount})."
                : "The host rejected the cluster's SSH key.";

            return $"{heading} Fix: Cluster Actions → Reset SSH Trust, then Update Hosts Config." +
                " The host no longer accepts the key pair BrameRix generated for this cluster, usually because it" +
                " was reimaged or its container was recreated, discarding the public key BrameRix installed in" +
                $" its authorized_keys file. Original error: {message}";
        }

        // Without the cluster key, the rejected login came from credentials entered for this
        // operation, so the advice points at the account and its password or key.
        var refusedAccount = user.Length > 0
            ? $"The host refused the credentials entered for user '{user}'."
            : "The host refused the credentials entered for this operation.";

        return $"{refusedAccount} Fix: check the SSH User Account, and the password or private key under" +
               " SSH Authentication, then retry. The account name may be wrong, or the host may not accept" +
               " that password or key (a disabled account, or password authentication turned off in its" +
               $" SSH server). Original error: {message}";
    }

    /// <summary>
    /// Builds a descriptive failure message from a per-host task result.
    /// When Ansible reports "One or more items failed" (generic rollup), drills into the
    /// results[] array to extract the actual per-item failure messages.
    /// </summary>
    private static string? BuildTaskFailureMessage(
        SingleAnsibleTaskHostResult host,
        bool connectsWithClusterSshKey,
        ILogger logger,
        string hostKey)
    {
        // The async-timeout translation runs first, and the permission-denied check is then
        // applied to its result.
        var message = TranslateAnsibleSshPermissionDeniedMessage(TranslateAnsibleAsyncTimeoutMessage(host.Msg), host.Unreachable, connectsWithClusterSshKey);

        // Drill into results[] when Ansible reports a generic rollup message
        if (host.Results is { Count: > 0 })
        {
            // A null or blank message never counts as a rollup, so such hosts go to the branch
            // that appends every item.
            var genericRollup = !string.IsNullOrWhiteSpace(message) &&
                                message.Contains("One or more items failed", StringComparison.OrdinalIgnoreCase);

            if (genericRollup)
            {
                // Generic loop failure — extract real per-item messages from results[]
                logger.LogDebug("[{Host}] Generic rollup message detected; drilling into {Count} results[] item(s) to find failed per-item messages.", hostKey, host.Results.Count);
                // Only failed items with a non-blank message are kept. For example, failed items
                // labelled a and b give "item a: X; item b: Y", which replaces the rollup text.
                var failedMessages = host.Results
                    .Where(r => r.Failed && !string.IsNullOrWhiteSpace(r.Msg))
                    .Select(r =>
                    {
                        // Prefix the item label, when there is one, to the per-item cause
                        var detail = TranslateAnsibleAsyncTimeoutMessage(CleanFailedItemMessage(r.Msg));
                        return !string.IsNullOrWhiteSpace(r.ItemLabel)
                            ? $"item {r.ItemLabel}: {detail}"
                            : detail;
                    })
                    .ToList();

                if (failedMessages.Count > 0)
                {
                    logger.LogDebug("[{Host}] Extracted {Count} failed item message(s) from results[]: {Messages}.", hostKey, failedMessages.Count, string.Join("; ", failedMessages));
                    message = string.Join("; ", failedMessages);
                }
                else
                {
                    // No per-item messages found — keep the original rollup message as-is
                    logger.LogDebug("[{Host}] No failed items with messages found in results[]; retaining original rollup message.", hostKey);
                }
            }
            else
            {
                // Non-generic — append every item's message
                foreach (var item in host.Results)
                {
                    // Every item's translated message is appended, whether that item failed or
                    // not.
                    message = $"{message}, {TranslateAnsibleAsyncTimeoutMessage(item.Msg)}";
                }
            }
        }

        // Reason is appended when there is a message, or becomes the message when there is none.
        if (message != null && host.Reason != null)
            message = $"{message}, reason: {host.Reason}";
        else if (message == null && host.Reason != null)
            message = host.Reason;

        if (!string.IsNullOrWhiteSpace(host.moduleStdErr))
            message = $"{message}, module errors: {host.moduleStdErr}";
        if (!string.IsNullOrWhiteSpace(host.Exception))
            message = $"{message}, exception: {host.Exception}";

        // For each failed module, the boilerplate hint is stripped from its message, then its
        // stderr, stdout and warnings are appended with labels in that order.
        if (host.FailedModules is { Count: > 0 })
        {
            foreach (var module in host.FailedModules)
            {
                var cleanMsg = module.Value.Msg?.Replace(AnsibleSeeStdoutStderrHint, string.Empty, StringComparison.Ordinal);
                message = $"{message}, {cleanMsg}";
                if (!string.IsNullOrWhiteSpace(module.Value.ModuleStdErr))
                    message = $"{message}, stderr: {module.Value.ModuleStdErr}";
                if (!string.IsNullOrWhiteSpace(module.Value.ModuleStdOut))
                    message = $"{message}, stdout: {module.Value.ModuleStdOut}";
                if (module.Value.Warnings is { Count: > 0 })
                    message = $"{message}, warnings: {string.Join(", ", module.Value.Warnings)}";
            }
        }

        return message;
    }

    /// <summary>
    /// Cleans up the "See stdout/stderr" boilerplate from a failed item's message.
    /// </summary>
    private static string CleanFailedItemMessage(string message)
    {
        // When stripping the hint leaves nothing, the original text is returned so the item's
        // message never becomes blank.
        var cleaned = message.Replace(AnsibleSeeStdoutStderrHint, string.Empty, StringComparison.Ordinal).Trim();
        return string.IsNullOrWhiteSpace(cleaned) ? message : cleaned;
    }

    /// <summary>
    /// Splits raw text into non-empty lines without their trailing carriage returns.
    /// </summary>
    private static List<string> SplitOutputIntoLines(string? output)
    {
        // Blank input gives an empty list. For example, "a\r\n\r\nb\n" splits into "a" and "b",
        // with the carriage returns trimmed and the empty lines dropped.
        return string.IsNullOrWhiteSpace(output)
            ? new List<string>()
            : output
                .Split('\n')
                .Select(line => line.TrimEnd('\r'))
                .Where(line => !string.IsNullOrWhiteSpace(line))
                .ToList();
    }

    /// <summary>
    /// Extracts stdout and stderr lines from the failed items in a task result.
    /// When multiple items exist, labels each block with its item label.
    /// </summary>
    private static (List<string> stdout, List<string> stderr) CollectFailedItemOutputLines(SingleAnsibleTaskHostResult result)
    {
        var allFailedStdout = new List<string>();
        var allFailedStderr = new List<string>();

        // Without loop items there is nothing to collect, so both lists come back empty.
        if (result.Results is not { Count: > 0 })
        {
            return (allFailedStdout, allFailedStderr);
        }

        var failedItems = result.Results.Where(r => r.Failed).ToList();
        foreach (var item in failedItems)
        {
            // Structured line lists are preferred, and raw module output is split into lines only
            // when they are missing or empty.
            var stdoutLines = item.StdOutLines is { Count: > 0 }
                ? item.StdOutLines.ToList()
                : SplitOutputIntoLines(item.ModuleStdOut);

            var stderrLines = item.StdErrLines is { Count: > 0 }
                ? item.StdErrLines.ToList()
                : SplitOutputIntoLines(item.ModuleStdErr);

            // Final fallback: split the exception field into lines when neither
            // stdout nor stderr produced anything.
            if (stdoutLines.Count == 0 && stderrLines.Count == 0)
            {
                // Exception lines count as stderr, so they can appear only in the stderr list.
                stderrLines = SplitOutputIntoLines(item.Exception);
            }

            // Label each item's output when there are multiple failed items
            bool labelItem = failedItems.Count > 1 && !string.IsNullOrWhiteSpace(item.ItemLabel);

            if (stdoutLines.Count > 0)
            {
                if (labelItem)
                {
                    allFailedStdout.Add($"item {item.ItemLabel}:");
                }
                allFailedStdout.AddRange(stdoutLines);
            }

            if (stderrLines.Count > 0)
            {
                if (labelItem)
                {
                    allFailedStderr.Add($"item {item.ItemLabel}:");
                }
                allFailedStderr.AddRange(stderrLines);
            }
        }

        return (allFailedStdout, allFailedStderr);
    }

    /// <summary>
    /// Builds a TaskError populated with output lines from the failed items.
    /// </summary>
    private static TaskError BuildTaskError(
        string taskName,
        string message,
        SingleAnsibleTaskHostResult result,
        AnsibleHostFacts? hostFacts)
    {
        var taskError = new TaskError { Task = taskName, Message = message };

        // Collected once and used as the third fallback for both stdout and stderr below.
        var (allFailedStdout, allFailedStderr) = CollectFailedItemOutputLines(result);

        // Priority for std_out_lines:
        // 1. Task error stdout lines from the host facts
        // 2. The task result's own std_out_lines
        // 3. Output lines of the failed items in results[]
        // 4. The task result's module stdout parsed into lines
        if (hostFacts?.TaskErrorStdoutLines is { Count: > 0 })
        {
            taskError.StdoutLines = hostFacts.TaskErrorStdoutLines;
        }
        else if (result.StdOutLines is { Count: > 0 })
        {
            taskError.StdoutLines = result.StdOutLines.ToList();
        }
        else if (allFailedStdout.Count > 0)
        {
            taskError.StdoutLines = allFailedStdout;
        }
        else
        {
            var fallbackStdout = SplitOutputIntoLines(result.moduleStdOut);
            if (fallbackStdout.Count > 0)
            {
                taskError.StdoutLines = fallbackStdout;
            }
        }

        // Priority for std_err_lines (same pattern, without the module output fallback)
        if (hostFacts?.TaskErrorStderrLines is { Count: > 0 })
        {
            taskError.StderrLines = hostFacts.TaskErrorStderrLines;
        }
        else if (result.StdErrLines is { Count: > 0 })
        {
            taskError.StderrLines = result.StdErrLines.ToList();
        }
        else if (allFailedStderr.Count > 0)
        {
            taskError.StderrLines = allFailedStderr;
        }

        // The Suricata fields are set only when the host facts supply them, so otherwise they keep
        // the TaskError defaults.
        if (hostFacts?.SuricataLogLines is { Count: > 0 })
        {
            taskError.SuricataLogLines = hostFacts.SuricataLogLines;
        }

        if (!string.IsNullOrWhiteSpace(hostFacts?.SuricataLogPath))
        {
            taskError.SuricataLogPath = hostFacts.SuricataLogPath;
        }

        return taskError;
    }

    internal async Task CleanupTemporarySshKeysAsync()
    {
        _logger.LogDebug("Cleaning up temporary SSH keys...");
        // The paths are captured before deletion because each field is set to null once its file
        // is removed, and the array still holds every path for unregistering at the end.
        var operationKeyPaths = new[] { userProvidedPrivateKeyFilePath, publicSshKeyPath, privateSshKeyPath };

        try
        {
            // Each file has its own try, so a failure on one still lets the others be deleted. A
            // field is set to null only after its file was deleted.
            if (userProvidedPrivateKeyFilePath != null && File.Exists(userProvidedPrivateKeyFilePath))
            {
                _logger.LogDebug("Removing temporary private key: {Path}", userProvidedPrivateKeyFilePath);
                await Utils.SecureDeleteAsync(userProvidedPrivateKeyFilePath);
                userProvidedPrivateKeyFilePath = null;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error while removing temporary private key: {Path}, Message: {Message}",
                             userProvidedPrivateKeyFilePath, ex.Message);
            _logger.LogDebug(ex.ToString());
        }

        try
        {
            if (publicSshKeyPath != null && File.Exists(publicSshKeyPath))
            {
                _logger.LogDebug("Removing temporary public key: {Path}", publicSshKeyPath);
                await Utils.SecureDeleteAsync(publicSshKeyPath);
                publicSshKeyPath = null;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error while removing temporary public key: {Path}, Message: {Message}",
                             publicSshKeyPath, ex.Message);
            _logger.LogDebug(ex.ToString());
        }

        try
        {
            if (privateSshKeyPath != null && File.Exists(privateSshKeyPath))
            {
                _logger.LogDebug("Removing temporary private key used to setup SSH trust: {Path}", privateSshKeyPath);
                await Utils.SecureDeleteAsync(privateSshKeyPath);
                privateSshKeyPath = null;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error while removing temporary private key used to setup SSH trust: {Path}, Message: {Message}",
                             privateSshKeyPath, ex.Message);
            _logger.LogDebug(ex.ToString());
        }

        // OfType skips paths that were never set, and every captured path is unregistered even
        // when its deletion failed.
        foreach (var path in operationKeyPaths.OfType<string>())
            UnregisterLiveTemporaryPath(path);
    }

    /// <summary>
    /// Asks every SSH master of one Ansible run to exit through its control socket, then removes the run's
    /// control directory.
    /// Never throws: cleanup can't change the result already determined for the operation.
    /// </summary>
    internal static async Task CloseRunSshConnectionsAsync(
        string runSshControlDirectory,
        Func<string, Task> exitSshMasterAsync,
        ILogger logger)
    {
        try
        {
            // A missing directory returns early, and the finally block still unregisters its path.
            if (!Directory.Exists(runSshControlDirectory))
            {
                return;
            }

            // Every file in the directory is treated as a control socket. All exits run
            // concurrently, and since each is wrapped to swallow its own error, WhenAll completes
            // before the recursive delete.
            var controlSockets = Directory.GetFiles(runSshControlDirectory);
            await Task.WhenAll(controlSockets.Select(socket => ExitSshMasterQuietlyAsync(socket, exitSshMasterAsync, logger)));
            Directory.Delete(runSshControlDirectory, recursive: true);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Could not remove the SSH control directory {Directory} of an Ansible run: {Message}",
                runSshControlDirectory, ex.Message);
        }
        finally
        {
            // Unregistering happens on every path, including an early return and a failed delete.
            UnregisterLiveTemporaryPath(runSshControlDirectory);
        }
    }

    private static async Task ExitSshMasterQuietlyAsync(string controlSocket, Func<string, Task> exitSshMasterAsync, ILogger logger)
    {
        try
        {
            // A failure here is logged at debug level and swallowed, so one unresponsive master
            // neither stops the others nor blocks the directory removal.
            await exitSshMasterAsync(controlSocket);
        }
        catch (Exception ex)
        {
            logger.LogDebug(ex, "Could not ask the SSH master behind {ControlSocket} to exit: {Message}",
                controlSocket, ex.Message);
        }
    }

    private string CreateCommandLineToolArguments()
    {
        // For example, with only -c set to ssh and extra var a=1, the result is -c ssh
        // --extra-vars "a=1", with two spaces because each option adds a trailing space and each
        // extra var a leading one.
        var commandLineToolArgument = "";
        foreach (var key in ToolOptions.Keys)
        {
            // A null value emits the flag alone, followed by the same trailing space.
            if (ToolOptions[key] == null)
                commandLineToolArgument = commandLineToolArgument + $"{key}";
            else
                commandLineToolArgument = commandLineToolArgument + $"{key} {ToolOptions[key]}";
            commandLineToolArgument = commandLineToolArgument + " ";
        }
        // Clearing each collection after reading it makes the arguments single-use, so a second
        // call without setting them again returns an empty string.
        ToolOptions.Clear();
        foreach (var key in ToolExtraVars.Keys)
        {
            commandLineToolArgument = commandLineToolArgument + $" --extra-vars \"{key}={ToolExtraVars[key]}\"";
        }
        ToolExtraVars.Clear();
        foreach (var extraVar in ToolJsonExtraVars)
        {
            commandLineToolArgument = commandLineToolArgument + $" --extra-vars \"{extraVar}\"";
        }
        ToolJsonExtraVars.Clear();

        return commandLineToolArgument;
    }

    /// <summary>
    /// Builds the JSON extra var that sets <c>ansible_ssh_args</c> to the SSH arguments of one run,
    /// which keep their control sockets in the run's own directory.
    /// </summary>
    internal static string CreateRunSshArgsExtraVars(string runSshControlDirectory)
    {
        // The result is a one-property JSON object mapping the ansible_ssh_args host variable to
        // this run's SSH arguments, passed on through SetToolJsonExtraVars.
        var hostVariables = new Dictionary<string, string>
        {
            [AnsibleSshArgsHostVariable] = RunSshArgs(runSshControlDirectory)
        };

        return JsonSerializer.Serialize(hostVariables);
    }

    /// <summary>
    /// Creates the directory one run's SSH masters open their control sockets in, or returns null when the path
    /// would not be usable by Ansible and ssh or the directory could not be created.
    /// </summary>
    internal static string? CreateRunSshControlDirectory(string temporaryDirectory, ILogger logger)
    {
        // A random six-character suffix gives each run its own directory name, and
        // CreatePrivateDirectory refuses a name that already exists.
        var runSshControlDirectory = Path.Combine(temporaryDirectory, RunSshControlDirectoryPrefix + GenerateSecureRandomString(length: 6));
        // A relative path, or any character that Ansible or ssh would change, returns null.
        // ExecuteAsync then sets the control path to none, so every command opens its own
        // connection.
        if (!Path.IsPathRooted(runSshControlDirectory) || runSshControlDirectory.Any(IsAlteredInSshOptions))
        {
            logger.LogWarning(
                "Not reusing SSH connections in this Ansible run: the control directory {Directory} is not an absolute path, or holds a space, a quote, a backslash, a brace, a $ or a % sign, which Ansible or ssh would change. Set TMPDIR to an absolute directory without them to reuse SSH connections.",
                runSshControlDirectory);
            return null;
        }

        // Byte count rather than Length: socket paths are limited in bytes
        if (Encoding.UTF8.GetByteCount(runSshControlDirectory) > MaxRunSshControlDirectoryLength)
        {
            logger.LogWarning(
                "Not reusing SSH connections in this Ansible run: the control directory {Directory} is longer than {MaxLength} bytes, too long for SSH's socket paths. Set TMPDIR to a shorter directory to reuse them.",
                runSshControlDirectory, MaxRunSshControlDirectoryLength);
            return null;
        }

        // Register the path before creating it; unregister it again when it could not be created.
        RegisterLiveTemporaryPath(runSshControlDirectory);

        // A null result means creation failed, so the path registered just above is unregistered
        // again.
        var created = CreatePrivateDirectory(runSshControlDirectory, logger);
        if (created == null)
        {
            UnregisterLiveTemporaryPath(runSshControlDirectory);
        }

        return created;
    }

    /// <summary>
    /// Creates a directory only the current user can reach, with an explicit mode rather than one left to the umask.
    /// Refuses a directory that already exists.
    /// </summary>
    /// <returns>The directory, or null when it could not be prepared for SSH to reuse connections through it.</returns>
    internal static string? CreatePrivateDirectory(string directory, ILogger logger)
    {
        try
        {
            // An existing directory is never reused, even one left from an earlier run with the
            // same name.
            if (Directory.Exists(directory))
            {
                logger.LogWarning(
                    "Not reusing SSH connections in this Ansible run: the control directory {Directory} already exists.",
                    directory);
                return null;
            }

            // Windows has no Unix modes, so the directory gets the default access there. Elsewhere
            // the mode is user read, write and execute only, set when the directory is created.
            if (OperatingSystem.IsWindows())
            {
                Directory.CreateDirectory(directory);
            }
            else
            {
                Directory.CreateDirectory(directory, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            }

            return directory;
        }
        catch (Exception ex)
        {
            // Any failure, such as a missing parent or lacking permissions, becomes a warning and
            // a null result instead of an exception.
            logger.LogWarning(ex,
                "Not reusing SSH connections in this Ansible run: the control directory {Directory} could not be created: {Message}",
                directory, ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Characters that Ansible or ssh would change inside the SSH options: white space, control characters,
    /// quotes, <c>$</c>, <c>%</c>, <c>{</c>, and a backslash where it is not the directory separator.
    /// </summary>
    private static bool IsAlteredInSshOptions(char character)
    {
        // Spaces, tabs, newlines and other control characters all count as changed.
        if (char.IsWhiteSpace(character) || char.IsControl(character))
        {
            return true;
        }

        switch (character)
        {
            // Double quote, dollar, percent, single quote and opening brace are rejected on every
            // platform.
            case '"' or '$' or '%' or '\'' or '{':
                return true;
            case '\\':
                // A backslash is allowed only where it is the directory separator. For example,
                // C:\Temp\x passes on Windows, while /tmp/a\b is rejected on Linux.
                return Path.DirectorySeparatorChar != '\\';
            default:
                return false;
        }
    }
}
