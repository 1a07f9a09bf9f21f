/*
 * Sets or clears the alert-threshold override on a batch of IDS rules in one request. First it
 * checks that the request asks for exactly one of a new threshold or a reset, and that any given
 * threshold passes its attribute validation. It then resolves the target rules through
 * GetIdsRulesSearchQuery and reads their current overrides. It keeps only the rules whose override
 * would really change, builds one history row per changed rule, and passes those rows plus two
 * bulk updates to InsertHistoryThenUpdateRulesAsync. Every outcome, including exceptions, comes
 * back as a ServiceResponse with a status rather than a throw.
 */
using System.Data;
using System.Linq.Expressions;
using BrameRix.Dtos.IDSRuleDtos;
using BrameRix.Infrastructure.Extensions.DtoMapping;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace BrameRix.Services.IDSRuleService;

public partial class IDSRuleService : IIDSRuleService
{
    public async Task<ServiceResponse<bool>> ChangeIDSRulesThresholdAsync(
        ChangeIdsRulesThresholdInputDto input,
        string changedBy,
        int batchSize = ThresholdUpdateBatchSize
    )
    {
        try
        {
            // The null-conditional leaves this null when no threshold was sent, so the checks
            // below can treat "no threshold" and "reset" as two separate flags.
            var newSignatureThreshold = input.RuleThreshold?.ToEntity();
            _logger.LogDebug(
                "Running ChangeIDSRulesThresholdAsync with RuleThreshold: {Threshold}, ResetToDefault: {ResetToDefault} and ApplyActionOnAllSearchResults: {ApplyActionOnAllSearchResults}",
                newSignatureThreshold?.ToString(),
                input.ResetToDefault,
                input.ApplyActionOnAllSearchResults
            );

            // Exactly one option must be chosen. Reset plus a threshold is rejected here, and
            // neither option is rejected in the branch below, so later code sees either a reset or
            // a non-null threshold.
            if (input.ResetToDefault && newSignatureThreshold is not null)
            {
                _logger.LogDebug(
                    "Both a Rule threshold: {Threshold} and ResetToDefault were provided.",
                    newSignatureThreshold.ToString()
                );
                return new ServiceResponse<bool>(
                    false,
                    ResponseStatus.BadRequest,
                    "Provide either a rule threshold or ResetToDefault, not both."
                );
            }
            else if (!input.ResetToDefault && newSignatureThreshold is null)
            {
                _logger.LogDebug("Neither a Rule threshold nor ResetToDefault was provided.");
                return new ServiceResponse<bool>(
                    false,
                    ResponseStatus.BadRequest,
                    "Provide a rule threshold, or ResetToDefault to remove the threshold override."
                );
            }

            // validate the new threshold
            if (input.RuleThreshold != null)
            {
                var validationResults = new List<System.ComponentModel.DataAnnotations.ValidationResult>();
                // Passing true for validateAllProperties checks every data-annotation attribute on
                // the DTO, not only Required ones. Each error message is joined with a space into
                // the BadRequest text.
                if (
                    !System.ComponentModel.DataAnnotations.Validator.TryValidateObject(
                        input.RuleThreshold,
                        new System.ComponentModel.DataAnnotations.ValidationContext(input.RuleThreshold),
                        validationResults,
                        true
                    )
                )
                {
                    var errors = string.Join(" ", validationResults.Select(r => r.ErrorMessage));
                    _logger.LogDebug(
                        "Provided Rule threshold is invalid: {Errors}",
                        errors
                    );
                    return new ServiceResponse<bool>(
                        false,
                        ResponseStatus.BadRequest,
                        "Provided Rule threshold is invalid: " + errors
                    );
                }
            }

            // Whether the whole search result or only the listed rules are targeted is decided by
            // ApplyActionOnAllSearchResults. The query is not executed until it is projected
            // below.
            var searchResults = await GetIdsRulesSearchQuery(
                trackEntities: false,
                applyActionOnAllSearchResults: input.ApplyActionOnAllSearchResults,
                searchParameters: input.SearchParameters,
                rules: input.Rules,
                includeCategories: false,
                includeRuleAttributes: false
            );
            // A failed search is returned with its own status code and error summary, so the
            // caller sees why selection failed.
            if (!searchResults.Success)
            {
                return new ServiceResponse<bool>(
                    searchResults.Success,
                    searchResults.StatusCode,
                    searchResults.ErrorSummary
                );
            }

            // One correlation id and one timestamp are taken for the whole request, so every
            // history row written below can be grouped and dated together.
            var correlationId = Guid.CreateVersion7();
            var now = _dateTimeProvider.UtcNow;
            // Null here means "remove the override". The reset case and the set case both flow
            // through the same comparison and update code from this point on.
            var requestedThreshold = input.ResetToDefault ? null : newSignatureThreshold;

            var searchQueryResult = searchResults.Data!;
            // When resetting, rules with no override are filtered out in the query, because there
            // is nothing to remove and there is no reason to load them.
            if (input.ResetToDefault)
            {
                // Only modify rules with a threshold override
                searchQueryResult = searchQueryResult.Where(r =>
                    r.SignatureThresholdOverride != null
                );
            }

            _logger.LogDebug("Reading the thresholds of the selected rules...");
            // Only the columns needed for comparison and history are read. The list is
            // materialized once, so everything after this point works in memory.
            var pairs = await searchQueryResult
                .Select(r => new
                {
                    r.Id,
                    r.SignatureId,
                    r.SignatureRev,
                    r.SignatureThreshold,
                    r.SignatureThresholdOverride,
                })
                .ToListAsync();

            // Every candidate gets the same new value, so the change lists built below depend only
            // on each rule's current override.
            var candidates = pairs.Select(p => new { Rule = p, NewOverride = requestedThreshold });

            // Only log and apply changes for rules whose override actually differs
            var changed = candidates
                .Where(c =>
                    !SignatureThreshold.KeywordComparer.Equals(
                        c.Rule.SignatureThresholdOverride,
                        c.NewOverride
                    )
                )
                .ToList();

            _logger.LogDebug("Preparing the rule change logs...");
            // The previous override is the old value and the requested one the new value; a rule
            // that had no override before has a null old value.
            var ruleChanges = changed.Select(c => new RuleChange
            {
                SignatureId = c.Rule.SignatureId,
                SignatureRev = c.Rule.SignatureRev,
                ChangesCorrelationId = correlationId,
                ChangeType = RuleChangeType.RuleRevisionUpdated,
                ChangedItem = RuleChangedItem.ThresholdOverrideSettings,
                OldValue = c.Rule.SignatureThresholdOverride?.ToString(),
                NewValue = c.NewOverride?.ToString(),
                CreatedAt = now,
                CreatedBy = changedBy,
            }).ToList();

            _logger.LogDebug("Setting the threshold override of {Count} rules to: {Threshold}.",
                ruleChanges.Count, requestedThreshold?.ToString() ?? "none (the rule text's threshold)");

            // Because every candidate shares requestedThreshold, at least one of these two id
            // lists is always empty. A request either sets or clears overrides, never both.
            var idsTakingTheThreshold = changed
                .Where(c => c.NewOverride != null)
                .Select(c => c.Rule.Id)
                .ToList();
            var idsLosingTheOverride = changed
                .Where(c => c.NewOverride == null)
                .Select(c => c.Rule.Id)
                .ToList();

            // The callback receives the timestamp to write as UpdatedAt. Both updates run even
            // when the id lists are empty.
            await InsertHistoryThenUpdateRulesAsync(
                ruleChanges,
                updateRulesAsync: async updatedAt =>
                {
                    // History is included in the write's transaction, so it can't commit without the rule update.
                    var tookTheThreshold = await _dbcontext
                        .IDSRules.TagWith(
                            "Job: IDSRuleService.ChangeIDSRulesThresholdAsync - add threshold overrides with bulk updates"
                        )
                        .Where(r => idsTakingTheThreshold.Contains(r.Id))
                        .ExecuteUpdateAsync(r =>
                            r.SetProperty(x => x.SignatureThresholdOverride, requestedThreshold)
                                .SetProperty(x => x.UpdatedAt, updatedAt)
                        );

                    // ExecuteUpdateAsync issues a set-based UPDATE straight to the database
                    // without loading entities, and it returns the number of affected rows. The id
                    // list is translated into the WHERE filter.
                    var lostTheThreshold = await _dbcontext
                        .IDSRules.TagWith(
                            "Job: IDSRuleService.ChangeIDSRulesThresholdAsync - remove threshold overrides by bulk update"
                        )
                        .Where(r => idsLosingTheOverride.Contains(r.Id))
                        .ExecuteUpdateAsync(r =>
                            r.SetProperty(x => x.SignatureThresholdOverride, default(SignatureThreshold?))
                                .SetProperty(x => x.UpdatedAt, updatedAt)
                        );

                    // These are database row counts from the two updates, not the number of
                    // history rows prepared.
                    _logger.LogDebug(
                        "Database changes completed. {TakersCount} idsRules took the new threshold, {LosersCount} idsRules removed the old threshold",
                        tookTheThreshold,
                        lostTheThreshold
                    );
                }
            );

            _logger.LogDebug("Exiting ChangeIDSRulesThresholdAsync successfully");
            // Success is reported even when no rule needed a change.
            return new ServiceResponse<bool>(true, ResponseStatus.Ok, true);
        }
        catch (Exception e)
        {
            // Any exception, including a database failure inside the updates, is turned into a
            // BackendError with a generic message. The full details go only to the logs.
            _logger.LogError(e, "Error in ChangeIDSRulesThresholdAsync: {Msg}", e.Message);
            _logger.LogDebug(e.ToString());
            return new ServiceResponse<bool>(
                false,
                ResponseStatus.BackendError,
                "Unexpected error encountered while changing rules threshold"
            );
        }
    }
}
