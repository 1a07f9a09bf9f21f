/*
 * Validates a request to set or clear the target override of IDS rules, then resolves the affected
 * rules through the shared search query. It records one history row for each rule whose target
 * actually changes, all under one correlation id, and then bulk-updates those same rules. Bad
 * input returns BadRequest. Any exception after validation returns BackendError.
 */
using BrameRix.Dtos.IDSRuleDtos;
using BrameRix.Infrastructure;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using Microsoft.EntityFrameworkCore;
using System.Collections.Immutable;
using System.IO.Compression;
using System.Text.Json;

namespace BrameRix.Services.IDSRuleService
{
    public partial class IDSRuleService : IIDSRuleService
    {
        public async Task<ServiceResponse<bool>> ChangeIDSRulesTargetAsync(ChangeIdsRulesTargetInputDto input, string changedBy)
        {
            _logger.LogDebug("Running ChangeIDSRulesTargetAsync with RuleTarget: {Target}, ResetToDefault: {ResetToDefault} and ApplyActionOnAllSearchResults: {ApplyActionOnAllSearchResults}", input.RuleTarget, input.ResetToDefault, input.ApplyActionOnAllSearchResults);

            // Exactly one of ResetToDefault and RuleTarget must be given. This check rejects the
            // case where both are set.
            if (input.ResetToDefault && input.RuleTarget != null)
            {
                _logger.LogDebug("Both a Rule target: {Target} and ResetToDefault were provided.", input.RuleTarget);
                return new ServiceResponse<bool>(false, ResponseStatus.BadRequest, $"Provide either a rule target or ResetToDefault, not both.");
            }

            // This check rejects the other invalid case, where neither is set.
            if (!input.ResetToDefault && input.RuleTarget == null)
            {
                _logger.LogDebug("Neither a Rule target nor ResetToDefault was provided.");
                return new ServiceResponse<bool>(false, ResponseStatus.BadRequest, $"Provide a rule target, or ResetToDefault to remove the target override.");
            }

            // Membership in AcceptedRuleTargets is checked only when a target is given, because a
            // reset carries none.
            if (input.RuleTarget != null && !AcceptedRuleTargets.Contains(input.RuleTarget))
            {
                _logger.LogDebug("Provided Rule target: {Target} Unknown.", input.RuleTarget);
                return new ServiceResponse<bool>(false, ResponseStatus.BadRequest, $"Provided Rule target: {input.RuleTarget} Unknown.");
            }

            try
            {
                // The result is used below as a query. Both ToListAsync and ExecuteUpdateAsync run
                // it against the database rather than over loaded rows.
                var searchQueryResponse = await GetIdsRulesSearchQuery(trackEntities: false, applyActionOnAllSearchResults: input.ApplyActionOnAllSearchResults, input.SearchParameters, input.Rules, false, false, false, false);
                if (!searchQueryResponse.Success)
                {
                    return new ServiceResponse<bool>(searchQueryResponse.Success, searchQueryResponse.StatusCode, searchQueryResponse.ErrorSummary);
                }

                // A version-7 Guid is time-ordered. Every history row from this call shares it,
                // which ties the batch together.
                var correlationId = Guid.CreateVersion7();
                var now = _dateTimeProvider.UtcNow;
                var requestedTarget = input.ResetToDefault ? null : input.RuleTarget;

                // Only rules whose stored override would change are kept. For example, with
                // requested B, a rule with target A and no override is kept, and NewValue is B. A
                // rule with target A and override B is skipped. A rule with target B and override
                // A is kept, and NewValue is null.
                var changingRules = input.ResetToDefault
                    ? searchQueryResponse.Data.Where(r => r.SignatureTargetOverride != null)
                    : searchQueryResponse.Data.Where(r =>
                        (r.SignatureTarget == requestedTarget && r.SignatureTargetOverride != null) ||
                        (r.SignatureTarget != requestedTarget && r.SignatureTargetOverride != requestedTarget));

                _logger.LogDebug("Preparing the rule change logs...");

                // The history rows must be read before the update. Afterwards the same filter
                // would match different rows, and OldValue would no longer hold the previous
                // override.
                List<RuleChange> changes = await changingRules.Select(r => new RuleChange
                {
                    SignatureId = r.SignatureId,
                    ChangesCorrelationId = correlationId,
                    SignatureRev = r.SignatureRev,
                    ChangeType = RuleChangeType.RuleRevisionUpdated,
                    ChangedItem = RuleChangedItem.TargetOverrideSettings,
                    OldValue = r.SignatureTargetOverride,
                    NewValue = r.SignatureTarget == requestedTarget ? null : requestedTarget,
                    CreatedBy = changedBy,
                    CreatedAt = now
                }).ToListAsync();

                _logger.LogDebug("Setting the target override of {Count} rules to: {Target}.", changes.Count, requestedTarget ?? "none (the rule text's target)");

                // The update is passed as a callback so the history insert runs first. The rule
                // query is evaluated again at update time, and UpdatedAt takes the timestamp
                // that the helper supplies.
                await InsertHistoryThenUpdateRulesAsync(changes, written => changingRules.ExecuteUpdateAsync(s => s
                    .SetProperty(r => r.SignatureTargetOverride, r => r.SignatureTarget == requestedTarget ? null : requestedTarget)
                    .SetProperty(r => r.UpdatedAt, written)));

                _logger.LogDebug("Exiting ChangeIDSRulesTargetAsync successfully");
                return new ServiceResponse<bool>(true, ResponseStatus.Ok, true);
            }

            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in ChangeIDSRulesTargetAsync: {Msg}", ex.Message);
                _logger.LogDebug(ex.ToString());

                // The caller gets only a generic message, while the exception details go to the
                // logs.
                return new ServiceResponse<bool>(false, ResponseStatus.BackendError, $"Unexpected error encountered while changing rules target");
            }
        }
    }
}
