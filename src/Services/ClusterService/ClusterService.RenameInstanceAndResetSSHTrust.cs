/*
 * Both methods load a cluster with its configuration groups and hosts through the shared EF Core
 * context, change tracked entities in memory, and persist them with one SaveChangesAsync call at
 * the end. The rename path finds the host that owns a service instance and checks name uniqueness
 * on that host. It then updates the instance and flags the host as needing a configuration update.
 * The SSH trust path validates the requested hosts and picks either a freshly generated or the
 * stored, decrypted key pair. It runs the Ansible reset playbook and writes keys, user account,
 * port and timestamp back only after the playbook succeeds.
 */
using BrameRix.Services.AnsiblePlaybookService;
using Microsoft.EntityFrameworkCore;
using BrameRix.Data;
using BrameRix.Infrastructure.Extensions;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using BrameRix.Dtos.ClusterDtos;
using BrameRix.Dtos.LicenseDtos;
using BrameRix.Helpers;
using BrameRix.Dtos.HostDtos;
using BrameRix.Services.Interfaces;
namespace BrameRix.Services.ClusterService;

public partial class ClusterService : IClusterService
{
    /// <summary>
    /// Renames a host service instance within a cluster, ensuring no duplicate names exist on the host.
    /// </summary>
    public async Task<ServiceResponse<object>> RenameHostServiceInstanceAsync(long clusterId, RenameHostServiceInstanceInputDto input)
    {
        // Every failure inside the method, including database errors from SaveChangesAsync, is
        // caught at the bottom and returned as a BackendError response rather than thrown to the
        // caller.
        try
        {
            _logger.LogDebug("Running RenameHostServiceInstanceAsync for clusterId: {ClusterId}, instanceId: {InstanceId}", clusterId, input.InstanceId);

            // Normalize and Validate: Treat whitespace as null to allow clearing the name
            string? newName = string.IsNullOrWhiteSpace(input.NewName) ? null : input.NewName;

            // The include chain reaches down to service instances because both the instance lookup
            // and the per-host duplicate check run in memory over these loaded collections.
            var db = await _dbcontext.Clusters
                .Where(c => c.Id == clusterId)
                .Include(c => c.ConfGroups)
                .ThenInclude(cg => cg.Hosts)
                .ThenInclude(h => h.ServicesInstances)
                .FirstOrDefaultAsync();

            if (db == null)
            {
                _logger.LogDebug("Cluster with id: {ClusterId} not found", clusterId);
                // A missing cluster and a missing instance both map to NotFound, so callers cannot
                // tell them apart by status alone, only by message.
                return ServiceResponse<object>.Fail(ResponseStatus.NotFound, "Cluster not found.");
            }

            // 1. Locate the instance and its parent host
            var allHosts = db.ConfGroups.SelectMany(cg => cg.Hosts).ToList();
            // Instance ids are matched across all hosts of all configuration groups; the first
            // host whose instance list contains the id becomes the owner that is checked for
            // duplicates and flagged for reconfiguration.
            var targetHostEntity = allHosts.FirstOrDefault(h =>
                h.ServicesInstances != null && h.ServicesInstances.Any(i => i.Id == input.InstanceId));

            if (targetHostEntity == null)
            {
                _logger.LogDebug("Instance with id: {InstanceId} not found in cluster {ClusterId}", input.InstanceId, clusterId);
                return ServiceResponse<object>.Fail(ResponseStatus.NotFound, "Instance not found in the specified cluster.");
            }

            // First cannot throw here, because the host was selected precisely for containing an
            // instance with this id.
            var instanceToUpdate = targetHostEntity.ServicesInstances.First(i => i.Id == input.InstanceId);

            // 2. Validation/Normalization: If name provided, ensure it's not a duplicate on this host
            if (newName != null)
            {
                // Uniqueness is case-insensitive and excludes the instance itself, so renaming
                // "sensor-a" to "SENSOR-A" on the same instance is allowed, while taking
                // "Sensor-A" from a sibling instance is rejected. A null name skips this check
                // entirely, so several instances on one host may have no name.
                bool duplicateExists = targetHostEntity.ServicesInstances?.Any(i =>
                    i.Id != input.InstanceId && string.Equals(i.Name, newName, StringComparison.OrdinalIgnoreCase)) ?? false;

                if (duplicateExists)
                {
                    // No changes are saved on this path; the tracked entities are left untouched.
                    return ServiceResponse<object>.Fail(ResponseStatus.BadRequest, $"Instance name '{newName}' is already used by another instance on this host. Instance names must be unique per host.");
                }
            }

            // Optimization: If the value hasn't changed, return success immediately
            if (string.Equals(instanceToUpdate.Name, newName, StringComparison.OrdinalIgnoreCase) && instanceToUpdate.Name == newName)
            {
                // Together the two conditions amount to an exact ordinal match, so a case-only
                // change such as "ids" to "IDS" is not treated as unchanged and is saved. Clearing
                // an already null name returns here without touching timestamps or the host flag.
                return ServiceResponse<object>.Succeed(null);
            }

            // 3. Apply updates and flag modifications
            instanceToUpdate.Name = newName;
            // Each changed property is explicitly marked modified on its entry, so these columns
            // are included in the update that SaveChangesAsync issues.
            _dbcontext.Entry(instanceToUpdate).Property(x => x.Name).IsModified = true;
            // The timestamp comes from the injected date-time provider, which keeps it in UTC and
            // substitutable.
            instanceToUpdate.UpdatedAt = _dateTimeProvider.UtcNow;
            _dbcontext.Entry(instanceToUpdate).Property(x => x.UpdatedAt).IsModified = true;

            // Setting this flag marks the host for reconfiguration so the new instance name can be
            // pushed to it; the rename alone does not change the host.
            targetHostEntity.NeedsConfigUpdate = true;
            _dbcontext.Entry(targetHostEntity).Property(x => x.NeedsConfigUpdate).IsModified = true;

            // Sync host timestamp
            targetHostEntity.UpdatedAt = instanceToUpdate.UpdatedAt;
            _dbcontext.Entry(targetHostEntity).Property(x => x.UpdatedAt).IsModified = true;

            await _dbcontext.SaveChangesAsync();

            _logger.LogDebug("RenameHostServiceInstanceAsync completed for instanceId: {InstanceId}, newName: {NewName}", input.InstanceId, newName);
            return ServiceResponse<object>.Succeed(null);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in RenameHostServiceInstanceAsync: {Message}", ex.Message);
            return ServiceResponse<object>.Fail(ResponseStatus.BackendError, $"Unexpected error encountered while renaming instance: {ex.Message}");
        }
    }

    /// <summary>
    /// Resets SSH trust for the given hosts and returns the playbook's task output on success.
    /// Database writes happen only after the playbook reports success, so a failed run leaves the
    /// stored keys, user account and port unchanged.
    /// </summary>
    public async Task<ServiceResponse<ClusterTaskOutputDto>> ResetSSHTrustAsync(long clusterId, ResetSSHTrustDto input)

    {
        try
        {
            _logger.LogDebug("Running ResetSSHTrustAsync with clusterId: {ClusterId} with input: {Input}", clusterId, Utils.GetDtoAsString(input));

            // Service instances are not needed here, so the include stops at hosts.
            var cluster = await _dbcontext.Clusters
                .Where(c => c.Id == clusterId)
                .Include(c => c.ConfGroups)
                .ThenInclude(cg => cg.Hosts)
                .FirstOrDefaultAsync();

            if (cluster == null)
            {
                _logger.LogError("Cluster with id: {ClusterId} not found", clusterId);
                return ServiceResponse<ClusterTaskOutputDto>.Fail(ResponseStatus.NotFound, "Cluster not found.");
            }

            var dbHosts = cluster.ConfGroups.SelectMany(cg => cg.Hosts).ToList();

            // Distinct collapses repeated FQDNs in the request, so listing the same host twice
            // neither fails validation nor inflates the count used to decide whether every host is
            // being reset.
            var inputFQDNs = input.Hosts.Select(h => h.FQDN).Distinct().ToList();

            var dbFQDNs = dbHosts.Select(h => h.FQDN).ToList();

            // A single unknown FQDN fails the whole request before any key is generated or any
            // playbook runs.
            foreach (var fqdn in inputFQDNs)
            {
                if (!dbFQDNs.Contains(fqdn))
                {
                    _logger.LogError("Hosts not found in the provided cluster");
                    return ServiceResponse<ClusterTaskOutputDto>.Fail(ResponseStatus.NotFound, "Host(s) not found in the provided cluster.");
                }
            }

            bool usedNewKeyPair = false;
            string sshPublicKeyToUse;
            string sshPrivateKeyToUse;

            // Check if triggered from the UI ("Reset SSH Trust" from the hosts page button), we need to reset with a new key if all the hosts in the cluster.
            // Or from the API, when resetting SSH Trust for specific hosts in the cluster, we need to reset with a new key if the cluster does not have an encrypted ssh key in the db

            if (inputFQDNs.Count == dbFQDNs.Count)
            {
                // Every requested FQDN was already confirmed to exist, so equal counts mean the
                // request covers every host. For example, with hosts a, b and c, input a, a, b, c
                // yields three distinct FQDNs and takes this branch, while input a, b takes the
                // stored-key branch.
                _logger.LogDebug("Resetting SSH Trust for all hosts in the cluster, generating a new SSH Key Pair");
                // If we are resetting all hosts, we need to generate a new SSH key pair and use it
                try
                {
                    // Only InvalidOperationException and ArgumentException from key generation
                    // become a friendly failure; any other exception falls through to the outer
                    // catch.
                    var sshKeyPair = await _encryptionService.GenerateSshKeyPairBasedOnAppConfigurationsAsync();
                    sshPublicKeyToUse = sshKeyPair.PublicKey;
                    sshPrivateKeyToUse = sshKeyPair.PrivateKey;
                    usedNewKeyPair = true;
                }
                catch (Exception ex) when (ex is InvalidOperationException || ex is ArgumentException)
                {
                    _logger.LogError(ex, "Could not reset SSH trust: {Msg}", ex.Message);
                    return ServiceResponse<ClusterTaskOutputDto>.Fail(ResponseStatus.BackendError, $"Could not reset SSH trust: {ex.Message}");
                }
            }
            else
            {
                // A partial reset must reuse the cluster's existing pair, so both the encrypted
                // public and private keys must be present before decryption is attempted.
                if (string.IsNullOrWhiteSpace(cluster.EncryptedPublicKey))
                {
                    _logger.LogError("Cluster {Name} does not have an SSH Public Key, please Reset SSH Trust from Cluster Actions menu to generate a new set of SSH Keys, or contact support@vendor.example for help.", cluster.Name);
                    return ServiceResponse<ClusterTaskOutputDto>.Fail(ResponseStatus.BackendError, $"Cluster {cluster.Name} does not have an SSH Public Key, please Reset SSH Trust from Cluster Actions menu to generate a new set of SSH Keys, or contact support@vendor.example for help.");
                }

                if (string.IsNullOrWhiteSpace(cluster.EncryptedPrivateKey))
                {
                    _logger.LogError("Cluster {Name} does not have an SSH Private Key, please Reset SSH Trust from Cluster Actions menu to generate a new set of SSH Keys, or contact support@vendor.example for help.", cluster.Name);
                    return ServiceResponse<ClusterTaskOutputDto>.Fail(ResponseStatus.BackendError, $"Cluster {cluster.Name} does not have an SSH Private Key, please Reset SSH Trust from Cluster Actions menu to generate a new set of SSH Keys, or contact support@vendor.example for help.");
                }

                // Check if the existing ssh keys on the cluster are valid, i.e. can be decrypted
                try
                {
                    // Decryption doubles as a check that the stored keys still match the
                    // configured encryption key; an ArgumentException here means they cannot be
                    // used.
                    sshPublicKeyToUse = _encryptionService.Decrypt(cluster.EncryptedPublicKey);
                    sshPrivateKeyToUse = _encryptionService.Decrypt(cluster.EncryptedPrivateKey);
                }
                // The cluster's stored SSH credentials could not be decrypted with the configured EncryptionKey — surface it cleanly
                catch (ArgumentException ex)
                {
                    _logger.LogError(ex, "Could not reset SSH trust, the cluster's stored SSH credentials could not be decrypted: {Msg}", ex.Message);
                    return ServiceResponse<ClusterTaskOutputDto>.Fail(ResponseStatus.BackendError,
                        "Could not reset SSH trust: the cluster's stored SSH credentials could not be decrypted with the configured EncryptionKey. Restore the EncryptionKey they were encrypted with, or reset the SSH trust for every host in the cluster to replace them with a new key pair.");
                }

                // Stored keys are already persisted, so nothing about the keys is written back in
                // this branch.
                usedNewKeyPair = false;
            }

            // Run the Ansible playbook to reset SSH Trust on the Hosts
            _logger.LogDebug("running playbook to reset SSH Trust on hosts: {Fqdns} in cluster: {ClusterName}", string.Join(", ", inputFQDNs), cluster.Name);

            // The list keeps the database's host order and includes only requested hosts, each
            // FQDN taken from the stored host record.
            var serviceVMs = dbHosts
                .Where(h => inputFQDNs.Contains(h.FQDN))
                .Select(h => h.FQDN)
                .ToList();

            // Fail only if capabilities are missing for the deployment type that requires them
            if (cluster.DeploymentType == DeploymentType.Existing && cluster.Capabilities == null)
            {
                // Only the Existing deployment type requires capabilities; for other types a null
                // value is passed through to the playbook unchanged.
                return ServiceResponse<ClusterTaskOutputDto>.Fail(ResponseStatus.BadRequest, "Cluster capabilities are required for this deployment type.");
            }

            // Pass the (possibly null) cluster.Capabilities directly.
            var resetSSHTrustResults = await _ansiblePlaybookService.ResetSSHTrustAsync(
                hostsFQDNs: serviceVMs,
                sshUserAccount: input.SSHUserAccount,
                sshPassword: input.SSHPassword,
                sshAuthKey: input.SSHPrivateKey,
                sshPort: input.SSHPort,
                clusterPublicSshKeyContent: sshPublicKeyToUse,
                clusterPrivateSshKeyContent: sshPrivateKeyToUse,
                deploymentType: cluster.DeploymentType,
                capabilities: cluster.Capabilities
            );

            // On failure the method returns before anything is saved, so a newly generated key
            // pair is discarded and the stored keys remain the ones the untouched hosts still
            // trust.
            if (!resetSSHTrustResults.Success)
            {
                _logger.LogDebug("Failed to reset SSH Trust on Hosts: {ErrorSummary}, Details: {Details}", resetSSHTrustResults.ErrorSummary ?? resetSSHTrustResults.StructuredErrors.ToShortSummary(), resetSSHTrustResults.StructuredErrors.ToLogString());
                return resetSSHTrustResults.ToFailedAnsibleOperationResponse("Failed to reset SSH Trust on Hosts");
            }

            // If we used a new key pair, update the cluster with the new encrypted ssh keys in the database
            if (usedNewKeyPair)
            {
                _logger.LogDebug("Updating Cluster with new SSH Key Pair");
                // Keys are stored encrypted, never in plain form, and are written only after the
                // playbook succeeded, which keeps the database pair in step with what was
                // installed on the hosts.
                cluster.EncryptedPrivateKey = _encryptionService.Encrypt(sshPrivateKeyToUse);
                _dbcontext.Entry(cluster).Property(c => c.EncryptedPrivateKey).IsModified = true;
                cluster.EncryptedPublicKey = _encryptionService.Encrypt(sshPublicKeyToUse);
                _dbcontext.Entry(cluster).Property(c => c.EncryptedPublicKey).IsModified = true;
            }

            // The cluster timestamp moves only when something actually changed: a new key pair, a
            // different SSH user account or a different SSH port.
            bool updateTimeStamp = usedNewKeyPair;

            // The SSH user account and port sent in the request become the cluster's stored
            // settings once the reset succeeds.
            if (cluster.SSHUserAccount != input.SSHUserAccount)
            {
                _logger.LogDebug("Updating Cluster with new SSH User Account");
                cluster.SSHUserAccount = input.SSHUserAccount;
                _dbcontext.Entry(cluster).Property(c => c.SSHUserAccount).IsModified = true;
                updateTimeStamp = true;
            }

            if (cluster.SSHPort != input.SSHPort)
            {
                _logger.LogDebug("Updating Cluster with new SSH Port");
                cluster.SSHPort = input.SSHPort;
                _dbcontext.Entry(cluster).Property(c => c.SSHPort).IsModified = true;
                updateTimeStamp = true;
            }

            if (updateTimeStamp)
            {
                cluster.UpdatedAt = _dateTimeProvider.UtcNow;
                _dbcontext.Entry(cluster).Property(c => c.UpdatedAt).IsModified = true;
            }

            // This call runs even when no property was marked modified.
            await _dbcontext.SaveChangesAsync();

            _logger.LogDebug("Exiting ResetSSHTrustAsync successfully.");

            // The playbook's output data is returned as-is to the caller.
            return ServiceResponse<ClusterTaskOutputDto>.Succeed(resetSSHTrustResults.Data);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in ResetSSHTrustAsync: {Msg}", ex.Message);
            // The full exception text, including the stack trace, goes only to the debug log,
            // while the response message carries just the exception message.
            _logger.LogDebug(ex.ToString());
            return ServiceResponse<ClusterTaskOutputDto>.Fail(ResponseStatus.BackendError, $"Unexpected error encountered while resetting SSH Trust, Details: {ex.Message}");
        }
    }
}
