/*
 * Checks that a set of hosts can take a new intrusion-detection cluster, or that an existing
 * installation can be adopted, and manages the temporary SSH key files used to reach those hosts.
 * ValidateNewClusterAsync checks the inputs and hands the key contents to the playbook setup,
 * which returns the host list. It then picks playbook tags from the deployment type, runs the
 * playbook, and always runs the key cleanup in its finally block. WriteTemporarySshKeyAsync
 * records each key path in the static LiveTemporaryPaths registry before the file exists. On
 * failure it deletes that file and drops the path again. The regexes, tag set and registries are
 * static, so every instance shares them.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Channels;
using System.Threading.Tasks;
using BrameRix.Dtos.AnsibleDtos;
using BrameRix.Dtos.ClusterDtos;
using BrameRix.Helpers;
using BrameRix.Infrastructure.Extensions;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace BrameRix.Services.AnsiblePlaybookService
{
    public partial class AnsiblePlaybookService : IAnsiblePlaybookService
    {
        /// <inheritdoc/>
        public async Task<ServiceResponse<ClusterTaskOutputDto>> ValidateNewClusterAsync(NewClusterInputDto input, string targetSoftwareSettings, string publicSshKeyContent, string privateSshKeyContent)
        {
            try
            {
                _logger.LogDebug("Running ValidateNewClusterAsync with input: {Input} ,targetSoftwareSettings: {Settings}", input.GetDtoAsString(), targetSoftwareSettings);

                // Validation runs before any setup, so empty keys or settings never reach the
                // playbook setup step. Its response already has the method's return type and is
                // returned unchanged.
                var validationResult = ValidateNewClusterInputData(input, targetSoftwareSettings, publicSshKeyContent, privateSshKeyContent);
                if (!validationResult.Success) return validationResult;

                // Setup returns the hosts' FQDNs as its data. A failure is turned into a
                // ClusterTaskOutputDto response that keeps the status code and error summary.
                var setupAnsibleResult = await SetupAnsibleParametersForNewClusterAsync(input, targetSoftwareSettings, publicSshKeyContent, privateSshKeyContent, true);
                if (!setupAnsibleResult.Success) return ServiceResponse<ClusterTaskOutputDto>.Fail(setupAnsibleResult.StatusCode, setupAnsibleResult.ErrorSummary);
                // A successful setup is taken to carry a non-null host list, hence the
                // null-forgiving operator.
                var hostsFQDNs = setupAnsibleResult.Data!;

                // Greenfield runs the guard, host and requirement checks, and Existing runs the
                // host and detection checks. Any other deployment type fails with BadRequest
                // before the playbook runs. Each tag value carries its own double quotes around
                // the comma-separated list.
                if (input.DeploymentType == DeploymentType.Fresh)
                    SetToolOption("--tags", "\"guardExistingInstallation, validateHosts, validateTargetSoftwareRequirements\"");
                else if (input.DeploymentType == DeploymentType.Existing)
                    SetToolOption("--tags", "\"validateHosts, detectExistingInstallation, detectPlatformType\"");
                else
                    return ServiceResponse<ClusterTaskOutputDto>.Fail(ResponseStatus.BadRequest, $"Unsupported deployment type: {input.DeploymentType}");

                _logger.LogDebug("Executing Playbook: {AnsiblePlaybooksPath} against hosts: {List}", _appConfig.AdvancedSettings.AnsiblePlaybooksPath, hostsFQDNs);

                // Both deployment types run as a long-running operation, and
                // validateTargetSoftwareRequirements is also listed in LongOperationTags.
                var execResult = await ExecuteAsync(hostsFQDNs, _appConfig.AdvancedSettings.AnsiblePlaybooksPath, isLongRunningOperation: true);
                if (!execResult.Success)
                {
                    _logger.LogDebug("ValidateNewClusterAsync failed with error: {ErrorSummary}, Details: {StructuredErrors}", execResult.ErrorSummary, execResult.StructuredErrors.ToLogString());
                    // The structured errors from the run are passed on to the caller, not only the
                    // summary.
                    return ServiceResponse<ClusterTaskOutputDto>.Fail(execResult.StatusCode, execResult.ErrorSummary, execResult.StructuredErrors);
                }

                _logger.LogDebug("Exiting ValidateNewClusterAsync successfully.");
                return ServiceResponse<ClusterTaskOutputDto>.Succeed(execResult.Data!);
            }
            catch (Exception ex)
            {
                // Any exception becomes a BackendError with a generic message. The details go only
                // to the error and debug logs.
                _logger.LogError(ex, "Error in ValidateNewClusterAsync: {Message}", ex.Message);
                _logger.LogDebug(ex.ToString());
                return ServiceResponse<ClusterTaskOutputDto>.Fail(ResponseStatus.BackendError, "Unexpected error encountered while setting up new cluster.");
            }
            finally
            {
                // Runs on every exit, including the early returns from validation, unsupported
                // type or setup failure, even if no key file was ever written.
                await CleanupTemporarySshKeysAsync();
            }
        }

        /// <summary>
        /// Validates the input data for creating a new cluster.
        /// </summary>
        /// <param name="input">The new cluster input data.</param>
        /// <param name="targetSoftwareSettings">The target software settings.</param>
        /// <param name="publicSshKeyContent">Public SSH key content.</param>
        /// <param name="privateSshKeyContent">Private SSH key content.</param>
        /// <returns>A service response indicating the validation result.</returns>
        private ServiceResponse<ClusterTaskOutputDto> ValidateNewClusterInputData(NewClusterInputDto input, string targetSoftwareSettings, string publicSshKeyContent, string privateSshKeyContent)
        {
            try
            {
                _logger.LogDebug("Running ValidateNewClusterInputData with input: {Input} ,targetSoftwareSettings: {Settings}", input.GetDtoAsString(), targetSoftwareSettings);

                // Checks run in order and the first failure wins. For example, if both keys are
                // empty, only the public-key message is returned.
                if (input == null)
                {
                    _logger.LogWarning("Input parameter is empty");
                    return ServiceResponse<ClusterTaskOutputDto>.Fail(ResponseStatus.BadRequest, "Input parameter is empty.");
                }

                // Only null is rejected here, so an empty settings string passes.
                if (targetSoftwareSettings == null)
                {
                    _logger.LogDebug("targetSoftwareSettings parameter is empty");
                    return ServiceResponse<ClusterTaskOutputDto>.Fail(ResponseStatus.BadRequest, "targetSoftwareSettings parameter is empty.");
                }

                // Unlike the settings check, keys that are empty or whitespace-only are rejected.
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

                // Success carries no data. Callers look only at Success, and on success
                // ValidateNewClusterAsync goes on to setup.
                return ServiceResponse<ClusterTaskOutputDto>.Succeed(null!);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in ValidateNewClusterInputData: {Message}", ex.Message);
                _logger.LogDebug(ex.ToString());
                return ServiceResponse<ClusterTaskOutputDto>.Fail(ResponseStatus.BackendError, "Unexpected error encountered while setting up new cluster.");
            }
        }



        /// <summary>
        /// Builds a fresh file name for a temporary SSH key: the shared
        /// <see cref="TemporarySshKeyFilePrefix"/> followed by a secure random string.
        /// </summary>
        internal static string NewTemporarySshKeyFileName()
            => TemporarySshKeyFilePrefix + GenerateSecureRandomString(TemporarySshKeyFileRandomBytes);

        /// <summary>
        /// Writes the SSH key to a uniquely named file in the temporary directory and returns its path.
        /// </summary>
        internal async Task<ServiceResponse<string>> WriteTemporarySshKeyAsync(string sshKey)
        {
            // Null or empty input is rejected before anything touches the disk or the registry. A
            // whitespace-only key passes this check.
            if (string.IsNullOrEmpty(sshKey))
                return ServiceResponse<string>.Fail(ResponseStatus.BadRequest, "SSH key cannot be empty");

            // Empty means the path was never registered, so the catch below leaves it alone.
            var tempKeyPath = string.Empty;
            // Kept apart from tempKeyPath so the catch deletes a file only if it was actually
            // opened. A path can be registered without any file existing.
            var fileCreated = false;
            try
            {
                _logger.LogDebug("Writing temporary SSH key");

                // Normalise line endings and make sure the key ends with a newline.
                var normalizedKey = sshKey.Replace("\r\n", "\n").TrimEnd();
                // TrimEnd has already removed every trailing newline, so exactly one is added. For
                // example, "KEY\r\n\r\n" becomes "KEY\n\n", then "KEY", then "KEY\n".
                if (!normalizedKey.EndsWith('\n'))
                    normalizedKey += "\n";

                // Fresh name per write.
                tempKeyPath = Path.Combine(Path.GetTempPath(), NewTemporarySshKeyFileName());

                // Registered before the file is created, so the file is never taken for a leftover.
                RegisterLiveTemporaryPath(tempKeyPath);

                // If opening throws, fileCreated stays false, and the catch only unregisters the
                // path and runs cleanup.
                using (var fs = OpenTemporarySshKeyFile(tempKeyPath))
                {
                    fileCreated = true; // from here the file exists on disk
                    // ASCII writes no byte-order mark, and any non-ASCII character is written as
                    // '?'. NewLine affects WriteLine only, because WriteAsync writes the
                    // already-normalised text as is. Disposing the writer also closes fs.
                    using (var writer = new StreamWriter(fs, Encoding.ASCII) { NewLine = "\n" })
                    {
                        await writer.WriteAsync(normalizedKey);
                        // Flushing pushes the buffered key into the file before the stream closes
                        // and before the file is reopened for hashing.
                        await writer.FlushAsync();
                    }
                }

                // hash of string
                using (var sha256 = SHA256.Create())
                {
                    // The hash uses the same ASCII bytes that the writer produced, so matching
                    // content and file hashes in the debug log show the file holds exactly the
                    // normalised key.
                    var stringBytes = Encoding.ASCII.GetBytes(normalizedKey);
                    var stringHashBytes = sha256.ComputeHash(stringBytes);
                    // BitConverter gives pairs like "AB-CD". Removing the dashes and lowercasing
                    // yields 64 lowercase hex characters.
                    var stringHash = BitConverter.ToString(stringHashBytes).Replace("-", "").ToLower();
                    _logger.LogDebug("SSH key content SHA256 hash: {Hash}", stringHash);

                    // hash of file
                    using (FileStream fs = File.OpenRead(tempKeyPath))
                    {
                        // The same SHA256 instance is reused, because ComputeHash resets its state
                        // after each hash.
                        var fileHashBytes = await sha256.ComputeHashAsync(fs);
                        var fileHash = BitConverter.ToString(fileHashBytes).Replace("-", "").ToLower();
                        _logger.LogDebug("SSH key file SHA256 hash: {Hash}", fileHash);
                    }
                }

                _logger.LogDebug("Successfully wrote temporary SSH key");
                // The path stays registered on success, so the file is still counted as live when
                // the caller receives the path.
                return ServiceResponse<string>.Succeed(tempKeyPath);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to write temporary SSH key");

                // A file that made it onto disk must not outlive a failed write.
                if (fileCreated)
                {
                    try
                    {
                        // A failed delete is only logged as a warning. The failure response below
                        // is still returned and the original exception is not rethrown.
                        await Utils.SecureDeleteAsync(tempKeyPath);
                    }
                    catch (Exception cleanupException)
                    {
                        _logger.LogWarning(cleanupException,
                            "Could not remove the temporary SSH key file {Path} after the failure: {Message}",
                            tempKeyPath, cleanupException.Message);
                    }
                }

                // A non-empty path means the path was built, and it may have been registered.
                // Removing a path that was never added does nothing.
                if (tempKeyPath.Length > 0)
                    UnregisterLiveTemporaryPath(tempKeyPath);

                // Runs after this write's own file deletion attempt and after its path leaves the
                // registry.
                await CleanupTemporarySshKeysAsync();

                // The caller gets a generic BackendError. The exception itself appears only in the
                // error log above.
                return ServiceResponse<string>.Fail(ResponseStatus.BackendError, "Failed to write SSH key file securely to disk.");
            }
        }





        /// <summary>
        /// Caps each match with the regexes below at one second. A slower match throws
        /// RegexMatchTimeoutException instead of hanging.
        /// </summary>
        private static readonly TimeSpan RegexTimeout = TimeSpan.FromSeconds(1);
        /// <summary>
        /// Captures the number of seconds from the timeout message. For example, "async task did
        /// not complete within the requested time - 600s" gives the seconds group "600", whatever
        /// the letter case.
        /// </summary>
        private static readonly Regex AnsibleAsyncTimeoutRegex =
            new Regex(@"async task did not complete within the requested time - (?<seconds>\d+)s", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant, RegexTimeout);
        // Matches ssh's "user@host: Permission denied" line.
        private static readonly Regex AnsibleSshPermissionDeniedRegex =
            new Regex(@"(?<user>[^\s:@]+)@(?<host>[^\s:@]+):\s*Permission denied", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant, RegexTimeout);

        /// <summary>
        /// Tags whose tasks are treated as long-running operations. Comparison is case-insensitive.
        /// </summary>
        private static readonly HashSet<string> LongOperationTags = new(StringComparer.OrdinalIgnoreCase)
        {
            "validateTargetSoftwareRequirements",
            "install",
            "InstallTargetSoftware",
            "installLogShipper",
            "uninstall",
            "UninstallBrameRix",
            "UninstallTargetSoftware",
            "upgrade",
            "configure",
            "ConfigureBrameRix",
            "backupConfig",
            "cleanupExistingInstallation",
        };

        // Timeout for the command-line redaction regexes.
        private static readonly TimeSpan CommandLineRedactionTimeout = TimeSpan.FromSeconds(10);

        private static readonly TimeSpan SshMasterExitTimeout = TimeSpan.FromSeconds(5);
        /// <summary>
        /// A margin of one hour, used elsewhere when judging how old a temporary file must be to
        /// count as stale.
        /// </summary>
        private static readonly TimeSpan StaleTemporaryFileAgeMargin = TimeSpan.FromHours(1);

        // Paths of the temporary SSH key files written by this process that are still live.
        private static readonly ConcurrentDictionary<string, byte> LiveTemporaryPaths =
            new(StringComparer.Ordinal);

        // Leftover paths already warned about, so each one is warned about only once.
        private static readonly ConcurrentDictionary<string, byte> LeftoversAlreadyWarnedAbout =
            new(StringComparer.Ordinal);

        // Time limit for the stale temporary file cleanup at startup.
        internal static readonly TimeSpan StaleTemporaryFilesStartupTimeLimit = TimeSpan.FromSeconds(30);

    }
}
