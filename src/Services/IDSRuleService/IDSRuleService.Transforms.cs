/*
 * Manages IDS rules: it removes rules from a category, selects rules for export, and rewrites rule
 * text before export. Each text transform takes a flag and returns the input unchanged when the
 * flag is off or no new value is given. Keyword transforms replace an existing keyword with the
 * regex from GetOrAddCompiledRegex, or append it at the end-of-rule match.
 * TransformRulesInChunksAsync fetches rules by ID, one chunk at a time, in the caller's order. It
 * passes each compiled rule to a callback, gathers warnings, and counts IDs whose rows no longer
 * exist.
 */
using BrameRix.Data;
using BrameRix.Dtos;
using BrameRix.Dtos.IDSRuleDtos;
using BrameRix.Helpers;
using BrameRix.Infrastructure;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using BrameRix.Models.QueryBuilder;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System.Data;
using System.Linq.Expressions;
using System.Text;
using System.Text.RegularExpressions;

namespace BrameRix.Services.IDSRuleService
{
    public partial class IDSRuleService : IIDSRuleService
    {
        /// <summary>
        /// Removal reuses the shared category update with a null category. Exceptions are logged
        /// and turned into a false result with BackendError, so callers never see them thrown.
        /// </summary>
        public async Task<ServiceResponse<bool>> RemoveIDSRulesFromCategoryAsync(IDSRulesActionInputDto input, string changedBy)
        {
            try
            {
                _logger.LogDebug("Running RemoveIDSRulesFromCategoryAsync with ApplyActionOnAllSearchResults: {ApplyActionOnAllSearchResults}", input.ApplyActionOnAllSearchResults);

                // ApplyActionOnAllSearchResults, SearchParameters and Rules are all passed on, and
                // the shared helper decides which of them picks the rules to change.
                var response = await UpdateSelectedRulesCategoryAsync(input.ApplyActionOnAllSearchResults, input.SearchParameters, input.Rules, category: null, changedBy);

                _logger.LogDebug("Exiting RemoveIDSRulesFromCategoryAsync");
                return response;
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error in RemoveIDSRulesFromCategoryAsync: {Msg}", e.Message);
                _logger.LogDebug(e.ToString());
                return new ServiceResponse<bool>(false, ResponseStatus.BackendError, "Unexpected error encountered while removing rules category");
            }
        }

        #region OutputScriptGeneration
        /// <summary>
        /// Has no awaits, so it completes synchronously. Only the first header match in the text is
        /// rewritten, and text with no recognisable header is returned as is.
        /// </summary>
        internal async Task<string> TransformExternalNetToAnyAsync(bool applyTransformation, string sourceCode)
        {
            if (!applyTransformation)
            {
                return sourceCode;
            }

            Regex headerPattern = GetOrAddCompiledRegex(ActionAttributePattern + // action
                @"(?<protocol>[a-z0-9-]+)\s+" + // protocol
                @"(?<source_network>(?>(?>!?\[(?>[^\[\]();""]+|\[(?<network_group_depth>)|\](?<-network_group_depth>))*(?(network_group_depth)(?!))\])(?=\s)|[^\s]+))\s+" + // source network
                @"(?<source_port>[\[\]\s:!,$_0-9a-zA-Z]+|any)\s+" + // source port
                @"(?<direction>->|<>|=>)\s+" + // direction
                @"(?<destination_network>(?>(?>!?\[(?>[^\[\]();""]+|\[(?<network_group_depth>)|\](?<-network_group_depth>))*(?(network_group_depth)(?!))\])(?=\s)|[^\s]+))\s+" + // destination network
                @"(?<destination_port>[\[\]\s:!,$_0-9a-zA-Z]+|any)\s+" // destination port
            );

            var headerMatch = headerPattern.Match(sourceCode);
            if (headerMatch.Success)
            {
                return RewriteHeaderNetworks(sourceCode, headerMatch, ReplaceNonNegatedExternalNetWithAny);
            }

            return sourceCode;
        }

        private static string RewriteHeaderNetworks(
            string text,
            Match header,
            Func<string, string> rewrite)
        {
            var src = header.Groups[SourceNetworkAttributePatternMatchGroupName];
            var dst = header.Groups[DestinationNetworkAttributePatternMatchGroupName];

            // Group offsets are taken relative to the header match's start and used as indices
            // into text. For "alert tcp $HOME_NET any -> $EXTERNAL_NET any (...)" with the header
            // at index 0, the source spans 10..19 and the destination spans 27..40.
            var srcStart = src.Index - header.Index;
            var srcEnd = srcStart + src.Length;
            var dstStart = dst.Index - header.Index;
            var dstEnd = dstStart + dst.Length;

            // The ports and direction between the two networks, and everything after the
            // destination, are copied verbatim. The slices rely on the source group preceding the
            // destination group.
            return (
            text[..srcStart] +
            rewrite(src.Value) +
            text[srcEnd..dstStart] +
            rewrite(dst.Value) +
            text[dstEnd..]);
        }

        /// <summary>
        /// Scans character by character, so negation is tracked per token and per bracket group.
        /// "[$EXTERNAL_NET,!$EXTERNAL_NET]" becomes "[any,!$EXTERNAL_NET]", and
        /// "![$EXTERNAL_NET,$HOME_NET]" is left unchanged.
        /// </summary>
        private static string ReplaceNonNegatedExternalNetWithAny(string networkValue)
        {
            const string externalNetVariable = "$EXTERNAL_NET";

            var result = new StringBuilder(networkValue.Length);
            // `negatedGroups` is a stack with an entry per currently open [...] group so
            // we can tell whether an $EXTERNAL_NET token is itself negated (appears after
            // `!` within the current group) or not.
            var negatedGroups = new Stack<bool>();
            // Set by '!' and cleared at the next '[', ']' or ','. A negated $EXTERNAL_NET
            // therefore fails the replacement test and is copied character by character.
            var pendingNegation = false;

            for (var i = 0; i < networkValue.Length; i++)
            {
                var c = networkValue[i];
                // A group inherits negation from its enclosing group (see the push on '['). Every
                // $EXTERNAL_NET nested anywhere under a negated group stays as written.
                var currentlyNegated = negatedGroups.Count > 0 && negatedGroups.Peek();

                // A non-negated $EXTERNAL_NET token is written as "any".
                if (!pendingNegation
                    && !currentlyNegated
                    && string.CompareOrdinal(networkValue, i, externalNetVariable, 0, externalNetVariable.Length) == 0)
                {
                    var after = i + externalNetVariable.Length;
                    // The token must end at a non-word character, so $EXTERNAL_NET_2 or
                    // $EXTERNAL_NETWORK is not rewritten.
                    var boundaryOk = after == networkValue.Length
                        || (!char.IsLetterOrDigit(networkValue[after]) && networkValue[after] != '_');
                    if (boundaryOk)
                    {
                        result.Append("any");
                        // Set to one before the token's end because the loop increment moves past
                        // it.
                        i = after - 1;
                        continue;
                    }
                }

                switch (c)
                {
                    case '!':
                        pendingNegation = true;
                        break;
                    case '[':
                        negatedGroups.Push(pendingNegation || currentlyNegated);
                        pendingNegation = false;
                        break;
                    case ']':
                        // An unmatched ']' is copied without popping, so unbalanced input does not
                        // throw.
                        if (negatedGroups.Count > 0)
                        {
                            negatedGroups.Pop();
                        }
                        pendingNegation = false;
                        break;
                    case ',':
                        pendingNegation = false;
                        break;
                }

                result.Append(c);
            }

            return result.ToString();
        }

        /// <summary>
        /// Returns an unexecuted query. Without custom settings only Enabled rules are selected.
        /// Otherwise the evaluator builds the filter around a parameter expression named after the
        /// entity type.
        /// </summary>
        private async Task<IQueryable<IDSRule>> SelectIDSRulesForExportAsync(bool useCustomFiltrationSettings, QueryBuilderRulesGroup customFiltrationSettings)
        {
            // AsNoTracking: Rules are read-only in export
            var queryable = _dbcontext.IDSRules.AsNoTracking();

            if (!useCustomFiltrationSettings)
            {
                _logger.LogDebug("Using default filtration settings");
                return queryable.Where(r => r.Status == SignatureStatus.Enabled);
            }

            var rule = Expression.Parameter(typeof(IDSRule), nameof(IDSRule));

            var query = await QueryBuilderRulesEvaluator.ApplyCustomFiltrationSettingsAsync(queryable, customFiltrationSettings, rule);

            return query;
        }

        // This method doesn't validate whether the input action value is actually supported by the action pattern, that's a job for validation
        internal string TransformRuleAction(bool applyTransformation, string sourceCode, string signatureAction)
        {
            if (!applyTransformation)
            {
                return sourceCode;
            }

            // A blank requested action leaves the rule unchanged, even when the transform is on.
            if (string.IsNullOrWhiteSpace(signatureAction))
            {
                return sourceCode;
            }

            var matchExpression = MatchPattern(sourceCode, ActionAttributePattern, matchGroupNames: [ActionAttributePatternMatchGroupName]);
            if (matchExpression.Success)
            {
                // Lowercasing the requested action makes "DROP" compare equal to an existing
                // "drop", so no rewrite happens. It also means any rewritten action is always
                // lowercase.
                signatureAction = signatureAction.ToLower();

                // We have to replace the action
                if (matchExpression.Data.First()[ActionAttributePatternMatchGroupName].ToLower() != signatureAction)
                {
                    var regex = GetOrAddCompiledRegex(ActionAttributePattern);
                    if (regex.IsMatch(sourceCode))
                    {
                        // Replace rewrites every match of the action pattern with the new action
                        // followed by one space.
                        sourceCode = regex.Replace(sourceCode, signatureAction + " ");
                    }
                    else
                    {
                        // this should never happen
                        _logger.LogWarning("Unknown IDS Rule Action value found when trying to Transform Rule Action, rule: {Code}", sourceCode);
                    }
                }
            }
            else
            {
                // A rule whose action is not recognised is returned unchanged and only logged.
                _logger.LogWarning("Unknown IDS Rule Action, allowed actions are: alert, pass, drop, reject, rejectsrc, rejectdst, rejectboth, rule: {Code}", sourceCode);
            }


            return sourceCode;
        }

        /// <summary>
        /// A null priority keeps the text. Priority 3 produces " priority: 3;", which replaces an
        /// existing priority match or is inserted before the closing parenthesis.
        /// </summary>
        internal async Task<string> TransformPriorityKeywordAsync(bool applyTransformation, string sourceCode, long? signaturePriority)
        {
            if (!applyTransformation)
            {
                return sourceCode;
            }

            if (!signaturePriority.HasValue)
            {
                return sourceCode;
            }

            string transformedTargetKeyword = $" priority: {signaturePriority};";

            var regex = GetOrAddCompiledRegex(PriorityPattern);
            if (regex.IsMatch(sourceCode))
            {
                sourceCode = regex.Replace(sourceCode, transformedTargetKeyword);
            }
            else
            {
                // priority keyword doesn't exist, must add it
                var endRegex = GetOrAddCompiledRegex(EndOfRulePattern);
                // The end-of-rule match is replaced by ';', the keyword, then ')', so the keyword
                // becomes the last option.
                sourceCode = endRegex.Replace(sourceCode, ";" + transformedTargetKeyword + ")");
            }

            return sourceCode;
        }
        #endregion

        /// <summary>
        /// When no target is given, only useHeuristicsToSetTargetKeyword matters and
        /// applyTransformation is never consulted. A given target is applied only when
        /// applyTransformation is true.
        /// </summary>
        internal async Task<string> TransformTargetKeywordAsync(bool applyTransformation, bool useHeuristicsToSetTargetKeyword, string sourceCode, string signatureTarget)
        {
            if (string.IsNullOrWhiteSpace(signatureTarget))
            {
                if (!useHeuristicsToSetTargetKeyword)
                {
                    return sourceCode;
                }

                // target keyword present in sourcecode already
                var targetRegex = GetOrAddCompiledRegex(TargetPattern);
                // An existing target keyword is kept when the heuristic path would otherwise run,
                // so a heuristic value never overwrites it.
                if (targetRegex.IsMatch(sourceCode))
                {
                    return sourceCode;
                }

                // We can try to set the target keyboard using heuristics if target value wasn't entered by user
                var response = await getRuleTargetKeywordValueUsingHeuristicsAsync(sourceCode);

                // If the heuristic lookup fails, the rule is returned unchanged without a target
                // keyword.
                if (response.Success)
                {
                    string heuristicallyTransformedTargetKeyword = " target: " + response.Data + ";";
                    var endRegex = GetOrAddCompiledRegex(EndOfRulePattern);
                    // AppendToEndOfRule
                    return endRegex.Replace(sourceCode, ";" + heuristicallyTransformedTargetKeyword + ")");
                }

                return sourceCode;
            }

            if (!applyTransformation)
            {
                return sourceCode;
            }

            string transformedTargetKeyword = " target: " + signatureTarget + ";";

            var regex = GetOrAddCompiledRegex(TargetPattern);
            if (regex.IsMatch(sourceCode))
            {
                sourceCode = regex.Replace(sourceCode, transformedTargetKeyword);
                return sourceCode;
            }

            // target keyword doesn't exist, must add it
            var endRegexLast = GetOrAddCompiledRegex(EndOfRulePattern);
            sourceCode = endRegexLast.Replace(sourceCode, ";" + transformedTargetKeyword + ")");

            return sourceCode;
        }

        /// <summary>
        /// A null threshold keeps the text. Type "limit", track by_src, count 1, seconds 60 gives "
        /// threshold: type limit, track by_src, count 1, seconds 60;".
        /// </summary>
        internal async Task<string> TransformThresholdKeywordAsync(bool applyTransformation, string sourceCode, SignatureThreshold signatureThreshold)
        {
            if (!applyTransformation)
            {
                return sourceCode;
            }

            if (signatureThreshold == null)
            {
                return sourceCode;
            }

            string transformedTargetKeyword;
            // Backoff thresholds carry count and an optional multiplier but never seconds. Every
            // other type always writes seconds.
            if (signatureThreshold.Type == "backoff")
            {
                transformedTargetKeyword = signatureThreshold.Multiplier != null
                    ? $" threshold: type {signatureThreshold.Type}, track {signatureThreshold.Track}, count {signatureThreshold.Count}, multiplier {signatureThreshold.Multiplier};"
                    : $" threshold: type {signatureThreshold.Type}, track {signatureThreshold.Track}, count {signatureThreshold.Count};";
            }
            else
            {
                transformedTargetKeyword = $" threshold: type {signatureThreshold.Type}, track {signatureThreshold.Track}, count {signatureThreshold.Count}, seconds {signatureThreshold.Seconds};";
            }

            var regex = GetOrAddCompiledRegex(ThresholdPattern);
            if (regex.IsMatch(sourceCode))
            {
                sourceCode = regex.Replace(sourceCode, transformedTargetKeyword);
                return sourceCode;
            }

            // threshold keyword doesn't exist, must add it
            var endRegex = GetOrAddCompiledRegex(EndOfRulePattern);
            sourceCode = endRegex.Replace(sourceCode, ";" + transformedTargetKeyword + ")");

            return sourceCode;
        }

        /// <summary>
        /// Read from configuration on every access, so each loop pass uses the current setting.
        /// </summary>
        private int RuleFetchChunkSize => _appConfig.AdvancedSettings.RulesFetchChunkRows;

        /// <summary>
        /// Returns the gathered warnings and the number of IDs that still had rows. Compiled rules
        /// go only through appendCompiledRule. With 250 IDs and a chunk size of 100, chunks start
        /// at offsets 0, 100 and 200 and hold 100, 100 and 50 IDs. If 2 rows are gone,
        /// totalAttempted is 248.
        /// </summary>
        private async Task<(List<(long ruleId, string warning)> rulesWarnings, int totalAttempted)> TransformRulesInChunksAsync(
            IReadOnlyList<long> orderedRuleIds,
            AppSettings appSettings,
            bool awsNetworkFirewallCompatible,
            ICollection<string> definedAwsRuleVariables,
            Action<(long ruleId, string rule)> appendCompiledRule)
        {
            var rulesWarnings = new List<(long ruleId, string warning)>();

            int deletedRulesCount = 0;
            var offset = 0;

            while (offset < orderedRuleIds.Count)
            {
                var chunkIds = orderedRuleIds
                    .Skip(offset)
                    .Take(RuleFetchChunkSize)
                    .ToList();

                // Contains becomes a set-membership filter on Id. The projection to
                // RuleTransformInput happens in the query, and AsSplitQuery loads related data in
                // separate queries instead of one joined result.
                var query = _dbcontext.IDSRules
                    .AsNoTracking()
                    .Where(r => chunkIds.Contains(r.Id))
                    .Select(RuleTransformInput.FromRule)
                    .AsSplitQuery();

                // Keyed by Id so rows can be put back into the caller's order, because the
                // database returns them in no guaranteed order.
                var byIdDic = await query.ToDictionaryAsync(r => r.Id);

                // Chunk order can contain an ID removed between select and build phase.
                // Missing rows produce no output for that ID but are counted as "deleted" (exact metric).
                var inputs = new List<RuleTransformInput>(chunkIds.Count);
                // Iterating chunkIds rather than the dictionary keeps the output in the requested
                // order.
                foreach (var id in chunkIds)
                {
                    if (byIdDic.TryGetValue(id, out var row))
                    {
                        inputs.Add(row);
                    }
                }

                deletedRulesCount += chunkIds.Count - inputs.Count;

                // Called once per chunk, so warnings and compiled rules refer only to this chunk's
                // inputs.
                var transformResponse = GetFinalRulesString(inputs, appSettings, awsNetworkFirewallCompatible, definedAwsRuleVariables);

                foreach (var item in transformResponse.Data.compiledRules)
                {
                    appendCompiledRule(item);
                }

                rulesWarnings.AddRange(transformResponse.Data.rulesWarnings);
                // Advancing by the full chunk size moves past the end after a short final chunk,
                // which ends the loop.
                offset += RuleFetchChunkSize;
            }

            if (deletedRulesCount > 0)
            {
                _logger.LogDebug("{DeletedCount} of {SelectedCount} selected rules were deleted before they could be fetched, and were left out of this build", deletedRulesCount, orderedRuleIds.Count);
            }

            return (rulesWarnings, orderedRuleIds.Count - deletedRulesCount);
        }
    }
}
