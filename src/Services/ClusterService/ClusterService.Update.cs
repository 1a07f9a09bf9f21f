/*
 * Changes a cluster's capability flags and carries the change out on its hosts, undoing stored
 * changes when a later step fails. One async method loads the cluster graph and validates the
 * request. It returns early when nothing changed or when only flags that need no host work
 * changed; otherwise it saves the new flags first. On the first enablement of Configuration
 * Management it resolves a profile per eligible software and prepares hosts for takeover; on the
 * first enablement of Package Management it sets the IDS target software. It then calls
 * UpdateHostsConfigAsync and either links profiles and a new configuration set, or restores the
 * earlier flags and IDS entry.
 */
using System.Linq.Expressions;
using System.Text.Json;
using BrameRix.Dtos.ClusterDtos;
using BrameRix.Dtos.HostDtos;
using BrameRix.Helpers;
using BrameRix.Infrastructure.Extensions;
using BrameRix.Infrastructure.Extensions.DtoMapping;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace BrameRix.Services.ClusterService;

public partial class ClusterService
{
    public async Task<ServiceResponse<ClusterTaskOutputDto>> UpdateClusterCapabilitiesAsync(long clusterId, UpdateClusterCapabilitiesInputDto input)
    {
        try
        {
            /************ Initial checks and validations start ************/
            _logger.LogDebug("Running UpdateClusterCapabilitiesAsync with clusterId: {ClusterId}", clusterId);

            // Split queries load the two collection chains under ConfGroups separately, so EF Core
            // avoids one wide joined result; the method later needs hosts with their service
            // instances, conf sets and the cluster's profiles from this one tracked graph.
            var cluster = await _dbcontext.Clusters
                .AsSplitQuery()
                .Include(c => c.ConfGroups).ThenInclude(cg => cg.Hosts).ThenInclude(h => h.ServicesInstances)
                .Include(c => c.ConfGroups).ThenInclude(cg => cg.ConfSets).ThenInclude(cs => cs.ConfAttributes)
                .Include(c => c.ConfigurationProfiles)
                .FirstOrDefaultAsync(c => c.Id == clusterId);

            if (cluster == null)
            {
                _logger.LogError("Cluster with id: {ClusterId} not found", clusterId);
                return ServiceResponse<ClusterTaskOutputDto>.Fail(ResponseStatus.NotFound, "Cluster not found.");
            }

            // Fresh clusters are refused outright; only non-Fresh clusters reach the capability
            // logic below.
            if (cluster.DeploymentType == DeploymentType.Fresh)
            {
                _logger.LogError("Cannot update capabilities for Fresh deployment cluster {ClusterId}", clusterId);
                return ServiceResponse<ClusterTaskOutputDto>.Fail(ResponseStatus.BadRequest,
                    "Cannot update capabilities for a Fresh deployment cluster. All capabilities are always enabled.");
            }

            // A request with no flag set to true is rejected here, so the new set always has at
            // least one capability on.
            if (input.RulesManagement != true && input.HealthMonitoring != true && input.ServiceControl != true &&
                input.PackageManagement != true && input.ConfigurationManagement != true && input.LogManagement != true)
            {
                return ServiceResponse<ClusterTaskOutputDto>.Fail(ResponseStatus.BadRequest,
                    "At least one capability must be enabled.");
            }

            // Copies the stored flags into a separate object because cluster.Capabilities is
            // replaced and saved before host work runs; every rollback below writes this copy
            // back. It is null when the cluster had no stored flags, and rollback then stores null
            // again.
            var oldCapabilities = cluster.Capabilities is null
                ? null
                : new ClusterCapabilities
                {
                    HealthMonitoring = cluster.Capabilities.HealthMonitoring,
                    RulesManagement = cluster.Capabilities.RulesManagement,
                    LogManagement = cluster.Capabilities.LogManagement,
                    ServiceControl = cluster.Capabilities.ServiceControl,
                    PackageManagement = cluster.Capabilities.PackageManagement,
                    ConfigurationManagement = cluster.Capabilities.ConfigurationManagement
                };

            // Every flag is expected to be present; a null flag makes .Value throw, which the
            // outer catch turns into a BackendError response.
            var newCapabilities = new ClusterCapabilities()
            {
                HealthMonitoring = input.HealthMonitoring!.Value,
                RulesManagement = input.RulesManagement!.Value,
                LogManagement = input.LogManagement!.Value,
                ServiceControl = input.ServiceControl!.Value,
                PackageManagement = input.PackageManagement!.Value,
                ConfigurationManagement = input.ConfigurationManagement!.Value
            };

            // True only for a stored false becoming true; with no stored flags, `?.` gives null,
            // `is false` fails, and this counts as no change. A first enablement must name a real
            // package source, so a missing source or PreInstalled is rejected.
            var pmChanged = oldCapabilities?.PackageManagement is false && newCapabilities.PackageManagement;
            if (pmChanged && (input.IdsSoftwareForPmEnablement is null ||
                              input.IdsSoftwareForPmEnablement.Repository == RepositoryType.PreInstalled))
            {
                return ServiceResponse<ClusterTaskOutputDto>.Fail(ResponseStatus.BadRequest,
                    "A package source must be provided when enabling Package Management for the first time.");
            }

            // cmEnabled and cmDisabled are likewise only true for an actual transition from stored
            // flags, never when the old set is null.
            var cmEnabled = oldCapabilities?.ConfigurationManagement is false && newCapabilities.ConfigurationManagement;
            var cmDisabled = oldCapabilities?.ConfigurationManagement is true && !newCapabilities.ConfigurationManagement;
            // Host work is skipped when nothing but ServiceControl or a CM switch-off changed.
            // Example: old {SC false, CM true}, new {SC true, CM false}, others equal gives
            // noServerSideTaskNeeded true and onlyUiCapabilitiesChanged true, so the flags are
            // saved and the method returns. Identical flags give onlyUi false and a return before
            // any save.
            var noServerSideTaskNeeded = oldCapabilities is not null
                                         && newCapabilities.RulesManagement == oldCapabilities.RulesManagement
                                         && newCapabilities.HealthMonitoring == oldCapabilities.HealthMonitoring
                                         && newCapabilities.PackageManagement == oldCapabilities.PackageManagement
                                         && !cmEnabled
                                         && newCapabilities.LogManagement == oldCapabilities.LogManagement;

            // The null-forgiving access is safe to reach only because noServerSideTaskNeeded
            // already required oldCapabilities to be non-null, and && short-circuits.
            var onlyUiCapabilitiesChanged = noServerSideTaskNeeded
                                            && (newCapabilities.ServiceControl != oldCapabilities!.ServiceControl
                                                || cmDisabled);

            if (noServerSideTaskNeeded && !onlyUiCapabilitiesChanged)
            {
                _logger.LogDebug("No capability changes detected for cluster {ClusterId}, skipping configure tasks", clusterId);
                return ServiceResponse<ClusterTaskOutputDto>.Succeed(null);
            }

            // The new flags are persisted before any host work, which is why every later failure
            // path must restore oldCapabilities and save again.
            cluster.Capabilities = newCapabilities;
            cluster.UpdatedAt = _dateTimeProvider.UtcNow;

            await _dbcontext.SaveChangesAsync();

            if (onlyUiCapabilitiesChanged)
            {
                _logger.LogDebug("Only UI-only capabilities changed for cluster {ClusterId}, skipping Ansible configure tasks", clusterId);
                return ServiceResponse<ClusterTaskOutputDto>.Succeed(null);
            }

            _logger.LogDebug("Saved new capabilities for cluster {ClusterId}, running configure tasks on all hosts", clusterId);

            // Hosts from all configuration groups are flattened into one list; with none, the
            // saved flags stand and no host tasks run.
            var hosts = cluster.ConfGroups.SelectMany(cg => cg.Hosts).ToList();

            if (hosts.Count == 0)
            {
                _logger.LogDebug("Cluster {ClusterId} has no hosts, skipping configure tasks", clusterId);
                return ServiceResponse<ClusterTaskOutputDto>.Succeed(null);
            }

            // The host update payload carries each host's FQDN, API key and service instances in
            // input form.
            var updateInput = new UpdateHostsConfigDto
            {
                Hosts = hosts.Select(h => new HostInputDto
                {
                    FQDN = h.FQDN,
                    ApiKey = h.ApiKey,
                    ServicesInstances = h.ServicesInstances.ToInputDto()
                }).ToList()
            };

            var warnings = new List<string>();

            // IDS instances with a blank RulesDir only produce a warning; they do not stop the
            // update, and the warning is attached to a successful response at the end.
            if (newCapabilities.RulesManagement)
            {
                var manualRuleDirInstances = hosts
                    .SelectMany(h => h.ServicesInstances)
                    .Where(i => i.TargetSoftwareType == SoftwareType.IDS && string.IsNullOrWhiteSpace(i.RulesDir))
                    .ToList();

                if (manualRuleDirInstances.Count > 0)
                {
                    warnings.Add(
                        $"{manualRuleDirInstances.Count} IDS instance(s) have no rules directory detected. " +
                        "BrameRix will write rules to its default path; ensure Suricata is configured to load rules from that location or set the rules directory on each instance.");
                }
            }

            // Profiles are only collected here; they are linked to the cluster after the host
            // update succeeds.
            List<ConfigurationProfile> cmProfilesToAssociate = new();

            if (cmEnabled)
            {
                // For each installed target software, resolve the configuration profile to associate.
                foreach (var ts in (cluster.TargetSoftwares ?? new List<TargetSoftware>())
                         .Where(ts => ConfigurationProfileDefaultSoftware.IsSystemDefaultEligible(ts.Name, ts.Type)))
                {
                    // ToLower on both sides makes the name match case-insensitive inside the
                    // database query.
                    var hasAnyProfiles = await _dbcontext.ConfigurationProfiles
                        .AnyAsync(cp => cp.TargetSoftware.ToLower() == ts.Name.ToLower());

                    if (!hasAnyProfiles)
                    {
                        _logger.LogDebug(
                            "No configuration profiles available for {SoftwareName} in cluster {ClusterId}, skipping profile requirement",
                            ts.Name, clusterId);
                        continue;
                    }

                    // The caller's entry is matched to the software name ignoring case; a missing
                    // entry restores the old flags, saves, and fails the request.
                    var providedEntry = input.ProfilesForCmEnablement
                        ?.FirstOrDefault(e => e.TargetSoftwareName.Equals(ts.Name, StringComparison.OrdinalIgnoreCase));

                    if (providedEntry is null)
                    {
                        cluster.Capabilities = oldCapabilities;
                        cluster.UpdatedAt = _dateTimeProvider.UtcNow;
                        await _dbcontext.SaveChangesAsync();

                        return ServiceResponse<ClusterTaskOutputDto>.Fail(ResponseStatus.BadRequest,
                            $"A configuration profile is required for {ts.Name} when enabling Configuration Management.");
                    }

                    // Each provided id must exist and its TargetSoftware must equal this
                    // software's name ignoring case; either failure rolls back the flags already
                    // saved above.
                    var cmProfile = await _dbcontext.ConfigurationProfiles
                        .FirstOrDefaultAsync(cp => cp.Id == providedEntry.ConfigurationProfileId);

                    if (cmProfile is null)
                    {
                        cluster.Capabilities = oldCapabilities;
                        cluster.UpdatedAt = _dateTimeProvider.UtcNow;
                        await _dbcontext.SaveChangesAsync();

                        return ServiceResponse<ClusterTaskOutputDto>.Fail(ResponseStatus.NotFound,
                            $"Configuration Profile with id {providedEntry.ConfigurationProfileId} not found.");
                    }

                    if (!cmProfile.TargetSoftware.Equals(ts.Name, StringComparison.OrdinalIgnoreCase))
                    {
                        cluster.Capabilities = oldCapabilities;
                        cluster.UpdatedAt = _dateTimeProvider.UtcNow;
                        await _dbcontext.SaveChangesAsync();

                        return ServiceResponse<ClusterTaskOutputDto>.Fail(ResponseStatus.BadRequest,
                            $"Configuration Profile '{cmProfile.Name}' is for {cmProfile.TargetSoftware}, not for {ts.Name}.");
                    }

                    cmProfilesToAssociate.Add(cmProfile);
                    _logger.LogDebug(
                        "Resolved Configuration Profile {ProfileName} (id: {ProfileId}) for {SoftwareName} during CM enablement for cluster {ClusterId}",
                        cmProfile.Name, cmProfile.Id, ts.Name, clusterId);
                }

                // Run pre-takeover tasks on all hosts before CM takes ownership.
                // performBackup is decided by the caller via the BackupExistingConfig toggle.
                _logger.LogDebug("Configuration Management being enabled for cluster {ClusterId} — running pre-CM-takeover tasks on all hosts (performBackup={PerformBackup})",
                    clusterId, input.BackupExistingConfig);

                // The host-specific settings JSON must be built before takeover; if it cannot be,
                // the flags are rolled back and a BackendError is returned.
                var hostSpecificPayloadResult = _confGroupService.GetHostSpecificSettingsAsJson(hosts);
                if (!hostSpecificPayloadResult.Success)
                {
                    cluster.Capabilities = oldCapabilities;
                    cluster.UpdatedAt = _dateTimeProvider.UtcNow;
                    await _dbcontext.SaveChangesAsync();

                    return ServiceResponse<ClusterTaskOutputDto>.Fail(ResponseStatus.BackendError,
                        "Failed to build host-specific settings for CM takeover: " + hostSpecificPayloadResult.ErrorSummary);
                }

                // Takeover preparation runs on all hosts with that JSON; the BackupExistingConfig
                // flag chooses between backup plus cleanup and cleanup alone, which also picks the
                // failure message below.
                var cmTakeoverResult = await _ansiblePlaybookService.PrepareForCmTakeoverAsync(
                    cluster,
                    hosts,
                    hostSpecificPayloadResult.Data!,
                    input.BackupExistingConfig);

                if (!cmTakeoverResult.Success)
                {
                    _logger.LogDebug("PrepareForCmTakeover failed for cluster {ClusterId}, rolling back capabilities. Error: {Error}, Details: {Details}",
                        clusterId, cmTakeoverResult.ErrorSummary ?? cmTakeoverResult.StructuredErrors?.ToShortSummary(),
                        cmTakeoverResult.StructuredErrors?.ToLogString());
                    cluster.Capabilities = oldCapabilities;
                    cluster.UpdatedAt = _dateTimeProvider.UtcNow;
                    await _dbcontext.SaveChangesAsync();

                    return cmTakeoverResult.ToFailedAnsibleOperationResponse(
                        input.BackupExistingConfig
                            ? "CM takeover preparation failed (backup + cleanup). Capabilities have been rolled back. Please resolve backup issues before enabling Configuration Management, or disable the backup option if you have already secured an off-host copy."
                            : "CM takeover preparation failed (cleanup only). Capabilities have been rolled back.");
                }

                // Persist backup timestamps only when a backup was actually requested
                if (input.BackupExistingConfig)
                {
                    // One timestamp is read before the loop so every instance backed up in this
                    // run records the same time.
                    var now = _dateTimeProvider.UtcNow;
                    foreach (var host in hosts)
                    {
                        // Each host is matched to its status entry by FQDN ignoring case; hosts
                        // without a status or a non-blank ConfigBackupPath fact keep their old
                        // backup fields.
                        var hostStatus = cmTakeoverResult.Data?.HostsStatus
                            ?.FirstOrDefault(hs => hs.FQDN?.Equals(host.FQDN, StringComparison.OrdinalIgnoreCase) == true);
                        var backupPath = hostStatus?.Facts?.ConfigBackupPath;
                        if (!string.IsNullOrWhiteSpace(backupPath))
                        {
                            // The host's single backup path is written to every service instance
                            // on that host.
                            foreach (var instance in host.ServicesInstances ?? new List<HostServiceInstance>())
                            {
                                instance.ConfigBackupPath = backupPath;
                                instance.ConfigBackupTimestamp = now;
                            }
                        }
                    }
                    await _dbcontext.SaveChangesAsync();
                }

                _logger.LogDebug("PrepareForCmTakeover completed successfully for cluster {ClusterId} (performBackup={PerformBackup})",
                    clusterId, input.BackupExistingConfig);
            }

            // Stays null when the cluster had no IDS target software; the rollback uses that to
            // decide between restoring fields and removing the added entry.
            TargetSoftware? oldIdsTargetSoftware = null;
            if (pmChanged)
            {
                // Picks the highest installed IDS version by comparing parsed Version values, so
                // "7.0.10" beats "7.0.9", which a plain string comparison would order the other
                // way. Values that do not parse rank below any that do.
                var highestIdsVersion = hosts
                    .SelectMany(h => h.ServicesVersion ?? new List<ServiceVersion>())
                    .Where(sv => SupportedSoftware.IsIdsSoftware(sv.Name))
                    .Select(sv => sv.Version)
                    .MaxBy(v => Version.TryParse(v, out var parsedVersion) ? parsedVersion : null);

                var tsVersion = cluster.TargetSoftwares?.FirstOrDefault(ts => ts.Type == SoftwareType.IDS)?.Version;
                // Falls back in order: highest installed version, then the cluster's non-blank IDS
                // version, then the version in the request. Example: no installed versions and a
                // blank stored version give the request's version.
                var idsVersion = highestIdsVersion
                                 ?? (string.IsNullOrWhiteSpace(tsVersion) ? null : tsVersion)
                                 ?? input.IdsSoftwareForPmEnablement!.Version;

                var idsTargetSoftware = cluster.TargetSoftwares?
                    .FirstOrDefault(ts => ts.Type == SoftwareType.IDS);

                // Keep a snapshot in case the reply fails and we need to roll back
                if (idsTargetSoftware is not null)
                {
                    // Field copy taken before the entry is edited in place, since the tracked
                    // entity itself is overwritten next.
                    oldIdsTargetSoftware = new TargetSoftware
                    {
                        Name = idsTargetSoftware.Name,
                        Type = idsTargetSoftware.Type,
                        Repository = idsTargetSoftware.Repository,
                        Version = idsTargetSoftware.Version,
                        MajorVersion = idsTargetSoftware.MajorVersion
                    };

                    idsTargetSoftware.Name = input.IdsSoftwareForPmEnablement!.Name;
                    idsTargetSoftware.Repository = input.IdsSoftwareForPmEnablement.Repository;
                    idsTargetSoftware.Version = idsVersion;
                    idsTargetSoftware.MajorVersion = input.IdsSoftwareForPmEnablement.MajorVersion;
                }
                else
                {
                    // With no IDS entry, one is added from the request, creating the list first if
                    // the cluster had none.
                    cluster.TargetSoftwares ??= new List<TargetSoftware>();
                    cluster.TargetSoftwares.Add(new TargetSoftware
                    {
                        Name = input.IdsSoftwareForPmEnablement!.Name,
                        Type = SoftwareType.IDS,
                        Repository = input.IdsSoftwareForPmEnablement.Repository,
                        Version = idsVersion,
                        MajorVersion = input.IdsSoftwareForPmEnablement.MajorVersion
                    });
                }

                // The IDS entry is saved before the host update, so a failed update must undo it
                // below.
                await _dbcontext.SaveChangesAsync();
                _logger.LogDebug(
                    "Updated IDS TargetSoftware for cluster {ClusterId} to {Name} {Version} from repository {Repository}",
                    clusterId, input.IdsSoftwareForPmEnablement!.Name, idsVersion,
                    input.IdsSoftwareForPmEnablement.Repository);

                // Logged only when an installed version won over the version sent in the request.
                if (highestIdsVersion is not null && highestIdsVersion != input.IdsSoftwareForPmEnablement.Version)
                {
                    _logger.LogDebug(
                        "IDS TargetSoftware version for cluster {ClusterId} overridden from catalog sentinel {CatalogVersion} to highest installed version {InstalledVersion}",
                        clusterId, input.IdsSoftwareForPmEnablement.Version, highestIdsVersion);
                }
            }

            // The task-name list is passed only when Package Management was just enabled, and
            // profiles only when CM was just enabled and at least one was resolved.
            var updateResponse = await UpdateHostsConfigAsync(clusterId, updateInput,
                additionalTags: pmChanged ? new[] { "validateTargetSoftwareRequirements" } : null,
                additionalConfigurationProfilesToInclude: cmEnabled && cmProfilesToAssociate.Count > 0 ? cmProfilesToAssociate : null);

            if (cmEnabled && updateResponse.Success)
            {
                // Convention paths are applied to the loaded hosts only after a successful update;
                // the save below persists them together with the profile links.
                ApplyBrameRixConventionPaths(hosts);

                if (cmProfilesToAssociate.Count > 0)
                {
                    foreach (var profile in cmProfilesToAssociate)
                        cluster.ConfigurationProfiles.Add(profile);

                    // The initial configuration set is created only in a group named exactly
                    // "Default"; without one, profiles are still linked but no set is made.
                    var defaultGroup = cluster.ConfGroups.SingleOrDefault(cg => cg.Name == "Default");
                    if (defaultGroup != null)
                    {
                        var confSetResult = await _confGroupService.CreateNewConfSetAsync(
                            defaultGroup,
                            "Initial configuration set created when Configuration Management was enabled.",
                            cmProfilesToAssociate);

                        // A failed set creation does not fail the request; it is logged and
                        // returned as a warning with the otherwise successful response.
                        if (!confSetResult.Success)
                        {
                            _logger.LogError("Failed to create initial ConfSet for cluster {ClusterId} during CM enablement: {Error}", 
                                clusterId, confSetResult.ErrorSummary);
                            warnings.Add($"Configuration profiles were associated but the initial configuration set could not be created: {confSetResult.ErrorSummary}");
                        }
                    }

                    _logger.LogDebug(
                        "Associated {ProfileCount} configuration profile(s) with cluster {ClusterId} during CM enablement",
                        cmProfilesToAssociate.Count, clusterId);
                }

                await _dbcontext.SaveChangesAsync();

                _logger.LogDebug(
                    "Updated BrameRix convention paths (ServiceName, ConfigPath, RulesDir, LogDir, SocketPath) for all IDS instances in cluster {ClusterId}",
                    clusterId);
            }

            // On failure the flags are restored, then the IDS entry: a snapshot means the fields
            // are copied back, no snapshot means the entry was added here and is removed.
            if (!updateResponse.Success)
            {
                _logger.LogDebug("UpdateHostsConfigAsync failed for cluster {ClusterId}, rolling back to previous capabilities, error: {Error}, details: {Details}", 
                    clusterId, updateResponse.ErrorSummary ?? updateResponse.StructuredErrors.ToShortSummary(), 
                    updateResponse.StructuredErrors.ToLogString());
                cluster.Capabilities = oldCapabilities;
                cluster.UpdatedAt = _dateTimeProvider.UtcNow;

                if (pmChanged)
                {
                    var idsTarget = cluster.TargetSoftwares?.FirstOrDefault(ts => ts.Type == SoftwareType.IDS);
                    if (idsTarget is not null && oldIdsTargetSoftware is not null)
                    {
                        idsTarget.Name = oldIdsTargetSoftware.Name;
                        idsTarget.Repository = oldIdsTargetSoftware.Repository;
                        idsTarget.Version = oldIdsTargetSoftware.Version;
                        idsTarget.MajorVersion = oldIdsTargetSoftware.MajorVersion;
                    }
                    else if (idsTarget is not null && oldIdsTargetSoftware is null)
                    {
                        cluster.TargetSoftwares!.Remove(idsTarget);
                    }
                }

                await _dbcontext.SaveChangesAsync();

                return updateResponse.ToFailedAnsibleOperationResponse(
                    "Failed to apply new capabilities to hosts, capabilities have been rolled back");
            }

            // Local warnings are appended after any the update returned, and the status becomes
            // OkWithWarnings so callers can tell them apart from a plain success.
            if (warnings.Count > 0)
            {
                updateResponse.Warnings = (updateResponse.Warnings ?? new List<string>()).Concat(warnings).ToList();

                updateResponse.StatusCode = ResponseStatus.OkWithWarnings;
            }

            return updateResponse;
        }
        catch (Exception ex)
        {
            // Any exception, including a missing flag value, ends in a logged
            // BackendError with a generic message.
            _logger.LogError(ex, "Error updating capabilities for cluster {ClusterId}", clusterId);
            return ServiceResponse<ClusterTaskOutputDto>.Fail(ResponseStatus.BackendError,
                "An error occurred while updating cluster capabilities.");
        }
    }
}
