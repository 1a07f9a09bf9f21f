/*
 * Writes metadata entries into IDS rule text, finds other enabled revisions of a rule's signature,
 * pulls named regex groups out of text, sets the status of rules and moves rules into a category.
 * Each Inject method checks its flag and an emptiness test, then passes one formatted entry to
 * AppendToOrCreateMetadataKeyword; because each takes and returns the rule text, calls can feed
 * one result into the next. InsertHistoryThenUpdateRulesAsync runs the change-log insert and a
 * caller-supplied rule update in one database transaction, history first. The public and lookup
 * methods catch exceptions and report them as an unsuccessful ServiceResponse instead of throwing.
 */
using Cronos;
using BrameRix.Dtos.IDSRuleDtos;
using BrameRix.Helpers;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using BrameRix.Services.Interfaces;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Logging;
using System.Text.RegularExpressions;

namespace BrameRix.Services.IDSRuleService
{
    public partial class IDSRuleService : IIDSRuleService
    {
        /// <summary>
        /// Injects extracted references into rule text.
        /// Returns sourceCode unchanged when applyTransformation is false or when
        /// extractedReferences is empty.
        /// If the footer block is absent it is created.
        /// </summary>
        internal async Task<string> InjectExtractedReferencesAsync(bool applyTransformation, string sourceCode, IReadOnlyList<RuleAttributeInput> extractedReferences)
        {
            // The flag is tested before the list, so when the flag is false the list is never
            // read.
            if (!applyTransformation) { return sourceCode; }

            if (extractedReferences.Count == 0) { return sourceCode; }

            // Each reference becomes "Name Value", joined by comma and space, so (a, 1) and (b, 2)
            // give "a 1, b 2" as one entry.
            return AppendToOrCreateMetadataKeyword(sourceCode, string.Join(", ", extractedReferences.Select(a => $"{a.Name} {a.Value}")));
        }

        /// <summary>
        /// Injects the rule category into rule text.
        /// Returns sourceCode unchanged when applyTransformation is false or categoryName is
        /// null or whitespace.
        /// </summary>
        internal async Task<string> InjectRuleCategoryAsync(bool applyTransformation, string sourceCode, string categoryName)
        {
            if (!applyTransformation) { return sourceCode; }

            if (string.IsNullOrWhiteSpace(categoryName)) { return sourceCode; }

            // The category is written as a single "BrameRixRuleCategory <name>" entry. The name is
            // passed as given, with no trimming.
            return AppendToOrCreateMetadataKeyword(sourceCode, $"BrameRixRuleCategory {categoryName}");
        }

        /// <summary>
        /// Injects the BrameRix internal rule ID into rule text.
        /// Returns sourceCode unchanged when applyTransformation is false, or incomingRuleId equal to 0
        /// </summary>
        internal async Task<string> InjectRuleIdAsync(
            bool applyTransformation,
            string sourceCode,
            long ruleId)
        {
            if (!applyTransformation) { return sourceCode; }

            // Zero is treated as "no ID yet", so a rule that has not been saved gets no ID entry.
            if (ruleId == 0) { return sourceCode; }

            // For ruleId 42 the entry is "BrameRixRuleID 42".
            return AppendToOrCreateMetadataKeyword(sourceCode, $"BrameRixRuleID {ruleId}");

        }

        /// <summary>
        /// Injects the rule URL into rule text.
        /// Returns sourceCode unchanged when applyTransformation is false or url
        /// is null or whitespace.
        /// </summary>
        internal async Task<string> InjectRuleUrlAsync(
            bool applyTransformation,
            string sourceCode,
            string url)
        {
            if (!applyTransformation) { return sourceCode; }

            if (string.IsNullOrWhiteSpace(url)) { return sourceCode; }

            // The URL is inserted as given, without encoding or validation.
            return AppendToOrCreateMetadataKeyword(sourceCode, $"BrameRixRuleURL {url}");

        }

        /// <summary>
        /// Injects user added attributes into rule text.
        /// Returns sourceCode unchanged when applyTransformation is false or userAddedAttributes
        /// is empty.
        /// </summary>
        internal async Task<string> InjectUserAddedAttributesAsync(bool applyTransformation, string sourceCode, IReadOnlyList<RuleAttributeInput> userAddedAttributes)
        {
            if (!applyTransformation) { return sourceCode; }

            if (userAddedAttributes.Count == 0) { return sourceCode; }

            // The format is the same as for extracted references. The two kinds of entry differ
            // only by which list the caller passes.
            return AppendToOrCreateMetadataKeyword(sourceCode, string.Join(", ", userAddedAttributes.Select(a => $"{a.Name} {a.Value}")));
        }

        /// <summary>
        /// The callback receives the timestamp, so every rule it updates can share one update time
        /// taken inside the transaction.
        /// </summary>
        private async Task InsertHistoryThenUpdateRulesAsync(
            List<RuleChange> ruleChangeLogs,
            Func<DateTime, Task> updateRulesAsync)
        {
            // With await using, leaving the method without reaching CommitAsync disposes the
            // transaction uncommitted, so an exception in the callback also undoes the saved
            // change logs.
            await using IDbContextTransaction transaction = await _dbcontext.Database.BeginTransactionAsync();

            // SaveChangesAsync is skipped when there is nothing to insert. The update callback
            // still runs in that case.
            if (ruleChangeLogs.Count != 0)
            {
                _logger.LogDebug("Inserting the rule change logs...");
                await _dbcontext.RuleChanges.AddRangeAsync(ruleChangeLogs);
                await _dbcontext.SaveChangesAsync();
            }

            // The clock is read after the history is saved and just before the callback, giving
            // one value for the whole batch.
            DateTime now = _dateTimeProvider.UtcNow;
            await updateRulesAsync(now);

            // Commit happens only after the callback finishes. Any work the callback does on this
            // context is part of the same transaction.
            await transaction.CommitAsync();
        }

        /// <summary>
        /// Returns Data true when another rule with the same SignatureId is Enabled. ruleId 0 means
        /// the rule is not stored yet, so no row is excluded.
        /// </summary>
        private async Task<ServiceResponse<bool>> IsRuleHavingOtherRevisionsEnabled(long ruleId, IDSRule rule)
        {
            try
            {
                _logger.LogDebug("Running IsRuleHavingOtherRevisionsEnabled");

                // AsNoTracking keeps these read-only rows out of the change tracker, so a later
                // SaveChanges does not touch them.
                List<IDSRule> IDSRules =
                await _dbcontext.IDSRules.AsNoTracking().Where(r => (ruleId == 0 || r.Id != ruleId)
                                && r.SignatureId == rule.SignatureId
                                && r.Status == SignatureStatus.Enabled).ToListAsync();
                // For ruleId 42 and SID 2000001 with enabled revisions 3 and 5, the message ends
                // "Enabled: 3,5" and Data is true.
                if (IDSRules.Count > 0)
                {
                    string logmessage = "";
                    // Only the message text depends on whether the rule is new. The result is the
                    // same either way.
                    if (ruleId == 0)
                    {
                        logmessage = $"New Rule with SID: {rule.SignatureId} have the following Revisions Enabled: {string.Join(",", IDSRules.Select(x => x.SignatureRev.ToString()))}";
                    }
                    else
                    {
                        logmessage = $"Rules with Id: {ruleId} and SID: {rule.SignatureId} have the following Other Revisions Enabled: {string.Join(",", IDSRules.Select(x => x.SignatureRev.ToString()))}";
                    }
                    _logger.LogDebug(logmessage);

                    return new ServiceResponse<bool>(true, ResponseStatus.Ok, logmessage, true);
                }
                else
                {
                    // This path still reports success with Data false, so callers must read Data,
                    // not only the success flag.
                    _logger.LogDebug("Rules with Id: {Id} and SID: {Sid} have no Other Revisions Enabled", ruleId, rule.SignatureId);
                    return new ServiceResponse<bool>(true, ResponseStatus.Ok, $"Rules with Id: {ruleId} and SID: {rule.SignatureId} have no Other Revisions Enabled", false);
                }
            }
            catch (Exception ex)
            {
                // A failed query gives success false with no Data, which callers must keep apart
                // from "no other revisions".
                _logger.LogError(ex, "Error in IsRuleHavingOtherRevisionsEnabled: {Msg}", ex.Message);
                _logger.LogDebug(ex.ToString());
                return new ServiceResponse<bool>(false, ResponseStatus.BackendError, "Unexpected error encountered while running IsRuleHavingOtherRevisionsEnabled.");
            }
        }

        /// <summary>
        /// Builds one dictionary per match, keyed by the requested group names. Every named group
        /// is required in every match.
        /// </summary>
        public ServiceResponse<ICollection<IDictionary<string, string>>> MatchPattern(
          string text,
          string pattern,
          ICollection<string> matchGroupNames)
        {
            try
            {
                Regex regex = GetOrAddCompiledRegex(pattern);
                var matches = regex.Matches(text);

                // Zero matches is reported as ParseError, not as an empty list.
                if (matches.Count == 0)
                {
                    return new ServiceResponse<ICollection<IDictionary<string, string>>>(
                        false,
                        ResponseStatus.ParseError,
                        $"No match found for provided regex: {pattern} in text: {text}"
                    );
                }

                ICollection<IDictionary<string, string>> results = new List<IDictionary<string, string>>(matches.Count);

                foreach (Match match in matches)
                {
                    IDictionary<string, string> result = new Dictionary<string, string>(matchGroupNames.Count);

                    foreach (string matchGroupName in matchGroupNames)
                    {
                        // An unknown group name yields an unsuccessful group, so a name not in the
                        // pattern fails the call like a missing group.
                        if (match.Groups[matchGroupName].Success)
                        {
                            result[matchGroupName] = match.Groups[matchGroupName].Value;
                        }
                        else
                        {
                            // One missing group in any match discards the results from earlier
                            // matches and fails the whole call.
                            return new ServiceResponse<ICollection<IDictionary<string, string>>>(
                                false,
                                ResponseStatus.ParseError,
                                $"No match found for provided regex: {pattern} in text: {text}"
                            );
                        }
                    }

                    results.Add(result);
                }

                // On success every dictionary has exactly the requested keys, in match order.
                return new ServiceResponse<ICollection<IDictionary<string, string>>>(true, ResponseStatus.Ok, results);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in MatchPattern(): {Msg}", ex.Message);
                _logger.LogDebug(ex.ToString());
                return new ServiceResponse<ICollection<IDictionary<string, string>>>(false, ResponseStatus.ParseError, "Unexpected error encountered while matching regex pattern");
            }
        }
        /// <summary>
        /// Same as the overload above, except groups marked not required may be absent.
        /// Dictionaries can then hold different key sets, so readers should use TryGetValue.
        /// </summary>
        public ServiceResponse<ICollection<IDictionary<string, string>>> MatchPattern(
           string text,
           string pattern,
           ICollection<(string name, bool isRequired)> matchGroupNames)
        {
            try
            {
                Regex regex = GetOrAddCompiledRegex(pattern);
                var matches = regex.Matches(text);

                if (matches.Count == 0)
                {
                    return new ServiceResponse<ICollection<IDictionary<string, string>>>(
                        false,
                        ResponseStatus.ParseError,
                        $"No match found for provided regex: {pattern} in text: {text}"
                    );
                }

                ICollection<IDictionary<string, string>> results = new List<IDictionary<string, string>>(matches.Count);

                foreach (Match match in matches)
                {
                    IDictionary<string, string> result = new Dictionary<string, string>(matchGroupNames.Count);

                    // For names [(sid, true), (rev, false)], a match lacking rev gives {sid},
                    // while a match lacking sid fails the call.
                    foreach (var (name, isRequired) in matchGroupNames)
                    {
                        if (match.Groups[name].Success)
                        {
                            result[name] = match.Groups[name].Value;
                        }
                        else if (isRequired)
                        {
                            // Only a required group missing causes the failure. It returns at
                            // once, as in the other overload.
                            return new ServiceResponse<ICollection<IDictionary<string, string>>>(
                                false,
                                ResponseStatus.ParseError,
                                $"No match found for provided regex: {pattern} in text: {text}"
                            );
                        }
                        // Optional group missing: skip — absence is allowed
                    }

                    results.Add(result);
                }

                return new ServiceResponse<ICollection<IDictionary<string, string>>>(true, ResponseStatus.Ok, results);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in MatchPattern(): {Msg}", ex.Message);
                _logger.LogDebug(ex.ToString());
                return new ServiceResponse<ICollection<IDictionary<string, string>>>(false, ResponseStatus.ParseError, "Unexpected error encountered while matching regex pattern");
            }
        }
        /// <summary>
        /// Checks that the target category exists, then hands the selection, whether all search
        /// results or the given rules, to UpdateSelectedRulesCategoryAsync and returns its response
        /// as it is.
        /// </summary>
        public async Task<ServiceResponse<bool>> MoveIDSRulesToCategoryAsync(MoveIDSRulesToCategoryInputDto input, string changedBy)
        {
            try
            {
                _logger.LogDebug("Running MoveIDSRulesToCategoryAsync with CategoryId: {CategoryId} and ApplyActionOnAllSearchResults: {ApplyActionOnAllSearchResults}", input.CategoryId, input.ApplyActionOnAllSearchResults);
                // FindAsync looks up by primary key. An unknown CategoryId returns NotFound before
                // any rule is touched.
                Category? category = await _dbcontext.Categories.FindAsync(input.CategoryId);
                if (category == null)
                {
                    _logger.LogWarning("Category with Id: {CategoryId} not found", input.CategoryId);
                    return new ServiceResponse<bool>(false, ResponseStatus.NotFound, $"Category with Id: {input.CategoryId} not found.");
                }
                _logger.LogDebug("Category found with Name: {Name}", category.Name);
                // The fetched Category entity is passed on, not just its Id.
                ServiceResponse<bool> response = await UpdateSelectedRulesCategoryAsync(input.ApplyActionOnAllSearchResults, input.SearchParameters, input.Rules, category, changedBy);
                _logger.LogDebug("Exiting MoveIDSRulesToCategoryAsync");
                return response;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in MoveIDSRulesToCategoryAsync: {Msg}", ex.Message);
                _logger.LogDebug(ex.ToString());
                return new ServiceResponse<bool>(false, ResponseStatus.BackendError, "Unexpected error encountered while changing rules category");
            }
        }

        /// <summary>
        /// Sets the status of the selected rules (the given rules, or all search results) and
        /// records one Status change per rule whose status really changes.
        /// </summary>
        public async Task<ServiceResponse<bool>> SetRuleStatusAsync(IDSRulesActionInputDto input, SignatureStatus newStatus, string changedBy)
        {
            try
            {
                // Get the rules and their current status before changing it
                var searchResponse = await GetIdsRulesSearchQuery(false, input.ApplyActionOnAllSearchResults, input.SearchParameters, input.Rules, false, false, false, false);
                if (!searchResponse.Success)
                {
                    return new ServiceResponse<bool>(searchResponse.Success, searchResponse.StatusCode, searchResponse.ErrorSummary);
                }
                var changingRules = searchResponse.Data.Where(r => r.Status != newStatus);

                // Store the previous status in the change history
                var correlationId = Guid.CreateVersion7();
                var now = _dateTimeProvider.UtcNow;
                var ruleChanges = (await changingRules.Select(r => new { r.SignatureId, r.SignatureRev, r.Status }).ToListAsync())
                    .Select(r => new RuleChange
                    {
                        SignatureId = r.SignatureId,
                        ChangesCorrelationId = correlationId,
                        SignatureRev = r.SignatureRev,
                        ChangeType = RuleChangeType.RuleRevisionUpdated,
                        ChangedItem = RuleChangedItem.Status,
                        OldValue = Utils.GetSignatureStatusAsString(r.Status),
                        NewValue = Utils.GetSignatureStatusAsString(newStatus),
                        CreatedBy = changedBy,
                        CreatedAt = now
                    }).ToList();

                // Set the signature status
                await InsertHistoryThenUpdateRulesAsync(ruleChanges, updatedAt => changingRules.ExecuteUpdateAsync(s => s
                    .SetProperty(r => r.Status, newStatus)
                    .SetProperty(r => r.UpdatedAt, updatedAt)));

                _logger.LogInformation("IDS rule status of {Count} rules changed to {NewStatus}",
                    ruleChanges.Count, newStatus);

                return new ServiceResponse<bool>(true, ResponseStatus.Ok, true);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error setting status of IDS rules: {Msg}", ex.Message);
                return new ServiceResponse<bool>(false, ResponseStatus.BackendError,
                    $"Unexpected error encountered while setting status of IDS rule: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns null when nothing needs to change: blank requested, or equal to the text's
        /// value. "abc" against "abc" gives null; "x" against "y" gives "x".
        /// </summary>
        private static string? OverrideOrNull(string? requested, string? valueInRuleText) =>
            string.IsNullOrWhiteSpace(requested) || requested == valueInRuleText ? null : requested;

        /// <summary>
        /// Unlike the string version, a null request is not special-cased. It is returned as null
        /// anyway, so null against 3 gives null and 5 against 3 gives 5.
        /// </summary>
        private static long? OverrideOrNull(in long? requested, in long? valueInRuleText) =>
            requested == valueInRuleText ? null : requested;

        /// <summary>
        /// Equality uses SignatureThreshold.KeywordComparer rather than reference or default
        /// equality. A null request always gives null.
        /// </summary>
        private static SignatureThreshold? OverrideOrNull(SignatureThreshold? requested, SignatureThreshold? valueInRuleText) =>
             requested == null || SignatureThreshold.KeywordComparer.Equals(requested, valueInRuleText) ? null : requested;
    }
}
