/*
 * Carries out two cluster maintenance operations, removing a target software product and resetting
 * SSH trust, each by loading a cluster with its configuration groups and their hosts. Each checks
 * the request against that loaded data and runs an Ansible playbook through the playbook service.
 * Changes are kept in the database with a single SaveChangesAsync, only after the playbook reports
 * success. Removal first builds host-specific settings through the configuration group service;
 * the SSH reset picks between a new key pair and the cluster's stored encrypted pair. Thrown
 * exceptions are caught and returned as a BackendError ServiceResponse.
 */
using BrameRix.Data;
using BrameRix.Dtos.ClusterDtos;
using BrameRix.Dtos.HostDtos;
using BrameRix.Helpers;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using BrameRix.Services.AnsiblePlaybookService;
using BrameRix.Services.ConfGroupService;
using BrameRix.Services.Interfaces;

using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace BrameRix.Services.ClusterService
{
    public partial class ClusterService : IClusterService
    {
        /// <summary>
        /// Checks run in order: cluster exists, it has hosts, the software belongs to it, host
        /// settings build. Then the playbook runs, and the database changes only when the playbook
        /// succeeds.
        /// </summary>
        public async Task<ServiceResponse<ClusterTaskOutputDto>> RemoveTargetSoftwareAsync(long clusterId, RemoveTargetSoftwareInputDto input)
        {
            try
            {
                _logger.LogDebug("Running RemoveTargetSoftwareAsync with clusterId: {ClusterId} with input: {Input}", clusterId, Utils.GetDtoAsString(input));

                // Hosts are reachable only through configuration groups, so both levels are
                // eagerly loaded here; without ThenInclude the host list would come back empty.
                var cluster = await _dbcontext.Clusters.Where(c => c.Id == clusterId)
                    .Include(c => c.ConfGroups)
                        .ThenInclude(cg => cg.Hosts)
                    .FirstOrDefaultAsync();

                if (cluster == null)
                {
                    _logger.LogError("Cluster with id: {ClusterId} not found", clusterId);
                    return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.NotFound, "Cluster not found.");
                }

                // Flattens the hosts of every configuration group into one list, which is used for
                // the playbook run and the later NeedsConfigUpdate flags.
                var dbHosts = cluster.ConfGroups.SelectMany(cg => cg.Hosts).ToList();

                // if cluster has no hosts, we cannot remove the target software
                if (dbHosts.Count() == 0)
                {
                    _logger.LogError("Cluster with id: {ClusterId} has no hosts", clusterId);
                    return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.NotFound, $"Cluster with id: {clusterId} has no hosts");
                }

                // retrieve the target software
                var targetSoftware = cluster.TargetSoftwares.FirstOrDefault(ts => ts.Name.ToLower() == input.TargetSoftwareName.ToLower());

                // The lookup above ignores case, so an input of "NGINX" matches a stored name
                // "nginx".
                if (targetSoftware == null)
                {
                    _logger.LogError("Target Software {TargetSoftwareName} not found in Cluster {ClusterName}", input.TargetSoftwareName, cluster.Name);
                    return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.NotFound, $"Target Software {input.TargetSoftwareName} not found in Cluster {cluster.Name}.");
                }


                // this method will create a dictionary of host specific settings for each host in the cluster, for cluster ansible vars variables file to be used during playbook run
                _logger.LogDebug("Getting host specific settings");
                // The returned data is handed to the playbook service as the per-host variables; a
                // failed build keeps its own status code rather than being mapped to BackendError.
                var hostSettings = _confGroupService.GetHostSpecificSettingsAsJson(dbHosts);
                if (!hostSettings.Success)
                {
                    _logger.LogError(hostSettings.Description);
                    return new ServiceResponse<ClusterTaskOutputDto>(false, hostSettings.StatusCode, "Failed to get host specific settings: " + hostSettings.Description);
                }

                _logger.LogDebug("Removing {TargetSoftwareName} from all hosts in cluster: {ClusterName}", input.TargetSoftwareName, cluster.Name);
                // The playbook runs against every host in the cluster, not a subset, with the
                // cluster and the matched software entity.
                var removeResults = await _ansiblePlaybookService.RemoveTargetSoftwareFromHostsAsync(cluster, dbHosts, targetSoftware, hostSettings.Data);
                // Returning here leaves the cluster's software list and host flags untouched, so
                // the database never claims a removal the playbook did not finish.
                if (!removeResults.Success)
                {
                    _logger.LogError("Failed to remove target software: {Name}", input.TargetSoftwareName);
                    return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BackendError, $"Failed to remove target software: {input.TargetSoftwareName})");
                }

                // Only detaches the entity from the tracked collection; nothing reaches the
                // database until SaveChangesAsync below.
                cluster.TargetSoftwares.Remove(targetSoftware);

                foreach (var dbHost in dbHosts)
                {
                    // set NeedsConfigUpdate to true to re-run the Host Configure Playbook on a new config update request
                    dbHost.NeedsConfigUpdate = true;
                    // Explicitly marks the property as changed so the update is written even if
                    // change tracking would not have detected it on its own.
                    _dbcontext.Entry(dbHost).Property(x => x.NeedsConfigUpdate).IsModified = true;
                }

                // One save writes the software removal and every host flag together.
                await _dbcontext.SaveChangesAsync();

                // The playbook service's output is passed back to the caller as the response data.
                return new ServiceResponse<ClusterTaskOutputDto>(true, ResponseStatus.Ok, $"Successfully removed {input.TargetSoftwareName} from cluster.", removeResults.Data);
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error in RemoveTargetSoftwareAsync: {Msg}", e.Message);
                // The exception message is logged but not placed in the response text.
                return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BackendError, $"Unexpected error encountered while removing {input.TargetSoftwareName}.");
            }
        }

        /// <summary>
        /// Every requested FQDN must belong to the cluster. Credentials from the input are used to
        /// reach the hosts, and the cluster record is updated only after the playbook succeeds.
        /// </summary>
        public async Task<ServiceResponse<ClusterTaskOutputDto>> ResetSSHTrustAsync(long clusterId, ResetSSHTrustDto input)
        {
            try
            {
                _logger.LogDebug("Running ResetSSHTrustAsync with clusterId: {ClusterId} for hosts: {Hosts}", clusterId, string.Join(", ", input?.Hosts?.Select(h => h.FQDN) ?? Enumerable.Empty<string>()));

                var cluster = await _dbcontext.Clusters.Where(c => c.Id == clusterId)
                    .Include(c => c.ConfGroups)
                        .ThenInclude(cg => cg.Hosts)
                    .FirstOrDefaultAsync();

                if (cluster == null)
                {
                    _logger.LogError("Cluster with id: {ClusterId} not found", clusterId);
                    return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.NotFound, "Cluster not found.");
                }

                var dbHosts = cluster.ConfGroups.SelectMany(cg => cg.Hosts).ToList();

                // Distinct keeps a host listed twice from being counted twice in the all-hosts
                // comparison below.
                var inputFQDNs = input.Hosts.Select(h => h.FQDN).Distinct().ToList();
                var dbHostFQDNs = dbHosts.Select(h => h.FQDN).ToList();

                foreach (var HostFQDN in inputFQDNs)
                {
                    // A single unknown FQDN rejects the whole request before any key is generated
                    // or any playbook runs.
                    if (!dbHostFQDNs.Contains(HostFQDN))
                    {
                        _logger.LogError("Hosts not found in the provided cluster");
                        return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.NotFound, "Host(s) not found in the provided cluster.");
                    }
                }

                bool usedNewKeyPair = false;
                string? sshPublicKeyToUse;
                string? sshPrivateKeyToUse;
                // Every distinct input FQDN has been confirmed in the cluster, so equal counts
                // mean the whole cluster is targeted. For example, a cluster of 3 hosts with 3
                // requested gets a new key pair; 2 requested reuses the stored pair.
                if (inputFQDNs.Count == dbHostFQDNs.Count)
                {
                    // we are resetting the ssh trust for all the hosts in the cluster, so we generate a new SSH key pair
                    _logger.LogDebug("Resetting SSH Trust for all hosts in the cluster, generating a new SSH Key Pair");
                    // The new pair exists only in memory at this point and is stored on the
                    // cluster only after the playbook succeeds.
                    var sshKeyPair = await _encryptionService.GenerateSshKeyPairBasedOnAppConfigurationsAsync();
                    if (sshKeyPair == null)
                    {
                        _logger.LogError("failed to generate a new ssh key pair");
                        return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BackendError, "failed to generate a new ssh key pair");
                    }

                    // A partial reset reuses the stored pair instead, so the reset hosts accept
                    // the same key as the hosts left unchanged.
                    sshPublicKeyToUse = sshKeyPair.PublicKey;
                    sshPrivateKeyToUse = sshKeyPair.PrivateKey;

                    usedNewKeyPair = true;
                }
                else
                {
                    // only some hosts are being reset, so we use exsiting key pair
                    if (string.IsNullOrWhiteSpace(cluster.EncryptedPublicKey))
                    {
                        _logger.LogError("Cluster {Name} does not have an SSH Public Key, please Reset SSH Trust from Cluster Actions menu to generate a new set of SSH Keys, or contact support@vendor.example for help.", cluster.Name);
                        return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BackendError, $"Cluster {cluster.Name} does not have an SSH Public Key, please Reset SSH Trust from Cluster Actions menu to generate a new set of SSH Keys, or contact support@vendor.example for help.");
                    }

                    if (string.IsNullOrWhiteSpace(cluster.EncryptedPrivateKey))
                    {
                        _logger.LogError("Cluster {Name} does not have an SSH Private Key, please Reset SSH Trust from Cluster Actions menu to generate a new set of SSH Keys, or contact support@vendor.example for help.", cluster.Name);
                        return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BackendError, $"Cluster {cluster.Name} does not have an SSH Private Key, please Reset SSH Trust from Cluster Actions menu to generate a new set of SSH Keys, or contact support@vendor.example for help.");
                    }

                    // Stored keys are encrypted at rest and decrypted here because the playbook
                    // needs the plain key text.
                    sshPublicKeyToUse = _encryptionService.Decrypt(cluster.EncryptedPublicKey);
                    sshPrivateKeyToUse = _encryptionService.Decrypt(cluster.EncryptedPrivateKey);
                    usedNewKeyPair = false;
                }

                _logger.LogDebug("running playbook to reset SSH Trust on hosts: {Fqdns} in cluster: {ClusterName}", string.Join(", ", inputFQDNs), cluster.Name);

                // Only the cluster's hosts whose FQDN was requested are passed. The input
                // credentials and port are used to connect; the chosen key pair is what gets
                // installed.
                var resetSSHTrustResults = await _ansiblePlaybookService.ResetSSHTrustAsync(
                    dbHosts.Where(h => inputFQDNs.Contains(h.FQDN)).Select(h => h.FQDN).ToList(),
                    input.SSHUserAccount,
                    input.SSHPassword,
                    input.SSHPrivateKey,
                    input.SSHPort,
                    sshPublicKeyToUse,
                    sshPrivateKeyToUse);

                // On failure nothing has been saved, so a newly generated key pair is simply
                // discarded and the cluster keeps its previous keys.
                if (!resetSSHTrustResults.Success)
                {
                    _logger.LogError("Failed to reset SSH Trust on Hosts: {Description}", resetSSHTrustResults.Description);
                    return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BackendError, "Failed to reset SSH Trust on Hosts: " + resetSSHTrustResults.Description);
                }

                // if the playbook runs successfully, we update the SSH User Account, SSH Private Key and SSH Public Key in the cluster
                if (usedNewKeyPair)
                {
                    _logger.LogDebug("Updating Cluster with new SSH Key Pair");
                    // Keys are encrypted again before storage. This block runs only for a full
                    // reset, because a partial reset used the pair already stored.
                    cluster.EncryptedPrivateKey = _encryptionService.Encrypt(sshPrivateKeyToUse);
                    _dbcontext.Entry(cluster).Property(c => c.EncryptedPrivateKey).IsModified = true;

                    cluster.EncryptedPublicKey = _encryptionService.Encrypt(sshPublicKeyToUse);
                    _dbcontext.Entry(cluster).Property(c => c.EncryptedPublicKey).IsModified = true;
                }

                // The account and port from this request become the cluster's stored connection
                // settings once the reset has worked.
                if (cluster.SSHUserAccount != input.SSHUserAccount)
                {
                    _logger.LogDebug("Updating Cluster with new SSH User Account");
                    cluster.SSHUserAccount = input.SSHUserAccount;
                    _dbcontext.Entry(cluster).Property(c => c.SSHUserAccount).IsModified = true;
                }

                if (cluster.SSHPort != input.SSHPort)
                {
                    _logger.LogDebug("Updating Cluster with new SSH Port");
                    cluster.SSHPort = input.SSHPort;
                    _dbcontext.Entry(cluster).Property(c => c.SSHPort).IsModified = true;
                }

                // Saves the key, account and port changes in one call.
                await _dbcontext.SaveChangesAsync();

                _logger.LogDebug("Exiting ResetSSHTrustAsync successfully.");
                return new ServiceResponse<ClusterTaskOutputDto>(true, ResponseStatus.Ok, resetSSHTrustResults.Data);
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error in ResetSSHTrustAsync: {Msg}", e.Message);
                _logger.LogDebug(e.ToString());
                // Unlike the removal method, this response includes the exception message in its
                // description.
                return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BackendError, $"Unexpected error encountered while resetting SSH Trust, Details: {e.Message}");
            }
        }
    }
}
