/*
 * Bulk-changes the deployment mode and template of IDS rules, and creates deployment templates
 * together with their relationship rows. The bulk change checks the requested template, narrows a
 * search query to rules whose settings actually differ, takes their ids once, and then walks them
 * in pages of 1000. For each page it loads the full rules, rewrites mode and template, writes a
 * RuleChange history row holding old and new text, stamps UpdatedAt and saves. Template creation
 * rejects duplicate names, saves the template to get its id, attaches the relationships, and
 * reloads it with all of its links for the response.
 */
using BrameRix.Data;
using BrameRix.Dtos.IDSRuleDtos;
using BrameRix.Infrastructure;
using BrameRix.Infrastructure.Extensions;
using BrameRix.Infrastructure.Extensions.DtoMapping;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using BrameRix.Services.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace BrameRix.Services.IDSRuleService;

public partial class IDSRuleService : IIDSRuleService
{
    /// <summary>
    /// Builds an expression that Entity Framework can translate, matching rules whose chosen
    /// override column is set. An enum value not listed here gives a predicate that matches no rule
    /// at all.
    /// </summary>
    private static System.Linq.Expressions.Expression<Func<IDSRule, bool>> HasOverrideOf(OverridableRuleValue value) => value switch
    {
        OverridableRuleValue.Action => r => r.SignatureActionOverride != null,
        OverridableRuleValue.Priority => r => r.SignaturePriorityOverride != null,
        OverridableRuleValue.Target => r => r.SignatureTargetOverride != null,
        OverridableRuleValue.Threshold => r => r.SignatureThresholdOverride != null,
        _ => r => false
    };

    /// <summary>
    /// Returns true only after every page has been saved. Validation failures come back as
    /// BadRequest or NotFound, and any exception becomes BackendError.
    /// </summary>
    public async Task<ServiceResponse<bool>> ChangeIdsRulesDeploymentSettingsAsync(ChangeIdsRulesDeploymentSettingsInputDto input, string changedBy)
    {
        try
        {
            _logger.LogDebug("Running ChangeIdsRulesDeploymentSettingsAsync with ApplyActionOnAllSearchResults: {OnAllResults}, DeploymentMode: {DeploymentMode}, TemplateId: {TemplateId}",
                input.ApplyActionOnAllSearchResults, input.DeploymentMode, input.DeploymentTemplate?.Id);
            IdsRuleDeploymentTemplate? dbDeploymentTemplate = null;
            // In Default mode no template applies, so the id is left empty whatever the input sent.
            long? templateId = input.DeploymentMode == DeploymentMode.Default ? null : input.DeploymentTemplate?.Id;
            // If mode is Custom, template ID must be provided and must exist
            if (input.DeploymentMode == DeploymentMode.Custom)
            {
                if (!templateId.HasValue)
                {
                    _logger.LogDebug("DeploymentTemplate ID is required when DeploymentMode is Custom");
                    return new ServiceResponse<bool>(false, ResponseStatus.BadRequest, "Please select a deployment template.");
                }

                // The template is looked up only in Custom mode, so in Default mode
                // dbDeploymentTemplate stays null for the whole run.
                dbDeploymentTemplate = await _dbcontext.IdsRuleDeploymentTemplates
                    .FindAsync(templateId);

                if (dbDeploymentTemplate is null)
                {
                    _logger.LogWarning("Deployment template with ID {TemplateId} was not found", templateId);
                    return new ServiceResponse<bool>(false, ResponseStatus.NotFound,
                        $"Deployment template with ID {templateId} was not found");
                }
            }
            // Any failure from the search query builder is passed back to the caller with its own
            // status and message.
            ServiceResponse<IQueryable<IDSRule>> queryResult = await GetIdsRulesSearchQuery(true, input.ApplyActionOnAllSearchResults, input.SearchParameters,
                                                                                            input.Rules, false, false, false, true);
            if (!queryResult.Success)
                return new ServiceResponse<bool>(queryResult.Success, queryResult.StatusCode, queryResult.ErrorSummary);

            // Filter to only the rules we actually need to update
            queryResult.Data = queryResult.Data
                .Where(r => r.DeploymentMode != input.DeploymentMode ||
                           (input.DeploymentMode == DeploymentMode.Custom && r.DeploymentTemplateId != templateId));

            // Ids are taken once, before any update, because the filter above drops rules as soon
            // as they are changed. Running the filtered query again after a save would shift the
            // Skip offsets and pass over rules that were never processed.
            List<long> ruleIdsToProcess = await queryResult.Data.Select(r => r.Id).ToListAsync();
            // Example: 2500 ids give pages 0, 1 and 2 with 1000, 1000 and 500 ids, and page 3 is
            // empty, which ends the loop.
            int pageSize = 1000;
            DateTime now = _dateTimeProvider.UtcNow;
            // One time-ordered id is shared by every RuleChange row written in this call, across
            // all pages, so the whole bulk change can be grouped.
            Guid correlationId = Guid.CreateVersion7();
            int pageIndex = 0;
            while (true)
            {
                // Skip the rules we already changed
                List<long> ruleIdsBatch = ruleIdsToProcess
                    .Skip(pageIndex * pageSize)
                    .Take(pageSize)
                    .ToList();

                if (ruleIdsBatch.Count == 0)
                    break;

                // Now, execute this batch query to fetch actual full rules
                List<IDSRule> currentRules = await _dbcontext.IDSRules
                    .Where(r => ruleIdsBatch.Contains(r.Id))
                    .Include(r => r.DeploymentTemplate)
                    .ToListAsync();

                // The count comes from the rules actually loaded, which can be lower than the
                // batch size if some rules were removed after the ids were taken.
                _logger.LogDebug("Working on Page #{PageNumber} with {RulesCount} rules", pageIndex + 1, currentRules.Count);

                // Track rules that we are updating a DeploymentTemplate ID or DeploymentMode on
                List<IDSRule> timestampedRules = [];

                // Update settings
                foreach (IDSRule rule in currentRules)
                {
                    // Skip if no change needed (should already be filtered out)
                    if (rule.DeploymentMode == input.DeploymentMode && rule.DeploymentTemplateId == templateId)
                        continue;

                    bool hasChange = false;

                    // Create a human-readable version of the settings before the change
                    string oldValue = GetDeploymentSettingsAsString(rule);

                    // Change the Deployment Mode if need be
                    if (rule.DeploymentMode != input.DeploymentMode)
                    {
                        rule.DeploymentMode = input.DeploymentMode;
                        _dbcontext.Entry(rule).Property(r => r.DeploymentMode).IsModified = true;
                        hasChange = true;
                    }

                    // Change the DeploymentTemplateId if need be
                    if (rule.DeploymentTemplateId != templateId || input.DeploymentMode == DeploymentMode.Default)
                    {
                        rule.DeploymentTemplateId = templateId;
                        _dbcontext.Entry(rule).Property(r => r.DeploymentTemplateId).IsModified = true;
                        // The navigation is set along with the foreign key so the tracked entity
                        // stays consistent with the new id.
                        rule.DeploymentTemplate = dbDeploymentTemplate;
                        hasChange = true;
                    }

                    // This marks the whole entity as modified, so every mapped column is written
                    // on save, not only the flagged properties.
                    _dbcontext.Entry(rule).State = EntityState.Modified;

                    // If we have an actual change we need to update the UpdatedAt value and log it in RuleChanges
                    if (hasChange)
                    {
                        timestampedRules.Add(rule);
                        RuleChange ruleChange = new RuleChange
                        {
                            SignatureId = rule.SignatureId,
                            ChangesCorrelationId = correlationId,
                            SignatureRev = rule.SignatureRev,
                            ChangeType = RuleChangeType.RuleRevisionUpdated,
                            ChangedItem = RuleChangedItem.DeploymentSettings,
                            OldValue = oldValue,
                            NewValue = GetDeploymentSettingsAsString(input.DeploymentMode, dbDeploymentTemplate),
                            CreatedBy = changedBy,
                            CreatedAt = now,
                        };
                        // Add the change history entry to the database
                        await _dbcontext.RuleChanges.AddAsync(ruleChange);
                    }
                }

                // The time is read again for each page, so UpdatedAt can be later than the
                // CreatedAt stored on the history rows.
                DateTime updatedTime = _dateTimeProvider.UtcNow;
                foreach (IDSRule rule in timestampedRules)
                {
                    rule.UpdatedAt = updatedTime;
                    _dbcontext.Entry(rule).Property(r => r.UpdatedAt).IsModified = true;
                }

                _logger.LogDebug("Saving Changes...");
                // Each page is saved by its own call, so the change tracker holds at most one page
                // of rules and their history rows at a time.
                await _dbcontext.SaveChangesAsync();
                pageIndex++;
            }
            _logger.LogDebug("Exiting ChangeIdsRulesDeploymentSettingsAsync successfully");
            return new ServiceResponse<bool>(true, ResponseStatus.Ok, true);

        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error in ChangeIdsRulesDeploymentSettingsAsync: {Msg}", e.Message);
            _logger.LogDebug(e.ToString());
            return new ServiceResponse<bool>(false, ResponseStatus.BackendError, "Unexpected error encountered while changing rules deployment settings");
        }
    }

    /// <summary>
    /// Describes the rule's current settings, using its loaded template. It gives "Custom
    /// DeploymentTemplate: X" when the template is named X, and a fallback name when the template
    /// is not loaded. Any mode other than Custom or Default gives "Unknown Deployment Settings".
    /// </summary>
    private static string GetDeploymentSettingsAsString(IDSRule rule)
    {
        if (rule.DeploymentMode == DeploymentMode.Custom)
        {
            string templateName = rule.DeploymentTemplate?.Name ?? "Unknown DeploymentTemplate";
            return $"Custom DeploymentTemplate: {templateName}";
        }
        if (rule.DeploymentMode == DeploymentMode.Default)
        {
            return "Default Deployment";
        }
        return "Unknown Deployment Settings";
    }

    /// <summary>
    /// Describes the requested settings in the same wording as the overload above, so old and new
    /// values can be compared. Every mode other than Custom is reported as "Default Deployment".
    /// </summary>
    private static string GetDeploymentSettingsAsString(DeploymentMode deploymentMode, IdsRuleDeploymentTemplate? template)
    {
        if (deploymentMode == DeploymentMode.Custom)
        {
            string templateName = template?.Name ?? "Unknown DeploymentTemplate";
            return $"Custom DeploymentTemplate: {templateName}";
        }
        return "Default Deployment";
    }

    /// <summary>
    /// Forwards to the overload that takes a batch size, fixing that size at 1000.
    /// </summary>
    public Task<ServiceResponse<bool>> ChangeIDSRulesThresholdAsync(ChangeIdsRulesThresholdInputDto input, string changedBy)
        => ChangeIDSRulesThresholdAsync(input, changedBy, batchSize: ThresholdUpdateBatchSize);

    public async Task<ServiceResponse<IdsRuleDeploymentTemplateOutputDto>> CreateIdsRuleDeploymentTemplateAsync(CreateIdsRuleDeploymentTemplateInputDto input, string createdBy)
    {
        try
        {
            _logger.LogDebug("Running CreateIdsRuleDeploymentTemplateAsync with Name: {Name}", input.Name);

            // Check if a template with the same name already exists
            IdsRuleDeploymentTemplate? existing = await _dbcontext.IdsRuleDeploymentTemplates
                .AsNoTracking()
                .FirstOrDefaultAsync(t => t.Name == input.Name);

            if (existing is not null)
            {
                _logger.LogDebug("Template with name '{Name}' already exists", input.Name);
                return new ServiceResponse<IdsRuleDeploymentTemplateOutputDto>(
                    false,
                    ResponseStatus.BadRequest,
                    $"A deployment template with the name '{input.Name}' already exists. Please choose a different name.");
            }

            // Get timestamp for the creation
            DateTime now = _dateTimeProvider.UtcNow;

            // Create the entity
            IdsRuleDeploymentTemplate newTemplate = new IdsRuleDeploymentTemplate
            {
                Name = input.Name,
                Description = input.Description,
                NewClusterPolicy = input.NewClusterPolicy,
                NewResourcePolicy = input.NewResourcePolicy,
                CreatedBy = createdBy,
                CreatedAt = now,
                UpdatedAt = now
            };

            await _dbcontext.IdsRuleDeploymentTemplates.AddAsync(newTemplate);
            // The template is saved before its relationships are added, so that its generated Id
            // is set and can be logged and used as the key of the relationship rows.
            await _dbcontext.SaveChangesAsync();

            _logger.LogDebug("Successfully created deployment policy template with ID: {Id} and Name: {Name}", newTemplate.Id, newTemplate.Name);

            // Update relationships if provided
            ServiceResponse<bool> relationshipsResult = await UpdateDeploymentTemplateRelationshipsAsync(
                newTemplate,
                input.ClusterRelationships,
                input.ConfGroupRelationships,
                input.HostRelationships,
                input.InstanceRelationships);

            if (!relationshipsResult.Success)
            {
                _logger.LogError("Failed to update relationships for template ID: {Id}. Error: {Error}", newTemplate.Id, relationshipsResult.ErrorSummary);
                // If the relationships fail, the template saved above is not removed here. The
                // helper's status and message go back to the caller.
                return new ServiceResponse<IdsRuleDeploymentTemplateOutputDto>(relationshipsResult.Success, relationshipsResult.StatusCode, relationshipsResult.ErrorSummary);
            }

            // Save the relationship changes
            if (input.ClusterRelationships is not null || input.ConfGroupRelationships is not null ||
                input.HostRelationships is not null || input.InstanceRelationships is not null)
            {
                await _dbcontext.SaveChangesAsync();
                _logger.LogDebug("Successfully saved relationships for template ID: {Id}", newTemplate.Id);
            }

            // Fetch the created template with relationships for the response
            IdsRuleDeploymentTemplate? createdTemplate = await _dbcontext.IdsRuleDeploymentTemplates
                .AsNoTracking()
                .Include(p => p.Clusters)
                    .ThenInclude(pc => pc.Cluster)
                .Include(p => p.ConfGroups)
                    .ThenInclude(pg => pg.ConfGroup)
                        .ThenInclude(cg => cg!.Cluster)
                .Include(p => p.Hosts)
                    .ThenInclude(ph => ph.Host)
                        .ThenInclude(h => h!.ConfGroup)
                            .ThenInclude(cg => cg!.Cluster)
                .Include(p => p.Instances)
                    .ThenInclude(pi => pi.Instance)
                        .ThenInclude(i => i!.Host)
                            .ThenInclude(h => h!.ConfGroup)
                                .ThenInclude(cg => cg!.Cluster)
                .FirstOrDefaultAsync(t => t.Id == newTemplate.Id);

            _logger.LogDebug("Successfully completed CreateIdsRuleDeploymentTemplateAsync for template ID: {Id}", newTemplate.Id);
            // The null-forgiving operator assumes the template saved above can be read back by its
            // id.
            return new ServiceResponse<IdsRuleDeploymentTemplateOutputDto>(true, ResponseStatus.Ok, createdTemplate!.ToDto(0));
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error in CreateIdsRuleDeploymentTemplateAsync: {Msg}", e.Message);
            _logger.LogDebug(e.ToString());
            return new ServiceResponse<IdsRuleDeploymentTemplateOutputDto>(false, ResponseStatus.BackendError,
                "Unexpected error encountered while creating deployment policy template.");
        }
    }
}
