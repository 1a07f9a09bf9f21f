/*
 * Handles three cluster operations on the same tracked database context: uninstalling and deleting
 * a cluster, renaming it, and changing its log and rule-management settings. Uninstalling and
 * settings changes eager-load the cluster's configuration groups, hosts and service instances,
 * then flatten them into one host list. Uninstalling gets host-specific settings and runs the
 * uninstall playbook before calling DeleteClusterAsync. A settings change is saved first and then
 * pushed with UpdateHostsConfigAsync, and the saved settings are restored if that push fails.
 * Every method turns an unexpected exception into a BackendError response.
 */
using BrameRix.Data;
using BrameRix.Dtos.ClusterDtos;
using BrameRix.Dtos.HostDtos;
using BrameRix.Helpers;
using BrameRix.Infrastructure.Extensions;
using BrameRix.Infrastructure.Extensions.DtoMapping;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using BrameRix.Services.AnsiblePlaybookService;
using BrameRix.Services.ConfGroupService;
using BrameRix.Services.Interfaces;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace BrameRix.Services.ClusterService;

public partial class ClusterService : IClusterService
{
    /// <summary>
    /// Returns a success with no data once the cluster records are deleted; any failure before
    /// deletion leaves the records in place, including when an early step stops the run.
    /// </summary>
    public async Task<ServiceResponse<ClusterTaskOutputDto>> UninstallClusterAsync(long clusterId, UninstallClusterInputDto input)
    {
        try
        {
            _logger.LogDebug("Running UninstallClusterAsync to clusterId: {ClusterId} and input: {Input}", clusterId, input.GetDtoAsString());
            // The later steps read hosts, and the conf group service reads host data, from these
            // eager-loaded collections in memory.
            var cluster = await _dbcontext.Clusters
                .Where(c => c.Id == clusterId)
                .Include(c => c.ConfGroups)
                .ThenInclude(cg => cg.Hosts)
                .ThenInclude(h => h.ServicesInstances)
                .FirstOrDefaultAsync();
            if (cluster is null)
            {
                _logger.LogWarning("Cluster with clusterId: {Id} was not found.", clusterId);
                return ServiceResponse<ClusterTaskOutputDto>.Fail(ResponseStatus.NotFound, "Cluster not found.");
            }

            _logger.LogDebug("Cluster is: {Name}", cluster.Name);

            // Hosts from every configuration group go into one list; its Count decides whether a
            // playbook runs and is matched against the playbook's successful-host count.
            var hosts = cluster.ConfGroups
                .SelectMany(cg => cg.Hosts)
                .ToList();

            // Stays null when the cluster has no hosts, which is why the deletion check below uses
            // null-conditional access.
            ServiceResponse<ClusterTaskOutputDto>? ansibleTaskResult = null;
            /* A cluster which contains hosts should proceed to uninstallation via the uninstall playbook.
             * A cluster which does not contain any host should skip this and the cluster should be deleted from the database.
             */
            if (hosts.Count > 0)
            {
                _logger.LogDebug("getting host specific settings");
                // If this fails, the method returns before any playbook runs, so no host has been
                // touched and the cluster remains.
                var hostSpecificSettingsResponse = _confGroupService.GetHostSpecificSettingsAsJson(hosts);
                if (!hostSpecificSettingsResponse.Success)
                {
                    _logger.LogError(hostSpecificSettingsResponse.ErrorSummary);
                    return ServiceResponse<ClusterTaskOutputDto>.Fail(hostSpecificSettingsResponse.StatusCode,
                        "failed to get host specific settings: " + hostSpecificSettingsResponse.ErrorSummary);
                }

                _logger.LogDebug("running playbook to uninstall hosts: {Hosts} from cluster: {Name}",
                    string.Join(", ", [.. hosts.Select(x => x.FQDN)]), cluster.Name);

                // The host-specific settings returned above are passed to the playbook as its
                // third argument.
                ansibleTaskResult = await _ansiblePlaybookService.UninstallHostsFromClusterAsync(cluster,
                    hosts, hostSpecificSettingsResponse.Data);

                /* We check the `ansibleTaskResult` error status (except when ForceRemoveUnresponsiveHosts is set to true in which case we ignore it)
                 * If cluster removal failed (some or all hosts were unresponsive), we return the fail response as is.
                 */
                if (!input.ForceRemoveUnresponsiveHosts && (!ansibleTaskResult.Success || ansibleTaskResult.StatusCode != ResponseStatus.Ok))
                {
                    // Reached only without forced removal when the playbook failed or returned any
                    // status other than Ok; an OkWithWarnings result also stops here and keeps the
                    // cluster.
                    _logger.LogDebug("Cluster uninstallation failed: {ErrorSummary}, Details: {Details}",
                        ansibleTaskResult.ErrorSummary ?? ansibleTaskResult.StructuredErrors.ToShortSummary(300),
                        ansibleTaskResult.StructuredErrors.ToLogString());
                    return ansibleTaskResult.ToFailedAnsibleOperationResponse("Cluster uninstallation failed");
                }
            }

            /* For empty clusters, forced removals or uninstallations where all hosts were successfully uninstalled, we delete the records of the cluster.
             */
            if (hosts.Count == 0 || ansibleTaskResult?.Data?.GetSuccessfulHosts().Count == hosts.Count || input.ForceRemoveUnresponsiveHosts)
            {
                // Deletion happens when there were no hosts, when forced, or when every host
                // succeeded: with 3 hosts and 3 successful hosts the records are deleted, but with
                // 2 successful hosts, or with null Data (null never equals 3), control goes to the
                // else branch.
                _logger.LogDebug("Deleting cluster {Name} records from database.", cluster.Name);
                // Deletes by id rather than reusing the loaded entity.
                var deleteClusterTaskResult = await DeleteClusterAsync(cluster.Id);
                if (!deleteClusterTaskResult.Success || deleteClusterTaskResult.StatusCode != ResponseStatus.Ok)
                {
                    _logger.LogError("failed to delete cluster {Name} records from database.", cluster.Name);
                    _logger.LogError(deleteClusterTaskResult.ErrorSummary);
                    // Only the delete step's status and summary are returned; the playbook output
                    // is dropped.
                    return ServiceResponse<ClusterTaskOutputDto>.Fail(deleteClusterTaskResult.StatusCode, deleteClusterTaskResult.ErrorSummary);
                }
            }
            else /* If we get here, forced removal was not used and some hosts were not successfully uninstalled.
                  */
            {
                _logger.LogDebug("failed to uninstall hosts from cluster {Name}, cluster was not deleted, details {Details}",
                    cluster.Name, ansibleTaskResult?.ErrorSummary);

                // ansibleTaskResult is non-null here, because the else branch needs hosts.Count
                // greater than zero, and then the playbook result was assigned above.
                return ansibleTaskResult!.ToFailedAnsibleOperationResponse("Failed to uninstall all hosts from cluster, cluster was not deleted.");
            }

            _logger.LogDebug("Exiting UninstallClusterAsync successfully.");
            // The playbook output is not returned on success, even when a forced removal ignored
            // hosts that failed.
            return ServiceResponse<ClusterTaskOutputDto>.Succeed(null);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in UninstallClusterAsync: {Message}", ex.Message);
            _logger.LogDebug(ex.ToString());
            // The caller gets only a generic message; exception details go only to the logs.
            return ServiceResponse<ClusterTaskOutputDto>.Fail(ResponseStatus.BackendError, "Unexpected error encountered while removing cluster.");
        }
    }

    /// <summary>
    /// Fails with NotFound, or with BadRequest when the name is unchanged or already used by
    /// another cluster; otherwise it writes the new name and UpdatedAt in one save.
    /// </summary>
    public async Task<ServiceResponse<bool>> UpdateClusterNameAsync(long clusterId, UpdateClusterNameRequest input)
    {
        try
        {
            _logger.LogDebug("Running UpdateClusterNameAsync with clusterId: {ClusterId} with input: {Input}", clusterId, input.GetDtoAsString());

            var cluster = await _dbcontext.Clusters
                .Where(c => c.Id == clusterId)
                .FirstOrDefaultAsync();
            if (cluster is null)
            {
                _logger.LogError("Cluster with id: {ClusterId} not found", clusterId);
                return ServiceResponse<bool>.Fail(ResponseStatus.NotFound, "Cluster not found.");
            }

            // This is an in-memory C# string comparison, done before the database lookup for
            // duplicates.
            if (cluster.Name == input.NewName)
            {
                _logger.LogDebug("New cluster name is the same as current one, please provide a different name.");
                return ServiceResponse<bool>.Fail(ResponseStatus.BadRequest, "The new cluster name is the same as the current name.");
            }

            // The query is untracked because only the existing cluster's Id is read, for the
            // warning, and the tracked entity above must stay the only one with pending changes.
            var existingCluster = await _dbcontext.Clusters
                .AsNoTracking()
                .Where(c => c.Name == input.NewName && c.Id != clusterId) // Exclude current cluster
                .FirstOrDefaultAsync();

            if (existingCluster is not null)
            {
                _logger.LogWarning("Cluster with name '{NewName}' already exists (ID: {ExistingId})",
                    input.NewName, existingCluster.Id);

                return ServiceResponse<bool>.Fail(ResponseStatus.BadRequest,
                    $"A cluster with the name '{input.NewName}' already exists, please choose another name.");
            }

            var oldName = cluster.Name;
            cluster.Name = input.NewName;
            // Marking the properties modified forces both columns into the UPDATE whatever change
            // detection finds.
            _dbcontext.Entry(cluster).Property(c => c.Name).IsModified = true;
            // The injected provider supplies the UTC timestamp.
            cluster.UpdatedAt = _dateTimeProvider.UtcNow;
            _dbcontext.Entry(cluster).Property(c => c.UpdatedAt).IsModified = true;

            // Name and UpdatedAt are written together by this single save.
            await _dbcontext.SaveChangesAsync();

            _logger.LogDebug("Successfully updated cluster name from '{OldName}' to '{NewName}' for cluster {ClusterId}",
                oldName, input.NewName, clusterId);

            _logger.LogDebug("Exiting UpdateClusterNameAsync successfully.");
            return ServiceResponse<bool>.Succeed(true);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in UpdateClusterNameAsync: {Message}", ex.Message);
            _logger.LogDebug(ex.ToString());
            return ServiceResponse<bool>.Fail(ResponseStatus.BackendError, "Unexpected error encountered while updating cluster name.");
        }
    }

    /// <summary>
    /// All four log-management values must be present, and AutoRegisterRulesInConfig too when rule
    /// registration applies; a missing one makes Value throw, which the catch turns into
    /// BackendError.
    /// </summary>
    public async Task<ServiceResponse<ClusterTaskOutputDto>> UpdateClusterSettingsAsync(long clusterId, UpdateClusterSettingsInputDto input)
    {
        try
        {
            _logger.LogDebug("Running UpdateClusterSettingsAsync with clusterId: {ClusterId}", clusterId);
            // Service instances are loaded because each host's instances are mapped into the
            // configuration request below.
            var cluster = await _dbcontext.Clusters
                .Where(c => c.Id == clusterId)
                .Include(c => c.ConfGroups)
                .ThenInclude(cg => cg.Hosts)
                .ThenInclude(h => h.ServicesInstances)
                .FirstOrDefaultAsync();

            if (cluster is null)
            {
                _logger.LogDebug("Cluster with id: {ClusterId} not found", clusterId);
                return ServiceResponse<ClusterTaskOutputDto>.Fail(ResponseStatus.NotFound, "Cluster not found.");
            }

            // Snapshot previous settings for rollback
            var previousSettings = cluster.Settings is not null ? new ClusterSettings
            {
                LogManagement = new LogManagementSettings
                {
                    Enabled = cluster.Settings.LogManagement.Enabled,
                    KeepDays = cluster.Settings.LogManagement.KeepDays,
                    DiskUtilizationThreshold = cluster.Settings.LogManagement.DiskUtilizationThreshold,
                    RunFrequencyMinutes = cluster.Settings.LogManagement.RunFrequencyMinutes
                },
                RulesManagement = new RulesManagementSettings
                {
                    AutoRegisterRulesInConfig = cluster.Settings.RulesManagement.AutoRegisterRulesInConfig
                }
            } : null;

            // Rule registration settings only apply to imported clusters whose rules are managed
            // but whose configuration is not.
            var canOnlyDoRuleRegistration = (cluster.DeploymentType == DeploymentType.Existing
                && (cluster.Capabilities?.RulesManagement ?? false)
                && !(cluster.Capabilities?.ConfigurationManagement ?? false));

            // Save the new settings bound to this particular cluster
            var newSettings = new ClusterSettings
            {
                LogManagement = new LogManagementSettings
                {
                    Enabled = input.LogManagement.Enabled!.Value,
                    KeepDays = input.LogManagement.KeepDays!.Value,
                    DiskUtilizationThreshold = input.LogManagement.DiskUtilizationThreshold!.Value,
                    RunFrequencyMinutes = input.LogManagement.RunFrequencyMinutes!.Value
                },
                RulesManagement = canOnlyDoRuleRegistration && input.RulesManagement is not null
                    ? new RulesManagementSettings
                    {
                        AutoRegisterRulesInConfig = input.RulesManagement.AutoRegisterRulesInConfig!.Value
                    }
                    // Otherwise the previous rule management settings are kept.
                    : previousSettings?.RulesManagement ?? new RulesManagementSettings()
            };

            // With no stored settings, every request counts as a change; otherwise a single
            // difference counts, such as KeepDays going from 7 to 14. When rule registration does
            // not apply, newSettings reuses the snapshot's RulesManagement, so that comparison is
            // always equal.
            var hasChanges = previousSettings is null
                || newSettings.LogManagement.Enabled != previousSettings.LogManagement.Enabled
                || newSettings.LogManagement.KeepDays != previousSettings.LogManagement.KeepDays
                || newSettings.LogManagement.DiskUtilizationThreshold != previousSettings.LogManagement.DiskUtilizationThreshold
                || newSettings.LogManagement.RunFrequencyMinutes != previousSettings.LogManagement.RunFrequencyMinutes
                || newSettings.RulesManagement.AutoRegisterRulesInConfig != previousSettings.RulesManagement.AutoRegisterRulesInConfig;

            // Identical settings return success without saving or contacting hosts.
            if (!hasChanges)
            {
                _logger.LogDebug("No settings changes detected for cluster {ClusterId}, skipping configure tasks", clusterId);
                return ServiceResponse<ClusterTaskOutputDto>.Succeed(null);
            }

            // The new settings are saved before the hosts are configured; both rollback paths
            // below undo this save by restoring the snapshot.
            cluster.Settings = newSettings;
            cluster.UpdatedAt = _dateTimeProvider.UtcNow;
            await _dbcontext.SaveChangesAsync();

            // Run the ansible tasks for settings changes
            var hosts = cluster.ConfGroups.SelectMany(cg => cg.Hosts).ToList();
            // With no hosts there is nothing to push, so the new settings stay saved and the
            // result is success.
            if (hosts.Count == 0)
            {
                _logger.LogDebug("Cluster {ClusterId} has no hosts, skipping configure tasks", clusterId);
                return ServiceResponse<ClusterTaskOutputDto>.Succeed(null);
            }

            // Each host is sent with its FQDN, API key and mapped service instances.
            var updateHostsConfigDto = new UpdateHostsConfigDto
            {
                Hosts = hosts
                .Select(h => new HostInputDto
                {
                    FQDN = h.FQDN,
                    ApiKey = h.ApiKey,
                    ServicesInstances = h.ServicesInstances.ToInputDto()
                }).ToList()
            };

            var ansibleResult = await UpdateHostsConfigAsync(clusterId, updateHostsConfigDto);

            if (!ansibleResult.Success)
            {
                _logger.LogDebug("UpdateHostsConfigAsync failed for cluster {ClusterId}, rolling back to previous settings, error: {Error}, details: {Details}",
                    clusterId, ansibleResult.ErrorSummary, ansibleResult.StructuredErrors.ToLogString());
                // Restores the snapshot; if the cluster had no settings before, Settings becomes
                // null again.
                cluster.Settings = previousSettings;
                cluster.UpdatedAt = _dateTimeProvider.UtcNow;
                await _dbcontext.SaveChangesAsync();

                // The playbook's failure details go into the response along with the rollback
                // message.
                return ansibleResult.ToFailedAnsibleOperationResponse("Failed to apply new settings to hosts, settings have been rolled back");
            }

            // Per-host rule-file registration outcomes are reported independently of the overall
            // playbook success, so we inspect them now that the playbook has succeeded. If
            // auto-registration was requested and any rule-file instance failed to register, roll
            // the DB settings back so the stored state stays in sync with the hosts.
            if (newSettings.RulesManagement.AutoRegisterRulesInConfig)
            {
                // Registration outcomes are checked only when the new settings turn
                // auto-registration on.
                var (status, warnings, structuredErrors) = EvaluateRulesRegistrationOutcomes(ansibleResult.Data);

                switch (status)
                {
                    case RulesRegistrationOverallStatus.Ok:
                        break;
                    case RulesRegistrationOverallStatus.OkWithWarnings:
                        // Registration succeeded with warnings; append them to the existing ones.
                        ansibleResult.Warnings = [.. (ansibleResult.Warnings ?? []), .. warnings];
                        // The playbook already reported success, so the status goes from Ok to
                        // OkWithWarnings and the registration warnings are added to the playbook's
                        // own.
                        ansibleResult.StatusCode = ResponseStatus.OkWithWarnings;
                        break;
                    // Any failed registration instance fails the whole change, even though the
                    // playbook itself succeeded.
                    case RulesRegistrationOverallStatus.Failed:
                        _logger.LogWarning("One or more rule-file registration instances failed for cluster {ClusterId}, rolling back settings change", clusterId);

                        // Roll back the DB settings so the cluster's stored settings
                        // reflect what actually succeeded.
                        cluster.Settings = previousSettings;
                        cluster.UpdatedAt = _dateTimeProvider.UtcNow;
                        // This save undoes the one made before the hosts were configured.
                        await _dbcontext.SaveChangesAsync();

                        var failureMessage =
                            "BrameRix could not register its rule files on one or more hosts. The settings change has been rolled back. Resolve the per-host issues below and try again.";
                        // The Fail response below carries only the registration errors, so any
                        // playbook warnings are joined into the message text.
                        if (ansibleResult.Warnings?.Count > 0)
                        {
                            failureMessage += " Also: " + string.Join("; ", ansibleResult.Warnings);
                        }

                        // BackendError is returned although the playbook succeeded, with the
                        // per-host registration errors as structured errors.
                        return ServiceResponse<ClusterTaskOutputDto>.Fail(
                            ResponseStatus.BackendError,
                            failureMessage,
                            structuredErrors);
                }
            }

            // The playbook's response is returned as is, or with the warnings and status added
            // above.
            return ansibleResult;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error updating settings for cluster {ClusterId}", clusterId);
            // Only the error log records the exception; the caller gets a generic message.
            return ServiceResponse<ClusterTaskOutputDto>.Fail(ResponseStatus.BackendError, "An error occurred while updating cluster settings.");
        }
    }
}
