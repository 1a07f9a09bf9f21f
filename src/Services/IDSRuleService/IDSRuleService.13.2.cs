/*
 * Deletes IDS rules, reassigns their category, and reads deployment templates with their rule
 * counts. Both rule operations first resolve a query of target rules through
 * GetIdsRulesSearchQuery. They then snapshot what each rule needs into RuleChange rows, all
 * sharing one correlation id and timestamp. Next they run a bulk database statement on the same
 * query and finally save the change rows. Any exception is caught, logged and turned into a
 * BackendError response instead of being rethrown.
 */
using BrameRix.Dtos.IDSRuleDtos;
using BrameRix.Infrastructure.DbContext;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using BrameRix.Models.CustomRelationshipClasses;
using BrameRix.PagingClasses;
using Microsoft.EntityFrameworkCore;
using Microsoft.IdentityModel.JsonWebTokens;
using MySqlConnector;
using System.Data;
using System.Linq.Expressions;

namespace BrameRix.Services.IDSRuleService;

public partial class IDSRuleService : IIDSRuleService
{
    /// <summary>
    /// Deletes the rules selected by the input and records one RuleChange per deleted rule under
    /// changedBy. It returns Ok with true on success, passes the search failure through unchanged,
    /// or returns BackendError.
    /// </summary>
    public async Task<ServiceResponse<bool>> DeleteRuleAsync(IDSRulesActionInputDto input, string changedBy)
    {
        try
        {
            /// Steps:
            /// 1.Get all rules that will be deleted
            /// 2. Record all rules in RuleChanges table
            /// 3. Delete All Rules.
            _logger.LogDebug("Running DeleteRuleAsync with ApplyActionOnAllSearchResults: {OnAllResults}", input.ApplyActionOnAllSearchResults);
            // rules.Data is an unexecuted query, so each later ToListAsync or ExecuteDeleteAsync
            // on it runs its own SQL against the current table contents.
            var rules = await GetIdsRulesSearchQuery(false, input.ApplyActionOnAllSearchResults, input.SearchParameters, input.Rules);
            if (!rules.Success)
                return new(rules.Success, rules.StatusCode, rules.Description);

            _logger.LogDebug("Preparing the rule change logs...");
            // One correlation id and one timestamp are taken here so every log row written by this
            // call can be grouped together.
            var correlationId = UuidExtensions.Uuid7.Guid();
            var now = _dateTimeProvider.UtcNow;

            //retrieve all idsrule identity infos before deleting it
            var retrievedRuleInfoForRuleChanges = await rules.Data.Select(r => new
            {
                r.SignatureId,
                r.SignatureRev,
                r.SignatureSourceCode
            }).ToListAsync();

            // The identity snapshot was materialized before the delete on purpose, because running
            // the query after ExecuteDeleteAsync would match no rows. Revision 0 is logged as
            // Deletion and any other revision as Retirement; for example rev 0 gives Deletion and
            // rev 3 gives Retirement.
            var changes = retrievedRuleInfoForRuleChanges
                .Select(r => new RuleChange
                {
                    CorrelationId = correlationId,
                    ChangedAt = now,
                    ChangedBy = changedBy,
                    RuleChangeType = r.SignatureRev == 0 ? RuleChangeType.Deletion : RuleChangeType.Retirement,
                    NewSignatureId = r.SignatureId,
                    NewSignatureRev = r.SignatureRev,
                    OldSignatureSourceCode = r.SignatureSourceCode
                })
                .ToList();


            _logger.LogDebug("Deleting rules...");
            // ExecuteDeleteAsync sends one DELETE statement straight to the database, bypassing
            // the change tracker, so the rows are removed before the log rows below are added or
            // saved.
            await rules.Data.ExecuteDeleteAsync();

            _logger.LogDebug("Inserting the rule change logs...");
            // When the query matched no rules, nothing is added and no save is issued.
            if(changes.Count > 0)
            {
            await _dbcontext.RuleChanges.AddRangeAsync(changes);
            await _dbcontext.SaveChangesAsync();
            }


            _logger.LogDebug("Exiting DeleteRuleAsync successfully");
            return new(true, ResponseStatus.Ok, true);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error in DeleteRuleAsync: {Msg}", e.Message);
            _logger.LogDebug(e.ToString());
            return new(false, ResponseStatus.BackendError, "Unexpected error encountered while deleting Rule.");
        }
    }

    /// <summary>
    /// Sets the category of every selected rule and logs old and new category values per rule.
    /// </summary>
    public async Task<ServiceResponse<bool>> ChangeRulesCategoryAsync(ChangeIDSRulesCategoryInputDto input, string changedBy)
    {
        try
        {
            _logger.LogDebug("Running ChangeRulesCategoryAsync with ApplyActionOnAllSearchResults: {OnAllResults}", input.ApplyActionOnAllSearchResults);
            var filteredRules = await GetIdsRulesSearchQuery(true, input.ApplyActionOnAllSearchResults, input.SearchParameters, input.Rules);
            if (!filteredRules.Success)
                return new(filteredRules.Success, filteredRules.StatusCode, filteredRules.Description);

            _logger.LogDebug("Processing CreateCategoryDto...");

            // A null CategoryDto sets both the category id and the message to null, clearing the
            // category. Otherwise the category is created and its Value and CleanedText are used.
            var category = input.CategoryDto is null ? null : await _categoryService.CreateCategoryOnlyAndReturnValue(input.CategoryDto);

            _logger.LogDebug("Preparing the rule change logs...");
            var correlationId = UuidExtensions.Uuid7.Guid();
            var now = _dateTimeProvider.UtcNow;
            // Change rows are projected and materialized before the update so OldCategoryId and
            // OldCategory hold the values the rules had before this call.
            var changes = await filteredRules.Data.Select(r => new RuleChange
            {
                ChangedAt = now,
                ChangedBy = changedBy,
                RuleChangeType = RuleChangeType.CategoryChanged,
                OldCategoryId = r.CategoryFlagId,
                NewCategoryId = category == null ? null : category.Value,
                OldCategory = r.CategoryMsg,
                NewCategory = category == null ? null : category.CleanedText,
                NewSignatureId = r.SignatureId,
                NewSignatureRev = r.SignatureRev,
                NewSignatureSourceCode = r.SignatureSourceCode,
                CorrelationId = correlationId
            })
                .ToListAsync();


            _logger.LogDebug("Updating rules...");
            // Besides the category, the update stamps ChangedBy, ChangedAt and CorrelationId on
            // the rules with the same values used in the log rows.
            await filteredRules.Data.ExecuteUpdateAsync(setter => setter
                .SetProperty(p => p.CategoryFlagId, category == null ? null : category.Value)
                 .SetProperty(p => p.CategoryMsg, category == null ? null : category.CleanedText)
                .SetProperty(p => p.ChangedBy, changedBy)
                .SetProperty(p => p.ChangedAt, now)
                .SetProperty(p => p.CorrelationId, correlationId));


            _logger.LogDebug("Inserting the rule change logs...");
            // With an empty change list this adds nothing, and the save writes no rows.
            await _dbcontext.RuleChanges.AddRangeAsync(changes);
            await _dbcontext.SaveChangesAsync();

            _logger.LogDebug("Exiting ChangeRulesCategoryAsync successfully");
            return new(true, ResponseStatus.Ok, true);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error in ChangeRulesCategoryAsync: {Msg}", e.Message);
            _logger.LogDebug(e.ToString());
            return new(false, ResponseStatus.BackendError, "Unexpected error encountered while Changing Rules Category.");
        }
    }

    /// <summary>
    /// Returns the templates whose ids appear in Ids, with each template's mapped rule count. Ids
    /// with no matching template are simply absent, so an empty array yields an empty list.
    /// </summary>
    public async Task<ServiceResponse<ICollection<IdsRuleDeploymentTemplateOutputDto>>> GetTemplateByTemplateId(long[] Ids)
    {
        try
        {
            // The rule count is computed in SQL as a subquery alongside each template row, so the
            // mapped rules are not loaded.
            var templaterows = await _dbcontext.IdsRuleDeploymentTemplates
                .Where(t => Ids.Contains(t.Id))
                .Select(t => new { template = t, rulesCount = t.RuleDeploymentIdsRuleMaps.LongCount() }).ToListAsync();

            // The long count from the query is cast to int for the output dto.
            var result = templaterows.Select(x => new IdsRuleDeploymentTemplateOutputDto
            {
                Id = x.template.Id,
                RuleDeploymentTemplateName = x.template.RuleDeploymentTemplateName,
                RuleDeploymentTemplateDescription = x.template.RuleDeploymentTemplateDescription,
                RuleDeploymentTemplateMetadeta = x.template.RuleDeploymentTemplateMetadeta,
                RulesCount = (int)x.rulesCount,


            }).ToList();

            return new ServiceResponse<ICollection<IdsRuleDeploymentTemplateOutputDto>>(true, ResponseStatus.Ok, result);

        }
        catch (Exception e)
        {
            // Only the exception message is logged here, and no data is returned with the
            // BackendError.
            _logger.LogError("Unexpected error encountered while retrieving Ids Rule Deployment Template By Ids in DB: {Msg}", e.Message);
            return new(false, ResponseStatus.BackendError, "Unexpected error encountered while deleting Rule.");
        }
    }
}
