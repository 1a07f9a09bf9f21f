/*
 * Runs host-level playbook work for a cluster and clears the SSH leftovers of earlier runs from
 * the temporary directory. The two host operations each pass one tag to RunTasksOnRegisteredHosts
 * and map its outcome onto a ServiceResponse. The leftover clean-up checks each listed entry by
 * exact name, use by this process, kind, link status and age before removing it. At startup it
 * runs on the thread pool under a time limit. Failed playbook tasks are grouped into telemetry
 * reports, and each host in mixed-versions mode gets its own highest version matching a prefix.
 */
using BrameRix.Dtos;
using BrameRix.Dtos.ClusterDtos;
using BrameRix.Helpers;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Infrastructure.Extensions;
using BrameRix.Models;
using BrameRix.Services.Interfaces;
using Microsoft.AspNetCore.Mvc;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Text.Json;

namespace BrameRix.Services.AnsiblePlaybookService
{
    public partial class AnsiblePlaybookService : IAnsiblePlaybookService
    {
        /// <summary>
        /// Runs the single "instanceIdentityMarkers" tag with no target software and the
        /// host-specific settings as a one-item list. A failed run returns its own status code,
        /// summary and per-host errors. Only an exception thrown out of the call becomes
        /// BackendError, and its message is appended to the returned summary.
        /// </summary>
        public async Task<ServiceResponse<ClusterTaskOutputDto>> RecordInstanceIdentityMarkersAsync(Cluster cluster, List<Host> hosts, string hostSpecificSettings)
        {
            try
            {
                _logger.LogDebug("Running RecordInstanceIdentityMarkersAsync for Cluster: {Name} with hosts: {Hosts}", cluster.Name, Utils.GetDtoAsString(hosts));

                var result = await RunTasksOnRegisteredHosts(cluster, hosts, new List<string> { "instanceIdentityMarkers" },
                    null, new List<string> { hostSpecificSettings });

                if (!result.Success)
                {
                    _logger.LogDebug("Failed to record instance identity markers on hosts in Cluster: {Name}. StatusCode: {StatusCode}, ErrorSummary: {ErrorSummary}, Details: {Details}", cluster.Name, result.StatusCode, result.ErrorSummary, result.StructuredErrors.ToLogString());
                    return ServiceResponse<ClusterTaskOutputDto>.Fail(result.StatusCode, result.ErrorSummary, result.StructuredErrors);
                }
                else
                {
                    _logger.LogDebug("Successfully recorded instance identity markers on hosts in Cluster: {Name}.", cluster.Name);
                    return ServiceResponse<ClusterTaskOutputDto>.Succeed(result.Data);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in RecordInstanceIdentityMarkersAsync: {Message}", ex.Message);
                _logger.LogDebug(ex.ToString());
                return ServiceResponse<ClusterTaskOutputDto>.Fail(ResponseStatus.BackendError,"Unexpected error encountered while recording instance identity markers, details: " + ex.Message);
            }
        }

        /// <summary>
        /// Removes the SSH files an interrupted operation might have left in the temporary directory:
        /// the short-lived key files BrameRix makes when the hosts were not registered with a key-file
        /// path, and the folders behind its connections to the hosts. Nothing else is touched.
        ///
        /// Files and folders still in use right now are left where they are, so interrupted or
        /// overlapping operations of this BrameRix process cannot lose theirs to the clean-up.
        /// </summary>
        internal static async Task<IReadOnlyList<string>> RemoveStaleTemporaryFilesAsync(string temporaryDirectory, DateTime nowUtc, TimeSpan minimumAge, ILogger logger)
        {
            // Holds the paths as originally listed of every entry removed. It comes back empty,
            // never null, when listing fails or nothing qualifies.
            var removed = new List<string>();
            List<string> candidates;
            try
            {
                // ToList takes one snapshot, so entries created later are not seen in this pass,
                // and entries others remove meanwhile surface as not-found errors below. A listing
                // failure, such as a missing or unreadable directory, ends the whole pass with a
                // warning.
                candidates = Directory.EnumerateFileSystemEntries(temporaryDirectory, LeftoverSearchPattern).ToList();
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Could not look for SSH files that interrupted operations left in {Directory}: {Message}", temporaryDirectory, ex.Message);
                return removed;
            }

            foreach (var candidatePath in candidates)
            {
                var candidateName = Path.GetFileName(candidatePath);
                // The prefix and the exact count of lowercase hex digits decide which kind a name
                // claims. That kind then picks the removal path and the file-system kind the entry
                // must have. Example: the key-file prefix plus 64 lowercase hex digits marks a key
                // file, while 63 digits or one uppercase digit matches neither kind, so the entry
                // is skipped.
                var isKeyFile = IsNamed(candidateName, TemporarySshKeyFilePrefix, 64);
                var isFolder = IsNamed(candidateName, RunSshControlDirectoryPrefix, 12);
                if (!isKeyFile && !isFolder)
                    continue;

                // This check comes before any attribute is read, so a path this process is using
                // is never moved or deleted, whatever its age.
                if (IsLiveTemporaryPath(candidatePath))
                {
                    logger.LogDebug("Leaving {Path} in place: an operation of this BrameRix process is using it.", candidatePath);
                    continue;
                }

                string? claimedFolder = null;
                try
                {
                    // A symbolic link or other reparse point is refused outright, so nothing it
                    // points to is moved or deleted. A folder-kind name on a plain file, or a
                    // key-file name on a folder, is also left alone.
                    var attributes = File.GetAttributes(candidatePath);
                    var isLink = (attributes & FileAttributes.ReparsePoint) != 0;
                    var isDirectory = (attributes & FileAttributes.Directory) != 0;
                    if (isLink || isDirectory != isFolder)
                    {
                        logger.LogDebug("Leaving {Path} in place: BrameRix gives this name only to a {ExpectedKind}, never to a symbolic link or a {OtherKind}.",
                            candidatePath, isFolder ? "folder" : "file", isFolder ? "file" : "folder");
                        continue;
                    }
                    // Age is LastWriteTimeUtc measured against the one nowUtc given for the whole
                    // pass, and an age equal to minimumAge still counts as young. Example: with
                    // minimumAge at 10 minutes and nowUtc at 12:00, an entry written at 11:50 is
                    // kept, and one written at 11:49 goes on to removal.
                    FileSystemInfo candidate = isDirectory ? new DirectoryInfo(candidatePath) : new FileInfo(candidatePath);

                    // Younger than the grace period: this may be a file or a folder of another
                    // BrameRix process that is only starting up - or one that is running right
                    // now and has not been recognised as its own here.
                    if (nowUtc - candidate.LastWriteTimeUtc <= minimumAge)
                    {
                        logger.LogDebug("Leaving {Path} in place: an operation that is still running may be using it.", candidatePath);
                        continue;
                    }

                    // Each pairing of entry kind and process privilege has its own removal path. A
                    // privileged process deletes a key file in place. It deletes a folder
                    // non-recursively, so a folder that still holds anything throws and is
                    // reported below rather than emptied.
                    if (isKeyFile && Environment.IsPrivilegedProcess)
                    {
                        File.Delete(candidatePath);
                    }
                    else if (isKeyFile)
                    {
                        // A key file must not stay findable by anyone on the host while it is being removed
                        // from an ordinary account. The unique replacement name is random, so two
                        // concurrent clean-ups cannot interfere with each other, while the file being
                        // cleaned up keeps its identity (timestamps and any open handle) untouched.
                        var securedPath = Path.Combine(temporaryDirectory, NewTemporarySshKeyFileName());
                        // Because of overwrite: true, an entry already at the random name is
                        // replaced instead of failing the move. Deletion then runs on the new
                        // path, so the original name is gone before the content is removed.
                        File.Move(candidatePath, securedPath, overwrite: true);
                        await Utils.SecureDeleteAsync(securedPath);
                    }
                    else if (Environment.IsPrivilegedProcess)
                    {
                        // The folder's own OpenSSH runs as the BrameRix account, so no other account can
                        // be inside it; and a process running as root has no restricted access to
                        // claim the folder for.
                        Directory.Delete(candidatePath, recursive: false);
                    }
                    else
                    {
                        // Claim the folder under an ephemeral name first: its restricted access (BrameRix's
                        // own account only) keeps it off other accounts while the clean-up is in flight.
                        // The claimed folder holds ephemeral files of OpenSSH only.
                        var claimedPath = Path.Combine(temporaryDirectory, RunSshControlDirectoryPrefix + GenerateSecureRandomString(6));
                        // Directory.Move throws if the target already exists. The entry then goes
                        // to the warning path with claimedFolder still null, and the folder stays
                        // under its original name.
                        Directory.Move(candidatePath, claimedPath);
                        // This is set only after the move succeeds, so the catch below knows the
                        // leftover now sits under the claimed name.
                        claimedFolder = claimedPath;

                        // The folder is listed once, from the claimed path, and every entry in it
                        // must be a plain file. A single subfolder stops the removal before
                        // anything inside is deleted.
                        var inside = Directory.EnumerateFileSystemEntries(claimedPath).ToList();
                        if (inside.Exists(item => (File.GetAttributes(item) & FileAttributes.Directory) != 0))
                            throw new IOException(candidatePath + " holds a folder, which BrameRix never puts there, so it is left whole, as " + claimedPath + ".");

                        // The control sockets go first: the folder can only be removed once it is empty.
                        inside.ForEach(File.Delete);
                        // The delete is non-recursive, so if anything appeared inside after the
                        // listing it throws. The claimed folder then stays and is reported through
                        // the catch below.
                        Directory.Delete(claimedPath, recursive: false);
                    }
                    // The path recorded is the listed one, not the claimed or secured name it was
                    // finally removed under.
                    removed.Add(candidatePath);
                }
                catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
                {
                    // Something else removed it after it was listed - that counts as removed.
                    logger.LogDebug(ex, "{Path} is already gone: something else removed it after it was listed.", candidatePath);
                }
                catch (Exception ex)
                {
                    // Noticed again on every startup and sometimes after every operation, so each
                    // path is reported as a warning only once.
                    var firstTime = LeftoversAlreadyWarnedAbout.TryAdd(candidatePath, 0);
                    // Marking the claimed name as well means a later pass that lists this folder
                    // under its new name logs it only at debug.
                    if (claimedFolder is not null) LeftoversAlreadyWarnedAbout.TryAdd(claimedFolder, 0);
                    // Example: a folder that cannot be removed gets a warning on the first pass
                    // and only debug messages on later passes in the same process, because
                    // LeftoversAlreadyWarnedAbout keeps its path.
                    logger.Log(firstTime ? LogLevel.Warning : LogLevel.Debug, ex,
                        "Could not remove {Path}, which an interrupted operation left behind: {Message}", candidatePath, ex.Message);
                }
            }

            // Only a non-empty result is logged at information level, so a routine pass with
            // nothing to remove stays at debug.
            if (removed.Count > 0)
                logger.LogInformation("Removed {Count} SSH key files and SSH connection folders that interrupted operations left in {Directory}.", removed.Count, temporaryDirectory);
            else
                logger.LogDebug("Found no SSH key files or SSH connection folders left behind in {Directory}.", temporaryDirectory);

            return removed;
        }

        /// <summary>
        /// Whether a file name is BrameRix's own name of that kind: the prefix, then exactly the
        /// digits a name generated for that kind is made of - so a folder that someone merely named
        /// close to BrameRix's own is not removed by BrameRix.
        /// </summary>
        private static bool IsNamed(string name, string prefix, int hexCharacters)
            => name.Length == prefix.Length + hexCharacters
               && name.StartsWith(prefix, StringComparison.Ordinal)
               && name[prefix.Length..].All(char.IsAsciiHexDigitLower);

        /// <summary>
        /// Starts removing the leftovers of earlier operations without holding up the startup with it,
        /// and stops waiting after the given time limit when removing seems stuck; the removal
        /// then keeps running in the background and logs what it removed.
        /// </summary>
        internal static async Task<IReadOnlyList<string>> RemoveStaleTemporaryFilesAtStartupAsync(AppSettings validatedSettings, string temporaryDirectory, DateTime nowUtc, TimeSpan timeLimit, ILogger logger)
        {
            // The minimum age comes from the validated settings. The caller fixes nowUtc, so the
            // age test uses the startup time even if the background pass runs long.
            var minimumAge = GetStaleTemporaryFileMinimumAge(validatedSettings);
            // Task.Run moves the listing and file work onto the thread pool. Even its synchronous
            // first part therefore cannot hold up the caller before the time limit applies.
            var removalTask = Task.Run(() => RemoveStaleTemporaryFilesAsync(temporaryDirectory, nowUtc, minimumAge, logger));
            try
            {
                // WaitAsync stops only the waiting. On timeout it throws TimeoutException while
                // removalTask runs on, and this method no longer observes its result.
                return await removalTask.WaitAsync(timeLimit);
            }
            catch (TimeoutException ex)
            {
                logger.LogWarning(ex, "Removing the SSH files that interrupted operations left in {Directory} did not finish within {TimeLimitSeconds} s. BrameRix starts without waiting for it: it carries on in the background, and logs what it removed if it finishes.", temporaryDirectory, timeLimit.TotalSeconds);
                // On timeout the caller gets an empty list, not the paths removed so far, so a
                // count taken from this result can fall short of what the pass removes.
                return Array.Empty<string>();
            }
        }

        /// <summary>
        /// This follows the same pattern as RecordInstanceIdentityMarkersAsync, running the
        /// "UninstallTargetSoftware" tag with the one target software. On an exception, the
        /// BackendError summary names the software but leaves out the exception message, which only
        /// goes to the logs.
        /// </summary>
        public async Task<ServiceResponse<ClusterTaskOutputDto>> RemoveTargetSoftwareFromHostsAsync(Cluster cluster, List<Host> hosts, TargetSoftware targetSoftware, string hostSpecificSettings)
        {
            try
            {
                _logger.LogDebug("Running RemoveTargetSoftwareFromHostsAsync to Cluster: {Name} with hosts: {Hosts}, targetSoftware: {TargetSoftware}", cluster.Name, Utils.GetDtoAsString(hosts), targetSoftware);

                var result = await RunTasksOnRegisteredHosts(cluster, hosts, new List<string> { "UninstallTargetSoftware" },
                    new List<TargetSoftware> { targetSoftware }, new List<string> { hostSpecificSettings });

                if (!result.Success)
                {
                    _logger.LogDebug("Failed to remove {TargetSoftware} from hosts: {Hosts} in Cluster: {Name}. Error: {ErrorSummary}, details: {ErrorDetails}", targetSoftware, Utils.GetDtoAsString(hosts), cluster.Name, result.ErrorSummary, result.StructuredErrors.ToLogString());
                    return ServiceResponse<ClusterTaskOutputDto>.Fail(result.StatusCode, result.ErrorSummary, result.StructuredErrors);
                }
                else
                {
                    _logger.LogDebug("Successfully removed {TargetSoftware} from hosts: {Hosts} in Cluster: {Name}. Output: {Output}", targetSoftware, Utils.GetDtoAsString(hosts), cluster.Name, Utils.GetDtoAsString(result.Data));
                    return ServiceResponse<ClusterTaskOutputDto>.Succeed(result.Data);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in RemoveTargetSoftwareFromHostsAsync: {Message}", ex.Message);
                _logger.LogDebug(ex.ToString());
                return ServiceResponse<ClusterTaskOutputDto>.Fail(ResponseStatus.BackendError, "Unexpected error encountered while removing " + targetSoftware.Name + " from hosts.");
            }
        }

        /// <summary>
        /// One telemetry report goes out per distinct failed task name, not per host or per error.
        /// Example: hosts "a" and "A" both failing "Install", and host "b" failing "Install" and
        /// "Start", give two reports. "Install" has hosts_affected=2, because host names are
        /// compared ignoring case, and "Start" has hosts_affected=1.
        /// </summary>
        private void ReportPlaybookFailuresToTelemetry(ICollection<StructuredErrorDetail>? structuredErrors, string playbookName)
        {
            try
            {
                // Null or empty input returns before any work. Any other failure, including one in
                // the reporter, is caught below and logged only at debug, so reporting never
                // changes the outcome of the playbook call.
                if (structuredErrors is null || structuredErrors.Count == 0)
                    return;

                // Hosts with null TaskErrors add nothing, and task errors that are null or have a
                // blank task name are dropped. Grouping by task name is case-sensitive, so
                // "Install" and "install" are reported separately.
                var failedTasks = structuredErrors
                    .SelectMany(hostError => (hostError.TaskErrors ?? new List<TaskError>())
                        .Select(taskError => new { Host = hostError.Host, TaskError = taskError }))
                    .Where(entry => !string.IsNullOrWhiteSpace(entry.TaskError?.Task))
                    .GroupBy(entry => entry.TaskError!.Task, StringComparer.Ordinal);

                foreach (var taskGroup in failedTasks)
                {
                    var hostsAffected = taskGroup
                        .Select(entry => entry.Host)
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .Count();

                    var taskNames = taskGroup.Key;
                    // Only the group's first message is sent, in the order the structured errors
                    // arrived. Other hosts' messages for the same task are left out.
                    var errorMessage = taskGroup.First().TaskError?.Message;
                    var tailText = $"playbook={playbookName}; hosts_affected={hostsAffected}; {errorMessage}";
                    // The secrets of the operation under way are passed along so they can be masked in the report.
                    _telemetryFailureReporter.Report("ansible", taskNames, tailText, null, null, transientOperationSecrets);
                }
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Could not report playbook failures to telemetry: {Msg}", ex.Message);
            }
        }

        /// <summary>
        /// The property is read from host.Facts by reflection. A value that is not an
        /// ICollection&lt;string&gt; yields null, which GetMatchingVersions treats as no versions
        /// at all.
        /// </summary>
        private static ICollection<string>? GetAvailableVersions(ClusterHostStatus host, System.Reflection.PropertyInfo availableVersionsProperty)
            => availableVersionsProperty.GetValue(host.Facts) as ICollection<string>;

        /// <summary>
        /// Keeps values that start with the prefix plus a dot and parse as System.Version, newest
        /// first by numeric comparison. Example: prefix "1.2" with ["1.2.3", "1.2.10", "1.20.1",
        /// "1.2.x"] gives [1.2.10, 1.2.3]. "1.20.1" lacks "1.2." and "1.2.x" does not parse, and a
        /// suffix such as "-beta" also fails to parse.
        /// </summary>
        private static List<Version> GetMatchingVersions(ICollection<string>? availableVersions, string versionPrefix)
        {
            return (availableVersions ?? Array.Empty<string>())
                .Where(v => v.StartsWith(versionPrefix + ".") && Version.TryParse(v, out _))
                .Select(v => new Version(v))
                .OrderByDescending(v => v)
                .ToList();
        }

        /// <summary>
        /// The outcome is all-or-nothing. If any host lacks a matching version, no overrides are
        /// returned, and the call fails with BadRequest listing every such host.
        /// </summary>
        private ServiceResponse<Dictionary<string, string>> ResolvePerHostVersionsInMixedVersionsMode(
            string tsName,
            string versionPrefix,
            System.Reflection.PropertyInfo availableVersionsProperty,
            List<ClusterHostStatus> hosts)
        {
            // Collect all hosts that have no matching version - this is a hard failure
            var hostsWithNoMatch = hosts
                .Where(host => GetMatchingVersions(GetAvailableVersions(host, availableVersionsProperty), versionPrefix).Count == 0)
                .ToList();

            // This early return is what guarantees First() below never throws, since every
            // remaining host has at least one match.
            if (hostsWithNoMatch.Count > 0)
            {
                return BuildNoMatchingVersionFailure(tsName, versionPrefix, availableVersionsProperty, hostsWithNoMatch);
            }

            // Build per-host overrides: each host gets its own highest matching version
            var perHostOverrides = new Dictionary<string, string>();
            foreach (var host in hosts)
            {
                var matchingForHost = GetMatchingVersions(GetAvailableVersions(host, availableVersionsProperty), versionPrefix);
                var highestForHost = matchingForHost.First().ToString();
                // Overrides are keyed by FQDN with the default case-sensitive comparer. When two
                // hosts share an FQDN, the later host's version wins.
                perHostOverrides[host.FQDN] = highestForHost;
            }

            _logger.LogDebug("Mixed-versions mode: per-host overrides for {TargetSoftware}: {Overrides}",
                tsName, string.Join(", ", perHostOverrides.Select(kv => kv.Key + "=" + kv.Value)));

            return ServiceResponse<Dictionary<string, string>>.Succeed(perHostOverrides);
        }

        private ServiceResponse<Dictionary<string, string>> BuildNoMatchingVersionFailure(
            string tsName, string versionPrefix, System.Reflection.PropertyInfo availableVersionsProperty,
            List<ClusterHostStatus> hostsWithNoMatch)
        {
            // Build unified per-host failure details
            var perHostFailures = hostsWithNoMatch
                .Select(host =>
                {
                    // The versions are read again here, so each message shows that host's full
                    // available list, and a null list prints as [].
                    var available = GetAvailableVersions(host, availableVersionsProperty);
                    return new StructuredErrorDetail
                    {
                        Host = host.FQDN,
                        TaskErrors = new List<TaskError>
                        {
                            new TaskError
                            {
                                Task = "Check Available " + tsName + " Versions",
                                Message = $"No {tsName} versions matching '{versionPrefix}.*' found on this host. " +
                                          $"Available {tsName} versions: [{string.Join(", ", available ?? Array.Empty<string>())}]"
                            }
                        }
                    };
                })
                .ToList();

            var errorDescription = $"No {tsName} version matching prefix '{versionPrefix}.*' " +
                                   $"is available on one or more hosts.";

            // Also log the summary since per-host details come back in the response
            _logger.LogDebug(errorDescription);
            _logger.LogDebug("Hosts with no matching {TargetSoftware} versions: {Hosts}",
                tsName, string.Join(", ", hostsWithNoMatch.Select(h => h.FQDN)));

            // Every host without a match appears in the returned details, not just the first one
            // found.
            return ServiceResponse<Dictionary<string, string>>.Fail(
                ResponseStatus.BadRequest,
                errorDescription,
                perHostFailures);
        }

        // The SSH arguments the ansible process is run with. When a run folder is given, the
        // connections are multiplexed in it; when none is given, every connection runs its own ssh.
        internal static string RunSshArgs(string? runSshControlDirectory)
            => runSshControlDirectory is not null
                ? $"{ReusingSshArgs} -o ControlPath={runSshControlDirectory}/{SshControlSocketName}"
                : NonReusingSshArgs;
    }
    
}
