/*
 * Bulk-changes the priority override of IDS rules, chosen from an explicit list or from a search,
 * on behalf of a named user (the target change lives in IDSRuleService.ChangeTarget.cs). The method
 * validates the input, gets a rule query from GetIdsRulesSearchQuery and narrows it to the rules
 * whose value would change. It then reads those rows into RuleChange history entries and passes the
 * entries and a bulk update to InsertHistoryThenUpdateRulesAsync. The narrowed query runs twice,
 * once to read and once to update, so the read must come first.
 */
using System.Linq.Expressions;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using CsvHelper;
using BrameRix.Dtos.IDSRuleDtos;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace BrameRix.Services.IDSRuleService;

public partial class IDSRuleService : IIDSRuleService
{
    public async Task<ServiceResponse<bool>> ChangeIDSRulesPriorityAsync(ChangeIdsRulesPriorityInputDto input,
            string changedBy)
    {
        _logger.LogDebug("Running ChangeIDSRulesPriorityAsync with RulePriority: {Priority}, ResetToDefault: {ResetToDefault} and ApplyActionOnAllSearchResults: {ApplyActionOnAllSearchResults}", input.RulePriority, input.ResetToDefault, input.ApplyActionOnAllSearchResults);
        
        try
        {
            // ResetToDefault and RulePriority are mutually exclusive, and this check and the next
            // require exactly one of them before any query runs.
            if (input.ResetToDefault && input.RulePriority is not null)
            {
                _logger.LogDebug("Both a Rule priority: {Priority} and ResetToDefault were provided.", input.RulePriority);
                return new ServiceResponse<bool>(false, ResponseStatus.BadRequest, "Provide either a rule priority or ResetToDefault, not both.");
            }

            if (!input.ResetToDefault && input.RulePriority is null)
            {
                _logger.LogDebug("Neither a Rule priority nor ResetToDefault was provided.");
                return new ServiceResponse<bool>(false, ResponseStatus.BadRequest, "Provide a rule priority, or ResetToDefault to remove the priority override.");
            }

            // A null priority does not match this pattern, so the reset path passes. Otherwise 0
            // or 256 is rejected and 1 through 255 is accepted.
            if (input.RulePriority is (< 1 or > 255))
            {
                _logger.LogDebug("Provided Rule priority: {Priority} is out of range.", input.RulePriority);
                return new ServiceResponse<bool>(false, ResponseStatus.BadRequest, "Value of Priority must be between 1 and 255");
            }

            var result = await GetIdsRulesSearchQuery(
                false,
                input.ApplyActionOnAllSearchResults,
                input.SearchParameters,
                input.Rules);

            // A failed search is returned with its own status code and error summary unchanged.
            if (!result.Success)
                return new ServiceResponse<bool>(result.Success, result.StatusCode, result.ErrorSummary);

            var correlationId = Guid.CreateVersion7();
            var now = _dateTimeProvider.UtcNow;
            // Null means removing the override, and the update below writes it as a null
            // SignaturePriorityOverride.
            var requestedPriority = input.ResetToDefault ? null : input.RulePriority;

            // Keeps only the rules affected by the request. With a requested priority of 5, a rule
            // with priority 3 and no override is kept, and a rule with priority 5 and no override
            // is skipped. A rule with priority 3 and override 5 is skipped, while priority 5 with
            // override 2 is kept and its override cleared. On reset, only rules that carry an
            // override are kept.
            var changingRules = input.ResetToDefault
                ? result.Data!.Where(r => r.SignaturePriorityOverride != null)
                : result.Data!.Where(r => (r.SignaturePriority == requestedPriority
                                           && r.SignaturePriorityOverride != null)
                                          || (r.SignaturePriority != requestedPriority
                                              && r.SignaturePriorityOverride != requestedPriority));
            
            _logger.LogDebug("Preparing the rule change logs...");
            // Reads the affected rows before the update, because the query is deferred and the
            // changed rows may no longer match the filter afterwards. Only four columns are
            // fetched, and the strings are built in memory.
            var changingRulesList = await changingRules
                .Select(r => new { r.SignatureId, r.SignatureRev, r.SignaturePriority, r.SignaturePriorityOverride })
                .ToListAsync();
            var list =  changingRulesList
                .Select(r => new RuleChange
                {
                    SignatureId = r.SignatureId,
                    ChangesCorrelationId = correlationId,
                    SignatureRev = r.SignatureRev,
                    ChangeType = RuleChangeType.RuleRevisionUpdated,
                    ChangedItem = RuleChangedItem.PriorityOverrideSettings,
                    OldValue = r.SignaturePriorityOverride == null ? null : r.SignaturePriorityOverride.ToString(),
                    NewValue = r.SignaturePriority == requestedPriority ? null : requestedPriority.ToString(),
                    CreatedBy = changedBy,
                    CreatedAt = now,
                })
                .ToList();
            
            _logger.LogDebug("Setting the priority override of {Count} rules to: {Priority}.", list.Count, requestedPriority?.ToString() ?? "none (the rule text's priority)");
            // The callback gets its timestamp from InsertHistoryThenUpdateRulesAsync and writes it
            // to UpdatedAt.
            await InsertHistoryThenUpdateRulesAsync(list, async updatedAt =>
            {
                // ExecuteUpdateAsync sends one set-based UPDATE that re-evaluates the narrowing
                // filter in the database, without loading or tracking entities.
                await changingRules.ExecuteUpdateAsync(s => s
                    .SetProperty(r => r.SignaturePriorityOverride, r => r.SignaturePriority == requestedPriority ? null : requestedPriority)
                    .SetProperty(r => r.UpdatedAt, updatedAt));
            });
            
            _logger.LogDebug("Exiting ChangeIDSRulesPriorityAsync successfully");
            return new ServiceResponse<bool>(true, ResponseStatus.Ok, true);
        }
        catch (Exception ex)
        {
            // Any failure, including one from the history insert or the update, is logged in full
            // and returned as a generic BackendError instead of being rethrown.
            _logger.LogError(ex, "Error in ChangeIDSRulesPriorityAsync: {Msg}", ex.Message);
            _logger.LogDebug(ex.ToString());
            return new ServiceResponse<bool>(false, ResponseStatus.BackendError, "Unexpected error encountered while changing rules priority");
        }
    }
}
