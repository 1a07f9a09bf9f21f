/*
 * Runs the ansible-playbook command-line tool against a comma-separated list of host names and
 * turns its JSON output into a per-host success or failure result. Each public operation stages
 * tags, connection settings, key/value extra vars and JSON extra vars into instance fields, writes
 * any SSH keys or passwords to owner-only temporary files, and then calls ExecuteAsync. A finally
 * block then deletes those files through CleanupTemporarySshKeysAsync. ExecuteAsync builds the
 * command line from the staged fields through CreateCommandLineToolArguments, which empties them,
 * so each operation's staging must come right before its own run. Calls on one instance must not
 * overlap, because the staged arguments and temporary file paths live in shared fields.
 */
using System.Diagnostics;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using BrameRix.Dtos.AnsibleDtos;
using BrameRix.Dtos.ClusterDtos;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using BrameRix.Helpers;
using BrameRix.Dtos.HostDtos;
using BrameRix.Services.Interfaces;
using Microsoft.Extensions.Options;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace BrameRix.Services;

/// <summary>
/// Holds per-run state in fields, so one instance serves one playbook run at a time; every public
/// method ends with a cleanup that resets the temporary key paths.
/// </summary>
public class AnsiblePlaybookService : IAnsiblePlaybookService
{
    /// <summary>
    /// Used only to decrypt the cluster's stored private key before running tasks on hosts that are
    /// already registered.
    /// </summary>
    private readonly IEncryptionService _encryptionService;
    /// <summary>
    /// Supplies the ansible-playbook binary path, the playbook path and the callback API URL passed
    /// to every run.
    /// </summary>
    private readonly AppConfig _appConfig;
    private readonly ILogger<AnsiblePlaybookService> _logger;

    /// <summary>
    /// Path of the temporary file holding either the user-supplied private key or the JSON file
    /// with the SSH password, whichever SetupAnsibleConnectionSettingsForUnRegisteredHosts wrote;
    /// cleanup deletes it and sets it back to null.
    /// </summary>
    private string userProvidedPrivateKeyFilePath;
    /// <summary>
    /// Path of the temporary public cluster key file; set by
    /// SetupTemporarySshKeysFilesForAnsibleAsync and cleared by cleanup after deletion.
    /// </summary>
    private string? publicSshKeyPath;
    /// <summary>
    /// Path of the temporary private key file: the cluster private key during setup and trust
    /// reset, or the decrypted stored key in RunTasksOnRegisteredHosts; cleanup deletes it in both
    /// cases.
    /// </summary>
    private string? privateSshKeyPath;

    /// <summary>
    /// Maps a command-line flag to its value; a null value makes the flag appear alone, and setting
    /// a flag again replaces its earlier value because keys are unique.
    /// </summary>
    private Dictionary<string, string> ToolOptions = new Dictionary<string, string>();
    /// <summary>
    /// Each entry becomes its own --extra-vars "key=value" argument; like ToolOptions, a repeated
    /// key keeps only the last value.
    /// </summary>
    private Dictionary<string, string> ToolExtraVars = new Dictionary<string, string>();
    /// <summary>
    /// A list, not a dictionary, so every JSON string added is passed as a separate --extra-vars
    /// argument in the order it was added, duplicates included.
    /// </summary>
    private List<string?> ToolJsonExtraVars = new List<string?>();
    /// <summary>
    /// Filled once in the constructor and never cleared, so these variables are applied to every
    /// process this instance starts.
    /// </summary>
    private Dictionary<string, string> EnvironmentVariables = new Dictionary<string, string>();

    public AnsiblePlaybookService(
        IEncryptionService encryptionService,
        IOptions<AppConfig> options, ILogger<AnsiblePlaybookService> logger)
    {
        _encryptionService = encryptionService;
        _appConfig = options.Value;
        _logger = logger;
        // The JSON stdout callback is required, because ExecuteAsync deserializes standard output
        // as one JSON document; host key checking is disabled so first connections to new hosts do
        // not stop at an unknown-host prompt.
        EnvironmentVariables.Add("ANSIBLE_STDOUT_CALLBACK", "json");
        EnvironmentVariables.Add("ANSIBLE_HOST_KEY_CHECKING", "False");
        EnvironmentVariables.Add("ANSIBLE_DEPRECATION_WARNINGS", "False");
    }


    /// <summary>
    /// Runs one playbook with whatever options and extra vars were staged before the call;
    /// hostsFQDNs is the trailing-comma list such as "h1,h2," which ansible-playbook reads as an
    /// inline host list instead of an inventory file path. Returns failure if the binary is
    /// missing, the process reports errors, the output cannot be parsed, or any host failed.
    /// </summary>
    private async Task<ServiceResponse<ClusterTaskOutputDto>> ExecuteAsync(string hostsFQDNs, string playbookName)
    {
        try
        {
            _logger.LogDebug("Running ExecuteAsync with hostsFQDNs: {FQDNS} , playbookName: {Name}", hostsFQDNs,
                playbookName);

            // Set on every run; SetToolOption replaces any earlier value, so the connection type
            // and inventory always match this call.
            SetToolOption("-c", "ssh"); // default is ssh 
            SetToolOption("-i", hostsFQDNs); //inventory

            //getting ansible-playbook binary path from appconfig first, if it does not exist then get it from utils
            string? ansiblePlaybookBinaryPath = null;
            // A configured path takes priority; only a blank setting falls back to looking the
            // command up through Utils.GetCommandPath.
            if (string.IsNullOrWhiteSpace(_appConfig.AdvancedSettings.AnsiblePlaybookBinaryPath))
                ansiblePlaybookBinaryPath = Utils.GetCommandPath("ansible-playbook");
            else
                ansiblePlaybookBinaryPath = _appConfig.AdvancedSettings.AnsiblePlaybookBinaryPath;

            //if the path is empty or null or file does not exist, return error
            if (string.IsNullOrWhiteSpace(ansiblePlaybookBinaryPath) || !File.Exists(ansiblePlaybookBinaryPath))
            {
                // The message shows the configured value or "not configured" so the log tells
                // whether the setting or the lookup was used.
                string ansibleBinaryPathError =
                    $"Failed to locate ansible-playbook binary. Checked configured path: {_appConfig.AdvancedSettings.AnsiblePlaybookBinaryPath ?? "not configured"}" +
                    " and common locations: /usr/bin/ansible-playbook, /usr/local/bin/ansible-playbook and /opt/bin/ansible-playbook. " +
                    "Please ensure ansible-core is installed on the system or configure the correct path in your settings, for help, please contact support@vendor.example";
                _logger.LogError(ansibleBinaryPathError);
                return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BackendError,
                    ansibleBinaryPathError);
            }

            // The staged options and extra vars come first, and the quoted playbook path last;
            // building Arguments here empties the staged collections even if the run later fails.
            var startInfo = new ProcessStartInfo
            {
                FileName = ansiblePlaybookBinaryPath,
                Arguments = $"{CreateCommandLineToolArguments()} {QuoteArgument(playbookName)}",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            // Copies the fixed Ansible variables into the child process environment on top of the
            // inherited ones.
            if (EnvironmentVariables.Count > 0) SetToolEnviromentVariables(startInfo);

            // hide sensitive data in logs
            var loggedCommand = Regex.Replace(startInfo.Arguments, @"ansible_ssh_pass=[^""\\]*(?:\\.[^""\\]*)*",
                "ansible_ssh_pass=[omitted for security reasons]");

            // Same masking for the become password, applied to the already masked string so both
            // values are hidden in one log line.
            loggedCommand = Regex.Replace(loggedCommand,
                @"ansible_become_password=[^""\\]*(?:\\.[^""\\]*)*",
                "ansible_become_password=[omitted for security reasons]");

            _logger.LogDebug("Ansible Command: {Path} {Args}", ansiblePlaybookBinaryPath, loggedCommand);

            // The using block disposes the process handle on every return path inside it.
            using (var process = new Process { StartInfo = startInfo })
            {
                process.Start();

                // Both streams are read at the same time before waiting for exit; reading one
                // after the other could stall if the child fills the unread pipe's buffer and
                // blocks.
                var stdOutTask = process.StandardOutput.ReadToEndAsync();
                var stdErrTask = process.StandardError.ReadToEndAsync();
                string ansibleOutput = await stdOutTask;
                string ansibleErrOutput = await stdErrTask;

                // Waiting after both reads finish ensures ExitCode is available for the checks
                // below.
                await process.WaitForExitAsync();

                _logger.LogDebug("Ansible stdOut output: {Output}", ansibleOutput);
                _logger.LogDebug("Ansible stdErr output: {Output}", ansibleErrOutput);
                _logger.LogDebug("Ansible process.ExitCode: {Code}", process.ExitCode);

                // A nonzero exit with empty stderr is not treated as an error here, because
                // per-host failures are judged from the parsed stats; for example exit code 2 with
                // empty stderr and JSON on stdout still goes on to parsing. Empty stdout always
                // fails, since there is nothing to parse.
                if ((process.ExitCode != 0 && !string.IsNullOrWhiteSpace(ansibleErrOutput)) ||
                    string.IsNullOrWhiteSpace(ansibleOutput))
                {
                    _logger.LogError("Error while executing ansible task, Msg: {Msg}", ansibleErrOutput);
                    return new ServiceResponse<ClusterTaskOutputDto>(false,
                        ResponseStatus.BackendError, ansibleErrOutput);
                }

                // Declared outside the try so the parsed result stays usable after the catch
                // block.
                AnsiblePlaybookOutputDto? ansiblePlaybookOutput;

                try
                {
                    _logger.LogDebug("Parsing Ansible Output.");
                    // ParseAnsiblePlaybookOutputAsync catches its own errors and returns null, so
                    // parse problems usually reach the null check below rather than this catch.
                    ansiblePlaybookOutput = await ParseAnsiblePlaybookOutputAsync(ansibleOutput);
                }
                catch (Exception e)
                {
                    _logger.LogError(e,
                        "Error while Parsing Ansible Output: {Message}, innerException: {InnerException}, Ansible Json Output: {Json}",
                        e.Message, e.InnerException, ansibleOutput);

                    return new ServiceResponse<ClusterTaskOutputDto>(false,
                        ResponseStatus.BackendError, "Unexpected error encountered while parsing command output.");
                }

                // Covers both invalid JSON and an empty document.
                if (ansiblePlaybookOutput == null)
                {
                    _logger.LogError("Ansible command returned null output.");
                    return new ServiceResponse<ClusterTaskOutputDto>(false,
                        ResponseStatus.BackendError, "error, command returned null output.");
                }

                // Starts with an empty list so a run with no host stats yields zero entries
                // instead of null.
                ClusterTaskOutputDto answer = new ClusterTaskOutputDto
                {
                    HostsStatus = new List<ClusterHostStatus>()
                };

                _logger.LogDebug("Start Crafting result object.");

                // Each host in the play recap becomes exactly one ClusterHostStatus, keyed by the
                // host name Ansible reported.
                foreach (KeyValuePair<string, SingleHostStat> stat in ansiblePlaybookOutput?.HostsStats)
                {
                    _logger.LogDebug("Working on Host {Key}", stat.Key);
                    ClusterHostStatus clusterHost = new ClusterHostStatus
                    {
                        FQDN = stat.Key
                    };

                    // Any failed task or unreachable connection marks the host as failed, even
                    // when other tasks on it succeeded.
                    if (stat.Value.Failures > 0 || stat.Value.Unreachable > 0)
                    {
                        clusterHost.Success = false;

                        _logger.LogDebug("Host {Key} Failed, Failures: {Failures}, Unreachable: {Unreachable}",
                            stat.Key, stat.Value.Failures, stat.Value.Unreachable);

                        // Failure details come only from the first play in the output, looked up
                        // by the same host name used in the stats.
                        var failedHosts = ansiblePlaybookOutput?.Plays?.First()?.GetFailedHosts();

                        var failedHost = failedHosts[stat.Key];

                        // Each entry pairs a task name with its error message; every message is
                        // appended to the host's Description, with no separator between them.
                        foreach ((string? TaskName, string? Msg) failInfo in failedHost)
                        {
                            _logger.LogDebug("Host {Key} task: \"{TaskName}\" failed with message: \"{Msg}\"", stat.Key,
                                failInfo.TaskName, failInfo.Msg);

                            // Entries without a message add nothing. A blank task name or one
                            // ending in " : fail" adds the bare message; otherwise the message is
                            // wrapped, for example task "Install packages" with message "timeout"
                            // adds task: "Install packages" failed with message: "timeout".
                            if (!string.IsNullOrWhiteSpace(failInfo.Msg))
                                if (string.IsNullOrWhiteSpace(failInfo.TaskName) ||
                                    failInfo.TaskName.EndsWith(" : fail"))
                                    clusterHost.Description += $"{failInfo.Msg}";
                                else
                                    clusterHost.Description +=
                                        $"task: \"{failInfo.TaskName}\" failed with message: \"{failInfo.Msg}\"";
                        }
                    }
                    else if (stat.Value.Ok > 0 && stat.Value.Unreachable == 0 && stat.Value.Failures == 0)
                    {
                        _logger.LogDebug("Host {Key} Had no failures.", stat.Key);
                        // Facts are collected only for successful hosts, which is what the upgrade
                        // flow reads its available versions from.
                        clusterHost.Facts = ansiblePlaybookOutput?.GetHostFacts(stat.Key);
                        clusterHost.Success = true;
                    }
                    else
                    {
                        //unexpected behavior here, host is not Unreachable or Failed nor successfully managed
                        _logger.LogWarning("Host {Key} state Unknown, we marked it as failed.", stat.Key);
                        clusterHost.Success = false;
                        clusterHost.Description = "Unknown state.";
                    }

                    // Every host is added whatever its branch, so HostsStatus mirrors the stats
                    // one to one.
                    answer.HostsStatus.Add(clusterHost);
                }

                _logger.LogDebug("Finished Crafting result object.");
                // A single failed host makes the whole response unsuccessful, but answer is still
                // returned as Data so callers can show each host's result.
                if (answer.GetFailedHosts().Count > 0)
                {
                    _logger.LogDebug("Number of Failed Hosts: {Count}.", answer.GetFailedHosts().Count);
                    // The description lists every failed host, for example "Host: h1 had the
                    // following error: timeout, Host: h2 had the following error: Unknown state.".
                    return new ServiceResponse<ClusterTaskOutputDto>(
                        false,
                        ResponseStatus.BackendError,
                        string.Join(", ", answer.GetFailedHosts().Select(h =>
                            $"Host: {h.FQDN} had the following error: {h.Description}")),
                        answer);
                }

                // No host stats at all but text on stderr means Ansible ran without reporting
                // hosts, which is treated as an error and the stderr text is returned.
                if (answer.HostsStatus.Count == 0 && !string.IsNullOrWhiteSpace(ansibleErrOutput))
                {
                    _logger.LogError(
                        "There was an unexpected error while executing ansible playbook, please report this to support@vendor.example, Description: {Description}",
                        ansibleErrOutput);
                    return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BackendError,
                        $"There was an unexpected error while executing ansible playbook, please report this to support@vendor.example, Description: {ansibleErrOutput}");
                }

                _logger.LogDebug("Exiting ExecuteAsync with hostsFQDNs: {FQDNs} , playbookName: {Name}", hostsFQDNs,
                    playbookName);
                // Reached only when every reported host succeeded, or when there were no hosts and
                // no stderr.
                return new ServiceResponse<ClusterTaskOutputDto>(true, ResponseStatus.Ok, answer);
            }
        }
        catch (Exception e)
        {
            // Anything thrown above, including process start failures, becomes a BackendError
            // carrying the exception message; the full exception goes only to the debug log.
            _logger.LogError("Error in ExecuteAsync: {Msg}", e.Message);
            _logger.LogDebug(e.ToString());
            return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BackendError,
                "Unexpected error encountered while executing task, message: " + e.Message);
        }
    }

    /// <summary>
    /// Serializes the staged state into one argument string in a fixed order: options, then
    /// key=value extra vars, then JSON extra vars. With -c ssh, -i "h1," and ansible_port 22 it
    /// yields -c "ssh" -i "h1," followed by two spaces and --extra-vars "ansible_port=22"; the
    /// extra whitespace is harmless because runs of spaces only separate arguments.
    /// </summary>
    private string CreateCommandLineToolArguments()
    {
        string collectedArgs = "";

        foreach (var key in ToolOptions.Keys)
        {
            // A null value emits the flag alone with no argument after it.
            if (ToolOptions[key] == null)
                collectedArgs = $"{collectedArgs}{key}";
            else
                collectedArgs = $"{collectedArgs}{key} {QuoteArgument(ToolOptions[key])}";

            // A trailing space after every option keeps the next one separate.
            collectedArgs = $"{collectedArgs} ";
        }

        //clearing options
        ToolOptions.Clear();

        // Each pair is quoted as one argument so spaces or quotes inside the value cannot split
        // it.
        foreach (var key in ToolExtraVars.Keys)
            collectedArgs = $"{collectedArgs} --extra-vars {QuoteArgument($"{key}={ToolExtraVars[key]}")}";

        //clearing extra vars    
        ToolExtraVars.Clear();

        // A null entry is quoted as an empty argument "", because QuoteArgument treats null as
        // empty.
        foreach (var jsonString in ToolJsonExtraVars!)
            collectedArgs = $"{collectedArgs} --extra-vars {QuoteArgument(jsonString)}";

        //clearing JsonExtraVars 
        ToolJsonExtraVars.Clear();

        return collectedArgs;
    }

    /// <summary>
    /// Wraps a value in double quotes so that the process argument parser gives back the exact
    /// original text: backslashes stay literal unless they come before a quote. For a backslash
    /// followed by a quote the output is three backslashes and the quote; a trailing run like dir\
    /// becomes "dir\\". Null or empty input gives "".
    /// </summary>
    private static string QuoteArgument(string? argument)
    {
        var sb = new StringBuilder("\"");
        // Backslashes are counted instead of copied, because how many to write depends on the
        // character that follows them.
        int backslashes = 0;
        foreach (var c in argument ?? string.Empty)
        {
            if (c == '\\')
            {
                backslashes++;
                continue;
            }

            // Before a quote, the run is doubled and one more backslash escapes the quote itself
            // (1 becomes 3); before any other character the run is written unchanged.
            sb.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes);
            backslashes = 0;
            sb.Append(c);
        }

        // Backslashes at the very end come just before the closing quote, so they are doubled to
        // stop the last one from escaping it.
        sb.Append('\\', backslashes * 2);
        sb.Append('"');
        return sb.ToString();
    }

    /// <summary>
    /// Replaces an existing value instead of adding a second entry, so each flag appears at most
    /// once on the command line.
    /// </summary>
    private void SetToolOption(string key, string? value = null)
    {
        if (ToolOptions.ContainsKey(key))
        {
            ToolOptions[key] = value;
            return;
        }

        ToolOptions.Add(key, value);
    }

    /// <summary>
    /// Same replace-or-add rule as SetToolOption; a repeated key such as ansible_port keeps only
    /// the last value.
    /// </summary>
    private void SetToolExtraVars(string key, string? value = null)
    {
        if (ToolExtraVars.ContainsKey(key))
        {
            ToolExtraVars[key] = value!;
            return;
        }

        ToolExtraVars.Add(key, value!);
    }

    /// <summary>
    /// No deduplication: adding the same JSON twice passes it twice.
    /// </summary>
    private void SetToolJsonExtraVars(string jsonString) => ToolJsonExtraVars.Add(jsonString);

    /// <summary>
    /// The indexer overwrites any inherited variable of the same name; a failure on one key is
    /// logged and the remaining keys are still applied.
    /// </summary>
    private void SetToolEnviromentVariables(ProcessStartInfo startInfo)
    {
        foreach (var key in EnvironmentVariables.Keys)
            try
            {
                startInfo.EnvironmentVariables[key] = EnvironmentVariables[key];
            }
            catch (Exception e)
            {
                _logger.LogError("Error while setting environment variable {Key} with value: {Value}, Message: {Message}",
                    key, EnvironmentVariables[key], e.Message);
                _logger.LogDebug(e.ToString());
            }
    }

    /// <summary>
    /// Returns null for null or empty output and for any deserialization error, so callers only
    /// need a null check; the whole output must be one JSON document.
    /// </summary>
    private async Task<AnsiblePlaybookOutputDto?> ParseAnsiblePlaybookOutputAsync(string? ansibleOutput)
    {
        if (string.IsNullOrEmpty(ansibleOutput))
        {
            _logger.LogDebug("ansibleOutput is null or empty.");
            return null;
        }

        try
        {
            _logger.LogDebug("Start parsing ansibleOutput.");

            // The text is written through a StreamWriter, which encodes it as UTF-8, the encoding
            // the stream-based deserializer expects.
            MemoryStream stream = new MemoryStream();
            StreamWriter writer = new StreamWriter(stream);
            await writer.WriteAsync(ansibleOutput);
            await writer.FlushAsync();
            // The writer leaves the position at the end, so it is rewound or the deserializer
            // would read nothing.
            stream.Position = 0;

            // Throws on malformed JSON, which the catch below turns into a logged null result.
            var parsedOutput = await JsonSerializer.DeserializeAsync<AnsiblePlaybookOutputDto>(stream);
            _logger.LogDebug("Finished parsing ansibleOutput.");
            return parsedOutput;
        }
        catch (Exception e)
        {
            _logger.LogError("Error while parsing ansible json output, Message: {Msg}", e.Message);
            _logger.LogDebug("Ansible Json Output: {Json}, StackTrace: {Trace}", ansibleOutput, e.StackTrace);
            return null;
        }
    }

    /// <summary>
    /// Validates and sets up hosts that are not yet managed. With ValidateOnly only the validation
    /// tags run and no cluster key files are written; otherwise SSH trust and installation run with
    /// the cluster key pair written to temporary files. Staging order is tags, connection settings,
    /// cluster keys, target software JSON, settings JSON and API URL, then one playbook run.
    /// </summary>
    public async Task<ServiceResponse<ClusterTaskOutputDto>> SetupNewClusterAsync(NewClusterInputDto input,
        bool ValidateOnly, string targetSoftwareSettings, string? publicSshKeyContent, string? privateSshKeyContent)
    {
        try
        {
            _logger.LogDebug(
                "Running SetupNewClusterAsync with input: {Input} ,ValidateOnly: {ValidateOnly} ,targetSoftwareSettings: {Settings}",
                Utils.GetDtoAsString(input, 500), ValidateOnly, targetSoftwareSettings);

            // A null input is rejected before any staging, so nothing needs cleaning up on this
            // path.
            if (input == null)
            {
                _logger.LogWarning("Input parameter is empty");
                return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BadRequest,
                    "Input parameter is empty.");
            }

            // Only null is rejected; the string is passed to Ansible unchanged as a JSON extra
            // var.
            if (targetSoftwareSettings == null)
            {
                _logger.LogDebug("targetSoftwareSettings parameter is empty");
                return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BadRequest,
                    "targetSoftwareSettings parameter is empty.");
            }

            // Both key contents are required even when ValidateOnly is set, although validation
            // never writes them to disk.
            if (string.IsNullOrWhiteSpace(publicSshKeyContent))
            {
                _logger.LogError("Public SSH Key content is empty.");
                return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BadRequest,
                    "Public SSH Key content is empty.");
            }

            if (string.IsNullOrWhiteSpace(privateSshKeyContent))
            {
                _logger.LogError("Private SSH Key content is empty.");
                return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BadRequest,
                    "Private SSH Key content is empty.");
            }

            // Builds the inline inventory with a comma after every name, for example hosts h1 and
            // h2 give "h1,h2,".
            StringBuilder sb = new StringBuilder();
            foreach (var host in input.Hosts)
                sb.Append(host.FQDN).Append(',');

            string hostsFQDNs = sb.ToString();

            // The tag value is one comma-separated argument, so Ansible runs only the tasks
            // carrying those tags.
            if (ValidateOnly)
            {
                _logger.LogDebug("We are only validating this new cluster.");
                SetToolOption("--tags", "validateHosts, validateTargetSoftwareRequirements");
            }
            else
            {
                _logger.LogDebug("We are doing the actual setup on this new cluster.");
                SetToolOption("--tags", "setupSSHTrust, install");
            }

            _logger.LogDebug("Setting ansible ssh connection settings.");
            // Stages the login user, port and either the private key file or the password file;
            // those temporary files are removed by the finally block.
            bool success = await SetupAnsibleConnectionSettingsForUnRegisteredHosts(
                input.SSHUserAccount,
                input.SSHPassword,
                input.SSHPrivateKey,
                input.SSHPort);

            // Returns before the playbook runs; the finally block still deletes any file written
            // so far.
            if (!success)
            {
                _logger.LogError("Error while setting up ansible connection settings.");
                return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BackendError,
                    "Error while setting up ansible connection settings.");
            }

            // Trust setup needs the cluster key pair on disk, so the files are written only for a
            // real setup.
            if (!ValidateOnly)
            {
                _logger.LogDebug("setting up temporary SSH keys for Ansible.");
                bool keysSuccess = await SetupTemporarySshKeysFilesForAnsibleAsync(
                    publicSshKeyContent,
                    privateSshKeyContent);

                if (!keysSuccess)
                {
                    _logger.LogError("Error while setting up temporary SSH keys for Ansible.");
                    return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BackendError,
                        "Error while setting up temporary SSH keys for Ansible.");
                }
            }

            // Wraps the list under a single targetSoftwares key, so Ansible receives it as a
            // variable with that name.
            var targetSoftwares = new Dictionary<string, ICollection<TargetSoftware>>();
            targetSoftwares["targetSoftwares"] = input.TargetSoftwares;

            try
            {
                var jsonString = JsonSerializer.Serialize(targetSoftwares);
                _logger.LogDebug("setting target softwares names & version: {Value}", jsonString);
                SetToolJsonExtraVars(jsonString);
            }
            catch (Exception e)
            {
                _logger.LogError("Failed to Serialize targetSoftwares: {Msg}", e.Message);
                _logger.LogDebug(e.ToString());
                return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BackendError,
                    "Unexpected error encountered while serializing targetSoftwares.");
            }

            _logger.LogDebug("setting target softwares configuration options: {Value}", targetSoftwareSettings);
            // Passed unchanged as its own --extra-vars argument after the target software JSON.
            SetToolJsonExtraVars(targetSoftwareSettings);

            //provide the callback URL
            string ApiURL = _appConfig.GetApiUrl();
            _logger.LogDebug("setting API URL: {Url}", ApiURL);
            SetToolExtraVars("ApiURL", ApiURL);

            //run the playbook 
            _logger.LogDebug("Executing Playbook: {AnsiblePlaybooksPath} against hosts: {List}",
                _appConfig.AdvancedSettings.AnsiblePlaybooksPath, hostsFQDNs);

            ServiceResponse<ClusterTaskOutputDto> answer = await ExecuteAsync(
                hostsFQDNs,
                _appConfig.AdvancedSettings.AnsiblePlaybooksPath);

            //we need to check the value of the Success Variable
            //if it was set to false, there must have been a problem while executing the command
            if (!answer.Success || answer.StatusCode != ResponseStatus.Ok ||
                answer.Data?.GetFailedHosts().Count > 0)
            {
                _logger.LogDebug("error while executing task, Description: {Description}", answer.Description);
                return new ServiceResponse<ClusterTaskOutputDto>(false, answer.StatusCode, answer.Description,
                    answer.Data);
            }

            _logger.LogDebug("Exiting SetupNewClusterAsync successfully.");
            return new ServiceResponse<ClusterTaskOutputDto>(true, ResponseStatus.Ok, answer.Data);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error in SetupNewClusterAsync: {Message}", e.Message);
            _logger.LogDebug(e.ToString());
            return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BackendError,
                "Unexpected error encountered while setting up new cluster.");
        }
        finally
        {
            // Runs on every exit, including early returns and exceptions; with no files recorded
            // it does nothing.
            await CleanupTemporarySshKeysAsync();
        }
    }

    /// <summary>
    /// Same flow as SetupNewClusterAsync for hosts joining an existing cluster, except that the
    /// login user, port and target software list come from the cluster, while the password or
    /// private key comes from the input.
    /// </summary>
    public async Task<ServiceResponse<ClusterTaskOutputDto>> AddNewHostsToCluster(Cluster cluster,
        AddNewHostsToClusterDto input, string targetSoftwareSettings, bool ValidateOnly, string? publicSshKeyContent,
        string? privateSshKeyContent)
    {
        try
        {
            _logger.LogDebug(
                "Running AddNewHostsToCluster to Cluster: {Name} with input: {Input} ,ValidateOnly: {ValidateOnly} ,targetSoftwareSettings: {TargetSoftwareSettings}",
                cluster.Name,
                Utils.GetDtoAsString(input, 500), ValidateOnly, targetSoftwareSettings);

            // An empty host list is rejected before any staging.
            if (input?.Hosts.Count == 0)
            {
                _logger.LogError("No hosts to act on.");
                return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BadRequest,
                    "No hosts to act on");
            }

            if (string.IsNullOrWhiteSpace(publicSshKeyContent))
            {
                _logger.LogError("Public SSH Key content is empty.");
                return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BadRequest,
                    "Public SSH Key content is empty.");
            }

            if (string.IsNullOrWhiteSpace(privateSshKeyContent))
            {
                _logger.LogError("Private SSH Key content is empty.");
                return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BadRequest,
                    "Private SSH Key content is empty.");
            }

            StringBuilder sb = new StringBuilder();
            // A null input is read as an empty host list here.
            foreach (var host in input?.Hosts ?? new List<HostInputDto>())
                sb.Append(host.FQDN).Append(',');

            string hostsFQDNs = sb.ToString();

            if (ValidateOnly)
            {
                _logger.LogDebug("we are only validating the new hosts");
                SetToolOption("--tags", "validateHosts, validateTargetSoftwareRequirements");
            }
            else
            {
                _logger.LogDebug("we are setting up new hosts");
                SetToolOption("--tags", "setupSSHTrust, install");
            }

            _logger.LogDebug("Setting ansible ssh connection settings.");
            // The cluster's stored account and port are used, because new hosts must accept the
            // same login as the existing ones.
            bool success = await SetupAnsibleConnectionSettingsForUnRegisteredHosts(
                cluster.SSHUserAccount,
                input!.SSHPassword,
                input.SSHPrivateKey,
                cluster.SSHPort);

            if (!success)
            {
                _logger.LogError("Error while setting up ansible connection settings.");
                return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BackendError,
                    "Error while setting up ansible connection settings.");
            }

            if (!ValidateOnly)
            {
                _logger.LogDebug("setting up temporary SSH keys for Ansible.");
                bool keysSuccess = await SetupTemporarySshKeysFilesForAnsibleAsync(
                    publicSshKeyContent,
                    privateSshKeyContent);

                if (!keysSuccess)
                {
                    _logger.LogError("Error while setting up temporary SSH keys for Ansible.");
                    return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BackendError,
                        "Error while setting up temporary SSH keys for Ansible.");
                }
            }

            var targetSoftwares = new Dictionary<string, ICollection<TargetSoftware>>();
            // The cluster's current software list is sent so new hosts are installed with the
            // versions the cluster already runs.
            targetSoftwares["targetSoftwares"] = cluster.TargetSoftwares;

            try
            {
                var jsonString = JsonSerializer.Serialize(targetSoftwares);
                _logger.LogDebug("settings target software: {Value}", jsonString);
                SetToolJsonExtraVars(jsonString);
            }
            catch (Exception e)
            {
                _logger.LogError("Failed to Serialize target softwares, message: : {Message}",
                    e.Message);
                _logger.LogDebug(e.ToString());
                return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BackendError,
                    "Unexpected error encountered while serializing targetSoftwares.");
            }


            _logger.LogDebug("settings target software settings: {Value}", targetSoftwareSettings);
            SetToolJsonExtraVars(targetSoftwareSettings);

            //provide the callback URL
            string ApiURL = _appConfig.GetApiUrl();
            _logger.LogDebug("settings API URL: {Url}", ApiURL);
            SetToolExtraVars("ApiURL", ApiURL);

            ServiceResponse<ClusterTaskOutputDto> answer = await ExecuteAsync(
                hostsFQDNs,
                _appConfig.AdvancedSettings.AnsiblePlaybooksPath);

            //we need to check the value of the Success Variable
            //if it was set to false, there must have been a problem while executing the command
            if (!answer.Success || answer.StatusCode != ResponseStatus.Ok)
            {
                _logger.LogError("Failed adding new hosts to cluster: {Description}", answer.Description);
                return new ServiceResponse<ClusterTaskOutputDto>(false, answer.StatusCode, answer.Description,
                    answer.Data);
            }

            _logger.LogDebug("Exiting AddNewHostsToCluster successfully.");
            return new ServiceResponse<ClusterTaskOutputDto>(true, ResponseStatus.Ok, answer.Data);
        }
        catch (Exception e)
        {
            _logger.LogError("Error in AddNewHostsToCluster: : {Message}", e.Message);
            _logger.LogDebug(e.ToString());
            return new ServiceResponse<ClusterTaskOutputDto>(
                false,
                ResponseStatus.BackendError,
                "Unexpected error encountered while adding hosts to cluster.");
        }
        finally
        {
            // Deletes the temporary key and password files whatever the outcome.
            await CleanupTemporarySshKeysAsync();
        }
    }

    /// <summary>
    /// Re-establishes SSH trust on the given hosts by running only the setupSSHTrust tag, logging
    /// in with the given password or private key and always writing the cluster key pair to
    /// temporary files. No target software or API URL is staged.
    /// </summary>
    public async Task<ServiceResponse<ClusterTaskOutputDto>> ResetSSHTrustAsync(
        List<string> hostsFQDNs,
        string sshUserAccount,
        string? sshPassword,
        string? sshAuthKey,
        int sshPort,
        string? clusterPublicSshKeyContent,
        string? clusterPrivateSshKeyContent)
    {
        try
        {
            _logger.LogDebug(
                "Running ResetSSHTrustAsync with hostsFQDNs: {Hosts} ,sshUserAccount: {SSHUserAccount} ,sshPort: {SSHPort}",
                string.Join(",", hostsFQDNs),
                sshUserAccount, sshPort);

            // Every argument is checked before anything is staged or written to disk, so these
            // early returns leave no files behind.
            if (hostsFQDNs.Count == 0)
            {
                _logger.LogError("No hosts to act on.");
                return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BadRequest,
                    "No hosts to act on");
            }

            if (string.IsNullOrWhiteSpace(sshUserAccount))
            {
                _logger.LogError("SSH User Account is empty.");
                return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BadRequest,
                    "SSH User Account is empty.");
            }

            // At least one login method is required; when both are present the private key wins
            // inside SetupAnsibleConnectionSettingsForUnRegisteredHosts.
            if (string.IsNullOrWhiteSpace(sshPassword) && string.IsNullOrWhiteSpace(sshAuthKey))
            {
                _logger.LogError("SSH Password and SSH Private Key are empty.");
                return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BadRequest,
                    "SSH Password and SSH Private Key are empty.");
            }

            // A port of 0 is treated as not provided.
            if (sshPort == 0)
            {
                _logger.LogError("SSH Port is empty.");
                return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BadRequest,
                    "SSH Port is empty.");
            }

            if (string.IsNullOrWhiteSpace(clusterPublicSshKeyContent))
            {
                _logger.LogError("Public SSH Key content is empty.");
                return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BadRequest,
                    "Public SSH Key content is empty.");
            }

            if (string.IsNullOrWhiteSpace(clusterPrivateSshKeyContent))
            {
                _logger.LogError("Private SSH Key content is empty.");
                return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BadRequest,
                    "Private SSH Key content is empty.");
            }

            StringBuilder sb = new StringBuilder();
            foreach (var host in hostsFQDNs)
                sb.Append(host).Append(',');

            // Produces the same trailing-comma inline inventory, for example "h1,h2,".
            string _hostsFQDNs = sb.ToString();


            SetToolOption("--tags", "setupSSHTrust");

            _logger.LogDebug("Setting ansible ssh connection settings.");
            bool success = await SetupAnsibleConnectionSettingsForUnRegisteredHosts(
                sshUserAccount,
                sshPassword,
                sshAuthKey,
                sshPort);

            if (!success)
            {
                _logger.LogError("Error while setting up ansible connection settings.");
                return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BackendError,
                    "Error while setting up ansible connection settings.");
            }

            _logger.LogDebug("setting up temporary SSH keys for Ansible.");
            // Unlike setup, there is no validation mode here, so the cluster keys are always
            // written.
            bool keysSuccess = await SetupTemporarySshKeysFilesForAnsibleAsync(
                clusterPublicSshKeyContent,
                clusterPrivateSshKeyContent);

            if (!keysSuccess)
            {
                _logger.LogError("Error while setting up temporary SSH keys for Ansible.");
                return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BackendError,
                    "Error while setting up temporary SSH keys for Ansible.");
            }

            _logger.LogDebug("Executing Playbook: {AnsiblePlaybooksPath} against hosts: {List}",
                _appConfig.AdvancedSettings.AnsiblePlaybooksPath, _hostsFQDNs);

            ServiceResponse<ClusterTaskOutputDto> answer = await ExecuteAsync(
                _hostsFQDNs,
                _appConfig.AdvancedSettings.AnsiblePlaybooksPath);


            //we need to check the value of the Success Variable
            //if it was set to false, there must have been a problem while executing the command
            if (!answer.Success || answer.StatusCode != ResponseStatus.Ok ||
                answer.Data?.GetFailedHosts().Count > 0)
            {
                _logger.LogDebug("error while executing task, Description: {Description}", answer.Description);
                return new ServiceResponse<ClusterTaskOutputDto>(false, answer.StatusCode, answer.Description,
                    answer.Data);
            }

            _logger.LogDebug("Exiting SetupNewClusterAsync successfully.");
            return new ServiceResponse<ClusterTaskOutputDto>(true, ResponseStatus.Ok, answer.Data);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error in ResetSSHTrustAsync: {Message}", e.Message);
            _logger.LogDebug(e.ToString());
            return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BackendError,
                $"Unexpected error encountered while resetting SSH trust, description: {e.Message}");
        }
        finally
        {
            // Removes the login key or password file and both cluster key files.
            await CleanupTemporarySshKeysAsync();
        }
    }

    /// <summary>
    /// Runs the given tags on hosts that already trust the cluster key: it logs in with the
    /// cluster's account and its decrypted private key, written to a temporary file. The target
    /// software list defaults to the cluster's own unless one is passed. optionalJsonExtraVars are
    /// added after the software JSON in their given order.
    /// </summary>
    private async Task<ServiceResponse<ClusterTaskOutputDto>> RunTasksOnRegisteredHosts(Cluster cluster,
        List<Host> hosts, List<string> tagsToExecute, ICollection<TargetSoftware>? targetSoftwares = null,
        List<string?>? optionalJsonExtraVars = null)
    {
        try
        {
            _logger.LogDebug(
                "Running RunTasksOnRegisteredHosts to Cluster: {Name} with hosts: {Hosts} , tagsToExecute: {Tags} ,targetSoftwares: {TargetSoftwares}, optionalJsonExtraVars: {OptionalJsonExtraVars}",
                cluster.Name, string.Join(",", hosts.Select(h => h.FQDN)), tagsToExecute, targetSoftwares,
                optionalJsonExtraVars);

            // An empty list returns BadRequest before any file is written.
            if (!hosts.Any())
            {
                _logger.LogError("No hosts to act on");
                return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BadRequest,
                    "No hosts to act on");
            }

            StringBuilder sb = new StringBuilder();
            foreach (var host in hosts)
                sb.Append(host.FQDN).Append(',');

            string hostsFQDNs = sb.ToString();

            StringBuilder sb2 = new StringBuilder();
            // Joins tags with commas, for example ["configure", "start"] gives "configure,start".
            foreach (var tag in tagsToExecute)
            {
                sb2.Append(tag);
                if (!tag.Equals(tagsToExecute.Last())) sb2.Append(',');
            }

            string tags = sb2.ToString();

            _logger.LogDebug("settings tags: {Tags}", tags);
            SetToolOption("--tags", tags);

            _logger.LogDebug("ssh user account used: {SSHUserAccount}", cluster.SSHUserAccount);
            // Registered hosts are reached with the cluster's account rather than one supplied by
            // the caller.
            SetToolOption("-u", cluster.SSHUserAccount);

            _logger.LogDebug("setting up temporary SSH keys for Ansible.");

            //try to decrypt cluster private key
            string? clusterDecryptedPrivateKey = null;
            // A failed decryption stops the run; the message tells the user to reset SSH trust,
            // which rewrites the cluster keys on the hosts.
            try
            {
                clusterDecryptedPrivateKey = _encryptionService.Decrypt(cluster.EncryptedPrivateKey);
            }
            catch (Exception e)
            {
                _logger.LogError(e,
                    "Error while decrypting cluster private key, if this issue persists, please rest the SSH trust in the cluster by running Cluster Actions -> Reset SSH Trust , contact support@vendor.example for help, error details: {Message}",
                    e.Message);
                _logger.LogError(e.ToString());
                return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BackendError,
                    "Error while decrypting cluster private key, if this issue persists, please rest the SSH trust in the cluster by running Cluster Actions -> Reset SSH Trust , contact support@vendor.example for help, error details: " +
                    e.Message);
            }

            //try to write a temporary file for the key
            _logger.LogDebug("Writing private key to temporary file...");
            // Writes the decrypted key to an owner-only temporary file and returns its path in
            // Data.
            var writeResponse = await WriteTemporarySshKeyAsync(
                clusterDecryptedPrivateKey);


            if (!writeResponse.Success)
            {
                _logger.LogError("Error while writing temporary SSH key, description: {Desc}",
                    writeResponse.Description);
                return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BackendError,
                    "Error while writing temporary SSH key, description: " + writeResponse.Description);
            }

            // Storing the path in privateSshKeyPath is what lets the finally block delete the
            // decrypted key file.
            privateSshKeyPath = writeResponse.Data;
            _logger.LogDebug("ssh private key used: {Path}", writeResponse.Data);
            SetToolOption("--private-key", privateSshKeyPath);

            _logger.LogDebug("ssh port used: {SSHPort}", cluster.SSHPort);
            // The port travels as the ansible_port variable, not as a command-line flag.
            SetToolExtraVars("ansible_port", cluster.SSHPort.ToString());

            var targetSoftwares_internal = new Dictionary<string, ICollection<TargetSoftware>>();

            // An explicit list lets start, stop and upgrade act on chosen software or versions
            // instead of the cluster's recorded ones.
            if (targetSoftwares != null)
                targetSoftwares_internal["targetSoftwares"] = targetSoftwares;
            else
                targetSoftwares_internal["targetSoftwares"] = cluster.TargetSoftwares;

            try
            {
                var jsonString = JsonSerializer.Serialize(targetSoftwares_internal);
                _logger.LogDebug("settings target software: {Value}", jsonString);
                SetToolJsonExtraVars(jsonString);
            }
            catch (Exception e)
            {
                _logger.LogError("Failed to Serialize targetSoftwares: {Message}", e.Message);
                _logger.LogDebug(e.ToString());
                return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BackendError,
                    "Unexpected error encountered while serializing targetSoftwares.");
            }

            // Each entry becomes its own JSON --extra-vars argument, after the target software
            // JSON.
            if (optionalJsonExtraVars != null)
                optionalJsonExtraVars.ForEach(extraVar =>
                {
                    _logger.LogDebug("settings extra vars: {Value}", extraVar);
                    SetToolJsonExtraVars(extraVar!);
                });

            //provide the callback URL
            string ApiURL = _appConfig.GetApiUrl();
            _logger.LogDebug("setting API URL: {Url}", ApiURL);
            SetToolExtraVars("ApiURL", ApiURL);

            ServiceResponse<ClusterTaskOutputDto> answer = await ExecuteAsync(
                hostsFQDNs,
                _appConfig.AdvancedSettings.AnsiblePlaybooksPath);

            //we need to check the value of the Success Variable
            //if it was set to false, there must have been a problem while executing the command
            if (!answer.Success || answer.StatusCode != ResponseStatus.Ok)
            {
                _logger.LogError("Failed Executing Task on Hosts: {Description}", answer.Description);
                return new ServiceResponse<ClusterTaskOutputDto>(false, answer.StatusCode, answer.Description,
                    answer.Data);
            }

            _logger.LogDebug("Exiting RunTasksOnRegisteredHosts successfully.");
            return new ServiceResponse<ClusterTaskOutputDto>(true, ResponseStatus.Ok, answer.Data);
        }
        catch (Exception e)
        {
            _logger.LogError("Error in RunTasksOnRegisteredHosts: {Message}", e.Message);
            _logger.LogDebug(e.ToString());
            return new ServiceResponse<ClusterTaskOutputDto>(
                false,
                ResponseStatus.BackendError,
                "Unexpected error encountered while running tasks on registered hosts.");
        }
        finally
        {
            // Deletes the decrypted cluster key file on every exit.
            await CleanupTemporarySshKeysAsync();
        }
    }

    /// <summary>
    /// Runs the uninstall tag with the cluster's software list and passes hostsSpecificSettings as
    /// an extra JSON variable; RunTasksOnRegisteredHosts handles its own errors, so this catch sees
    /// only exceptions thrown outside it.
    /// </summary>
    public async Task<ServiceResponse<ClusterTaskOutputDto>> UninstallHostsFromClusterAsync(Cluster cluster,
        List<Host> hosts,
        string hostsSpecificSettings)
    {
        try
        {
            _logger.LogDebug("Running UninstallHostsFromClusterAsync to Cluster: {Name} with hosts: {Hosts}",
                cluster.Name, Utils.GetDtoAsString(hosts, 500));
            ServiceResponse<ClusterTaskOutputDto> answer = await RunTasksOnRegisteredHosts(cluster, hosts,
                new List<string> { "uninstall" }, null, new List<string?>
                {
                    hostsSpecificSettings
                });
            return answer;
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error in UninstallHostsFromClusterAsync: {Message}", e.Message);
            _logger.LogDebug(e.ToString());
            return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BackendError,
                "Unexpected error encountered while uninstalling hosts from cluster.");
        }
    }

    /// <summary>
    /// Runs only the start tag, for the software passed in instead of the cluster's full list.
    /// </summary>
    public async Task<ServiceResponse<ClusterTaskOutputDto>> StartHostsServicesAsync(Cluster cluster,
        List<Host> hosts, ICollection<TargetSoftware> targetSoftwares)
    {
        try
        {
            _logger.LogDebug(
                "Running StartHostsServicesAsync to Cluster: {Name} with hosts: {Hosts}, targetSoftwares: {TargetSoftwares}",
                cluster.Name, Utils.GetDtoAsString(hosts, 500), targetSoftwares);
            ServiceResponse<ClusterTaskOutputDto> answer =
                await RunTasksOnRegisteredHosts(cluster, hosts, new List<string> { "start" }, targetSoftwares);
            return answer;
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error in StartHostsServicesAsync: {Message}", e.Message);
            _logger.LogDebug(e.ToString());
            return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BackendError,
                "Unexpected error encountered while starting hosts services.");
        }
    }

    /// <summary>
    /// Runs only the stop tag, for the given software.
    /// </summary>
    public async Task<ServiceResponse<ClusterTaskOutputDto>> StopHostsServicesAsync(Cluster cluster,
        List<Host> hosts, ICollection<TargetSoftware> targetSoftwares)
    {
        try
        {
            _logger.LogDebug(
                "Running StopHostsServicesAsync to Cluster: {Name} with hosts: {Hosts}, targetSoftwares: {TargetSoftwares}",
                cluster.Name, Utils.GetDtoAsString(hosts, 500), targetSoftwares);
            ServiceResponse<ClusterTaskOutputDto> answer =
                await RunTasksOnRegisteredHosts(cluster, hosts, new List<string> { "stop" }, targetSoftwares);
            return answer;
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error in StopHostsServicesAsync: {Message}", e.Message);
            _logger.LogDebug(e.ToString());
            return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BackendError,
                "Unexpected error encountered while starting hosts services.");
        }
    }

    /// <summary>
    /// Runs configure and then start in one playbook run ("configure,start"), with the new settings
    /// JSON as an extra variable.
    /// </summary>
    public async Task<ServiceResponse<ClusterTaskOutputDto>> UpdateHostsConfigAsync(Cluster cluster,
        List<Host> hosts, string targetSoftwareSettings)
    {
        try
        {
            _logger.LogDebug(
                "Running UpdateHostsConfigAsync to Cluster: {Name} with hosts: {Hosts}, targetSoftwareSettings: {TargetSoftwareSettings}",
                cluster.Name, Utils.GetDtoAsString(hosts, 500), targetSoftwareSettings);
            ServiceResponse<ClusterTaskOutputDto> answer =
                await RunTasksOnRegisteredHosts(cluster, hosts, new List<string> { "configure", "start" }, null,
                    new List<string?> { targetSoftwareSettings });
            return answer;
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error in UpdateHostsConfigAsync: {Message}", e.Message);
            _logger.LogDebug(e.ToString());
            return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BackendError,
                "Unexpected error encountered while Updating hosts Configurations.");
        }
    }

    /// <summary>
    /// Upgrades in two playbook runs. The first runs validateTargetSoftwareRequirements and
    /// collects each host's available versions as facts. The versions are checked to be uniform and
    /// of the form major.minor.patch. The second run installs using those versions.
    /// </summary>
    public async Task<ServiceResponse<ClusterTaskOutputDto>> UpgradeHostsServicesAsync(Cluster cluster,
        List<Host> hosts,
        ICollection<TargetSoftware> targetSoftwares)
    {
        try
        {
            _logger.LogDebug(
                "Running UpgradeHostsServicesAsync to Cluster: {Name} with hosts: {Hosts}, targetSoftwares: {TargetSoftwares}",
                cluster.Name, Utils.GetDtoAsString(hosts, 500), targetSoftwares);

            // Checked here as well, so an empty list fails before either playbook run.
            if (hosts.Count == 0)
            {
                _logger.LogError("No hosts to act on.");
                return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BadRequest,
                    "No hosts to act on");
            }

            _logger.LogDebug("Validating target software requirements on hosts: {Hosts} ",
                Utils.GetDtoAsString(hosts, 500));
            // This run's per-host facts carry the available version of each software, which the
            // loop below reads.
            ServiceResponse<ClusterTaskOutputDto> validationResult = await RunTasksOnRegisteredHosts(cluster, hosts,
                new List<string> { "validateTargetSoftwareRequirements" }, targetSoftwares);

            // Any failed validation, including a single failed host, stops the upgrade before
            // anything is installed.
            if (!validationResult.Success)
            {
                var str =
                    $"Error while validating target software requirements for {string.Join(",", targetSoftwares.Select(t => t.Name))} Upgrade to Version: {string.Join(" ,", targetSoftwares.Select(t => t.Name + " (" + t.Version + ")"))}: , Error:{validationResult.Description}";
                _logger.LogError(str);
                return new ServiceResponse<ClusterTaskOutputDto>(false, validationResult.StatusCode, str,
                    validationResult.Data);
            }

            //update the new target softwares versions based on the available versions we fetched from the hosts 
            //to do so, first we will deep clone this dictionary 
            ICollection<TargetSoftware>? updatedTargetSoftwares = Utils.DeepClone(targetSoftwares);

            // Each requested software name is handled in turn, and the first problem returns at
            // once.
            foreach (var tsName in targetSoftwares.Select(s => s.Name))
            {
                // Builds the fact property name from the software name, for example "Foo" gives
                // AvailableFooVersion; the lookup ignores case, and an unknown name gives null,
                // which later fails as an invalid version.
                string propertyName = $"Available{tsName}Version";

                PropertyInfo? propertyInfo =
                    typeof(AnsibleHostFacts).GetProperty(propertyName,
                        BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);

                //if the available versions are not uniform across the hosts we should return a failure,
                //because its too risky to proceed with the upgrade and might lead to failures.
                if (!validationResult.Data.AreAvailableTargetSoftwareVersionsUniformInHosts(tsName))
                {
                    var errorInfo =
                        $"Available {tsName} version is not uniform across hosts, details: " + string.Join(", ",
                            validationResult.Data.GetAllHosts()
                                .Select(h => $"Host {h.FQDN} ({propertyInfo?.GetValue(h.Facts) as string})"));
                    _logger.LogError(errorInfo);
                    return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BadRequest,
                        errorInfo, validationResult.Data);
                }

                // Every host reported the same value, so the first host's facts stand for all of
                // them.
                string? availableVersion = propertyInfo?.GetValue(validationResult.Data!.GetAllHosts()[0].Facts!) as string;


                // Requires exactly three dot-separated numbers: "3.7.1" passes and parses to major
                // 3, while "3.7", "3.7.1-rc" or a null value are rejected.
                if (availableVersion == null || !Regex.IsMatch(availableVersion, @"^\d+\.\d+\.\d+$") ||
                    !Version.TryParse(availableVersion, out Version? version))
                {
                    var error = $"Available {tsName} version ({availableVersion}) is not valid.";
                    _logger.LogError(error);
                    return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BadRequest,
                        error, validationResult.Data);
                }

                // Writes both the full version and the major part, so "3.7.1" stores Version
                // "3.7.1" and MajorVersion "3".
                updatedTargetSoftwares.First(t => t.Name == tsName).Version = availableVersion;
                updatedTargetSoftwares.First(t => t.Name == tsName).MajorVersion = version.Major.ToString();
            }

            _logger.LogDebug("Upgrading target software: {TargetSoftwares} to version: {Version} on hosts: {Hosts}",
                string.Join(",", targetSoftwares.Select(t => t.Name)),
                string.Join(",", targetSoftwares.Select(t => t.Version)),
                Utils.GetDtoAsString(hosts, 500));
            // The install run uses the updated versions, not the ones the caller passed in.
            ServiceResponse<ClusterTaskOutputDto> answer =
                await RunTasksOnRegisteredHosts(cluster, hosts, new List<string> { "InstallTargetSoftware" },
                    updatedTargetSoftwares);

            if (!answer.Success)
            {
                // The error lists every software name with the version it was upgrading to.
                var str =
                    $"Error while upgrading target software {string.Join(",", updatedTargetSoftwares.Select(t => t.Name))} to Version: {string.Join(" ,", updatedTargetSoftwares.Select(t => t.Name + " ($" + t.Version + ")"))}: , Error:{answer.Description}";
                _logger.LogError(str);
                return new ServiceResponse<ClusterTaskOutputDto>(false, answer.StatusCode, str, answer.Data);
            }

            _logger.LogDebug("Exiting UpgradeHostsServicesAsync successfully.");
            return new ServiceResponse<ClusterTaskOutputDto>(true, ResponseStatus.Ok, answer.Data);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error in UpgradeHostsServicesAsync: {Message}", e.Message);
            _logger.LogDebug(e.ToString());
            return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BackendError,
                $"Unexpected error encountered while upgrading hosts services, error: {e.Message}.");
        }
    }


    /* Private Helper Methods */

    private async Task<ServiceResponse<string>> WriteTemporarySshKeyAsync(string sshKey)
    {
        // Validate input parameters
        if (string.IsNullOrEmpty(sshKey))
            return new ServiceResponse<string>(false, ResponseStatus.BadRequest, "SSH key cannot be empty");
        // Starts empty so the catch block can tell whether a file name was already chosen. The key
        // is first normalized to Unix line endings and given one final newline: "abc\r\nxyz  \r\n"
        // becomes "abc\nxyz\n".
        string? keyPath = string.Empty;

        try
        {
            _logger.LogDebug("Writing temporary SSH key");

            // Ensure consistent line endings and no trailing whitespace
            string normalizedKey = sshKey.Replace("\r\n", "\n").TrimEnd();

            // Ensure the key ends with a newline
            if (!normalizedKey.EndsWith('\n'))
                normalizedKey += "\n";

            // Generate secure random filename
            string randomString = GenerateSecureRandomString();
            // The file name is a fixed prefix plus 64 lowercase hex characters from 32 random
            // bytes, so each write creates a new, hard-to-guess file.
            string tempPrefix = $"bramerix_ssh_key_{randomString}";
            // Files go to the system temporary directory and stay there until cleanup or the catch
            // below deletes them.
            keyPath = Path.Combine(Path.GetTempPath(), tempPrefix);

            // Write to file with explicit permissions and locking
            await using (var fileStream =
                         new FileStream(keyPath, FileMode.Create, FileAccess.Write, FileShare.None, 4096,
                             FileOptions.WriteThrough))
            {
                // Restrict file permissions to the owner (Unix-style)
                File.SetUnixFileMode(keyPath, UnixFileMode.UserWrite | UnixFileMode.UserRead);

                // Before this writer opens, the file mode is limited to owner read and write with
                // File.SetUnixFileMode, which .NET does not support on Windows, so there the catch
                // path returns failure. The ASCII encoding writes any non-ASCII character as '?'.
                await using (var writer = new StreamWriter(fileStream, Encoding.ASCII)
                             {
                                 NewLine = "\n" // Ensure Unix line endings
                             })
                {
                    // The newline handling from normalization is kept, because WriteAsync writes
                    // the text exactly as given.
                    await writer.WriteAsync(normalizedKey);
                    await writer.FlushAsync();
                }
            }

            // Compute SHA256 hashes of the key content and of the written file
            using (var sha256 = SHA256.Create())
            {
                // Hashes the exact bytes that were meant to be written, using the same ASCII
                // encoding as the writer.
                byte[] keyContentBytes = Encoding.ASCII.GetBytes(normalizedKey);
                byte[] keyContentHashBytes = sha256.ComputeHash(keyContentBytes);
                // Gives a 64-character lowercase hex digest, matching the format of the file hash
                // below.
                string keyContentHash = BitConverter.ToString(keyContentHashBytes).Replace("-", "").ToLower();

                _logger.LogDebug("SSH key content SHA256 hash: {Hash}", keyContentHash);

                // Reads the file back, so equal digests in the debug log confirm that the content
                // on disk matches the key.
                using (var fileStream4Hash = File.OpenRead(keyPath))
                {
                    byte[] fileBytes2 = await sha256.ComputeHashAsync(fileStream4Hash);
                    string writtenFileHash = BitConverter.ToString(fileBytes2).Replace("-", "").ToLower();

                    _logger.LogDebug("SSH key file SHA256 hash: {Hash}", writtenFileHash);
                }
            }

            _logger.LogDebug("Successfully wrote temporary SSH key");
            // Data holds the file path; the caller stores it in a field so cleanup can find it.
            return new ServiceResponse<string>(
                success: true,
                statusCode: ResponseStatus.Ok,
                data: keyPath
            );
        }
        catch (Exception e)
        {
            // Deletes a partly written file, then runs the full cleanup, which also removes key
            // files recorded earlier in the same operation, such as the public key when the
            // private key write fails.
            _logger.LogError(e, "Failed to write temporary SSH key");
            if (!string.IsNullOrEmpty(keyPath) && File.Exists(keyPath))
                await Utils.SecureDeleteAsync(keyPath);
            await CleanupTemporarySshKeysAsync();

            // Log the error securely without exposing the key content
            return new ServiceResponse<string>(success: false, statusCode: ResponseStatus.BackendError,
                "Failed to write SSH key file securely to disk.");
        }
    }

    /// <summary>
    /// Prefixes single quotes, double quotes and backslashes with a backslash, so "it's" becomes
    /// "it\'s"; empty or whitespace-only input comes back unchanged.
    /// </summary>
    private static string EscapeString(string input)
    {
        if (string.IsNullOrWhiteSpace(input)) return input;
        var escaped = "";
        foreach (var c in input)
            if (c == '\'') // Escape single quotes
                escaped += "\\'";
            else if (c == '\"') // Escape double quotes
                escaped += "\\\"";
            else if (c == '\\') // Double any backslashes (important for escaped char)
                escaped += @"\\";
            else
                escaped += c;

        return escaped;
    }

    /// <summary>
    /// Each random byte becomes two hex digits, so the default of 32 bytes gives a 64-character
    /// lowercase string.
    /// </summary>
    private static string GenerateSecureRandomString(int length = 32)
    {
        using var rng = RandomNumberGenerator.Create();
        var bytes = new byte[length];
        rng.GetBytes(bytes);
        return Convert.ToHexString(bytes).ToLower();
    }


    /// <summary>
    /// Writes the public cluster key and then the private one, records each path in its field and
    /// passes each to Ansible as cluster_ssh_public_key_path and cluster_ssh_private_key_path. If
    /// the second write fails, the first file is already recorded, so cleanup still deletes it.
    /// Null content fails at once inside WriteTemporarySshKeyAsync.
    /// </summary>
    private async Task<bool> SetupTemporarySshKeysFilesForAnsibleAsync(string? publicSshKeyContent,
        string? privateSshKeyContent)
    {
        try
        {
            var serviceResponse2 = await WriteTemporarySshKeyAsync(publicSshKeyContent);

            if (!serviceResponse2.Success)
            {
                _logger.LogError("Could not get public key path, Description: {Desc}", serviceResponse2.Description);
                return false;
            }

            publicSshKeyPath = serviceResponse2.Data;
            _logger.LogDebug("Setting public key path: {Path}", publicSshKeyPath);
            // Staged only after the file exists, so Ansible never receives a path that was not
            // written.
            SetToolExtraVars("cluster_ssh_public_key_path", publicSshKeyPath);

            var serviceResponse4 = await WriteTemporarySshKeyAsync(privateSshKeyContent);

            if (!serviceResponse4.Success)
            {
                _logger.LogError("Could not get private key path, Description: {Desc}", serviceResponse4.Description);
                return false;
            }

            privateSshKeyPath = serviceResponse4.Data;
            _logger.LogDebug("Setting private key path: {Path}", privateSshKeyPath);
            SetToolExtraVars("cluster_ssh_private_key_path", privateSshKeyPath);

            return true;
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Failed to setup temporary SSH keys");
            return false;
        }
    }

    /// <summary>
    /// Deletes each of the three temporary files in its own try block, so a failure on one does not
    /// stop the others. A field is reset to null only after its file was deleted, and a null field
    /// or missing file is skipped, so the method can run several times in one operation.
    /// </summary>
    private async Task CleanupTemporarySshKeysAsync()
    {
        _logger.LogDebug("Cleaning up temporary SSH keys...");

        // Clean up temporary private key to setup connection to cluster hosts
        try
        {
            // This field may hold either a private key file or the JSON password file; both are
            // deleted the same way.
            if (userProvidedPrivateKeyFilePath != null && File.Exists(userProvidedPrivateKeyFilePath))
            {
                _logger.LogDebug("Removing temporary private key: {Path}", userProvidedPrivateKeyFilePath);
                await Utils.SecureDeleteAsync(userProvidedPrivateKeyFilePath);
                userProvidedPrivateKeyFilePath = null;
            }
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error while removing temporary private key: {Path}, Message: {Message}",
                userProvidedPrivateKeyFilePath, e.Message);
            _logger.LogDebug(e.ToString());
        }

        // Clean up temporary public key used to setup SSH trust
        try
        {
            if (publicSshKeyPath != null && File.Exists(publicSshKeyPath))
            {
                _logger.LogDebug("Removing temporary public key: {Path}", publicSshKeyPath);
                await Utils.SecureDeleteAsync(publicSshKeyPath);
                publicSshKeyPath = null;
            }
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error while removing temporary public key: {Path}, Message: {Message}",
                publicSshKeyPath, e.Message);
            _logger.LogDebug(e.ToString());
        }

        // Clean up temporary private key used to setup SSH trust
        try
        {
            if (privateSshKeyPath != null && File.Exists(privateSshKeyPath))
            {
                _logger.LogDebug("Removing temporary private key used to setup SSH trust: {Path}", privateSshKeyPath);
                await Utils.SecureDeleteAsync(privateSshKeyPath);
                privateSshKeyPath = null;
            }
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error while removing temporary private key used to setup SSH trust: {Path}, Message: {Message}",
                privateSshKeyPath, e.Message);
            _logger.LogDebug(e.ToString());
        }
    }

    /// <summary>
    /// Stages the login for hosts not yet registered: the -u user and the ansible_port variable are
    /// always set, then either a private key file or a password file. A non-blank private key wins
    /// over the password; failing to write the key file returns false.
    /// </summary>
    private async Task<bool> SetupAnsibleConnectionSettingsForUnRegisteredHosts(string sshUsername,
        string? sshPassword, string? sshPrivateKey, int sshPort)
    {
        _logger.LogDebug("Setting up Ansible connection settings for unregistered hosts");

        _logger.LogDebug("ssh user account used: {SSHUserAccount}", sshUsername);
        SetToolOption("-u", sshUsername);
        
        _logger.LogDebug("ssh port used: {SSHPort}", sshPort);
        SetToolExtraVars("ansible_port", sshPort.ToString());
        
        if (!string.IsNullOrWhiteSpace(sshPrivateKey))
        {
            // The key gets its own owner-only temporary file, because ansible-playbook takes a
            // file path through --private-key.
            var serviceResponse1 = await WriteTemporarySshKeyAsync(sshPrivateKey);

            if (!serviceResponse1.Success)
            {
                _logger.LogError("Error while getting temporary private key file path, description: {Description}",
                    serviceResponse1.Description);
                return false;
            }

            userProvidedPrivateKeyFilePath = serviceResponse1.Data;
            _logger.LogDebug("setting private key: {Path}", userProvidedPrivateKeyFilePath);
            // Passed as a flag, so it replaces any earlier --private-key value in ToolOptions.
            SetToolOption("--private-key", userProvidedPrivateKeyFilePath);
        }
        else
        {
            // The password goes to ansible-playbook in an owner-only temporary file passed as
            // --extra-vars @file, never as a process argument. The file is JSON, which carries
            // the password as it is, so the key=value escaping is not applied. It takes the key
            // file's field, so the cleanup after the run deletes it.
            userProvidedPrivateKeyFilePath = Path.Combine(Path.GetTempPath(), $"bramerix_ssh_key_{GenerateSecureRandomString()}");

            _logger.LogDebug("setting ansible_ssh_pass.");
            _logger.LogDebug("setting ansible_become_password.");
            // CreateNew fails if a file with that name already exists, and UnixCreateMode sets
            // owner-only permissions at creation; both variables get the same password, and a null
            // password is written as JSON null.
            await using (var passwordFile = new FileStream(userProvidedPrivateKeyFilePath, new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write, UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite }))
                await JsonSerializer.SerializeAsync(passwordFile, new Dictionary<string, string?> { ["ansible_ssh_pass"] = sshPassword, ["ansible_become_password"] = sshPassword });
            // Because ToolOptions keeps one value per flag, this is the only --extra-vars staged
            // as an option; the other extra vars are passed through ToolExtraVars and
            // ToolJsonExtraVars.
            SetToolOption("--extra-vars", $"@{userProvidedPrivateKeyFilePath}");
        }

        // Returns true once the user, port and key or password are staged.
        return true;
    }
}
