/*
 * Two cluster-service operations that use the shared database context and report every outcome as
 * a ServiceResponse instead of throwing. One lists configuration profiles as output DTOs. The
 * other re-establishes SSH trust on chosen hosts of a cluster. It checks that each requested host
 * belongs to the cluster, then takes either a newly generated key pair or the cluster's stored
 * encrypted pair. It runs the playbook service, and only after the playbook succeeds does it write
 * the keys, user account and port back to the cluster.
 */
using BrameRix.Dtos.ClusterDtos;
using BrameRix.Dtos.ConfGroupDto;
using BrameRix.Infrastructure.Extensions;
using BrameRix.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.Extensions.Logging;
using BrameRix.Dtos;
using BrameRix.Dtos.HostDtos;
using BrameRix.Services.Interfaces;
using ServiceResponse = BrameRix.Infrastructure.ResponseHandler.ServiceResponse;
using ResponseStatus = BrameRix.Infrastructure.ResponseHandler.ResponseStatus;
using BrameRix.Data;
using BrameRix.Helpers;

namespace BrameRix.Services;
public partial class ClusterService : IClusterService
{
    /// <summary>
    /// Returns every profile that passes the name filter, mapped field by field; if none match, the
    /// result is a successful response with an empty list.
    /// </summary>
    public async Task<ServiceResponse<List<ConfigurationProfileOutputDto>>> GetConfigurationProfilesAsync()
    {
        try
        {
            _logger.LogTraceIfDebugBuild("Running GetConfigurationProfilesAsync");

            // AsNoTracking fits here because the entities are only read and copied into DTOs,
            // never saved.
            var profiles = await _dbcontext.ConfigurationProfiles
                // Exclude any profile whose name contains "legacy" (case-insensitive)
                .Where(cp => !cp.Name.ToLower().Contains("legacy"))
                .AsNoTracking()
                .ToListAsync();

            _logger.LogTraceIfDebugBuild("Exiting GetConfigurationProfilesAsync successfully");

            return new ServiceResponse<List<ConfigurationProfileOutputDto>>(
                true, ResponseStatus.Ok,
                [.. profiles.Select(p => new ConfigurationProfileOutputDto
                {
                    Id = p.Id,
                    Name = p.Name,
                    Version = p.Version,
                    Description = p.Description,
                    TargetSoftware = p.TargetSoftware
                })]);
        }
        catch (Exception ex)
        {
            // Only the short message is logged at error level and the full exception text only at
            // debug level; the caller gets a generic message with no exception details.
            _logger.LogError(ex, "Error in GetConfigurationProfilesAsync: {Message}", ex.Message);
            _logger.LogDebug("{Exception}", ex.ToString());
            return new ServiceResponse<List<ConfigurationProfileOutputDto>>(false, ResponseStatus.BackendError, "Unexpected error encountered while retrieving Configuration Profiles.");
        }
    }

    /// <summary>
    /// Returns NotFound for an unknown cluster or host, BackendError for key, playbook or
    /// unexpected failures, and otherwise the playbook's task output.
    /// </summary>
    public async Task<ServiceResponse<ClusterTaskOutputDto>> ResetSSHTrustAsync(long clusterId, ResetSSHTrustDto input)
    {
        try
        {
            _logger.LogDebug("Running ResetSSHTrustAsync with clusterId: {ClusterId} with input: {Input}", clusterId, Utils.GetDtoAsString(input, 500));

            // Conf groups and their hosts are loaded eagerly so host membership can be checked in
            // memory. The cluster stays tracked, so the property changes made further down are
            // saved by SaveChangesAsync.
            var cluster = await _dbcontext.Clusters.Where(c => c.Id == clusterId)
                .Include(c => c.ConfGroups)
                    .ThenInclude(cg => cg.Hosts)
                .FirstOrDefaultAsync();

            if (cluster == null)
            {
                _logger.LogError("Cluster with id: {ClusterId} not found", clusterId);
                return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.NotFound, "Cluster not found.");
            }

            // Hosts are gathered from all conf groups of the cluster, since hosts hang off groups
            // rather than the cluster itself.
            var dbHosts = cluster.ConfGroups.SelectMany(cg => cg.Hosts).ToList();
            // Distinct makes repeated input FQDNs count once, so input [a, a, b] becomes [a, b],
            // which matters for the count comparison below.
            var inputFQDNs = input.Hosts.Select(h => h.FQDN).Distinct().ToList();
            var dbHostsFQDNs = dbHosts.Select(h => h.FQDN).ToList();

            // The first unknown FQDN rejects the whole request before any key generation or
            // playbook run, so no host is reset partially.
            foreach (var fqdn in inputFQDNs)
            {
                if (!dbHostsFQDNs.Contains(fqdn))
                {
                    _logger.LogError("Hosts not found in the provided cluster");
                    return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.NotFound, "Host(s) not found in the provided cluster.");
                }
            }


            bool usedNewKeyPair = false;
            string sshPublicKeyToUse;
            string sshPrivateKeyToUse;

            // Because every input FQDN was already found in the cluster, equal counts are treated
            // as covering the whole cluster. For example, in a 3-host cluster, 3 distinct known
            // FQDNs get a new key pair, while 2 reuse the stored pair.
            if (inputFQDNs.Count == dbHostsFQDNs.Count)
            {
                _logger.LogDebug("Resetting SSH Trust for all hosts in the cluster, generating a new SSH Key Pair");
                var sshKeyPair = await _encryptionService.GenerateSshKeyPairBasedOnAppConfigurationsAsync();
                if (sshKeyPair == null)
                {
                    _logger.LogError("failed to generate a new ssh key pair");
                    return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BackendError, "failed to generate a new ssh key pair");
                }
                sshPublicKeyToUse = sshKeyPair.PublicKey;
                sshPrivateKeyToUse = sshKeyPair.PrivateKey;
                usedNewKeyPair = true;
            }

            else
            {
                // A partial reset reuses the cluster's stored pair, so targeted and untouched
                // hosts keep the same key. Both halves must be non-blank, or the request fails
                // before the playbook runs.
                if (String.IsNullOrWhiteSpace(cluster.EncryptedPublicKey))
                {
                    _logger.LogError("Cluster {Name} does not have an SSH Public Key, please Reset SSH Trust from Cluster Actions menu to generate a new set of SSH Keys, or contact support@vendor.example for help.", cluster.Name);
                    return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BackendError, "Cluster " + cluster.Name + " does not have an SSH Public Key, please Reset SSH Trust from Cluster Actions menu to generate a new set of SSH Keys, or contact support@vendor.example for help.");
                }
                if (String.IsNullOrWhiteSpace(cluster.EncryptedPrivateKey))
                {
                    _logger.LogError("Cluster {Name} does not have an SSH Private Key, please Reset SSH Trust from Cluster Actions menu to generate a new set of SSH Keys, or contact support@vendor.example for help.", cluster.Name);
                    return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BackendError, "Cluster " + cluster.Name + " does not have an SSH Private Key, please Reset SSH Trust from Cluster Actions menu to generate a new set of SSH Keys, or contact support@vendor.example for help.");
                }
                sshPublicKeyToUse = _encryptionService.Decrypt(cluster.EncryptedPublicKey);
                sshPrivateKeyToUse = _encryptionService.Decrypt(cluster.EncryptedPrivateKey);
                usedNewKeyPair = false;
            }
            _logger.LogDebug("running playbook to reset SSH Trust on hosts: {Fqdns} in cluster: {ClusterName}", String.Join(", ", inputFQDNs), cluster.Name);
            // The host list handed to the playbook comes from the database records, filtered to
            // the requested FQDNs.
            var inputHostsFQDNs = dbHosts.Where(h => inputFQDNs.Contains(h.FQDN)).Select(h => h.FQDN).ToList();
            // The playbook gets the login credentials from the input (user, password, private key,
            // port) plus the key pair to install.
            var resetSSHTrustResults = await _ansiblePlaybookService.ResetSSHTrustAsync(inputHostsFQDNs, input.SSHUserAccount, input.SSHPassword, input.SSHPrivateKey, input.SSHPort, sshPublicKeyToUse, sshPrivateKeyToUse);
            // On failure nothing is written, so a freshly generated pair is discarded and the
            // cluster keeps its previous keys.
            if (resetSSHTrustResults.Success == false)
            {
                _logger.LogError("Failed to reset SSH Trust on Hosts: {Description}", resetSSHTrustResults.Description);
                return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BackendError, "Failed to reset SSH Trust on Hosts: " + resetSSHTrustResults.Description);
            }

            // New keys are stored only in encrypted form. IsModified marks each property
            // explicitly for the update.
            if (usedNewKeyPair)
            {
                _logger.LogDebug("Updating Cluster with new SSH Key Pair");
                cluster.EncryptedPrivateKey = _encryptionService.Encrypt(sshPrivateKeyToUse);
                _dbcontext.Entry(cluster).Property(c => c.EncryptedPrivateKey).IsModified = true;
                cluster.EncryptedPublicKey = _encryptionService.Encrypt(sshPublicKeyToUse);
                _dbcontext.Entry(cluster).Property(c => c.EncryptedPublicKey).IsModified = true;
            }
            // The user account and port are updated whether new or stored keys were used, so later
            // connections use the values that just worked.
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
            // A single save commits the keys, user account and port together after the playbook
            // has succeeded.
            await _dbcontext.SaveChangesAsync();
            _logger.LogDebug("Exiting ResetSSHTrustAsync successfully.");
            return new ServiceResponse<ClusterTaskOutputDto>(true, ResponseStatus.Ok, resetSSHTrustResults.Data);

        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error in ResetSSHTrustAsync: {Msg}", e.Message);
            _logger.LogDebug("{Exception}", e.ToString());
            // Unlike the profile listing, this failure response passes the exception message on to
            // the caller.
            return new ServiceResponse<ClusterTaskOutputDto>(false, ResponseStatus.BackendError, "Unexpected error encountered while resetting SSH Trust, Details: " + e.Message);
        }
    }
}
