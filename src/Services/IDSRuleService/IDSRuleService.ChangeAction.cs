/*
 * Changes the action override of selected rules, or clears it, and records each change. The method
 * checks that exactly one of an action or a reset is requested and that any action is accepted. It
 * then builds a rule query from the search parameters and rule ids, and narrows it to rules whose
 * override would change. From that query it projects one history row per rule, all sharing a
 * correlation id and timestamp. It then hands the rows and a bulk update to
 * InsertHistoryThenUpdateRulesAsync. Any exception becomes a backend-error response.
 */
using BrameRix.Dtos.IDSRuleDtos;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace BrameRix.Services.IDSRuleService;

public partial class IDSRuleService : IIDSRuleService
{
    public async Task<ServiceResponse<bool>> ChangeIDSRulesActionAsync(ChangeIDSRulesActionInputDto input, string? changedBy)
    {
        try
        {
            _logger.LogDebug("Running ChangeIDSRulesActionAsync with RuleAction: {Action}, ResetToDefault: {ResetToDefault} and ApplyActionOnAllSearchResults: {ApplyActionOnAllSearchResults}",
                input.RuleAction, input.ResetToDefault, input.ApplyActionOnAllSearchResults);

            // Together with the next check, this requires exactly one of RuleAction and
            // ResetToDefault.
            if (input.ResetToDefault && input.RuleAction is not null)
            {
                _logger.LogDebug("Both a Rule action: {Action} and ResetToDefault were provided.", input.RuleAction);
                return new ServiceResponse<bool>(false, ResponseStatus.BadRequest,
                    "Provide either a rule action or ResetToDefault, not both.");
            }
            if (!input.ResetToDefault && input.RuleAction is null)
            {
                _logger.LogDebug("Neither a Rule action nor ResetToDefault was provided.");
                return new ServiceResponse<bool>(false, ResponseStatus.BadRequest,
                    "Provide a rule action, or ResetToDefault to remove the action override.");
            }
            // Unknown actions are rejected before any query runs.
            if (input.RuleAction is not null && !AcceptedRuleActions.Contains(input.RuleAction))
            {
                _logger.LogDebug("Provided Rule action: {Action} Unknown.", input.RuleAction);
                return new ServiceResponse<bool>(false, ResponseStatus.BadRequest, $"Provided Rule action: {input.RuleAction} Unknown.");
            }

            // Related data and sorting are skipped because only scalar rule columns are read and
            // updated.
            var searchResponse = await GetIdsRulesSearchQuery(trackEntities: false, applyActionOnAllSearchResults: input.ApplyActionOnAllSearchResults,
                                                           searchParameters: input.SearchParameters, rules: input.Rules,
                                                           includeCategories: false, includeRuleAttributes: false, includeRuleSources: false, includeRuleDeploymentTemplate: false);
            // A failed search is passed on with its own status and error summary.
            if (!searchResponse.Success) { return new ServiceResponse<bool>(searchResponse.Success, searchResponse.StatusCode, searchResponse.ErrorSummary); }

            // One id for every history row of this call, so the rows can be grouped as a single
            // change.
            var correlationId = Guid.CreateVersion7();
            var now = _dateTimeProvider.UtcNow;
            // Null here means the override is removed and the rule text's action applies.
            var requestedAction = input.ResetToDefault ? null : input.RuleAction;
            // Example request "drop": a rule with action "alert" and no override is included. A
            // rule with action "drop" and override "alert" is included. A rule with action "alert"
            // and override "drop" is skipped. The query runs twice, for the history rows and for
            // the update, so history must be read first, while the old overrides are still in
            // place.
            var changingRules = input.ResetToDefault
                ? searchResponse.Data.Where(r => r.SignatureActionOverride != null)
                : searchResponse.Data.Where(r => (r.SignatureAction == requestedAction && r.SignatureActionOverride != null)
                                             || (r.SignatureAction != requestedAction && r.SignatureActionOverride != requestedAction));

            _logger.LogDebug("Preparing the rule change logs...");
            var ruleChanges = await changingRules
                .Select(r => new RuleChange
                {
                    SignatureId = r.SignatureId,
                    ChangesCorrelationId = correlationId,
                    SignatureRev = r.SignatureRev,
                    ChangeType = RuleChangeType.RuleRevisionUpdated,
                    ChangedItem = RuleChangedItem.ActionOverrideSettings,
                    OldValue = r.SignatureActionOverride,
                    NewValue = r.SignatureAction == requestedAction ? null : requestedAction,
                    CreatedBy = changedBy,
                    CreatedAt = now,
                }).ToListAsync();

            _logger.LogDebug("Setting the action override of {Count} rules to: {Action}.", ruleChanges.Count, requestedAction ?? "none (the rule text's action)");
            // The update is a delegate, so the helper decides when it runs relative to the history
            // insert; the helper also supplies the timestamp for UpdatedAt.
            await InsertHistoryThenUpdateRulesAsync(
                ruleChanges,
                timestamp => changingRules.ExecuteUpdateAsync(s => s
                    .SetProperty(r => r.SignatureActionOverride, r => r.SignatureAction == requestedAction ? null : requestedAction)
                    .SetProperty(r => r.UpdatedAt, timestamp)));

            _logger.LogDebug("Exiting ChangeIDSRulesActionAsync successfully");
            // Success is returned even when no rule matched.
            return new ServiceResponse<bool>(true, ResponseStatus.Ok, true);
        }
        catch (Exception ex)
        {
            // The caller gets only a generic message, while the full exception goes to the logs.
            _logger.LogError(ex, "Error in ChangeIDSRulesActionAsync: {Msg}", ex.Message);
            _logger.LogDebug(ex.ToString());
            return new ServiceResponse<bool>(false, ResponseStatus.BackendError, "Unexpected error encountered while changing rules action");
        }
    }
}
