/*
 * Changes IDS rules, stored as signatures: it sets a rule's status, updates a rule's details with
 * a resolved service ID, and replaces a deployment template's links to clusters, configuration
 * groups, hosts and service instances. Every method reads through the shared EF Core context
 * `_dbcontext` and returns a `ServiceResponse<bool>` instead of letting exceptions escape. The two
 * public methods pass the actual signature change to `_signatureService` and then call
 * `SaveChangesAsync`. The relationship helper does not save anything. It only stages removals and
 * additions in the context, so a caller has to save them afterward.
 */
using BrameRix.Data;
using BrameRix.Dtos.IDSRuleDtos;
using BrameRix.Infrastructure.CommonIds;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using BrameRix.Services.AuditService;
using BrameRix.Services.Host;
using BrameRix.Services.SignatureWhitelistService;
using BrameRix.Services.Validation;
using BrameRix.Utilities;
using Microsoft.EntityFrameworkCore;
using BrameRix.Services.ConfGroup;

namespace BrameRix.Services.IDSRuleService
{
    public partial class IDSRuleService : IIDSRuleService
    {
        /// <summary>
        /// Returns NotFound when no signature has the given ID. Otherwise it reads the current
        /// status, passes the status change to `_signatureService`, saves, and logs the transition
        /// from the old status to the new one. The `changedBy` argument is accepted but not used
        /// anywhere in this method.
        /// </summary>
        public async Task<ServiceResponse<bool>> SetRuleStatusAsync(IDSRulesActionInputDto input, SignatureStatus newStatus, string changedBy)
        {
            try
            {
                // Get the current status before changing it
                var signature = await _dbcontext.Signatures
                    .FirstOrDefaultAsync(s => s.Id == input.IDSRuleId);

                // The signature is loaded only to confirm it exists and to capture its status for
                // the log. The status itself is written by `_signatureService`, not by changing
                // this entity.
                if (signature == null)
                {
                    return new ServiceResponse<bool>(false, ResponseStatus.NotFound,
                        $"Signature with ID {input.IDSRuleId} not found.");
                }

                // Store the previous status for logging
                var previousStatus = signature.Status;

                // Set the signature status
                await _signatureService.SetSignatureStatus(input.IDSRuleId, newStatus);

                // Saves whatever changes are pending in `_dbcontext` once the status change has
                // been requested.
                await _dbcontext.SaveChangesAsync();

                // `previousStatus` was read before `SetSignatureStatus`, so this log entry shows
                // the real old value and the requested new one.
                _logger.LogInformation("IDS rule status changed from {PreviousStatus} to {NewStatus}",
                    previousStatus, newStatus);

                return new ServiceResponse<bool>(true, ResponseStatus.Ok, true);
            }
            catch (Exception ex)
            {
                // Every exception from the lookup, the status change or the save ends up here. The
                // caller gets a BackendError response that contains the exception message, and
                // nothing is rethrown.
                _logger.LogError(ex, "Error retrieving IDS rule: {Msg}", ex.Message);
                return new ServiceResponse<bool>(false, ResponseStatus.BackendError,
                    $"Unexpected error encountered while setting status of IDS rule: {ex.Message}");
            }
        }

    #region Helper Methods

    /// <summary>
        /// Updates all relationship types for a deployment template.
        /// </summary>
        /// <param name="template">The deployment template to update.</param>
        /// <param name="clusterRelationships">The cluster relationship data.</param>
        /// <param name="confGroupRelationships">The configuration group relationship data.</param>
        /// <param name="hostRelationships">The host relationship data.</param>
        /// <param name="instanceRelationships">The instance relationship data.</param>
        /// <returns>A service response indicating success or failure.</returns>
        private async Task<ServiceResponse<bool>> UpdateDeploymentTemplateRelationshipsAsync(
            IdsRuleDeploymentTemplate template,
            ICollection<BaseDeploymentRelationshipDto>? clusterRelationships,
            ICollection<BaseDeploymentRelationshipDto>? confGroupRelationships,
            ICollection<BaseDeploymentRelationshipDto>? hostRelationships,
            ICollection<BaseDeploymentRelationshipDto>? instanceRelationships)
        {
            // Each of the four relationship kinds goes through the same steps in order: load the
            // template's existing rows, mark them for removal, check that the referenced IDs
            // exist, then stage new rows. A null collection leaves that kind untouched. An empty
            // collection removes all existing rows of that kind and adds none, because zero
            // distinct IDs matches zero found IDs. None of this is saved here.
            try
            {
                // Update cluster relationships if provided
                if (clusterRelationships != null)
                {
                    // The cluster block runs only when the caller supplied a cluster collection,
                    // even if that collection is empty.
                    _logger.LogDebug("Updating cluster relationships for template ID: {TemplateId}", template.Id);

                    // Remove existing cluster relationships
                    var existingClusterRelationships = await _dbcontext.Set<DeploymentTemplateClusterRelationship>()
                        .Where(r => r.TemplateId == template.Id)
                        .ToListAsync();

                    // `RemoveRange` only marks the loaded rows as deleted in the change tracker.
                    // They are removed from the database when the context is saved.
                    if (existingClusterRelationships.Any())
                    {
                        _dbcontext.RemoveRange(existingClusterRelationships);
                    }

                    // Get and validate cluster IDs
                    var clusterIds = clusterRelationships.Select(r => r.ResourceId).Distinct().ToList();
                    // Queries only the requested IDs and brings back the ones that exist, so the
                    // count can be compared with the distinct request list.
                    var existingClusterIds = await _dbcontext.Clusters
                        .Where(c => clusterIds.Contains(c.Id))
                        .Select(c => c.Id)
                        .ToListAsync();

                    // The comparison uses distinct IDs, so duplicates in the input do not cause a
                    // false mismatch. For example, the input [5, 5, 7] gives the IDs [5, 7]. If
                    // both exist, the counts are 2 and 2 and the check passes.
                    if (existingClusterIds.Count != clusterIds.Count)
                    {
                        // `Except` returns the requested IDs the database did not return. If 7 and
                        // 9 were requested and only 7 exists, the list is [9].
                        var missingIds = clusterIds.Except(existingClusterIds).ToList();
                        _logger.LogWarning("Cluster IDs not found: {MissingIds}", string.Join(", ", missingIds));
                        // An early return here skips every later relationship kind. Removals
                        // already staged for this kind and earlier kinds, and additions staged for
                        // earlier kinds, stay tracked in the context.
                        return new ServiceResponse<bool>(false, ResponseStatus.BadRequest,
                            $"The following cluster IDs were not found: {string.Join(", ", missingIds)}. " +
                            $"Please verify that all clusters exist.");
                    }

                    // Add new cluster relationships
                    var newClusterRelationships = clusterRelationships.Select(r => new DeploymentTemplateClusterRelationship
                    {
                        TemplateId = template.Id,
                        ClusterId = r.ResourceId,
                        RelationshipType = r.RelationshipType
                    }).ToList();

                    // One row is built for each input entry, not for each distinct ID. With the
                    // input [5, 5, 7], three cluster rows are staged, all pointing at this
                    // template.
                    await _dbcontext.Set<DeploymentTemplateClusterRelationship>().AddRangeAsync(newClusterRelationships);
                    // The logged count is the number of staged rows, so it includes any duplicate
                    // IDs from the input.
                    _logger.LogDebug("Added {Count} cluster relationships", newClusterRelationships.Count);
                }

                // Update configuration group relationships if provided
                if (confGroupRelationships != null)
                {
                    // Configuration group links follow the same replace-then-validate steps as
                    // clusters, checked against `ConfGroups`.
                    _logger.LogDebug("Updating configuration group relationships for template ID: {TemplateId}", template.Id);

                    // Remove existing configuration group relationships
                    var existingConfGroupRelationships = await _dbcontext.Set<DeploymentTemplateConfGroupRelationship>()
                        .Where(r => r.TemplateId == template.Id)
                        .ToListAsync();

                    // The template's existing configuration group rows are marked for deletion
                    // before the new IDs are validated.
                    if (existingConfGroupRelationships.Any())
                    {
                        _dbcontext.RemoveRange(existingConfGroupRelationships);
                    }

                    // Get and validate configuration group IDs
                    var confGroupIds = confGroupRelationships.Select(r => r.ResourceId).Distinct().ToList();
                    // Configuration group IDs are checked against the `ConfGroups` set and come
                    // back as a list of IDs that exist.
                    var existingConfGroupIds = await _dbcontext.ConfGroups
                        .Where(cg => confGroupIds.Contains(cg.Id))
                        .Select(cg => cg.Id)
                        .ToListAsync();

                    // As with clusters, only distinct requested IDs are counted, so a single
                    // missing ID fails the whole update.
                    if (existingConfGroupIds.Count != confGroupIds.Count)
                    {
                        var missingIds = confGroupIds.Except(existingConfGroupIds).ToList();
                        _logger.LogWarning("Configuration group IDs not found: {MissingIds}", string.Join(", ", missingIds));
                        // Returns BadRequest and stops before the host and instance blocks run.
                        return new ServiceResponse<bool>(false, ResponseStatus.BadRequest,
                            $"The following configuration group IDs were not found: {string.Join(", ", missingIds)}. " +
                            $"Please verify that all configuration groups exist.");
                    }

                    // Add new configuration group relationships
                    var newConfGroupRelationships = confGroupRelationships.Select(r => new DeploymentTemplateConfGroupRelationship
                    {
                        TemplateId = template.Id,
                        ConfGroupId = r.ResourceId,
                        RelationshipType = r.RelationshipType
                    }).ToList();

                    // The new rows keep each input entry's `RelationshipType` together with its
                    // configuration group ID.
                    await _dbcontext.Set<DeploymentTemplateConfGroupRelationship>().AddRangeAsync(newConfGroupRelationships);
                    _logger.LogDebug("Added {Count} configuration group relationships", newConfGroupRelationships.Count);
                }

                // Update host relationships if provided
                if (hostRelationships != null)
                {
                    // Host links are replaced the same way and validated against the `Hosts` set.
                    _logger.LogDebug("Updating host relationships for template ID: {TemplateId}", template.Id);

                    // Remove existing host relationships
                    var existingHostRelationships = await _dbcontext.Set<DeploymentTemplateHostRelationship>()
                        .Where(r => r.TemplateId == template.Id)
                        .ToListAsync();

                    // Any existing host rows for the template are marked for deletion. When there
                    // are none, the removal is skipped.
                    if (existingHostRelationships.Any())
                    {
                        _dbcontext.RemoveRange(existingHostRelationships);
                    }

                    // Get and validate host IDs
                    var hostIds = hostRelationships.Select(r => r.ResourceId).Distinct().ToList();
                    // Host IDs from the request are matched against `Hosts` to find any that do
                    // not exist.
                    var existingHostIds = await _dbcontext.Hosts
                        .Where(h => hostIds.Contains(h.Id))
                        .Select(h => h.Id)
                        .ToListAsync();

                    // If any distinct host ID is missing, the host block stops here before any
                    // host rows are added.
                    if (existingHostIds.Count != hostIds.Count)
                    {
                        var missingIds = hostIds.Except(existingHostIds).ToList();
                        _logger.LogWarning("Host IDs not found: {MissingIds}", string.Join(", ", missingIds));
                        // Returns BadRequest naming every missing host ID. Instance relationships
                        // are not processed in this case.
                        return new ServiceResponse<bool>(false, ResponseStatus.BadRequest,
                            $"The following host IDs were not found: {string.Join(", ", missingIds)}. " +
                            $"Please verify that all hosts exist.");
                    }

                    // Add new host relationships
                    var newHostRelationships = hostRelationships.Select(r => new DeploymentTemplateHostRelationship
                    {
                        TemplateId = template.Id,
                        HostId = r.ResourceId,
                        RelationshipType = r.RelationshipType
                    }).ToList();

                    // Host rows are built straight from `hostRelationships`, so repeated resource
                    // IDs produce repeated rows.
                    await _dbcontext.Set<DeploymentTemplateHostRelationship>().AddRangeAsync(newHostRelationships);
                    _logger.LogDebug("Added {Count} host relationships", newHostRelationships.Count);
                }

                // Update instance relationships if provided
                if (instanceRelationships != null)
                {
                    // Instance links are checked against `HostServiceInstances`, the last of the
                    // four kinds handled here.
                    _logger.LogDebug("Updating instance relationships for template ID: {TemplateId}", template.Id);

                    // Remove existing instance relationships
                    var existingInstanceRelationships = await _dbcontext.Set<DeploymentTemplateInstanceRelationship>()
                        .Where(r => r.TemplateId == template.Id)
                        .ToListAsync();

                    // Existing instance rows are marked for deletion in the change tracker before
                    // validation.
                    if (existingInstanceRelationships.Any())
                    {
                        _dbcontext.RemoveRange(existingInstanceRelationships);
                    }

                    // Get and validate instance IDs
                    var instanceIds = instanceRelationships.Select(r => r.ResourceId).Distinct().ToList();
                    // Only the IDs found in `HostServiceInstances` are returned, for comparison
                    // with the distinct requested IDs.
                    var existingInstanceIds = await _dbcontext.HostServiceInstances
                        .Where(i => instanceIds.Contains(i.Id))
                        .Select(i => i.Id)
                        .ToListAsync();

                    // A mismatch between requested and found instance IDs rejects the instance
                    // update.
                    if (existingInstanceIds.Count != instanceIds.Count)
                    {
                        var missingIds = instanceIds.Except(existingInstanceIds).ToList();
                        _logger.LogWarning("Instance IDs not found: {MissingIds}", string.Join(", ", missingIds));
                        // Returns BadRequest listing the missing instance IDs.
                        return new ServiceResponse<bool>(false, ResponseStatus.BadRequest,
                            $"The following instance IDs were not found: {string.Join(", ", missingIds)}. " +
                            $"Please verify that all instances exist.");
                    }

                    // Add new instance relationships
                    var newInstanceRelationships = instanceRelationships.Select(r => new DeploymentTemplateInstanceRelationship
                    {
                        TemplateId = template.Id,
                        InstanceId = r.ResourceId,
                        RelationshipType = r.RelationshipType
                    }).ToList();

                    // Staging the instance rows is the last change to the context before the
                    // method returns success.
                    await _dbcontext.Set<DeploymentTemplateInstanceRelationship>().AddRangeAsync(newInstanceRelationships);
                    _logger.LogDebug("Added {Count} instance relationships", newInstanceRelationships.Count);
                }

                // Success means only that every supplied collection validated and its changes were
                // staged. The caller still has to save.
                return new ServiceResponse<bool>(true, ResponseStatus.Ok, true);
            }
            catch (Exception ex)
            {
                // Any exception while querying or staging changes is turned into a BackendError
                // response with the exception message.
                _logger.LogError(ex, "Error updating deployment template relationships: {Msg}", ex.Message);
                return new ServiceResponse<bool>(false, ResponseStatus.BackendError,
                    $"Unexpected error encountered while updating deployment template relationships: {ex.Message}");
            }
        }

        /// <summary>
        /// Updates an existing IDS rule and its associated spec.
        /// </summary>
        /// <param name="ruleId">The ID of the rule to update.</param>
        /// <param name="input">The update data.</param>
        /// <param name="changedBy">The user making the change.</param>
        /// <returns>A service response indicating success or failure.</returns>
        public async Task<ServiceResponse<bool>> UpdateIDSRuleAsync(long ruleId, UpdateIDSRuleInputDto input, string changedBy)
        {
            // Works out the service ID for the rule, checks that one can be determined, passes all
            // detail fields to `_signatureService.SetSignatureDetails`, and then saves.
            try
            {
                // The informational specs are loaded with the signature so that the current spec's
                // service ID can be read without another query.
                var signature = await _dbcontext.Signatures
                    .Include(s => s.SigInformationalSpecs)
                    .FirstOrDefaultAsync(s => s.Id == ruleId);

                if (signature == null)
                {
                    // Returns NotFound before any service lookup when no signature has `ruleId`.
                    return new ServiceResponse<bool>(false, ResponseStatus.NotFound,
                        $"IDS rule with ID {ruleId} not found.");
                }

                // Get the serviceId from the input, else from the rule's current spec
                var hasSpec = signature.SigInformationalSpecs.Any();
                // Starting value: the service ID of the first spec when the rule has any specs.
                // Otherwise it is whatever the category lookup returns for the signature's
                // category, which may be null.
                var serviceId = hasSpec
                    ? signature.SigInformationalSpecs.First().ServiceId
                    : await _serviceLookupService.GetServiceForCategoryAsync(signature.CategoryId);

                // A service ID supplied in the input always replaces the value from the spec or
                // the category.
                if (input.ServiceId.HasValue)
                {
                    serviceId = input.ServiceId.Value;
                }

                // The default service ID is used only when neither the input, the spec nor the
                // category produced a value.
                if (serviceId == null)
                {
                    serviceId = await _serviceLookupService.GetDefaultServiceIdAsync();
                }

                // Validate serviceId is resolvable
                if (!input.ServiceId.HasValue && !hasSpec)
                {
                    // This check applies only when the input has no service ID and the rule has no
                    // spec, which is the case where the value came from the category or the
                    // default. It calls the category lookup again instead of reusing the earlier
                    // result.
                    var categoryServiceId = await _serviceLookupService.GetServiceForCategoryAsync(signature.CategoryId);
                    if (categoryServiceId == null)
                    {
                        var defaultServiceId = await _serviceLookupService.GetDefaultServiceIdAsync();
                        // The request is rejected only if the category lookup gave null and the
                        // default lookup gave 0. For example, no input service ID, no spec,
                        // category lookup null and default 0 gives BadRequest before any update. A
                        // nonzero default lets the update go ahead with that default.
                        if (defaultServiceId == 0)
                        {
                            return new ServiceResponse<bool>(false, ResponseStatus.BadRequest,
                                $"Cannot determine service for category {signature.CategoryId}. ServiceId is required.");
                        }
                    }
                }

                // Update the signature
                _logger.LogDebug("Calling SetSignatureDetails with: ruleId={RuleId}, name={Name}, note={Note}, " +
                    "dbCluster={DbCluster}, dbService={DbService}, dbInterfaces={DbInterfaces}, " +
                    "dbConfGroup={DbConfGroup}, dbHost={DbHost}, dbMessageContents={DbMessageContents}, " +
                    "actionCommand={ActionCommand}, backupCommand={BackupCommand}, restoreCommand={RestoreCommand}, " +
                    "serviceId={ServiceId}, revision={Revision}, changedBy={ChangedBy}",
                    ruleId,
                    input.SignatureName?.Length > 100 ? input.SignatureName.Substring(0, 100) + "..." : input.SignatureName ?? "(empty)",
                    input.Note?.Length > 100 ? input.Note.Substring(0, 100) + "..." : input.Note ?? "(empty)",
                    input.ClusterRelationshipType?.ToString() ?? "None",
                    input.ServiceRelationshipType?.ToString() ?? "None",
                    input.InterfaceRelationshipType?.ToString() ?? "None",
                    input.ConfGroupRelationshipType?.ToString() ?? "None",
                    input.HostRelationshipType?.ToString() ?? "None",
                    input.MessageContentsRelationshipType?.ToString() ?? "None",
                    input.ActionCommand?.Length > 100 ? input.ActionCommand.Substring(0, 100) + "..." : input.ActionCommand ?? "(empty)",
                    input.BackupCommand?.Length > 100 ? input.BackupCommand.Substring(0, 100) + "..." : input.BackupCommand ?? "(empty)",
                    input.RestoreCommand?.Length > 100 ? input.RestoreCommand.Substring(0, 100) + "..." : input.RestoreCommand ?? "(empty)",
                    serviceId,
                    input.Revision.HasValue ? input.Revision.Value.ToString() : "(none)",
                    changedBy
                );

                // Each nullable relationship type is cast to a nullable long, so an absent value
                // is passed as null. Null action, backup and restore commands are passed as empty
                // strings, while a null name, note or revision is passed unchanged. The debug
                // entry above logs text fields longer than 100 characters as their first 100
                // characters followed by an ellipsis, and null text as "(empty)".
                await _signatureService.SetSignatureDetails(
                    ruleId,
                    input.SignatureName,
                    input.Note,
                    input.ClusterRelationshipType.HasValue ? (long?)input.ClusterRelationshipType.Value : null,
                    input.ServiceRelationshipType.HasValue ? (long?)input.ServiceRelationshipType.Value : null,
                    input.InterfaceRelationshipType.HasValue ? (long?)input.InterfaceRelationshipType.Value : null,
                    input.ConfGroupRelationshipType.HasValue ? (long?)input.ConfGroupRelationshipType.Value : null,
                    input.HostRelationshipType.HasValue ? (long?)input.HostRelationshipType.Value : null,
                    input.MessageContentsRelationshipType.HasValue ? (long?)input.MessageContentsRelationshipType.Value : null,
                    input.ActionCommand ?? string.Empty,
                    input.BackupCommand ?? string.Empty,
                    input.RestoreCommand ?? string.Empty,
                    serviceId,
                    input.Revision,
                    changedBy
                );

                // Saves the changes pending in `_dbcontext` after the details have been set.
                await _dbcontext.SaveChangesAsync();

                // The name is logged exactly as supplied, without the truncation used in the debug
                // entry.
                _logger.LogInformation("IDS rule updated successfully: ID={RuleId}, Name={Name}", ruleId, input.SignatureName);

                return new ServiceResponse<bool>(true, ResponseStatus.Ok, true);
            }
            catch (Exception ex)
            {
                // Exceptions from the lookups, the detail update or the save are logged, and the
                // caller gets a BackendError response containing the exception message.
                _logger.LogError(ex, "Error updating IDS rule: {Msg}", ex.Message);
                return new ServiceResponse<bool>(false, ResponseStatus.BackendError,
                    $"Unexpected error encountered while updating IDS rule: {ex.Message}");
            }
        }
    }
    #endregion
}
