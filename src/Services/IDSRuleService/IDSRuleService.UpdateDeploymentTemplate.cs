/*
 * Updates one deployment policy template from a partial input, where any field left null keeps its
 * stored value. The method loads the tracked entity, rejects a rename onto a name that another
 * template uses, copies over each supplied field that differs, and hands the relationship lists to
 * UpdateDeploymentTemplateRelationshipsAsync. It saves once, and only if something changed. It
 * then re-reads the template with its whole relationship tree and rule count to build the returned
 * DTO.
 */
using System.Collections.Concurrent;
using Amazon.NetworkFirewall;
using Amazon.NetworkFirewall.Model;
using Amazon.Runtime;
using BrameRix.Data;
using BrameRix.Dtos.IDSRuleDtos;
using BrameRix.Infrastructure.Extensions.DtoMapping;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using Microsoft.EntityFrameworkCore;
using StatefulRule = Amazon.NetworkFirewall.Model.StatefulRule;

namespace BrameRix.Services.IDSRuleService;

public partial class IDSRuleService
{
    public async Task<ServiceResponse<IdsRuleDeploymentTemplateOutputDto>> UpdateIdsRuleDeploymentTemplateAsync(
        long templateId,
        UpdateIdsRuleDeploymentTemplateInputDto input,
        string updatedBy)
    {
        try
        {
            _logger.LogDebug("Running UpdateIdsRuleDeploymentTemplateAsync with ID: {Id}", templateId);

            // Tracked on purpose: property edits on this entity are what SaveChangesAsync writes
            // later.
            var existingTemplate = await _dbcontext.IdsRuleDeploymentTemplates
                .FirstOrDefaultAsync(t => t.Id == templateId);

            // An unknown ID returns NotFound before anything is changed.
            if (existingTemplate == null)
            {
                _logger.LogDebug("DeploymentTemplate with ID {Id} not found", templateId);
                return new ServiceResponse<IdsRuleDeploymentTemplateOutputDto>(
                    false,
                    ResponseStatus.NotFound,
                    $"Deployment policy template with ID {templateId} was not found.");
            }

            // Check for duplicate names if name is being changed
            if (!string.IsNullOrWhiteSpace(input.Name) && input.Name != existingTemplate.Name)
            {
                // Excludes the template itself and uses no tracking, because the row is only
                // checked for existence and is never edited.
                var duplicateCheck = await _dbcontext.IdsRuleDeploymentTemplates
                    .AsNoTracking()
                    .FirstOrDefaultAsync(t => t.Name == input.Name && t.Id != templateId);

                if (duplicateCheck != null)
                {
                    _logger.LogDebug("Another template with name '{Name}' already exists", input.Name);
                    return new ServiceResponse<IdsRuleDeploymentTemplateOutputDto>(
                        false,
                        ResponseStatus.BadRequest,
                        $"A deployment policy template with the name '{input.Name}' already exists. Please choose a different name.");
                }
            }

            // Track if we made any changes
            var hasChanges = false;

            // Update basic properties
            if (!string.IsNullOrWhiteSpace(input.Name) && input.Name != existingTemplate.Name)
            {
                // A null, empty or whitespace Name leaves the stored name alone; for example "  "
                // is ignored, not saved.
                existingTemplate.Name = input.Name;
                hasChanges = true;
            }

            // Unlike Name, an empty string here is applied, so a caller can clear the description;
            // only null means keep.
            if (input.Description != null && input.Description != existingTemplate.Description)
            {
                existingTemplate.Description = input.Description;
                hasChanges = true;
            }

            // The nullable flag separates "not sent" (null, skipped) from an explicit false, which
            // is applied if it differs.
            if (input.NewClusterPolicy.HasValue)
            {
                if (input.NewClusterPolicy.Value != existingTemplate.NewClusterPolicy)
                {
                    existingTemplate.NewClusterPolicy = input.NewClusterPolicy.Value;
                    hasChanges = true;
                }
            }

            if (input.NewResourcePolicy.HasValue)
            {
                if (input.NewResourcePolicy.Value != existingTemplate.NewResourcePolicy)
                {
                    existingTemplate.NewResourcePolicy = input.NewResourcePolicy.Value;
                    hasChanges = true;
                }
            }

            // Update relationships if provided
            var relationshipResult = await UpdateDeploymentTemplateRelationshipsAsync(
                existingTemplate,
                input.ClusterRelationships,
                input.ConfGroupRelationships,
                input.HostRelationships,
                input.InstanceRelationships);

            // The helper's status code and message are passed through unchanged, and nothing has
            // been saved at this point.
            if (!relationshipResult.Success)
            {
                _logger.LogError("Failed to update relationships for template ID: {Id}. Error: {Error}",
                    templateId, relationshipResult.Description);
                return new ServiceResponse<IdsRuleDeploymentTemplateOutputDto>(
                    false,
                    relationshipResult.StatusCode,
                    relationshipResult.Description);
            }
            // Check if relationships were updated
            if (input.ClusterRelationships != null || input.ConfGroupRelationships != null ||
                input.HostRelationships != null || input.InstanceRelationships != null)
            {
                hasChanges = true;
            }

            // Save changes only if we have any
            if (hasChanges)
            {
                // The timestamp comes from the injected provider, not the system clock, so it can
                // be fixed in tests.
                existingTemplate.UpdatedAt = _dateTimeProvider.UtcNow;
                // One call writes the property edits and the timestamp together.
                await _dbcontext.SaveChangesAsync();
                _logger.LogDebug("Successfully updated deployment policy template with ID: {Id}", templateId);
            }
            else
            {
                _logger.LogDebug("No changes detected for deployment policy template with ID: {Id}", templateId);
            }

            // Get updated template with all relationship data
            var updatedTemplate = await _dbcontext.IdsRuleDeploymentTemplates
                .AsNoTracking()
                .Include(p => p.Clusters)
                .ThenInclude(pc => pc.Cluster)
                .Include(p => p.ConfGroups)
                .ThenInclude(pg => pg.ConfGroup)
                .ThenInclude(cg => cg.Cluster)
                .Include(p => p.Hosts)
                .ThenInclude(ph => ph.Host)
                .ThenInclude(h => h.ConfGroup)
                .ThenInclude(cg => cg.Cluster)
                .Include(p => p.Instances)
                .ThenInclude(pi => pi.Instance)
                .ThenInclude(i => i.Host)
                .ThenInclude(h => h.ConfGroup)
                .ThenInclude(cg => cg.Cluster)
                .FirstOrDefaultAsync(t => t.Id == templateId);

            // Counts rules by foreign key in the database instead of loading them.
            var ruleCount = await _dbcontext.IDSRules
                .AsNoTracking()
                .CountAsync(r => r.DeploymentTemplateId == templateId);

            // The null-forgiving operator rests on the template being found at the start of this
            // same call.
            return new ServiceResponse<IdsRuleDeploymentTemplateOutputDto>(
                true,
                ResponseStatus.Ok,
                updatedTemplate!.ToDto((int)ruleCount));
        }
        catch (Exception e)
        {
            // Any exception ends as a generic BackendError for the caller; details go only to the
            // logs, with the full exception logged again at debug level.
            _logger.LogError(e, "Error in UpdateIdsRuleDeploymentTemplateAsync: {Msg}", e.Message);
            _logger.LogDebug("{Data}", e);
            return new ServiceResponse<IdsRuleDeploymentTemplateOutputDto>(
                false,
                ResponseStatus.BackendError,
                "Unexpected error encountered while updating deployment policy template.");
        }
    }
}
