/*
 * Builds the command-line options, extra variables and JSON extra variables for an automation run
 * and then starts the run, either for hosts already registered to a cluster or for hosts of a
 * cluster being created. All builder methods write into shared instance collections: options and
 * plain extra variables are overwritten by key, while JSON extra variables accumulate in call
 * order. Registered-host runs decrypt the cluster's stored private key, write it to a temporary
 * file, add capabilities, settings and target software as JSON, call ExecuteAsync, and always
 * clean up the temporary keys afterwards. New-cluster setup first configures the SSH login from
 * the user's key or password, then adds the same JSON blocks and returns the comma-separated host
 * list for the caller to run against.
 */
using BrameRix.Dtos.ClusterDtos;
using BrameRix.Services.Interfaces;
using BrameRix.Models;
using System.Text;
using System.Diagnostics;
using System.Text.Json;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Dtos.HostDtos;
using BrameRix.Helpers;
using BrameRix.Infrastructure.Extensions;

namespace BrameRix.Services.AnsiblePlaybookService;

public partial class AnsiblePlaybookService : IAnsiblePlaybookService
{
    /// <summary>
    /// Fills the shared option collections from the cluster and its hosts, runs ExecuteAsync
    /// against the host list, and maps the outcome to a ClusterTaskOutputDto response. Every
    /// failure, including a thrown exception, becomes a Fail response instead of propagating. An
    /// explicit targetSoftwares argument replaces the cluster's own list, and each
    /// optionalJsonExtraVars entry is appended after the built-in JSON blocks.
    /// </summary>
    private async Task<ServiceResponse<ClusterTaskOutputDto>> RunTasksOnRegisteredHosts(Cluster cluster, List<Host> hosts, List<string> tagsToExecute, ICollection<TargetSoftware>? targetSoftwares = null, List<string>? optionalJsonExtraVars = null)
    {
        try
        {
            _logger.LogDebug($"Running {nameof(RunTasksOnRegisteredHosts)} to Cluster: {{Name}} with hosts: {{Hosts}} , tagsToExecute: {{Tags}} ,targetSoftwares: {{TargetSoftwares}}, optionalJsonExtraVars: {{OptionalJsonExtraVars}}", cluster.Name, string.Join(",", hosts.Select(h => h.FQDN)), tagsToExecute, targetSoftwares, optionalJsonExtraVars);

            // An empty host list returns BadRequest, and the finally block below still runs key
            // cleanup.
            if (!hosts.Any())
            {
                _logger.LogError("No hosts to act on");
                return ServiceResponse<ClusterTaskOutputDto>.Fail(ResponseStatus.BadRequest, "No hosts to act on");
            }

            // Each FQDN is followed by a comma, so hosts h1 and h2 produce "h1,h2," with a
            // trailing comma.
            StringBuilder hostFileBuilder = new();
            foreach (Host host in hosts)
            {
                hostFileBuilder.Append(host.FQDN).Append(',');
            }
            string hostsFQDNs = hostFileBuilder.ToString();
            string tagsList = string.Join(',', tagsToExecute);

            _logger.LogDebug("settings tags: {Tags}", tagsList);
            // The joined tags are wrapped in literal quotes, so tags ["install","restart"] give
            // the option value "\"install,restart\"".
            SetToolOption("--tags", "\"" + tagsList + "\"");

            _logger.LogDebug("ssh user account used: {SSHUserAccount}", cluster.SSHUserAccount);
            SetToolOption("-u", cluster.SSHUserAccount);

            _logger.LogDebug("setting up temporary SSH keys for Ansible.");
            string? sshPrivateKey = null;
            // Only ArgumentException from decryption is turned into the specific BackendError
            // below; any other exception reaches the outer catch and its generic message.
            try
            {
                sshPrivateKey = _encryptionService.Decrypt(cluster.EncryptedPrivateKey);
            }
            catch (ArgumentException exception)
            {
                _logger.LogError(exception, "Could not decrypt the cluster's SSH private key, please restore the EncryptionKey it was encrypted with, or reset the SSH trust in the cluster by running Cluster Actions -> Reset SSH Trust, contact support@vendor.example for help, error details: {Message}", exception.Message);
                _logger.LogError(exception.ToString());
                return ServiceResponse<ClusterTaskOutputDto>.Fail(ResponseStatus.BackendError, "Could not decrypt the cluster's SSH private key, please restore the EncryptionKey it was encrypted with, or reset the SSH trust in the cluster by running Cluster Actions -> Reset SSH Trust, contact support@vendor.example for help, error details: " + exception.Message);
            }
            _logger.LogDebug("Writing private key to temporary file...");
            var sshPrivateKeyResponse = await WriteTemporarySshKeyAsync(sshPrivateKey);
            if (!sshPrivateKeyResponse.Success)
            {
                _logger.LogError("Error while writing temporary SSH key, description: {Desc}", sshPrivateKeyResponse.ErrorSummary);
                return ServiceResponse<ClusterTaskOutputDto>.Fail(ResponseStatus.BackendError, "Error while writing temporary SSH key, details: " + sshPrivateKeyResponse.ErrorSummary);
            }

            privateSshKeyPath = sshPrivateKeyResponse.Data!;
            _logger.LogDebug("ssh private key used: {Path}", sshPrivateKeyResponse.Data);
            // The temporary file path, not the key text, is passed as the option value.
            SetToolOption("--private-key", privateSshKeyPath);

            _logger.LogDebug("ssh port used: {SSHPort}", cluster.SSHPort);
            SetToolExtraVars("ansible_port", cluster.SSHPort.ToString());

            _logger.LogDebug("setting cluster deployment type: {DeploymentType}", cluster.DeploymentType);
            // The enum's numeric value is sent, not its name, so the playbook side must compare
            // against the integer.
            SetToolExtraVars("clusterDeploymentType", ((int)cluster.DeploymentType).ToString());

            // Capabilities are sent only for existing deployments, and a missing capabilities
            // object stops the run with BadRequest before anything executes.
            if (cluster.DeploymentType == DeploymentType.Existing)
            {
                if (cluster.Capabilities == null)
                {
                    _logger.LogError("Cluster capabilities is null for an existing cluster, this may cause issues in the playbook execution, please update the cluster capabilities in the cluster settings to avoid any potential issues.");
                    return ServiceResponse<ClusterTaskOutputDto>.Fail(ResponseStatus.BadRequest,
                        "Cluster capabilities is null for an existing cluster, this may cause issues in the playbook execution, please update the cluster capabilities in the cluster settings to avoid any potential issues.");
                }
                
                ClusterCapabilities clusterCapabilities = cluster.Capabilities ?? new ClusterCapabilities();
                try
                {
                    string jsonClusterCapabilities = JsonSerializer.Serialize(clusterCapabilities);
                    _logger.LogDebug("setting cluster capabilities: {Capabilities}", jsonClusterCapabilities);
                    // Wrapping the object under one key produces {"clusterCapabilities":{...}}, so
                    // the playbook reads the values under that top-level name.
                    SetToolJsonExtraVars(JsonSerializer.Serialize(new Dictionary<string, ClusterCapabilities>
                    {
                        ["clusterCapabilities"] = clusterCapabilities
                    }));
                }
                catch (Exception exception)
                {
                    _logger.LogError(exception, "Failed to Serialize clusterCapabilities: {Message}", exception.Message);
                    _logger.LogDebug(exception.ToString());
                    return ServiceResponse<ClusterTaskOutputDto>.Fail(ResponseStatus.BackendError, "Unexpected error encountered while serializing clusterCapabilities.");
                }
            }

            // A cluster with no stored settings still sends a clusterSettings block, built from
            // default values.
            ClusterSettings settings = cluster.Settings ?? new ClusterSettings();
            try
            {
                string jsonSettings = JsonSerializer.Serialize(settings);
                _logger.LogDebug("setting cluster settings: {Settings}", jsonSettings);
                SetToolJsonExtraVars(JsonSerializer.Serialize(new Dictionary<string, ClusterSettings>
                {
                    ["clusterSettings"] = settings
                }));
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, "Failed to Serialize clusterSettings: {Message}", exception.Message);
                _logger.LogDebug(exception.ToString());
                return ServiceResponse<ClusterTaskOutputDto>.Fail(ResponseStatus.BackendError, "Unexpected error encountered while serializing clusterSettings.");
            }

            var targetSoftwaresDict = new Dictionary<string, ICollection<TargetSoftware>>();
            // Any non-null argument wins, including an empty collection, which sends an empty
            // targetSoftwares list instead of the cluster's own.
            if (targetSoftwares != null)
            {
                targetSoftwaresDict["targetSoftwares"] = targetSoftwares;
            }
            else
            {
                targetSoftwaresDict["targetSoftwares"] = cluster.TargetSoftwares;
            }
            try
            {
                string result = JsonSerializer.Serialize(
                targetSoftwaresDict
                );
                _logger.LogDebug("settings target software: {Value}", result);
                SetToolJsonExtraVars(result);
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, "Failed to Serialize targetSoftwares: {Message}", exception.Message);
                _logger.LogDebug(exception.ToString());
                return ServiceResponse<ClusterTaskOutputDto>.Fail(ResponseStatus.BackendError, "Unexpected error encountered while serializing targetSoftwares.");
            }

            if (optionalJsonExtraVars != null)
            {
                // Caller-supplied JSON strings are appended unchanged apart from quote escaping,
                // after capabilities, settings and target software.
                optionalJsonExtraVars.ForEach(extraVar =>
                {
                    _logger.LogDebug("settings extra vars: {Value}", extraVar);
                    SetToolJsonExtraVars(extraVar);
                });
            }

            string apiUrl = _appConfig.GetApiUrl();
            _logger.LogDebug("setting API URL: {Url}", apiUrl);
            SetToolExtraVars("ApiURL", apiUrl);

            // The result is computed from the requested tags and passed through to ExecuteAsync.
            bool isLongRunningOperation = IsLongRunningOperation(tagsToExecute);

            var cmdOutput = await ExecuteAsync(hostsFQDNs, _appConfig.AdvancedSettings.AnsiblePlaybooksPath, isLongRunningOperation);

            // A response is treated as failed if either its Success flag is false or its status
            // code is anything other than Success.
            if (!cmdOutput.Success || cmdOutput.StatusCode != ResponseStatus.Ok)
            {
                _logger.LogDebug("Failed Executing Task on Hosts, Error Summary: {ErrorSummary}, Details: {StructuredErrors}", cmdOutput.ErrorSummary, cmdOutput.StructuredErrors.ToLogString());
                return ServiceResponse<ClusterTaskOutputDto>.Fail(cmdOutput.StatusCode, cmdOutput.ErrorSummary, cmdOutput.StructuredErrors);
            }

            _logger.LogDebug("Exiting {Name} successfully.", nameof(RunTasksOnRegisteredHosts));
            return ServiceResponse<ClusterTaskOutputDto>.Succeed(cmdOutput.Data!);
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Error in {Name}: {Message}", nameof(RunTasksOnRegisteredHosts), exception.Message);
            _logger.LogDebug(exception.ToString());
            return ServiceResponse<ClusterTaskOutputDto>.Fail(ResponseStatus.BackendError, "Unexpected error encountered while running tasks on registered hosts.");
        }
        finally
        {
            // Runs on every exit path, including the early BadRequest returns and exceptions, so
            // temporary key files are handled even when setup stopped partway.
            await CleanupTemporarySshKeysAsync();
        }
    }

    /// <summary>
    /// Copies every stored environment variable into the start info; a failure on one key is logged
    /// and the loop continues with the remaining keys.
    /// </summary>
    private void SetToolEnvironmentVariables(ProcessStartInfo startInfo)
    {
        foreach (var key in EnvironmentVariables.Keys)
        {
            try
            {
                startInfo.EnvironmentVariables[key] = EnvironmentVariables[key];
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, "Error while setting environment variable {Key} with value: {Value}, Message: {Message}", key, EnvironmentVariables[key], exception.Message);
                _logger.LogDebug(exception.ToString());
            }
        }

    }

    /// <summary>
    /// Inserts or overwrites the value for the key; calling with only a key stores null.
    /// </summary>
    private void SetToolExtraVars(string key, string value = null)
    {
        if (ToolExtraVars.ContainsKey(key))
            ToolExtraVars[key] = value;
        else
            ToolExtraVars.Add(key, value);
    }

    private void SetToolJsonExtraVars(string jsonString)
    {
        // Every double quote gains a backslash, so {"a":1} is stored as {\"a\":1}.
        ToolJsonExtraVars.Add(jsonString.Replace("\"","\\\""));
    }

    /// <summary>
    /// Inserts or overwrites the option for the flag, so the last call for "--private-key" or "-u"
    /// wins.
    /// </summary>
    private void SetToolOption(string key, string value = null)
    {
        if (ToolOptions.ContainsKey(key))
            ToolOptions[key] = value;
        else
            ToolOptions.Add(key, value);
    }

    /// <summary>
    /// Sets the SSH user, port and credentials for hosts that have no stored cluster key, and
    /// returns false only when writing the private key file fails. A non-blank private key takes
    /// precedence over the password; the password is used only when no key is given.
    /// </summary>
    internal async Task<bool> SetupAnsibleConnectionSettingsForUnRegisteredHosts(
        string sshUsername, string? sshPassword, string? sshPrivateKey, int sshPort
    )
    {
        _logger.LogDebug("Setting up Ansible connection settings for unregistered hosts");

        // Called before any connection option is set, ahead of the user, port and credential
        // values that follow.
        IsolateSshConnectionsPerRun();

        _logger.LogDebug("ssh user account used: {SSHUserAccount}", sshUsername);
        SetToolOption("-u", sshUsername);

        _logger.LogDebug("ssh port used: {SSHPort}", sshPort);
        SetToolExtraVars("ansible_port", sshPort.ToString());

        // Both raw values are recorded before use; blank or null values are skipped by
        // RememberTransientSecret.
        RememberTransientSecret(sshPassword);
        RememberTransientSecret(sshPrivateKey);

        // A whitespace-only key counts as absent, so the password branch is used instead.
        if (!string.IsNullOrWhiteSpace(sshPrivateKey))
        {
            var privateKeyResult = await WriteTemporarySshKeyAsync(sshPrivateKey);
            if (!privateKeyResult.Success)
            {
                _logger.LogError("Error while getting temporary private key file path, Error: {ErrorSummary}", privateKeyResult.ErrorSummary);
                return false;
            }

            userProvidedPrivateKeyFilePath = privateKeyResult.Data!;
            _logger.LogDebug("setting private key: {Path}", userProvidedPrivateKeyFilePath);
            SetToolOption("--private-key", userProvidedPrivateKeyFilePath);
        }
        else
        {
            // The password goes to ansible-playbook in an owner-only temporary file passed as
            // --extra-vars @file, never as a process argument. The file is JSON, which carries the
            // password as it is, so the key=value escaping is not applied. It takes the key file's
            // field, so the cleanup after the run deletes it.
            userProvidedPrivateKeyFilePath = Path.Combine(Path.GetTempPath(), NewTemporarySshKeyFileName());
            RegisterLiveTemporaryPath(userProvidedPrivateKeyFilePath);

            _logger.LogDebug("setting ansible_ssh_pass.");
            _logger.LogDebug("setting ansible_become_password.");
            // The same password serves as both the SSH login password and the privilege
            // escalation password.
            await using (var passwordFile = OpenTemporarySshKeyFile(userProvidedPrivateKeyFilePath))
                await JsonSerializer.SerializeAsync(passwordFile, new Dictionary<string, string?>
                {
                    ["ansible_ssh_pass"] = sshPassword,
                    ["ansible_become_password"] = sshPassword
                });
            SetToolOption("--extra-vars", "@" + userProvidedPrivateKeyFilePath);
        }

        return true;
    }

    /// <summary>
    /// Ignores null or whitespace values and exact duplicates, so each distinct secret appears
    /// once.
    /// </summary>
    private void RememberTransientSecret(string? secret)
    {
        if (string.IsNullOrWhiteSpace(secret) || transientOperationSecrets.Contains(secret, StringComparer.Ordinal))
        {
            return;
        }

        transientOperationSecrets.Add(secret);
    }

    /// <summary>
    /// Prepares every tool option and variable for creating a new cluster and returns the
    /// comma-separated host list on success. It does not start a run itself. The caller supplies
    /// targetSoftwareSettings as an already serialized JSON object, which is added without further
    /// processing apart from quote escaping.
    /// </summary>
    private async Task<ServiceResponse<string>> SetupAnsibleParametersForNewClusterAsync(NewClusterInputDto input, string targetSoftwareSettings, string publicSshKeyContent, string privateSshKeyContent, bool isClusterValidationStep = false)
    {
        try
        {
            _logger.LogDebug($"Running {nameof(SetupAnsibleParametersForNewClusterAsync)} with input: {{Input}} ,targetSoftwareSettings: {{Settings}}", input.GetDtoAsString(500), targetSoftwareSettings);

            // Builds the same trailing-comma list as the registered-host path, from the input
            // DTO's hosts.
            StringBuilder hostFileBuilder = new();
            foreach (HostInputDto host in input.Hosts)
            {
                hostFileBuilder.Append(host.FQDN).Append(',');
            }
            string hostsList = hostFileBuilder.ToString();

            _logger.LogDebug("Setting ansible ssh connection settings.");

            // Connection settings come first; a false result, meaning the private key file could
            // not be written, ends setup with BackendError.
            var setupAnsibleConnectionResults = await SetupAnsibleConnectionSettingsForUnRegisteredHosts(
                input.SSHUserAccount, input.SSHPassword, input.SSHPrivateKey, input.SSHPort);

            if (!setupAnsibleConnectionResults)
            {
                _logger.LogError("Error while setting up ansible connection settings.");
                return ServiceResponse<string>.Fail(ResponseStatus.BackendError, "Error while setting up ansible connection settings.");
            }

            _logger.LogDebug("setting cluster deployment type: {DeploymentType}", input.DeploymentType);
            SetToolExtraVars("clusterDeploymentType", ((int)input.DeploymentType).ToString());

            // The acknowledgement flag is sent only for New deployments, as the lowercase text
            // "true" or "false".
            if (input.DeploymentType == DeploymentType.Fresh)
            {
                _logger.LogDebug("setting acknowledgeExistingInstallation: {Value}", input.AcknowledgeExistingInstallation);
                SetToolExtraVars("acknowledgeExistingInstallation", input.AcknowledgeExistingInstallation ? "true" : "false");
            }

            if (input.DeploymentType == DeploymentType.Existing)
            {
                try
                {
                    string result = JsonSerializer.Serialize(new Dictionary<string, ClusterCapabilitiesInputDto>
                    {
                        ["clusterCapabilities"] = input.Capabilities
                    });
                    _logger.LogDebug("setting cluster capabilities: {Capabilities}", result);
                    SetToolJsonExtraVars(result);
                }
                catch (Exception exception)
                {
                    _logger.LogError(exception, "Failed to Serialize clusterCapabilities: {Message}", exception.Message);
                    _logger.LogDebug(exception.ToString());
                    return ServiceResponse<string>.Fail(ResponseStatus.BackendError, "Unexpected error encountered while serializing clusterCapabilities.");
                }
            }

            // Starts from defaults, so the input settings are otherwise ignored; only the single
            // value copied below can come from the user.
            var clusterSettings = new ClusterSettings();

            // The user's AutoRegisterRulesInConfig is applied only for an existing deployment that
            // has rules management without configuration management and an actual value supplied;
            // any other input leaves the default.
            if (input.DeploymentType == DeploymentType.Existing
                && input.Capabilities != null
                && input.Capabilities.RulesManagement
                && !input.Capabilities.ConfigurationManagement
                && input.Settings?.RulesManagement?.AutoRegisterRulesInConfig != null)
            {
                clusterSettings.RulesManagement.AutoRegisterRulesInConfig = input.Settings.RulesManagement.AutoRegisterRulesInConfig.Value;
                _logger.LogDebug("Applied user-supplied RulesManagement.AutoRegisterRulesInConfig={Value} to cluster settings.",
                    clusterSettings.RulesManagement.AutoRegisterRulesInConfig);
            }

            try
            {
                string result = JsonSerializer.Serialize(new Dictionary<string, ClusterSettings>
                {
                    ["clusterSettings"] = clusterSettings
                });
                _logger.LogDebug("setting cluster settings: {Settings}", result);
                SetToolJsonExtraVars(result);
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, "Failed to Serialize clusterSettings: {Message}", exception.Message);
                _logger.LogDebug(exception.ToString());
                return ServiceResponse<string>.Fail(ResponseStatus.BackendError, "Unexpected error encountered while serializing clusterSettings.");
            }

            // The input target software is sent as given, under the same targetSoftwares key the
            // registered-host path uses.
            var targetSoftwaresDict = new Dictionary<string, ICollection<TargetSoftwareInputDto>>
            {
                ["targetSoftwares"] = input.TargetSoftwares
            };
            try
            {
                string result = JsonSerializer.Serialize(targetSoftwaresDict);
                _logger.LogDebug("setting target softwares names & version: {Value}", result);
                SetToolJsonExtraVars(result);
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, "Failed to Serialize targetSoftwares: {Msg}", exception.Message);
                _logger.LogDebug(exception.ToString());
                return ServiceResponse<string>.Fail(ResponseStatus.BackendError, "Unexpected error encountered while serializing targetSoftwares.");
            }

            _logger.LogDebug("setting target softwares configuration options: {Value}", targetSoftwareSettings);
            SetToolJsonExtraVars(targetSoftwareSettings);

            string apiUrl = _appConfig.GetApiUrl();
            _logger.LogDebug("setting API URL: {Url}", apiUrl);
            SetToolExtraVars("ApiURL", apiUrl);

            // A validation step skips writing the generated key pair, so only connection settings
            // and variables are prepared.
            if (!isClusterValidationStep)
            {
                _logger.LogDebug("setting up temporary SSH keys for Ansible.");
                var setupSshKeysFilesResults = await SetupTemporarySshKeysFilesForAnsibleAsync(publicSshKeyContent, privateSshKeyContent);
                if (!setupSshKeysFilesResults)
                {
                    _logger.LogError("Error while setting up temporary SSH keys for Ansible.");
                    return ServiceResponse<string>.Fail(ResponseStatus.BackendError, "Error while setting up temporary SSH keys for Ansible.");
                }
            }

            // The host list is returned as Data so the caller can pass it to execution together
            // with the collected options.
            return ServiceResponse<string>.Succeed(hostsList);
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Error in {Name}: {Message}", nameof(SetupAnsibleParametersForNewClusterAsync), exception.Message);
            _logger.LogDebug(exception.ToString());
            return ServiceResponse<string>.Fail(ResponseStatus.BackendError, "Unexpected error encountered while setting up new cluster.");
        }
    }

    /// <summary>
    /// Writes the public key and then the private key to temporary files, and records each path as
    /// an extra variable for the playbook. It stops at the first failed write and returns false. If
    /// the private key write fails, the public key path and its extra variable stay set.
    /// </summary>
    internal async Task<bool> SetupTemporarySshKeysFilesForAnsibleAsync(string publicSshKeyContent, string privateSshKeyContent)
    {
        try
        {
            var publicKeyPathResult = await WriteTemporarySshKeyAsync(publicSshKeyContent);
            if (!publicKeyPathResult.Success)
            {
                _logger.LogError("Could not get public key path, Error: {ErrorSummary}", publicKeyPathResult.ErrorSummary);
                return false;
            }

            publicSshKeyPath = publicKeyPathResult.Data!;
            _logger.LogDebug("Setting public key path: {Path}", publicSshKeyPath);
            SetToolExtraVars("cluster_ssh_public_key_path", publicSshKeyPath);

            var privateKeyPathResult = await WriteTemporarySshKeyAsync(privateSshKeyContent);
            if (!privateKeyPathResult.Success)
            {
                _logger.LogError("Could not get private key path, Error: {ErrorSummary}", privateKeyPathResult.ErrorSummary);
                return false;
            }

            privateSshKeyPath = privateKeyPathResult.Data!;
            _logger.LogDebug("Setting private key path: {Path}", privateSshKeyPath);
            SetToolExtraVars("cluster_ssh_private_key_path", privateSshKeyPath);

            return true;
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Failed to setup temporary SSH keys");
            return false;
        }
    }
}
