/*
 * Resets SSH trust on a set of cluster hosts by validating the supplied connection details and
 * keys, setting the playbook tag and extra variables, preparing connection settings and temporary
 * key files, and then running the playbook against a comma-joined host list. Each preparation step
 * returns a failure response early if it does not succeed. The outer finally removes the temporary
 * key files on every exit path. A run counts as successful only when the playbook response
 * succeeds and reports no failed hosts.
 */
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Dtos;
using BrameRix.Dtos.ClusterDtos;
using BrameRix.Infrastructure.Extensions;
using Microsoft.Extensions.Options;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using LoggerExtensions = Microsoft.Extensions.Logging.LoggerExtensions;
using BrameRix.Models;

namespace BrameRix.Services.AnsiblePlaybookService
{
    public partial class AnsiblePlaybookService : IAnsiblePlaybookService
    {

        /// <summary>
        /// Returns BadRequest for missing input, BackendError for preparation or unexpected
        /// failures, and otherwise the playbook's own status and errors or its output data.
        /// </summary>
        public async Task<ServiceResponse<ClusterTaskOutputDto>> ResetSSHTrustAsync(List<string> hostsFQDNs, string sshUserAccount, string sshPassword, string sshAuthKey, int sshPort, string clusterPublicSshKeyContent, string clusterPrivateSshKeyContent, DeploymentType deploymentType, ClusterCapabilities? capabilities)
        {
            try
            {
                // Only the host list, user account and port are logged; the password, auth key and
                // key contents are left out.
                _logger.LogDebug("Running ResetSSHTrustAsync with hostsFQDNs: {Hosts} ,sshUserAccount: {SSHUserAccount} ,sshPort: {SSHPort}", string.Join(",", hostsFQDNs), sshUserAccount, sshPort);
                if (hostsFQDNs.Count == 0)
                {

                    _logger.LogError("No hosts to act on.");
                    return ServiceResponse<ClusterTaskOutputDto>.Fail(ResponseStatus.BadRequest, "No hosts to act on");
                }
                if (string.IsNullOrWhiteSpace(sshUserAccount))
                {
                    _logger.LogError("SSH User Account is empty.");
                    return ServiceResponse<ClusterTaskOutputDto>.Fail(ResponseStatus.BadRequest, "SSH User Account is empty.");
                }

                // Either a password or an auth key is enough; the request is refused only when
                // both are blank.
                if (string.IsNullOrWhiteSpace(sshPassword) && string.IsNullOrWhiteSpace(sshAuthKey))
                {
                    _logger.LogError("SSH Password and SSH Private Key are empty.");
                    return ServiceResponse<ClusterTaskOutputDto>.Fail(ResponseStatus.BadRequest, "SSH Password and SSH Private Key are empty.");
                }

                // Only zero is rejected here; any other port value is passed on unchanged.
                if (sshPort == 0)
                {
                    _logger.LogError("SSH Port is empty.");
                    return ServiceResponse<ClusterTaskOutputDto>.Fail(ResponseStatus.BadRequest, "SSH Port is empty.");
                }
                if (string.IsNullOrWhiteSpace(clusterPublicSshKeyContent))
                {
                    _logger.LogError("Public SSH Key content is empty.");
                    return ServiceResponse<ClusterTaskOutputDto>.Fail(ResponseStatus.BadRequest, "Public SSH Key content is empty.");
                }
                if (string.IsNullOrWhiteSpace(clusterPrivateSshKeyContent))
                {
                    _logger.LogError("Private SSH Key content is empty.");
                    return ServiceResponse<ClusterTaskOutputDto>.Fail(ResponseStatus.BadRequest, "Private SSH Key content is empty.");
                }
                // Capabilities are required only for an Existing deployment; for other deployment
                // types a null value passes and is serialized further down.
                if (deploymentType == DeploymentType.Existing && capabilities == null)
                {
                    _logger.LogError("Cluster capabilities are required.");
                    return ServiceResponse<ClusterTaskOutputDto>.Fail(ResponseStatus.BadRequest, "Cluster capabilities are required.");
                }

                var sb = new StringBuilder();
                foreach (var fqdn in hostsFQDNs)
                {
                    // Every host is followed by a comma, so ["a","b"] becomes "a,b," and a single
                    // host "a" becomes "a,".
                    sb.Append(fqdn).Append(',');
                }
                var ansiblePlaybookHostsList = sb.ToString();


                // The tag and extra variables are set before the playbook is executed below,
                // limiting the run to the setupSSHTrust tasks and passing the deployment type as
                // its integer value.
                SetToolOption("--tags", "\"setupSSHTrust\"");
                SetToolExtraVars("clusterDeploymentType", ((int)deploymentType).ToString());
                try
                {
                    // Wraps the capabilities under a single clusterCapabilities key; when
                    // capabilities is null this serializes to {"clusterCapabilities":null}.
                    var capabilitiesObj = new Dictionary<string, ClusterCapabilities>
                    {
                        ["clusterCapabilities"] = capabilities
                    };
                    var capabilitiesJson = JsonSerializer.Serialize(capabilitiesObj);
                    _logger.LogDebug("setting cluster capabilities: {Capabilities}", capabilitiesJson);
                    SetToolJsonExtraVars(capabilitiesJson);
                }
                catch (Exception e)
                {
                    // Serialization failures are returned as BackendError here instead of reaching
                    // the outer catch.
                    _logger.LogError(e, "Failed to Serialize clusterCapabilities: {Message}", e.Message);
                    _logger.LogDebug(e.ToString());
                    return ServiceResponse<ClusterTaskOutputDto>.Fail(ResponseStatus.BackendError, $"Unexpected error encountered while serializing clusterCapabilities.");
                }

                // Setup SSH Trust between Service Tower and new cluster node
                _logger.LogDebug("Setting ansible ssh connection settings.");

                // Connection settings are prepared before the key files, and both must succeed
                // before the playbook runs; a false result from either ends the call with
                // BackendError.
                var ssh = await SetupAnsibleConnectionSettingsForUnRegisteredHosts(sshUserAccount, sshPassword, sshAuthKey, sshPort);
                if (!ssh)
                {
                    _logger.LogError("Error while setting up ansible connection settings.");
                    return ServiceResponse<ClusterTaskOutputDto>.Fail(ResponseStatus.BackendError, $"Error while setting up ansible connection settings.");
                }

                // setup public and private ssh key files that exist on our service tower
                _logger.LogDebug("setting up temporary SSH keys for Ansible.");
                var setupTemporarySshKeysFilesForAnsibleResult = await SetupTemporarySshKeysFilesForAnsibleAsync(clusterPublicSshKeyContent, clusterPrivateSshKeyContent);
                if (!setupTemporarySshKeysFilesForAnsibleResult)
                {
                    _logger.LogError("Error while setting up temporary SSH keys for Ansible.");
                    return ServiceResponse<ClusterTaskOutputDto>.Fail(ResponseStatus.BackendError, $"Error while setting up temporary SSH keys for Ansible.");

                }

                // execute

                _logger.LogDebug("Executing Playbook: {AnsiblePlaybooksPath} against hosts: {List}", _appConfig.AdvancedSettings.AnsiblePlaybooksPath, ansiblePlaybookHostsList);

                var resultResponse = await ExecuteAsync(ansiblePlaybookHostsList, _appConfig.AdvancedSettings.AnsiblePlaybooksPath);

                // Any one of three conditions fails the call: an unsuccessful response, a status
                // other than Success, or at least one failed host. When Data is null the
                // failed-host comparison yields false, so only the first two conditions apply.
                if (!resultResponse.Success || resultResponse.StatusCode != ResponseStatus.Ok || (resultResponse.Data?.GetFailedHosts().Count > 0))
                {
                    _logger.LogDebug("Reset SSH trust playbook execution failed with status code: {StatusCode}, description: {Description}, details: {Details}"
                        , resultResponse.StatusCode, resultResponse.ErrorSummary, resultResponse.StructuredErrors.ToLogString());
                    return ServiceResponse<ClusterTaskOutputDto>.Fail(resultResponse.StatusCode, resultResponse.ErrorSummary, resultResponse.StructuredErrors);
                }
                _logger.LogDebug("Exiting ResetSSHTrustAsync successfully.");
                return ServiceResponse<ClusterTaskOutputDto>.Succeed(resultResponse.Data!);
            }
            catch (Exception ex)
            {
                // Any other exception becomes BackendError, with its message included in the
                // returned description.
                _logger.LogError(ex, "Error in ResetSSHTrustAsync: {Message}", ex.Message);
                _logger.LogDebug(ex.ToString());
                return ServiceResponse<ClusterTaskOutputDto>.Fail(ResponseStatus.BackendError, $"Unexpected error encountered while resetting SSH trust, description: {ex.Message}");
            }
            finally
            {
                // cleanup public and private keys that exist on our service tower after completion
                await CleanupTemporarySshKeysAsync();

            }
        }
    }
}
