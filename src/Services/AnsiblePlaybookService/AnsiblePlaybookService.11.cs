/*
 * Drives the ansible-playbook command-line tool to set up new clusters, add hosts, reset SSH
 * trust, and install, configure, start, stop, upgrade or remove target software on cluster hosts.
 * Each public operation first checks its input. It then records command-line options, key=value
 * extra variables and JSON extra variables in instance collections, and writes any SSH keys or
 * password it needs to owner-only temporary files whose paths are kept in three fields. Finally it
 * calls ExecuteAsync, which turns the collected state into one argument string, runs the process
 * and maps the JSON on its standard output to a per-host success or failure result. The
 * collections are emptied when the arguments are built. Every path that writes temporary files
 * ends in a finally block calling CleanupTemporarySshKeysAsync. Public methods catch their
 * exceptions and return them as ServiceResponse failures instead of throwing.
 */
using BrameRix.Dtos;
using BrameRix.Dtos.ClusterDtos;
using BrameRix.Dtos.HostDtos;
using BrameRix.Helpers;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using BrameRix.Services.Interfaces;
using Microsoft.Extensions.Options;
using System.Diagnostics;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using BrameRix.Dtos.AnsibleDtos;

namespace BrameRix.Services.AnsiblePlaybookService
{
    /// <summary>
    /// Builds every ansible-playbook run from instance state that the Set* helpers fill and that
    /// CreateCommandLineToolArguments drains, so one operation's settings must all be made before
    /// its ExecuteAsync call.
    /// </summary>
    public class AnsiblePlaybookService : IAnsiblePlaybookService
    {
        /// <summary>
        /// Used for one thing only: decrypting the cluster's stored private key in
        /// RunTasksOnRegisteredHosts.
        /// </summary>
        private readonly IEncryptionService _encryptionService;
        /// <summary>
        /// Supplies the playbook path, the optional ansible-playbook binary path and the API URL
        /// passed to each run.
        /// </summary>
        private readonly AppConfig _appConfig;
        private readonly ILogger<AnsiblePlaybookService> _logger;

        /// <summary>
        /// Holds one of two things: the temporary file with the caller's own SSH private key, or
        /// the JSON file carrying the SSH and become password.
        /// SetupAnsibleConnectionSettingsForUnRegisteredHosts sets it, and
        /// CleanupTemporarySshKeysAsync deletes the file and nulls the field.
        /// </summary>
        private string userProvidedPrivateKeyFilePath;
        /// <summary>
        /// Path of the temporary copy of the cluster public key written by
        /// SetupTemporarySshKeysFilesForAnsibleAsync and handed to the playbook as
        /// cluster_ssh_public_key_path.
        /// </summary>
        private string publicSshKeyPath;
        /// <summary>
        /// Path of a temporary cluster private key. SetupTemporarySshKeysFilesForAnsibleAsync sets
        /// it for trust setup, and RunTasksOnRegisteredHosts sets it to the decrypted stored key.
        /// Both are removed by the same cleanup.
        /// </summary>
        private string privateSshKeyPath;


        /// <summary>
        /// Runs the playbook against new hosts using the caller's SSH credentials. With
        /// ValidateOnly set, it runs only the validation tags and writes no cluster key files.
        /// Otherwise it also writes the cluster key pair so the playbook can install it for trust.
        /// The cluster's target software list and the settings JSON go to the playbook as extra
        /// variables. Temporary files are removed in the finally block whichever way the method
        /// returns.
        /// </summary>
        public async Task<ServiceResponse<ClusterTaskOutputDto>> AddNewHostsToCluster(Cluster cluster, AddNewHostsToClusterDto input,string targetSoftwareSettings, bool ValidateOnly, string publicSshKeyContent, string privateSshKeyContent)
        {
            try
            {
                _logger.LogDebug("Running AddNewHostsToCluster to Cluster: {Name} with input: {Input} ,ValidateOnly: {ValidateOnly} ,targetSoftwareSettings: {TargetSoftwareSettings}",
                   cluster.Name, Utils.GetDtoAsString(input), ValidateOnly, targetSoftwareSettings);

                // A null input is not rejected here, because the lifted comparison null == 0 is
                // false. The later read of input.SSHPassword then throws into the outer catch,
                // which returns BackendError.
                if (input?.Hosts.Count == 0)
                {
                    _logger.LogError("No hosts to act on.");
                    return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BadRequest, "No hosts to act on");
                }

                if (string.IsNullOrWhiteSpace(publicSshKeyContent))
                {
                    _logger.LogError("Public SSH Key content is empty.");
                    return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BadRequest, "Public SSH Key content is empty.");
                }

                if (string.IsNullOrWhiteSpace(privateSshKeyContent))
                {
                    _logger.LogError("Private SSH Key content is empty.");
                    return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BadRequest, "Private SSH Key content is empty.");
                }

                // Builds the inventory string with a comma after every FQDN. For example, hosts h1
                // and h2 give "h1,h2,". ansible-playbook reads a -i value containing a comma as an
                // inline host list rather than as an inventory file path.
                StringBuilder fqdnsBuilder = new StringBuilder();
                foreach (var host in input?.Hosts ?? new List<HostInputDto>())
                {
                    fqdnsBuilder.Append(host.FQDN).Append(',');
                }
                string hostsFQDNs = fqdnsBuilder.ToString();

                // The tag string is stored as one option value, and QuoteArgument later wraps it
                // in double quotes, so it reaches ansible-playbook as a single --tags argument.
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

                // Stores -u and ansible_port, then either writes the caller's private key to a
                // temporary file for --private-key or writes the password to a JSON file passed
                // with --extra-vars @file.
                var setupConnectionResult = await SetupAnsibleConnectionSettingsForUnRegisteredHosts(
                    cluster.SSHUserAccount, input.SSHPassword, input.SSHPrivateKey, cluster.SSHPort);

                if (!setupConnectionResult)
                {
                    _logger.LogError("Error while setting up ansible connection settings.");
                    return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BackendError, "Error while setting up ansible connection settings.");
                }

                // The cluster's own key pair is only needed when trust is being set up, so a
                // validation run skips writing it.
                if (!ValidateOnly)
                {
                    _logger.LogDebug("setting up temporary SSH keys for Ansible.");
                    var setupSshKeysResult = await SetupTemporarySshKeysFilesForAnsibleAsync(publicSshKeyContent, privateSshKeyContent);

                    if (!setupSshKeysResult)
                    {
                        _logger.LogError("Error while setting up temporary SSH keys for Ansible.");
                        return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BackendError, "Error while setting up temporary SSH keys for Ansible.");
                    }
                }

                // Wrapping the collection under one key makes the serialized JSON an object such
                // as {"targetSoftwares":[...]}, which ansible-playbook accepts as a JSON
                // extra-vars value.
                var targetSoftwaresObject = new Dictionary<string, ICollection<TargetSoftware>>()
                {
                    { "targetSoftwares", cluster.TargetSoftwares }
                };

                string json;
                try
                {
                    json = JsonSerializer.Serialize(targetSoftwaresObject);
                    _logger.LogDebug("settings target software: {Value}", json);
                    SetToolJsonExtraVars(json);
                }
                catch (Exception e)
                {
                    _logger.LogError(e, "Failed to Serialize target softwares, message: : {Message}", e.Message);
                    _logger.LogDebug(e.ToString());
                    return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BackendError, "Unexpected error encountered while serializing targetSoftwares.");
                }


                _logger.LogDebug("settings target software settings: {Value}", targetSoftwareSettings);
                // Added after the targetSoftwares JSON. ansible-playbook applies later
                // --extra-vars over earlier ones, so a top-level key repeated in these settings
                // takes precedence.
                SetToolJsonExtraVars(targetSoftwareSettings);
                var apiUrl = _appConfig.GetApiUrl();
                _logger.LogDebug("settings API URL: {Url}", apiUrl);
                // Goes to ToolExtraVars and is emitted as --extra-vars "ApiURL=<url>", ahead of
                // all JSON extra variables.
                SetToolExtraVars("ApiURL", apiUrl);

                // ExecuteAsync adds -c and -i, consumes every option and variable collected above,
                // and clears the collections.
                var response = await ExecuteAsync(hostsFQDNs, _appConfig.AdvancedSettings.AnsiblePlaybooksPath);
                // A failing run still hands back response.Data, so callers receive the per-host
                // statuses and error descriptions built by ExecuteAsync.
                if (!response.Success || response.StatusCode != ResponseStatus.Ok)
                {
                    _logger.LogError("Failed adding new hosts to cluster: {Description}", response.Description);
                    return new ServiceResponse<ClusterTaskOutputDto>(false, response.StatusCode, response.Description, response.Data);
                }

                _logger.LogDebug("Exiting AddNewHostsToCluster successfully.");
                return new ServiceResponse<ClusterTaskOutputDto>(true, ResponseStatus.Ok, response.Data);
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error in AddNewHostsToCluster: : {Message}", e.Message);
                _logger.LogDebug(e.ToString());
                return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BackendError, "Unexpected error encountered while adding hosts to cluster.");
            }
            finally
            {
                // Runs on every return, including the early validation failures, where the path
                // fields are normally null and nothing is deleted.
                await CleanupTemporarySshKeysAsync();
            }
        }

        /// <summary>
        /// Deletes each tracked temporary file with Utils.SecureDeleteAsync. There are three
        /// separate try blocks, so a failure on one file does not stop the others. A field is
        /// nulled only after its delete succeeds. A file that failed to delete keeps its path and
        /// is tried again by the next cleanup call.
        /// </summary>
        private async Task CleanupTemporarySshKeysAsync()
        {
            _logger.LogDebug("Cleaning up temporary SSH keys...");

            try
            {
                // This covers both the caller's private key file and the JSON password file,
                // because both are stored in this field.
                if (!string.IsNullOrWhiteSpace(userProvidedPrivateKeyFilePath) && File.Exists(userProvidedPrivateKeyFilePath))
                {
                    _logger.LogDebug("Removing temporary private key: {Path}", userProvidedPrivateKeyFilePath);
                    await Utils.SecureDeleteAsync(userProvidedPrivateKeyFilePath);
                    userProvidedPrivateKeyFilePath = null;
                }
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error while removing temporary private key: {Path}, Message: {Message}", userProvidedPrivateKeyFilePath, e.Message);
                _logger.LogDebug(e.ToString());
            }

            try
            {
                if (!string.IsNullOrWhiteSpace(publicSshKeyPath) && File.Exists(publicSshKeyPath))
                {
                    _logger.LogDebug("Removing temporary public key: {Path}", publicSshKeyPath);
                    await Utils.SecureDeleteAsync(publicSshKeyPath);
                    publicSshKeyPath = null;
                }
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error while removing temporary public key: {Path}, Message: {Message}", publicSshKeyPath, e.Message);
                _logger.LogDebug(e.ToString());
            }

            try
            {
                if (!string.IsNullOrWhiteSpace(privateSshKeyPath) && File.Exists(privateSshKeyPath))
                {
                    _logger.LogDebug("Removing temporary private key used to setup SSH trust: {Path}", privateSshKeyPath);
                    await Utils.SecureDeleteAsync(privateSshKeyPath);
                    privateSshKeyPath = null;
                }
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error while removing temporary private key used to setup SSH trust: {Path}, Message: {Message}", privateSshKeyPath, e.Message);
                _logger.LogDebug(e.ToString());
            }
        }

        /// <summary>
        /// Builds the argument string in three passes: options first, then each key=value extra
        /// variable, then each raw JSON extra variable, with every value passed through
        /// QuoteArgument. Each collection is cleared after its pass, so the next run starts empty.
        /// For example, --tags=start, -u=admin and ansible_port=22 yield roughly: --tags "start" -u
        /// "admin" --extra-vars "ansible_port=22".
        /// </summary>
        private string CreateCommandLineToolArguments()
        {
            var argumentBuilder = "";
            foreach (var option in ToolOptions.Keys)
            {
                // A null option value produces a bare flag with no argument, which is what
                // SetToolOption's default value parameter gives.
                if (ToolOptions[option] == null)
                    argumentBuilder += option;
                else
                    argumentBuilder += $"{option} {QuoteArgument(ToolOptions[option])}";
                argumentBuilder += " ";
            }

            // Clearing here, rather than in ExecuteAsync, ties the reset to argument building:
            // options set but never built stay in place until the next successful build.
            ToolOptions.Clear();

            foreach (var extraVar in ToolExtraVars.Keys)
            {
                argumentBuilder += $" --extra-vars {QuoteArgument($"{extraVar}={ToolExtraVars[extraVar]}")}";
            }

            ToolExtraVars.Clear();

            // JSON strings are emitted in the order they were added. ansible-playbook gives later
            // --extra-vars precedence, so host-specific or settings JSON added after
            // targetSoftwares can override its keys.
            foreach (var jsonExtraVar in ToolJsonExtraVars)
            {
                argumentBuilder += $" --extra-vars {QuoteArgument(jsonExtraVar)}";
            }

            ToolJsonExtraVars.Clear();

            return argumentBuilder;
        }

        /// <summary>
        /// Wraps one value in double quotes using the backslash rules that
        /// ProcessStartInfo.Arguments is split by. A null argument becomes "" (an empty quoted
        /// argument). For example, a"b becomes "a\"b", and a trailing backslash in c:\d\ becomes
        /// "c:\d\\", so the closing quote is not escaped.
        /// </summary>
        private static string QuoteArgument(string argument)
        {
            var builder = new StringBuilder("\"");
            var backslashes = 0;
            foreach (var c in argument ?? string.Empty)
            {
                // Backslashes are counted rather than written immediately, because how many to
                // emit depends on the character that follows them.
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }

                // Before a double quote, each pending backslash is doubled and one more is added
                // to escape the quote. For example, a\"b traces as: a, then one pending backslash,
                // then the quote gets 1*2+1=3 backslashes, giving a\\\"b. Before any other
                // character, the backslashes are copied unchanged.
                builder.Append('\\', c == '\"' ? backslashes * 2 + 1 : backslashes);
                builder.Append(c);
                backslashes = 0;
            }

            // Backslashes at the end of the value are doubled so that the closing quote added next
            // still ends the argument.
            builder.Append('\\', backslashes * 2);
            builder.Append('\"');
            return builder.ToString();
        }

        /// <summary>
        /// Command-line options keyed by flag. Setting a flag again replaces its value, so each
        /// flag appears at most once per run.
        /// </summary>
        private Dictionary<string, string> ToolOptions = new Dictionary<string, string>();
        /// <summary>
        /// Key=value extra variables such as ansible_port, ApiURL and the cluster key paths. A
        /// repeated key keeps its last value.
        /// </summary>
        private Dictionary<string, string> ToolExtraVars = new Dictionary<string, string>();
        /// <summary>
        /// Raw JSON extra-variable strings. Unlike the dictionaries, repeated additions are kept,
        /// and each becomes its own --extra-vars argument.
        /// </summary>
        private List<string> ToolJsonExtraVars = new List<string>();
        /// <summary>
        /// Environment variables copied into every process start. Unlike the tool collections, this
        /// one is never cleared.
        /// </summary>
        private Dictionary<string, string> EnvironmentVariables = new Dictionary<string, string>();

        public AnsiblePlaybookService(IEncryptionService encryptionService, IOptions<AppConfig> options, ILogger<AnsiblePlaybookService> logger)
        {
            _encryptionService = encryptionService;
            _appConfig = options.Value;
            _logger = logger;
            // The json stdout callback makes ansible-playbook print one JSON document, which
            // ParseAnsiblePlaybookOutputAsync deserializes. Host key checking is turned off so
            // first connections to hosts that are not yet known do not stop at a prompt.
            // Deprecation warnings are turned off to keep them out of the output.
            EnvironmentVariables.Add("ANSIBLE_STDOUT_CALLBACK", "json");
            EnvironmentVariables.Add("ANSIBLE_HOST_KEY_CHECKING", "False");
            EnvironmentVariables.Add("ANSIBLE_DEPRECATION_WARNINGS", "False");
        }

        /// <summary>
        /// Puts a backslash before single quotes, double quotes and backslashes, copying every
        /// other character. For example, it's becomes it\'s. Null, empty and whitespace-only input
        /// is returned as given.
        /// </summary>
        private static string EscapeString(string input)
        {
            if (string.IsNullOrWhiteSpace(input))
            {
                return input;
            }

            var escapedString = "";
            foreach (var c in input)
            {
                if (c == '\'')
                {
                    escapedString += "\\'";
                }
                else if (c == '\"')
                {
                    escapedString += "\\\"";
                }
                else if (c == '\\')
                {
                    escapedString += "\\\\";
                }
                else
                {
                    escapedString += c;
                }
            }

            return escapedString;
        }

        /// <summary>
        /// Runs one ansible-playbook process and turns its output into a ClusterTaskOutputDto. It
        /// locates the binary, builds the arguments from the collected state, logs them with
        /// passwords masked, reads stdout and stderr, and parses the JSON. It then classifies each
        /// host from the play statistics. The result fails if any host failed, or if no host
        /// statistics came back while stderr had text.
        /// </summary>
        private async Task<ServiceResponse<ClusterTaskOutputDto>> ExecuteAsync(string hostsFQDNs, string playbookName)
        {
            try
            {
                _logger.LogDebug("Running ExecuteAsync with hostsFQDNs: {FQDNS} , playbookName: {Name}", hostsFQDNs, playbookName);
                // Set here, after the caller's options, so every run connects over SSH and targets
                // exactly the comma-terminated host list it was given.
                SetToolOption("-c", "ssh");
                SetToolOption("-i", hostsFQDNs);

                string ansiblePlaybookBinaryPath = null;

                // A configured path takes precedence. Only when none is configured is the command
                // looked up through Utils.GetCommandPath.
                if (string.IsNullOrWhiteSpace(_appConfig.AdvancedSettings.AnsiblePlaybookBinaryPath))
                {
                    ansiblePlaybookBinaryPath = Utils.GetCommandPath("ansible-playbook");
                }
                else
                {
                    ansiblePlaybookBinaryPath = _appConfig.AdvancedSettings.AnsiblePlaybookBinaryPath;
                }

                // Both the looked-up path and the configured path must point to an existing file,
                // so a configured path that is wrong fails here instead of at Process.Start.
                if (string.IsNullOrWhiteSpace(ansiblePlaybookBinaryPath) || !File.Exists(ansiblePlaybookBinaryPath))
                {


                    var errorMessage =
                        $"Failed to locate ansible-playbook binary. Checked configured path: {(_appConfig.AdvancedSettings.AnsiblePlaybookBinaryPath ?? "not configured")} and common locations: /usr/bin/ansible-playbook, /usr/local/bin/ansible-playbook and /opt/bin/ansible-playbook. Please ensure ansible-core is installed on the system or configure the correct path in your settings, for help, please contact support@vendor.example";
                    
                    _logger.LogError(errorMessage);
                    
                    return new ServiceResponse<ClusterTaskOutputDto>(
                        false,
                        ResponseStatus.BackendError,
                        errorMessage);
                }


                // UseShellExecute must be false for standard output and error to be redirected.
                // The playbook path goes last, quoted like every other value.
                ProcessStartInfo startInfo = new()
                {
                    FileName = ansiblePlaybookBinaryPath,
                    Arguments = $"{CreateCommandLineToolArguments()} {QuoteArgument(playbookName)}",
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };


                if (EnvironmentVariables.Count > 0)
                {
                    // Copies the constructor's ANSIBLE_* settings into this process's environment,
                    // on top of the environment it inherits.
                    SetToolEnviromentVariables(startInfo);
                }

                // Mask sensitive information in logs
                var maskedArgs = Regex.Replace(startInfo.Arguments, @"ansible_ssh_pass=[^""\\]*(?:\\.[^""\\]*)*", "ansible_ssh_pass=[omitted for security reasons]");
                // Each pattern matches the key, then runs of characters other than quotes and
                // backslashes, where any backslash together with the character after it counts as
                // part of the value. Matching therefore stops at the first unescaped quote that
                // QuoteArgument put around the token. For example, "ansible_ssh_pass=a\"b" is
                // masked up to its closing quote.
                maskedArgs = Regex.Replace(maskedArgs, @"ansible_become_password=[^""\\]*(?:\\.[^""\\]*)*", "ansible_become_password=[omitted for security reasons]");
                
                _logger.LogDebug("Ansible Command: {Path} {Args}", ansiblePlaybookBinaryPath, maskedArgs);

                using var process = new Process() { StartInfo = startInfo };
                process.Start();

                // Both streams are read at the same time before waiting for exit. Reading one
                // stream fully first could block once the other stream's pipe buffer filled and
                // the process stalled writing to it.
                var outputTask = process.StandardOutput.ReadToEndAsync();
                var errorsTask = process.StandardError.ReadToEndAsync();
                string outputJson = await outputTask;
                var errors = await errorsTask;

                // The output is already fully read at this point, so this only waits for the exit
                // code to become available.
                await process.WaitForExitAsync();


                _logger.LogDebug("Ansible stdOut output: {Output}", outputJson);
                _logger.LogDebug("Ansible stdErr output: {Output}", errors);
                _logger.LogDebug("Ansible process.ExitCode: {Code}", process.ExitCode);

                // A nonzero exit code alone does not fail the run: for example, exit code 2 with
                // an empty stderr and JSON on stdout goes on to parsing, so per-host failures can
                // be reported. An empty stdout always fails the run, because there is nothing to
                // parse.
                if ((process.ExitCode != 0 && !String.IsNullOrWhiteSpace(errors)) || String.IsNullOrWhiteSpace(outputJson))
                {
                    _logger.LogError("Error while executing ansible task, Msg: {Msg}", errors);
                    return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BackendError, errors);
                }

                AnsiblePlaybookOutputDto ansiblePlaybookOutput;

                try
                {
                    _logger.LogDebug("Parsing Ansible Output.");
                    // The parser catches its own exceptions and returns null, so malformed JSON
                    // usually reaches the null check below rather than this catch.
                    ansiblePlaybookOutput = await ParseAnsiblePlaybookOutputAsync(outputJson);
                }
                catch (Exception e)
                {
                    _logger.LogError(e, "Error while Parsing Ansible Output: {Message}, innerException: {InnerException}, Ansible Json Output: {Json}",
                        e.Message, e.InnerException, outputJson);
                    return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BackendError, "Unexpected error encountered while parsing command output.");
                }

                if (ansiblePlaybookOutput == null)
                {
                    _logger.LogError("Ansible command returned null output.");
                    return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BackendError, "error, command returned null output.");
                }

                // Builds one ClusterHostStatus per entry in the play statistics, keyed by the FQDN
                // that ansible-playbook reports.
                var resultObject = new ClusterTaskOutputDto() { HostsStatus = new List<ClusterHostStatus>() };
                _logger.LogDebug("Start Crafting result object.");
                foreach (var hostStat in ansiblePlaybookOutput?.HostsStats)
                {
                    _logger.LogDebug("Working on Host {Key}", hostStat.Key);
                    var host = new ClusterHostStatus()
                    {
                        FQDN = hostStat.Key,
                    };

                    // Any failed or unreachable task marks the host as failed, even when other
                    // tasks reported ok.
                    if (hostStat.Value.Failures > 0 || hostStat.Value.Unreachable > 0)
                    {
                        host.Success = false;
                        _logger.LogDebug("Host {Key} Failed, Failures: {Failures}, Unreachable: {Unreachable}",
                            hostStat.Key, hostStat.Value.Failures, hostStat.Value.Unreachable);
                        // Failed tasks are taken from the first play only and looked up by this
                        // host's key. The result is a list of task name and message pairs.
                        var failures = ansiblePlaybookOutput?.Plays?.First()?.GetFailedHosts();
                        var failedTasks = failures[hostStat.Key];
                        _logger.LogDebug("Host {Key} Had {Count} failures: {Failures}.", hostStat.Key, failedTasks.Count,
                            string.Join(',', failedTasks.Select(f=> $"task name: {f.TaskName}, msg: {f.Msg}")));
                        // The list is reversed in place before the messages are picked, so the
                        // loop below walks the failed tasks in the reverse of the order the lookup
                        // returned them.
                        failedTasks.Reverse();
                        foreach (var task in failedTasks)
                        {
                            if (!string.IsNullOrWhiteSpace(task.Msg))
                            {
                                (string TaskName, string Msg)? betterMessageIncluded = null;
                                // With more than one failed task, the first named task whose name
                                // does not end in " : fail" and that has a message is preferred.
                                // For example, [("role : fail","X"), ("install pkg","Y")] yields:
                                // task: "install pkg" failed with error message: "Y". The loop
                                // then stops after that one message.
                                if (failedTasks.Count > 1)
                                {
                                    betterMessageIncluded = failedTasks.Where(f =>
                                        !string.IsNullOrWhiteSpace(f.TaskName) &&
                                        !f.TaskName.EndsWith(" : fail")
                                        && !string.IsNullOrWhiteSpace(f.Msg)
                                    ).Select(f => ((string TaskName, string Msg)?)(f.TaskName, f.Msg)).FirstOrDefault();
                                }

                                if (betterMessageIncluded != null)
                                {
                                    host.Description +=
                                        $"task: \"{betterMessageIncluded.Value.TaskName}\" failed with error message: \"{betterMessageIncluded.Value.Msg}\"";
                                    break;
                                }

                                // If no preferred task exists, the message is appended in one of
                                // two forms. Tasks that are unnamed or end in " : fail" contribute
                                // their bare message, for example a single ("role : fail","X")
                                // gives "X". Named tasks get the quoted task-and-message form.
                                // Further failed tasks append to the same description with no
                                // separator.
                                if (string.IsNullOrWhiteSpace(task.TaskName) || task.TaskName.EndsWith(" : fail"))
                                {
                                    host.Description += task.Msg;
                                }
                                else
                                {
                                    host.Description +=
                                        $"task: \"{task.TaskName}\" failed with error message: \"{task.Msg}\"";
                                }
                            }
                        }
                    }
                    else if (hostStat.Value.Ok > 0 && hostStat.Value.Unreachable == 0 && hostStat.Value.Failures == 0)
                    {
                        // Only a host with at least one ok task and no failures or unreachable
                        // counts is a success, and only then are its gathered facts copied into
                        // the result.
                        _logger.LogDebug("Host {Key} Had no failures.", hostStat.Key);
                        host.Facts = ansiblePlaybookOutput?.GetHostFacts(hostStat.Key);
                        host.Success = true;
                    }
                    else
                    {
                        // Covers statistics that fit neither branch, such as every counter being
                        // zero. These hosts are reported as failed, not silently dropped.
                        _logger.LogWarning("Host {Key} state Unknown, we marked it as failed.", hostStat.Key);
                        host.Success = false;
                        host.Description = "Unknown state.";
                    }

                    resultObject.HostsStatus.Add(host);
                }

                _logger.LogDebug("Finished Crafting result object.");

                // Any single failed host makes the whole run fail. The message joins one "Host: …
                // had the following error: …" entry per failed host, and the per-host data is
                // still returned.
                if (resultObject.GetFailedHosts().Count > 0)
                {
                    _logger.LogDebug("Number of Failed Hosts: {Count}.", resultObject.GetFailedHosts().Count);
                    return new ServiceResponse<ClusterTaskOutputDto>(
                        false,
                        ResponseStatus.BackendError,
                        String.Join(", ",
                            resultObject.GetFailedHosts().Select(h => $"Host: {h.FQDN} had the following error: {h.Description}")),
                        resultObject);
                }

                //no defined host stat value, likely api unreachable or pulling software failed.
                if (resultObject.HostsStatus.Count == 0 
                    && !string.IsNullOrWhiteSpace(errors))
                {
                    _logger.LogError(
                        "There was an unexpected error while executing ansible playbook, please report this to support@vendor.example, Description: {Description}", errors);
                    return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BackendError, $"There was an unexpected error while executing ansible playbook, please report this to support@vendor.example, Description: {errors}");
                }

                _logger.LogDebug("Exiting ExecuteAsync with hostsFQDNs: {FQDNs} , playbookName: {Name}", hostsFQDNs, playbookName);
                // A run with no host statistics and an empty stderr also reaches this point and is
                // reported as a success with an empty HostsStatus list.
                return new ServiceResponse<ClusterTaskOutputDto>(true, ResponseStatus.Ok, resultObject);

            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error in ExecuteAsync: {Msg}", e.Message);
                _logger.LogDebug(e.ToString());
                return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BackendError, $"Unexpected error encountered while executing task, message: {e.Message}");
            }
        }

        /// <summary>
        /// Fills length bytes from the cryptographic generator and hex-encodes them, so the default
        /// length of 32 yields 64 lowercase hex characters. The temporary file names use this to be
        /// unpredictable and unlikely to collide.
        /// </summary>
        private static string GenerateSecureRandomString(int length = 32)
        {
            using var rng = System.Security.Cryptography.RandomNumberGenerator.Create();
            byte[] randomBytes = new byte[length];
            rng.GetBytes(randomBytes);
            return Convert.ToHexString(randomBytes).ToLower();
        }

        /// <summary>
        /// Installs and configures one target software on registered hosts. A version ending in
        /// ".x" that comes from the OS default repository needs two runs. The first run validates
        /// the hosts and reports the versions they have. The highest version across hosts then
        /// replaces the pattern in targetSoftware.Version, which changes the caller's object,
        /// before the install and configure run. Any other version is validated, installed and
        /// configured in a single run.
        /// </summary>
        public async Task<ServiceResponse<ClusterTaskOutputDto>> InstallTargetSoftwareToHostsAsync(Cluster cluster, List<Host> hosts, TargetSoftware targetSoftware, string targetSoftwareSettings, string hostSpecificSettings)
        {
            try
            {
                _logger.LogDebug("Running InstallTargetSoftwareToHostsAsync to Cluster: {Name} with hosts: {Hosts}, targetSoftware: {TargetSoftware}",
                    cluster.Name, Utils.GetDtoAsString(hosts), targetSoftware);

                var optionalJsonExtraVars = new List<string>();

                // Settings strings that are null or whitespace are left out, so no empty
                // --extra-vars argument is produced for them.
                if (!string.IsNullOrWhiteSpace(targetSoftwareSettings))
                {
                    optionalJsonExtraVars.Add(targetSoftwareSettings);
                }

                if (!string.IsNullOrWhiteSpace(hostSpecificSettings))
                {
                    optionalJsonExtraVars.Add(hostSpecificSettings);
                }

                // The comparison lowercases the version first, so "8.X" takes the same two-run
                // path as "8.x".
                if (targetSoftware.Repository == RepositoryType.OSDefault &&
                    targetSoftware.Version.ToLower().EndsWith(".x"))
                {
                    var validateResponse = await RunTasksOnRegisteredHosts(
                        cluster,
                        hosts,
                        new List<string> { "validateTargetSoftwareRequirements" },
                        [targetSoftware],
                        optionalJsonExtraVars
                    );

                    if (!validateResponse.Success)
                    {
                        _logger.LogDebug("Validation of target software requirements failed for target software {TargetSoftware} on hosts in cluster {ClusterName}.", targetSoftware, cluster.Name);
                        // Returning the validation response as it is keeps its per-host data,
                        // which says which hosts failed the requirements.
                        return validateResponse;
                    }

                    // The validation run's host facts are what make this lookup possible.
                    // GetLatestTargetSoftwareVersionAcrossHosts picks the version from those
                    // facts, and its string form replaces the ".x" pattern.
                    var latestAvailableVersions = validateResponse.Data.GetLatestTargetSoftwareVersionAcrossHosts(targetSoftware.Name);
                    targetSoftware.Version = latestAvailableVersions.ToString();

                    // This second call writes the decrypted cluster key to a new temporary file,
                    // because the first call's finally block already deleted its copy.
                    var secondResponse = await RunTasksOnRegisteredHosts(
                        cluster,
                        hosts,
                        new List<string> { "InstallTargetSoftware", "ConfigureTargetSoftware" },
                        [targetSoftware],
                        optionalJsonExtraVars
                    );

                    return secondResponse;
                }

                // Three tags are joined in list order into
                // "validateTargetSoftwareRequirements,InstallTargetSoftware,ConfigureTargetSoftware".
                var response = await RunTasksOnRegisteredHosts(
                    cluster,
                    hosts,
                    new List<string>() { "validateTargetSoftwareRequirements", "InstallTargetSoftware", "ConfigureTargetSoftware" },
                    [targetSoftware],
                    optionalJsonExtraVars);

                return response;
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error in InstallTargetSoftwareToHostsAsync: {Message}", e.Message);
                _logger.LogDebug(e.ToString());
                return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BackendError, $"Unexpected error encountered while installing {targetSoftware.Name} on hosts.");
            }

        }

        /// <summary>
        /// Starts or stops one target software's services on the given hosts. Both "start" and
        /// "restart" run the playbook's start tag, and "stop" runs the stop tag. Any other action
        /// is rejected with BadRequest before anything runs.
        /// </summary>
        public async Task<ServiceResponse<ClusterTaskOutputDto>> ManageHostsServicesInstancesAsync(Cluster cluster, List<Host> hosts, TargetSoftware targetSoftware, string action, string hostSpecificSettings)
        {
            try
            {
                _logger.LogDebug("Running ManageHostsServicesInstancesAsync on Cluster: {Name} with hosts: {Hosts}, action: {Action}, targetSoftware: {TargetSoftware}",
                    cluster.Name, String.Join(",", hosts.Select(h => h.FQDN)), action, targetSoftware?.Name);

                // Checked before hosts and software are looked at, so an invalid action is
                // reported even when the host list is empty.
                if (action != "start" && action != "stop" && action != "restart")
                {
                    _logger.LogError("Invalid action: {Action}. Must be one of: start, stop, restart", action);
                    return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BadRequest, $"Invalid action: {action}. Must be one of: start, stop, restart");
                }

                if (hosts.Count == 0)
                {
                    _logger.LogError("No hosts or service instances to act on");
                    return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BadRequest, "No hosts or service instances to act on");
                }

                if (targetSoftware == null)
                {
                    _logger.LogError("Target software not specified");
                    return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BadRequest, "Target software not specified");
                }

                string ansibleTag;
                // Restart has no tag of its own here, so it reuses the start tag.
                if (action == "start" || action == "restart")
                {
                    ansibleTag = "start";
                }
                else if (action == "stop")
                {
                    ansibleTag = "stop";
                }
                else
                {
                    _logger.LogError("Invalid action: {Action}. Must be one of: start, stop, restart", action);
                    return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BadRequest, $"Invalid action: {action}. Must be one of: start, stop, restart");
                }

                // hostSpecificSettings is always added as a JSON extra variable, even when it is
                // null. QuoteArgument turns null into an empty quoted argument.
                var response = await RunTasksOnRegisteredHosts(
                    cluster,
                    hosts,
                    new List<string>(1) { ansibleTag },
                    new List<TargetSoftware> { targetSoftware },
                    new List<string>(1) { hostSpecificSettings }
                );

                return response;
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error in ManageHostsServicesInstancesAsync: {Message}", e.Message);
                _logger.LogDebug(e.ToString());
                return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BackendError, $"Unexpected error encountered while performing {action} action on service instances: {e.Message}");
            }
        }

        /// <summary>
        /// Returns null for empty input and also for any deserialization error, which it logs
        /// together with the raw output. Callers therefore need to handle null, not exceptions.
        /// </summary>
        private async Task<AnsiblePlaybookOutputDto?> ParseAnsiblePlaybookOutputAsync(string ansibleOutput)
        {
            if (String.IsNullOrEmpty(ansibleOutput))
            {
                _logger.LogDebug("ansibleOutput is null or empty.");
                return null;
            }

            try
            {
                _logger.LogDebug("Start parsing ansibleOutput.");
                // The string is written into a memory stream with the StreamWriter's default UTF-8
                // encoding. The position is rewound to zero so that DeserializeAsync reads from
                // the start.
                var stream = new MemoryStream();
                var writer = new StreamWriter(stream);
                await writer.WriteAsync(ansibleOutput);
                await writer.FlushAsync();
                stream.Position = 0;

                var result = await JsonSerializer.DeserializeAsync<AnsiblePlaybookOutputDto>(stream);
                _logger.LogDebug("Finished parsing ansibleOutput.");
                return result;
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error while parsing ansible json output, Message: {Msg}", e.Message);
                _logger.LogDebug("Ansible Json Output: {Json}, StackTrace: {Trace}", ansibleOutput, e.StackTrace);
                return null;
            }
        }

        /// <summary>
        /// Runs only the UninstallTargetSoftware tag, with the given software as the
        /// targetSoftwares extra variable instead of the cluster's full list.
        /// </summary>
        public async Task<ServiceResponse<ClusterTaskOutputDto>> RemoveTargetSoftwareFromHostsAsync(Cluster cluster, List<Host> hosts, TargetSoftware targetSoftware, string hostSpecificSettings)
        {
            try
            {
                _logger.LogDebug("Running RemoveTargetSoftwareFromHostsAsync to Cluster: {Name} with hosts: {Hosts}, targetSoftware: {TargetSoftware}",
                    cluster.Name, Utils.GetDtoAsString(hosts), targetSoftware);

                var response = await RunTasksOnRegisteredHosts(
                        cluster,
                        hosts,
                        new List<string>(1) { "UninstallTargetSoftware" },
                        new List<TargetSoftware> { targetSoftware },
                        new List<string>(1) { hostSpecificSettings }
                    );

                return response;
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error in RemoveTargetSoftwareFromHostsAsync: {Message}", e.Message);
                _logger.LogDebug(e.ToString());
                return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BackendError, $"Unexpected error encountered while removing {targetSoftware.Name} from hosts.");
            }
        }

        /// <summary>
        /// Re-runs only the setupSSHTrust tag against the listed hosts, using the supplied login
        /// credentials plus temporary files for the cluster key pair. No target software list and
        /// no API URL are passed to this run. The result fails if ExecuteAsync fails or if any host
        /// is reported as failed.
        /// </summary>
        public async Task<ServiceResponse<ClusterTaskOutputDto>> ResetSSHTrustAsync(List<string> hostsFQDNs,
            string sshUserAccount,
            string sshPassword,
            string sshAuthKey,
            int sshPort,
            string clusterPublicSshKeyContent,
            string clusterPrivateSshKeyContent)
        {
            try
            {
                _logger.LogDebug("Running ResetSSHTrustAsync with hostsFQDNs: {Hosts} ,sshUserAccount: {SSHUserAccount} ,sshPort: {SSHPort}",
                string.Join(",", hostsFQDNs), sshUserAccount, sshPort);
                if (hostsFQDNs.Count == 0)
                {
                    _logger.LogError("No hosts to act on.");
                    return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BadRequest, "No hosts to act on");
                }

                if (string.IsNullOrWhiteSpace(sshUserAccount))
                {
                    _logger.LogError("SSH User Account is empty.");
                    return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BadRequest, "SSH User Account is empty.");
                }

                // One of the two credentials is enough. When both are present, the private key is
                // used and the password is ignored.
                if (string.IsNullOrWhiteSpace(sshPassword) && string.IsNullOrWhiteSpace(sshAuthKey))
                {
                    _logger.LogError("SSH Password and SSH Private Key are empty.");
                    return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BadRequest, "SSH Password and SSH Private Key are empty.");
                }

                // Only zero is rejected. Other values, including negative ones, go through to
                // ansible_port unchanged.
                if (sshPort == 0)
                {
                    _logger.LogError("SSH Port is empty.");
                    return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BadRequest, "SSH Port is empty.");
                }

                if (string.IsNullOrWhiteSpace(clusterPublicSshKeyContent))
                {
                    _logger.LogError("Public SSH Key content is empty.");
                    return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BadRequest, "Public SSH Key content is empty.");
                }

                if (string.IsNullOrWhiteSpace(clusterPrivateSshKeyContent))
                {
                    _logger.LogError("Private SSH Key content is empty.");
                    return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BadRequest, "Private SSH Key content is empty.");
                }

                StringBuilder fqdnsBuilder = new StringBuilder();

                foreach (var host in hostsFQDNs)
                {
                    fqdnsBuilder.Append(host).Append(',');
                }

                var fqdns = fqdnsBuilder.ToString();
                // Set before the connection settings, because those helpers only add other options
                // and extra variables and do not touch --tags.
                SetToolOption("--tags", "setupSSHTrust");
                _logger.LogDebug("Setting ansible ssh connection settings.");
                var setupConnectionResult = await SetupAnsibleConnectionSettingsForUnRegisteredHosts(
                    sshUserAccount,
                    sshPassword,
                    sshAuthKey,
                    sshPort);

                if (!setupConnectionResult)
                {
                    _logger.LogError("Error while setting up ansible connection settings.");
                    return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BackendError, "Error while setting up ansible connection settings.");
                }

                _logger.LogDebug("setting up temporary SSH keys for Ansible.");
                var setupSshKeysResult = await SetupTemporarySshKeysFilesForAnsibleAsync(clusterPublicSshKeyContent, clusterPrivateSshKeyContent);

                if (!setupSshKeysResult)
                {
                    _logger.LogError("Error while setting up temporary SSH keys for Ansible.");
                    return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BackendError, "Error while setting up temporary SSH keys for Ansible.");
                }

                _logger.LogDebug("Executing Playbook: {AnsiblePlaybooksPath} against hosts: {List}", _appConfig.AdvancedSettings.AnsiblePlaybooksPath, fqdns);
                var response = await ExecuteAsync(fqdns, _appConfig.AdvancedSettings.AnsiblePlaybooksPath);

                // The failed-host check also covers a response that reports success while its data
                // contains failed hosts.
                if (!response.Success || response.StatusCode != ResponseStatus.Ok ||response.Data?.GetFailedHosts().Count > 0)
                {
                    _logger.LogDebug("error while executing task, Description: {Description}", response.Description);
                    return new ServiceResponse<ClusterTaskOutputDto>(false, response.StatusCode, response.Description, response.Data);
                }

                _logger.LogDebug("Exiting SetupNewClusterAsync successfully.");
                return new ServiceResponse<ClusterTaskOutputDto>(true, ResponseStatus.Ok, response.Data);
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error in ResetSSHTrustAsync: {Message}", e.Message);
                _logger.LogDebug(e.ToString());
                return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BackendError, $"Unexpected error encountered while resetting SSH trust, description: {e.Message}");
            }
            finally
            {
                await CleanupTemporarySshKeysAsync();
            }
        }

        /// <summary>
        /// Shared path for every operation on hosts that are already registered. It joins the FQDNs
        /// and tags, uses the cluster's SSH account, and decrypts the cluster's stored private key
        /// into a temporary file for --private-key. It then adds the port, the target software JSON
        /// (defaulting to the cluster's own list), any extra JSON settings and the API URL. The
        /// finally block deletes the temporary key whether the run succeeds or fails.
        /// </summary>
        private async Task<ServiceResponse<ClusterTaskOutputDto>> RunTasksOnRegisteredHosts(
           Cluster cluster,
           List<Host> hosts,
           List<string> tagsToExecute,
           ICollection<TargetSoftware> targetSoftwares = null,
           List<string> optionalJsonExtraVars = null)
        {
            try
            {
                _logger.LogDebug("Running RunTasksOnRegisteredHosts to Cluster: {Name} with hosts: {Hosts} , tagsToExecute: {Tags} ,targetSoftwares: {TargetSoftwares}, optionalJsonExtraVars: {OptionalJsonExtraVars}",
                     cluster.Name, String.Join(",", hosts.Select(h => h.FQDN)), tagsToExecute, targetSoftwares, optionalJsonExtraVars);

                // An empty list is rejected before any temporary file is written, and a null list
                // throws into the outer catch.
                if (!hosts.Any())
                {
                    _logger.LogError("No hosts to act on");
                    return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BadRequest, "No hosts to act on");
                }

                StringBuilder fqdnsBuilder = new StringBuilder();

                foreach (var host in hosts)
                {
                    fqdnsBuilder.Append(host.FQDN).Append(',');
                }

                string hostsFQDNs = fqdnsBuilder.ToString();

                StringBuilder tagsBuilder = new StringBuilder();
                // Puts a comma between tags and none after the last one. For example,
                // ["configure","stop"] gives "configure,stop". The comparison is by value against
                // the last tag, so this gives the expected result when the tags are distinct.
                foreach (var tag in tagsToExecute)
                {
                    tagsBuilder.Append(tag);
                    if (!tag.Equals(tagsToExecute.Last()))
                    {
                        tagsBuilder.Append(',');
                    }
                }

                var tagsToExecuteFormatted = tagsBuilder.ToString();
                _logger.LogDebug("settings tags: {Tags}", tagsToExecuteFormatted);
                SetToolOption("--tags", tagsToExecuteFormatted);

                _logger.LogDebug("ssh user account used: {SSHUserAccount}", cluster.SSHUserAccount);
                // Registered hosts are always reached through the cluster's stored account, unlike
                // the setup paths that take credentials from the caller.
                SetToolOption("-u", cluster.SSHUserAccount);
                _logger.LogDebug("setting up temporary SSH keys for Ansible.");


                string sshPrivateKeyContent = null;

                try
                {
                    // A decryption failure stops the run here, before any file is written, and its
                    // message suggests resetting SSH trust.
                    sshPrivateKeyContent = _encryptionService.Decrypt(cluster.EncryptedPrivateKey);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error while decrypting cluster private key, if this issue persists, please rest the SSH trust in the cluster by running Cluster Actions -> Reset SSH Trust , contact support@vendor.example for help, error details: {Message}", ex.Message);
                    _logger.LogError(ex.ToString());
                    return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BackendError, "Error while decrypting cluster private key, if this issue persists, please rest the SSH trust in the cluster by running Cluster Actions -> Reset SSH Trust , contact support@vendor.example for help, error details: " + ex.Message);
                }

                _logger.LogDebug("Writing private key to temporary file...");
                var sshPrivateKeyPathResponse = await WriteTemporarySshKeyAsync(sshPrivateKeyContent);

                if (!sshPrivateKeyPathResponse.Success)
                {
                    _logger.LogError("Error while writing temporary SSH key, description: {Desc}", sshPrivateKeyPathResponse.Description);
                    return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BackendError, "Error while writing temporary SSH key, description: " + sshPrivateKeyPathResponse.Description);
                }

                // Stored in the shared private key field so the finally block's cleanup deletes
                // the decrypted key file after the run.
                privateSshKeyPath = sshPrivateKeyPathResponse.Data;

                _logger.LogDebug("ssh private key used: {Path}", sshPrivateKeyPathResponse.Data);
                SetToolOption("--private-key", privateSshKeyPath);

                _logger.LogDebug("ssh port used: {SSHPort}", cluster.SSHPort);
                // The port goes in as an extra variable named ansible_port, rather than as a
                // command-line flag.
                SetToolExtraVars("ansible_port", cluster.SSHPort.ToString());

                var targetSoftwaresObject = new Dictionary<string, ICollection<TargetSoftware>>();
                // A null argument falls back to every target software on the cluster, which is how
                // UninstallHostsFromClusterAsync and UpdateHostsConfigAsync send the full list.
                if (targetSoftwares != null)
                {
                    targetSoftwaresObject["targetSoftwares"] = targetSoftwares;
                }
                else
                {
                    targetSoftwaresObject["targetSoftwares"] = cluster.TargetSoftwares;
                }

                string json;
                try
                {
                    json = JsonSerializer.Serialize(targetSoftwaresObject);
                    _logger.LogDebug("settings target software: {Value}", json);
                    SetToolJsonExtraVars(json);
                }
                catch (Exception e)
                {
                    _logger.LogError(e, "Failed to Serialize targetSoftwares: {Message}", e.Message);
                    _logger.LogDebug(e.ToString());
                    return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BackendError, "Unexpected error encountered while serializing targetSoftwares.");
                }

                // Each entry becomes its own --extra-vars argument after the targetSoftwares JSON,
                // so keys in these settings take precedence over that JSON. A null list adds
                // nothing.
                optionalJsonExtraVars?.ForEach(extraVar =>
                {
                    _logger.LogDebug("settings extra vars: {Value}", extraVar);
                    SetToolJsonExtraVars(extraVar);
                });

                var apiUrl = _appConfig.GetApiUrl();
                _logger.LogDebug("setting API URL: {Url}", apiUrl);
                SetToolExtraVars("ApiURL", apiUrl);

                // All hosts run in one process with one combined result. Any failed host makes the
                // response fail, while its Data still carries every host's status.
                var response = await ExecuteAsync(hostsFQDNs, _appConfig.AdvancedSettings.AnsiblePlaybooksPath);

                if (!response.Success || response.StatusCode != ResponseStatus.Ok)
                {
                    _logger.LogDebug("Failed Executing Task on Hosts: {Description}", response.Description);
                    return new ServiceResponse<ClusterTaskOutputDto>(false, response.StatusCode, response.Description, response.Data);
                }

                _logger.LogDebug("Exiting RunTasksOnRegisteredHosts successfully.");
                return new ServiceResponse<ClusterTaskOutputDto>(true, ResponseStatus.Ok, response.Data);
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error in RunTasksOnRegisteredHosts: {Message}", e.Message);
                _logger.LogDebug(e.ToString());
                return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BackendError, "Unexpected error encountered while running tasks on registered hosts.");
            }
            finally
            {
                await CleanupTemporarySshKeysAsync();
            }
        }

        /// <summary>
        /// Copies each configured variable into the process start info on its own. A variable that
        /// cannot be set is logged and skipped, and the remaining ones are still applied.
        /// </summary>
        private void SetToolEnviromentVariables(ProcessStartInfo startInfo)
        {
            foreach (var key in EnvironmentVariables.Keys)
            {
                try
                {
                    startInfo.EnvironmentVariables[key] = EnvironmentVariables[key];
                }
                catch (Exception e)
                {
                    _logger.LogError(e, "Error while setting environment variable {Key} with value: {Value}, Message: {Message}", key, EnvironmentVariables[key], e.Message);
                    _logger.LogDebug(e.ToString());
                }
            }
        }

        /// <summary>
        /// Adds the variable or replaces its value, so the last call for a key wins. For example,
        /// two ansible_port calls leave only the second port.
        /// </summary>
        private void SetToolExtraVars(string key, string value = null)
        {
            if (ToolExtraVars.ContainsKey(key))
            {
                ToolExtraVars[key] = value;
            }
            else
            {
                ToolExtraVars.Add(key, value);
            }
        }
        /// <summary>
        /// Appends without checking for duplicates, so the same JSON added twice is passed twice.
        /// </summary>
        private void SetToolJsonExtraVars(string jsonString)
        {
            ToolJsonExtraVars.Add(jsonString);
        }
        /// <summary>
        /// Adds the option or replaces its value. Each flag is stored once, so a later --tags
        /// replaces an earlier one rather than adding a second --tags argument.
        /// </summary>
        private void SetToolOption(string key, string value = null)
        {
            if (ToolOptions.ContainsKey(key))
            {
                ToolOptions[key] = value;
            }
            else
            {
                ToolOptions.Add(key, value);
            }
        }

        /// <summary>
        /// Sets the login user and port for hosts that have no stored cluster key, then picks the
        /// authentication method. A private key, when given, is written to a temporary file and
        /// used for --private-key. Otherwise the password is written to a JSON file. The method
        /// returns false only when the key file cannot be written. An error while creating the
        /// password file propagates to the caller's catch.
        /// </summary>
        private async Task<bool> SetupAnsibleConnectionSettingsForUnRegisteredHosts(
            string sshUsername, string sshPassword, string sshPrivateKey, int sshPort
        )
        {
            _logger.LogDebug("Setting up Ansible connection settings for unregistered hosts");
            _logger.LogDebug("ssh user account used: {SSHUserAccount}", sshUsername);
            SetToolOption("-u", sshUsername);

            _logger.LogDebug("ssh port used: {SSHPort}", sshPort);
            SetToolExtraVars("ansible_port", sshPort.ToString());

            // A private key takes precedence, so when both a key and a password are supplied, the
            // password is never written.
            if (!string.IsNullOrWhiteSpace(sshPrivateKey))
            {
                var sshPrivateKeyPathResponse = await WriteTemporarySshKeyAsync(sshPrivateKey);

                if (!sshPrivateKeyPathResponse.Success)
                {
                    _logger.LogError("Error while getting temporary private key file path, description: {Description}", sshPrivateKeyPathResponse.Description);
                    return false;
                }

                userProvidedPrivateKeyFilePath = sshPrivateKeyPathResponse.Data;
                _logger.LogDebug("setting private key: {Path}", userProvidedPrivateKeyFilePath);
                SetToolOption("--private-key", userProvidedPrivateKeyFilePath);
            }
            else
            {
                // The password goes to ansible-playbook in an owner-only temporary file passed as
                // --extra-vars @file, never as a process argument. The file is JSON, which carries
                // the password as it is, so the key=value escaping is not applied. It takes the key
                // file's field, so the cleanup after the run deletes it.
                userProvidedPrivateKeyFilePath = Path.Combine(Path.GetTempPath(), $"bramerix_ssh_key_{GenerateSecureRandomString(32)}");
                _logger.LogDebug("setting ansible_ssh_pass.");
                _logger.LogDebug("setting ansible_become_password.");
                // CreateNew makes the open fail if a file with the random name already exists, and
                // the create mode gives the file owner-only read and write permissions from the
                // moment it is created.
                await using (var passwordFile = new FileStream(userProvidedPrivateKeyFilePath, new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write, UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite }))
                    await JsonSerializer.SerializeAsync(passwordFile, new Dictionary<string, string> { ["ansible_ssh_pass"] = sshPassword, ["ansible_become_password"] = sshPassword });
                // Uses the --extra-vars option slot, so only one @file value can be set per run.
                // Other extra variables still follow as separate arguments built from the other
                // collections.
                SetToolOption("--extra-vars", $"@{userProvidedPrivateKeyFilePath}");

            }
            // Both branches succeed here. The only false return is the key-write failure above.
            return true;
        }

        /// <summary>
        /// Prepares and runs the playbook for a cluster that does not exist yet, using the caller's
        /// credentials. The requested target software list and the settings JSON come from the
        /// input rather than a stored cluster. It mirrors AddNewHostsToCluster: ValidateOnly runs
        /// only the validation tags and writes no cluster key files. Here, though, any failed host
        /// also fails the whole result.
        /// </summary>
        public async Task<ServiceResponse<ClusterTaskOutputDto>> SetupNewClusterAsync(
            NewClusterInputDto input,
            bool ValidateOnly, string targetSoftwareSettings,
            string publicSshKeyContent,
            string privateSshKeyContent)
        {
            try
            {
                _logger.LogDebug("Running SetupNewClusterAsync with input: {Input} ,ValidateOnly: {ValidateOnly} ,targetSoftwareSettings: {Settings}",
                Utils.GetDtoAsString(input), ValidateOnly, targetSoftwareSettings);
                if (input == null)
                {
                    _logger.LogWarning("Input parameter is empty");
                    return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BadRequest, "Input parameter is empty.");
                }

                // Only null is rejected. An empty string passes this check and is still added
                // later as an empty JSON extra variable.
                if (targetSoftwareSettings == null)
                {
                    _logger.LogDebug("targetSoftwareSettings parameter is empty");
                    return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BadRequest, "targetSoftwareSettings parameter is empty.");
                }

                if (string.IsNullOrWhiteSpace(publicSshKeyContent))
                {
                    _logger.LogError("Public SSH Key content is empty.");
                    return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BadRequest, "Public SSH Key content is empty.");
                }

                if (string.IsNullOrWhiteSpace(privateSshKeyContent))
                {
                    _logger.LogError("Private SSH Key content is empty.");
                    return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BadRequest, "Private SSH Key content is empty.");
                }

                StringBuilder fqdnsBuilder = new StringBuilder();

                // Unlike AddNewHostsToCluster, there is no empty-host check, so an empty
                // input.Hosts list yields an empty -i value.
                foreach (var host in input.Hosts)
                {
                    fqdnsBuilder.Append(host.FQDN).Append(',');
                }

                var fqdns = fqdnsBuilder.ToString();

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

                var setupConnectionResult = await SetupAnsibleConnectionSettingsForUnRegisteredHosts(
                    input.SSHUserAccount,
                    input.SSHPassword,
                    input.SSHPrivateKey,
                    input.SSHPort);

                if (!setupConnectionResult)
                {
                    _logger.LogError("Error while setting up ansible connection settings.");
                    return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BackendError, "Error while setting up ansible connection settings.");
                }

                if (!ValidateOnly)
                {
                    _logger.LogDebug("setting up temporary SSH keys for Ansible.");
                    var setupSshKeysResult = await SetupTemporarySshKeysFilesForAnsibleAsync(publicSshKeyContent, privateSshKeyContent);

                    if (!setupSshKeysResult)
                    {
                        _logger.LogError("Error while setting up temporary SSH keys for Ansible.");
                        return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BackendError, "Error while setting up temporary SSH keys for Ansible.");
                    }
                }

                // Serializes the input DTOs, not stored TargetSoftware entities. The playbook sees
                // the software names and versions exactly as the request gave them.
                var targetSoftwaresObject = new Dictionary<string, ICollection<TargetSoftwareInputDto>>()
                {
                    {"targetSoftwares",input.TargetSoftwares }
                };

                string json;
                try
                {
                    json = JsonSerializer.Serialize(targetSoftwaresObject);
                    _logger.LogDebug("setting target softwares names & version: {Value}", json);
                    SetToolJsonExtraVars(json);
                }
                catch (Exception e)
                {
                    _logger.LogError(e, "Failed to Serialize targetSoftwares: {Msg}", e.Message);
                    _logger.LogDebug(e.ToString());
                    return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BackendError, "Unexpected error encountered while serializing targetSoftwares.");
                }

                _logger.LogDebug("setting target softwares configuration options: {Value}", targetSoftwareSettings);
                SetToolJsonExtraVars(targetSoftwareSettings);

                var apiUrl = _appConfig.GetApiUrl();
                _logger.LogDebug("setting API URL: {Url}", apiUrl);
                SetToolExtraVars("ApiURL", apiUrl);

                _logger.LogDebug("Executing Playbook: {AnsiblePlaybooksPath} against hosts: {List}", _appConfig.AdvancedSettings.AnsiblePlaybooksPath, fqdns);

                var response = await ExecuteAsync(fqdns, _appConfig.AdvancedSettings.AnsiblePlaybooksPath);

                if (!response.Success || response.StatusCode != ResponseStatus.Ok || response.Data?.GetFailedHosts().Count > 0)
                {
                    _logger.LogDebug("error while executing task, Description: {Description}", response.Description);
                    return new ServiceResponse<ClusterTaskOutputDto>(false, response.StatusCode, response.Description, response.Data);
                }

                _logger.LogDebug("Exiting SetupNewClusterAsync successfully.");
                return new ServiceResponse<ClusterTaskOutputDto>(true, ResponseStatus.Ok, response.Data);
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error in SetupNewClusterAsync: {Message}", e.Message);
                _logger.LogDebug(e.ToString());
                return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BackendError, "Unexpected error encountered while setting up new cluster.");
            }
            finally
            {
                await CleanupTemporarySshKeysAsync();
            }
        }

        /// <summary>
        /// Writes the cluster's public key and then its private key to separate temporary files.
        /// Each path is recorded in its field for cleanup and passed to the playbook as an extra
        /// variable. If the second write fails, WriteTemporarySshKeyAsync's own cleanup has already
        /// deleted every tracked file, including the public key written just before.
        /// </summary>
        private async Task<bool> SetupTemporarySshKeysFilesForAnsibleAsync(string publicSshKeyContent, string privateSshKeyContent)
        {
            try
            {
                var publicKeyResponse = await WriteTemporarySshKeyAsync(publicSshKeyContent);

                if (!publicKeyResponse.Success)
                {
                    _logger.LogError("Could not get public key path, Description: {Desc}", publicKeyResponse.Description);
                    return false;
                }

                publicSshKeyPath = publicKeyResponse.Data;

                _logger.LogDebug("Setting public key path: {Path}", publicSshKeyPath);
                SetToolExtraVars("cluster_ssh_public_key_path", publicSshKeyPath);

                // The private key is written even though the playbook only receives its path. The
                // path goes into the same field that RunTasksOnRegisteredHosts uses, so one
                // cleanup covers both cases.
                var privateKeyResponse = await WriteTemporarySshKeyAsync(privateSshKeyContent);

                if (!privateKeyResponse.Success)
                {
                    _logger.LogError("Could not get private key path, Description: {Desc}", privateKeyResponse.Description);
                    return false;
                }

                privateSshKeyPath = privateKeyResponse.Data;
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
        /// Runs the start tag with the given software list, or with the cluster's full list when
        /// that argument is null, and adds the host-specific settings JSON.
        /// </summary>
        public async Task<ServiceResponse<ClusterTaskOutputDto>> StartHostsServicesAsync(Cluster cluster, List<Host> hosts, ICollection<TargetSoftware> targetSoftwares, string hostSpecificSettings)
        {
            try
            {
                _logger.LogDebug("Running StartHostsServicesAsync to Cluster: {Name} with hosts: {Hosts}, targetSoftwares: {TargetSoftwares}",
                   cluster.Name, Utils.GetDtoAsString(hosts), targetSoftwares);

                var response = await RunTasksOnRegisteredHosts(
                        cluster,
                        hosts,
                        new List<string>(1) { "start" },
                        targetSoftwares,
                        new List<string>(1) { hostSpecificSettings }
                    );

                return response;
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error in StartHostsServicesAsync: {Message}", e.Message);
                _logger.LogDebug(e.ToString());
                return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BackendError, "Unexpected error encountered while starting hosts services.");
            }
        }

        /// <summary>
        /// Same as StartHostsServicesAsync but with the stop tag. Failures come back from
        /// RunTasksOnRegisteredHosts with the per-host data.
        /// </summary>
        public async Task<ServiceResponse<ClusterTaskOutputDto>> StopHostsServicesAsync(Cluster cluster, List<Host> hosts, ICollection<TargetSoftware> targetSoftwares, string hostSpecificSettings)
        {
            try
            {
                _logger.LogDebug("Running StopHostsServicesAsync to Cluster: {Name} with hosts: {Hosts}, targetSoftwares: {TargetSoftwares}",
                    cluster.Name, Utils.GetDtoAsString(hosts), targetSoftwares);

                var response = await RunTasksOnRegisteredHosts(
                        cluster,
                        hosts,
                        new List<string>(1) { "stop" },
                        targetSoftwares,
                        new List<string>(1) { hostSpecificSettings }
                    );

                return response;
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error in StopHostsServicesAsync: {Message}", e.Message);
                _logger.LogDebug(e.ToString());
                return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BackendError, "Unexpected error encountered while stopping hosts services.");
            }
        }

        /// <summary>
        /// Runs the uninstall tag with a null software list, so RunTasksOnRegisteredHosts sends the
        /// cluster's full target software list.
        /// </summary>
        public async Task<ServiceResponse<ClusterTaskOutputDto>> UninstallHostsFromClusterAsync(Cluster cluster, List<Host> hosts, string hostsSpecificSettings)
        {
            try
            {
                _logger.LogDebug("Running UninstallHostsFromClusterAsync to Cluster: {Name} with hosts: {Hosts}",
                    cluster.Name, Utils.GetDtoAsString(hosts));

                var response = await RunTasksOnRegisteredHosts(
                        cluster,
                        hosts,
                        new List<string> { "uninstall" },
                        null,
                        new List<string> { hostsSpecificSettings }
                    );

                return response;
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error in UninstallHostsFromClusterAsync: {Message}", e.Message);
                _logger.LogDebug(e.ToString());
                return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BackendError, "Unexpected error encountered while uninstalling hosts from cluster.");
            }
        }

        /// <summary>
        /// Always runs configure, then a start or stop tag chosen by the desired service status.
        /// The comparison ignores case: "Inactive" gives ["configure","stop"] → "configure,stop". A
        /// null or unrecognized status is logged and treated as active.
        /// </summary>
        public async Task<ServiceResponse<ClusterTaskOutputDto>> UpdateHostsConfigAsync(Cluster cluster, List<Host> hosts, string targetSoftwareSettings, string configuredServiceStatus)
        {
            try
            {
                _logger.LogDebug("Running UpdateHostsConfigAsync to Cluster: {Name} with hosts: {Hosts}, targetSoftwareSettings: {TargetSoftwareSettings}",
                        cluster.Name, Utils.GetDtoAsString(hosts), targetSoftwareSettings);

                var tagsToExecute = new List<string> { "configure" };
                if (configuredServiceStatus?.ToLower() == "active")
                {
                    tagsToExecute.Add("start");
                }
                else if (configuredServiceStatus?.ToLower() == "inactive")
                {
                    tagsToExecute.Add("stop");
                }
                else
                {
                    _logger.LogWarning("Unknown Configured Service Status: {ConfiguredServiceStatus}, defaulting to 'active'", configuredServiceStatus);
                    tagsToExecute.Add("start");
                }

                var response = await RunTasksOnRegisteredHosts(
                    cluster,
                    hosts,
                    tagsToExecute,
                    null,
                    [targetSoftwareSettings]);

                return response;
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error in UpdateHostsConfigAsync: {Message}", e.Message);
                _logger.LogDebug(e.ToString());
                return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BackendError, "Unexpected error encountered while Updating hosts Configurations.");
            }
        }

        /// <summary>
        /// Upgrades target software in three stages. First the requirements are validated against
        /// the new versions. If that fails, validation runs again with the current versions and the
        /// error is returned. Second, each requested version is checked and resolved to a concrete
        /// version, using host facts when the software comes from the OS default repository. Third,
        /// the install tag runs with a deep copy that holds the resolved versions, so the caller's
        /// collection is not changed.
        /// </summary>
        public async Task<ServiceResponse<ClusterTaskOutputDto>> UpgradeHostsServicesAsync(
            Cluster cluster,
            List<Host> hosts,
            ICollection<TargetSoftware> currentTargetSoftwaresVersions,
            ICollection<TargetSoftware> newTargetSoftwaresVersions)
        {
            try
            {
                _logger.LogDebug("Running UpgradeHostsServicesAsync to Cluster: {Name} with hosts: {Hosts}, currentTargetSoftwaresVersions: {CurrentVersions} newTargetSoftwares: {NewVersions}",
                        cluster.Name, Utils.GetDtoAsString(hosts), currentTargetSoftwaresVersions, newTargetSoftwaresVersions);

                if (hosts.Count == 0)
                {
                    _logger.LogError("No hosts to act on.");
                    return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BadRequest, "No hosts to act on");
                }

                _logger.LogDebug("Validating target software requirements on hosts: {Hosts} ", Utils.GetDtoAsString(hosts));

                // Only one tag runs here. Its result supplies each host's facts, including the
                // lists of versions that the resolution loop below reads.
                var validateResult = await RunTasksOnRegisteredHosts(
                    cluster,
                    hosts,
                    new List<string> { "validateTargetSoftwareRequirements" },
                    newTargetSoftwaresVersions
                );


                if (!validateResult.Success)
                {
                    var errorMessage = $"Error while validating target software requirements for {
                        string.Join(",", newTargetSoftwaresVersions.Select(t => t.Name))} " +
                        $"Upgrade to Version: {
                        string.Join(" ,", newTargetSoftwaresVersions.Select(t => t.Name + " (" + t.Version + ")"))}: , " +
                        $"Error:{validateResult.Description}";

                    _logger.LogError(errorMessage);

                    _logger.LogDebug("Attempting to rollback repository configuration to current versions");

                    try
                    {
                        // After a failed validation, the same validation tag runs again with the
                        // current versions, as the rollback step. Its outcome is only logged, and
                        // the method returns the original validation error whether this step
                        // succeeds, fails or throws.
                        var rollbackResult = await RunTasksOnRegisteredHosts(
                            cluster,
                            hosts,
                            new List<string> { "validateTargetSoftwareRequirements" },
                            currentTargetSoftwaresVersions
                        );

                        if (rollbackResult.Success)
                        {
                            _logger.LogInformation("Successfully rolled back repository configuration to current versions");
                        }
                        else
                        {
                            _logger.LogWarning("Failed to rollback repository configuration: {Description}", rollbackResult.Description);
                        }
                    }
                    catch (Exception rollbackEx)
                    {
                        _logger.LogError(rollbackEx, "Exception occurred while attempting to rollback repository configuration: {Message}", rollbackEx.Message);
                    }

                    return new ServiceResponse<ClusterTaskOutputDto>(false, validateResult.StatusCode, errorMessage, validateResult.Data);
                }

                // Resolved versions are written into the copy only. newTargetSoftwaresVersions
                // keeps the requested strings, such as "17.x", and the final log line shows those.
                var updatedTargetSoftwares = Utils.DeepClone(newTargetSoftwaresVersions);

                foreach (var targetSoftware in newTargetSoftwaresVersions)
                {
                    var tsName = targetSoftware.Name;
                    var requestedVersion = targetSoftware.Version;

                    // Accepts four shapes: "17.2.1", "17.2", "17.2.x" and "17.x". A bare "17" or
                    // "latest" is rejected, and so is null, which short-circuits before any regex
                    // runs.
                    if (requestedVersion == null || !Regex.IsMatch(requestedVersion, @"^\d+\.\d+\.\d+$") &&
                        !Regex.IsMatch(requestedVersion, @"^\d+\.\d+$") &&
                        !Regex.IsMatch(requestedVersion, @"^\d+\.\d+\.x$") &&
                        !Regex.IsMatch(requestedVersion, @"^\d+\.x$"))
                    {
                        var err = $"Targeted {tsName} version ({requestedVersion}) is not valid.";
                        _logger.LogError(err);
                        return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BadRequest, err, validateResult.Data);
                    }

                    string resolvedVersion = requestedVersion;

                    if (targetSoftware.Repository == RepositoryType.OSDefault)
                    {
                        // The name of the host-facts property is derived from the software name,
                        // and the lookup ignores case. For a software named Foo this looks up
                        // AvailableFooVersions, and a name with no such property fails the
                        // upgrade.
                        var propName = "Available" + tsName + "Versions";
                        var property = typeof(AnsibleHostFacts).GetProperty(propName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);

                        if (property == null)
                        {
                            var err = "Unable to determine available versions for " + tsName + ". If this issue persists, Please contact support at support@vendor.example .";
                            _logger.LogError("AnsibleHostFacts property {PropertyName} does not exist for target software {TargetSoftware}",
                                propName, tsName);
                            return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BadRequest, err, validateResult.Data);
                        }

                        // Every host must report a version list. If even one host lacks it, the
                        // upgrade stops before any version is resolved.
                        if (validateResult.Data.GetAllHosts().Any(h => property.GetValue(h.Facts) == null))
                        {
                            var err = "Available " + tsName + " versions information is missing from some hosts.";
                            _logger.LogError(err);
                            return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BadRequest, err, validateResult.Data);
                        }

                        if (requestedVersion.EndsWith(".x"))
                        {
                            _logger.LogDebug("Resolving version ending with .x for {TargetSoftware}: {Version}",
                                tsName, requestedVersion);

                            // Strips the ".x" pattern to get a prefix. For example, "17.x" gives
                            // "17" and "17.2.x" gives "17.2".
                            var versionPrefix = requestedVersion.Replace(".x", "");

                            var availableVersions = new List<string>();

                            foreach (var host in validateResult.Data.GetAllHosts())
                            {
                                var hostVersions = property.GetValue(host.Facts) as ICollection<string>;

                                if (hostVersions != null)
                                {
                                    availableVersions.AddRange(hostVersions);
                                }
                            }

                            // Versions are pooled across all hosts, deduplicated and filtered by
                            // prefix. They must also parse as System.Version, which needs at least
                            // major and minor parts, and are then sorted highest first. For
                            // example, with ["17.1","17.4.2","16.9"] and prefix "17", the matches
                            // are 17.4.2 and 17.1, so "17.4.2" is chosen.
                            var matchingVersions = availableVersions
                                .Distinct()
                                .Where(v => v == versionPrefix || v.StartsWith(versionPrefix + "."))
                                .Where(v => Version.TryParse(v, out _))
                                .Select(v => new Version(v))
                                .OrderByDescending(v => v)
                                .ToList();

                            if (matchingVersions.Count == 0)
                            {
                                var err = $"No versions matching pattern {requestedVersion} found for {tsName} " +
                                         $"in available versions across all hosts.";
                                _logger.LogError(err);
                                return new ServiceResponse<ClusterTaskOutputDto>(false,
                                    ResponseStatus.BadRequest,
                                    err,
                                    validateResult.Data);
                            }

                            resolvedVersion = matchingVersions.First().ToString();

                            _logger.LogDebug("Resolved version {Pattern} to {ResolvedVersion} for {TargetSoftware}",
                                requestedVersion, resolvedVersion, tsName);
                        }

                        // Pooling can pick a version that only some hosts have, so every host is
                        // checked for the resolved string. Any host without it is named in the
                        // error.
                        if (validateResult.Data.GetAllHosts().Any(h =>
                        {
                            var availableVersions = property.GetValue(h.Facts) as ICollection<string>;
                            return availableVersions == null || !availableVersions.Contains(resolvedVersion);
                        }))
                        {
                            var hostsWithoutTargetSoftware = validateResult.Data.GetAllHosts()
                                .Where(h =>
                                {
                                    var availableVersions = property.GetValue(h.Facts) as ICollection<string>;
                                    return availableVersions == null || !availableVersions.Contains(resolvedVersion);
                                })
                                .Select(h => h.FQDN);

                            var err = $"Requested {tsName} version ({resolvedVersion}) is not available " +
                                     $"on hosts: {String.Join(", ", hostsWithoutTargetSoftware)}.";
                            _logger.LogError(err);
                            return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BadRequest, err,
                                validateResult.Data);
                        }
                    }
                    else
                    {
                        _logger.LogDebug("Skipping host-level version availability check for {TargetSoftware} - Repository type is {RepositoryType}, versions are pre-validated",
                            tsName, targetSoftware.Repository);
                    }


                    // Every version must parse here. A ".x" pattern from a repository other than
                    // the OS default is never resolved above, so it fails this parse and the
                    // method returns BadRequest.
                    if (!Version.TryParse(resolvedVersion, out var parsedResolvedVersion))
                    {
                        var err = $"Resolved {tsName} version ({resolvedVersion}) could not be parsed as a valid version.";
                        _logger.LogError(err);
                        return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BadRequest, err, validateResult.Data);
                    }

                    // The copy is matched by name, and the major component of the resolved version
                    // becomes MajorVersion. For example, "17.4.2" sets MajorVersion to "17".
                    updatedTargetSoftwares.First(t => t.Name == tsName).Version = resolvedVersion;
                    updatedTargetSoftwares.First(t => t.Name == tsName).MajorVersion = parsedResolvedVersion.Major.ToString();
                }

                _logger.LogDebug("Upgrading target software: {TargetSoftwares} to version: {Version} on hosts: {Hosts}",
                    String.Join(",", newTargetSoftwaresVersions.Select(t => t.Name)),
                    String.Join(",", newTargetSoftwaresVersions.Select(t => t.Version)),
                    Utils.GetDtoAsString(hosts));

                // Only the install tag runs here, with the resolved copies. Validation has already
                // passed in the first stage.
                var response = await RunTasksOnRegisteredHosts(
                    cluster, hosts,
                    new List<string> { "InstallTargetSoftware" },
                    updatedTargetSoftwares
                );

                if (!response.Success)
                {
                    var err = $"Error while upgrading target software {
                        string.Join(",", updatedTargetSoftwares.Select(t => t.Name))} " +
                              $"to Version: {
                                  string.Join(" ,", updatedTargetSoftwares.Select(t => t.Name + " (" + t.Version + ")"))}: , " +
                              $"Error:{response.Description}";

                    _logger.LogError(err);
                    return new ServiceResponse<ClusterTaskOutputDto>(false, response.StatusCode, err,
                        response.Data);
                }

                _logger.LogDebug("Exiting UpgradeHostsServicesAsync successfully.");
                return new ServiceResponse<ClusterTaskOutputDto>(true, ResponseStatus.Ok, response.Data);
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error in UpgradeHostsServicesAsync: {Message}", e.Message);
                _logger.LogDebug(e.ToString());
                return new ServiceResponse<ClusterTaskOutputDto>(
                    false,
                    ResponseStatus.BackendError,
                    $"Unexpected error encountered while upgrading hosts services, error: {e.Message}.");
            }
        }

        /// <summary>
        /// Writes key text to a new temporary file and returns its path as Data. The path is not
        /// stored in any field here: the caller decides which field tracks it. Empty input returns
        /// BadRequest without touching disk. On any failure, the partly written file is deleted
        /// along with every file already tracked for the current operation.
        /// </summary>
        private async Task<ServiceResponse<string>> WriteTemporarySshKeyAsync(string sshKey)
        {
            string tempPath = null;

            if (string.IsNullOrEmpty(sshKey))
                return new ServiceResponse<string>(false, ResponseStatus.BadRequest, "SSH key cannot be empty");

            try
            {
                _logger.LogDebug("Writing temporary SSH key");
                
                // Normalize the SSH key to fix potential file integrity issues
                // 1. Normalize line endings: replace CRLF with LF
                var normalizedSshKey = sshKey.Replace("\r\n", "\n").TrimEnd();
                
                // 2. Ensure exactly one trailing newline (critical for OpenSSH ed25519/p521 keys)
                //    - Multiple trailing newlines can corrupt the key file
                //    - No trailing newline causes "error in libcrypto"
                if (!normalizedSshKey.EndsWith('\n'))
                {
                    normalizedSshKey += '\n';
                }
                
                var tempFileName = $"bramerix_ssh_key_{GenerateSecureRandomString(32)}";
                tempPath = Path.Combine(Path.GetTempPath(), tempFileName);

                // FileMode.Create replaces an existing file of the same name. WriteThrough asks
                // the OS to push the bytes to disk as they are written, and FileShare.None blocks
                // other opens of the file while it is being written.
                await using (var fs = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
                {
                    // Explicitly set 0600 permissions before writing to ensure security
                    File.SetUnixFileMode(tempPath, UnixFileMode.UserRead | UnixFileMode.UserWrite);

                    // ASCII matches the text form of SSH keys. Any non-ASCII character would be
                    // written as '?'.
                    await using var writer = new StreamWriter(fs, System.Text.Encoding.ASCII)
                    {
                        NewLine = "\n" // Ensure Unix line endings are used consistently
                    };

                    await writer.WriteAsync(normalizedSshKey);
                    await writer.FlushAsync();
                }

                // Diagnostic: Log the hash of the normalized SSH key content
                using (var sha256 = System.Security.Cryptography.SHA256.Create())
                {
                    var keyContentBytes = System.Text.Encoding.ASCII.GetBytes(normalizedSshKey);
                    var keyContentHash = sha256.ComputeHash(keyContentBytes);
                    var keyContentHashString = BitConverter.ToString(keyContentHash).Replace("-", "").ToLower();
                    _logger.LogDebug("SSH key content SHA256 hash: {Hash}", keyContentHashString);

                    // Diagnostic: Log the hash of the written file to verify integrity after disk write
                    using (var fileStream = File.OpenRead(tempPath))
                    {
                        // Reading the file back after the writer has closed makes this hash cover
                        // the bytes actually on disk. Comparing it with the content hash above
                        // shows whether the write changed anything.
                        var fileHash = await sha256.ComputeHashAsync(fileStream);
                        var fileHashString = BitConverter.ToString(fileHash).Replace("-", "").ToLower();
                        _logger.LogDebug("SSH key file SHA256 hash: {Hash}", fileHashString);
                    }
                }

                _logger.LogDebug("Successfully wrote temporary SSH key");

                return new ServiceResponse<string>(
                    success: true,
                    statusCode: ResponseStatus.Ok,
                    data: tempPath
                );
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to write temporary SSH key");
                // The partial file's path is not yet in any tracked field, so it has to be deleted
                // here directly.
                if (!string.IsNullOrEmpty(tempPath) && File.Exists(tempPath))
                    await Utils.SecureDeleteAsync(tempPath);
                // Also clears every file already tracked for this operation. For example, a
                // failure writing the private key also removes the public key file written just
                // before it.
                await CleanupTemporarySshKeysAsync();
                
                return new ServiceResponse<string>(
                    false,
                    ResponseStatus.BackendError,
                    "Failed to write SSH key file securely to disk.");
            }
        }
    }
}
