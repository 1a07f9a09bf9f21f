/*
 * Turns stored IDS rules into final rule strings for export. GetIDSRulesForExportsAsync loads
 * rules with their category, attributes and sources, either enabled-only or through a custom
 * query-builder filter. GetFinalRulesString compiles a rule list in parallel by calling
 * GetFinalRuleString for each rule. That method trims the rule text and passes it through a fixed
 * sequence of setting-gated transformations and metadata injections, then, for AWS Network
 * Firewall output, tidies port lists and skips rules the firewall cannot take. MatchPattern is the
 * regex helper TransformRuleAction uses to read the current action, every regex here comes from
 * GetOrAddCompiledRegex, and errors are caught and reported as failed ServiceResponse values at
 * the batch and per-rule levels.
 */
using System.Collections.Concurrent;
using System.Data;
using System.Linq.Expressions;
using System.Text.RegularExpressions;
using BrameRix.Models.QueryBuilder;
using BrameRix.Infrastructure.Extensions;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Helpers;
using BrameRix.Data;
using BrameRix.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace BrameRix.Services.IDSRuleService;

public partial class IDSRuleService : IIDSRuleService
{
    /// <summary>
    /// Match a pattern on a text, and returns extracted pattern match groups specified by matchGroupNames 
    /// </summary>
    public ServiceResponse<ICollection<IDictionary<string, string>>> MatchPattern(string text, string pattern,
        ICollection<string> matchGroupNames)
    {
        try
        {
            // Errors here, such as a null text rejected by Regex.Matches, fall into the catch
            // below and are reported as ParseError instead of being thrown to the caller.
            var regex = GetOrAddCompiledRegex(pattern);

            var matches = regex.Matches(text);
            // default for int is zero, so this is the no-match case; it produces a failed
            // response, not a successful empty list.
            if (matches.Count == default)
            {
                _logger.LogTraceIfDebugBuild("MatchPattern(): No match found for provided regex: {pattern} in text: {text}", pattern, text);
                return new ServiceResponse<ICollection<IDictionary<string, string>>>(false,
                    ResponseStatus.ParseError,
                    "No match found for provided regex: " + pattern + " in text: " + text);
            }

            ICollection<IDictionary<string, string>> matchGroupsList = new List<IDictionary<string, string>>(matches.Count);
            foreach(var match in matches)
            {
                // One dictionary per match, keyed by the requested group names; an empty
                // matchGroupNames gives an empty dictionary for every match.
                var matchGroupResult = new Dictionary<string, string>(matchGroupNames.Count);
                foreach (var matchGroupName in matchGroupNames)
                {
                    // The Groups indexer returns an unsuccessful group for a name the pattern does
                    // not define, so a misspelled name fails the same way as an optional group
                    // that did not capture.
                    if (match.Groups[matchGroupName].Success)
                    {
                        matchGroupResult[matchGroupName] = match.Groups[matchGroupName].Value;
                        continue;
                    }

                    // A single missing group in any match abandons the whole result and discards
                    // the matches already collected, so callers get all-or-nothing.
                    _logger.LogTraceIfDebugBuild("MatchPattern(): No match found for provided regex: {pattern} in text: {text}", pattern,
                        text);
                    return new ServiceResponse<ICollection<IDictionary<string, string>>>(false,
                        ResponseStatus.ParseError,
                        "No match found for provided regex: " + pattern + " in text: " + text);
                }

                matchGroupsList.Add(matchGroupResult);
            }

            return new ServiceResponse<ICollection<IDictionary<string, string>>>(true,
                ResponseStatus.Ok,
                matchGroupsList);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in MatchPattern(): {Msg}", ex.Message);
            _logger.LogDebug(ex.ToString());
            return new ServiceResponse<ICollection<IDictionary<string, string>>>(false,
                ResponseStatus.ParseError,
                "Unexpected error encountered while matching regex pattern");
        }
    }

    /// <summary>
    /// Reads IDS Rules from database and returns their list
    /// </summary>
    /// <param name="useCustomFiltrationSettings">Whether to use default filtrations or user defined ones. pass true to return rules based on users preferences</param>
    /// <param name="CustomFiltrationSettings">Holds custom filtration definitions and is used when argument useCustomFiltrationSettings set to true</param>
    /// <param name="limitRulesCount">limit the number of returned rules to maximum 10, used for previewing queried rules</param>
    public async Task<ServiceResponse<ICollection<IDSRule>>> GetIDSRulesForExportsAsync(bool useCustomFiltrationSettings,
        QueryBuilderRulesGroup CustomFiltrationSettings,bool limitRulesCount)
    {
        try
        {
            _logger.LogDebug(
                "Running GetIDSRulesForExportsAsync with useCustomFiltrationSettings: {UseCustomFiltrationSettings} , limitRulesCount: {Count}",
                useCustomFiltrationSettings, limitRulesCount);

            // Entities come back untracked, so later changes to them are not saved through this
            // context; Category and RuleAttributes are loaded because GetFinalRuleString reads
            // them.
            IQueryable<IDSRule> querySet = _dbcontext.IDSRules.AsNoTracking()
                .Include(r => r.Category)
                .Include(r => r.RuleAttributes)
                .Include(r => r.RuleSources);

            // Ordering by SignatureId, then SignatureRev, then Id gives a fixed order, which makes
            // the Take below return a repeatable set of rules.
            querySet = querySet
                .OrderBy(r => r.SignatureId)
                .ThenBy(r => r.SignatureRev)
                .ThenBy(r => r.Id);

            // The default path keeps only rules whose Status is Enabled; the custom path adds no
            // status filter, so which statuses come back depends entirely on
            // CustomFiltrationSettings.
            if (useCustomFiltrationSettings == false)
            {
                _logger.LogDebug("Using default filtration settings");
                querySet = querySet.Where(r => r.Status == SignatureStatus.Enabled);
            }
            else
            {
                // The parameter expression named IDSRule is handed to the evaluator together with
                // the current query, and its result replaces the query entirely.
                var res =
                    await BrameRix.Models.QueryBuilder.QueryBuilderRulesEvaluator.ApplyCustomFiltrationSettingsAsync<IDSRule>(querySet,
                        CustomFiltrationSettings,
                        Expression.Parameter(typeof(IDSRule), "IDSRule"));

                querySet = res;
            }

            // Preview mode: at most 10 rows are requested from the database.
            if (limitRulesCount)
            {
                const int maxAllowedRulesToQueryAtATime = 10;
                querySet = querySet.Take(maxAllowedRulesToQueryAtATime);
            }


            // The query executes here; the list holds whatever passed the filter above, which in
            // the custom path is not limited to enabled rules.
            var enabledRules = await querySet.ToListAsync();

            _logger.LogDebug("Exiting GetIDSRulesForExportsAsync successfully");

            return new ServiceResponse<ICollection<IDSRule>>(true, ResponseStatus.Ok, enabledRules);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in GetIDSRulesForExportsAsync: {Msg}", ex.Message);
            _logger.LogDebug(ex.ToString());
            // Unlike the other catch blocks in this file, this one passes the exception message
            // back to the caller in the description.
            return new ServiceResponse<ICollection<IDSRule>>(false, ResponseStatus.BackendError,
                "Unexpected error encountered while retrieving IDS Rules, message: " + ex.Message + ".");
        }
    }

    public ServiceResponse<(
        ICollection<(long signatureId, string finalRuleString)> compiledRules,
        ICollection<(long signatureId, string warningMessage)> rulesWarnings)>
        GetFinalRulesString(ICollection<IDSRule> rulesList, AppSettings appSettings, bool awsNetworkFirewallCompatible,
            ICollection<string> definedAwsRuleVariables)
    {
        try
        {
            _logger.LogDebug("Running GetFinalRulesString.");

            // ConcurrentBag is used because the Parallel.ForEach body adds from several threads; a
            // bag keeps no order, which is why both lists are sorted at the end.
            ConcurrentBag<(long signatureId, string finalRuleString)> compiledRules =
                new ConcurrentBag<(long signatureId, string finalRuleString)>();

            ConcurrentBag<(long signatureId, string warningMessage)> rulesWarnings =
                new ConcurrentBag<(long signatureId, string warningMessage)>();

            // Each rule is compiled on a worker thread by blocking on the async
            // GetFinalRuleString, so its helpers, including GetOrAddCompiledRegex, are entered
            // from several threads at once.
            Parallel.ForEach(rulesList, rule =>
            {
                var ruleRes = GetFinalRuleString(rule, appSettings, awsNetworkFirewallCompatible,
                    definedAwsRuleVariables).GetAwaiter().GetResult();

                // A failed rule, whether skipped for AWS compatibility or hit by an exception
                // inside GetFinalRuleString, becomes a warning carrying its Description; the
                // overall call still succeeds.
                if (ruleRes.Success)
                {
                    compiledRules.Add(ruleRes.Data);
                }
                else
                {
                    rulesWarnings.Add((rule.SignatureId, ruleRes.Description));
                }
            });

        _logger.LogDebug("finished creating the transformed rules list, got {Success} rules and {Warn} warnings.",compiledRules.Count,rulesWarnings.Count);
        // Sorting by signatureId gives output in SID order, but rules sharing a SignatureId keep
        // the bag's arbitrary relative order.
        return new ServiceResponse<(
            ICollection<(long signatureId, string finalRuleString)> compiledRules,
            ICollection<(long signatureId, string warningMessage)> rulesWarnings)>(true, ResponseStatus.Ok,
            (compiledRules
                    .OrderBy(r => r.signatureId)
                    .ToList(),
                
                    rulesWarnings
                    .OrderBy(r=> r.signatureId)
                    .ToList()));
        }
        catch (Exception ex)
        {
            // Reached only by errors outside the per-rule handling, for example a null rulesList;
            // exceptions escaping the loop body arrive wrapped in an AggregateException.
            _logger.LogError(ex, "Error in GetFinalRulesString: {Msg}", ex.Message);
            _logger.LogDebug(ex.ToString());

            return new ServiceResponse<(
                ICollection<(long signatureId, string finalRuleString)> compiledRules,
                ICollection<(long signatureId, string warningMessage)> rulesWarnings)>(false, ResponseStatus.BackendError,
                "Unexpected error encountered compiling IDS Rules");
        }
    }

    /// <summary>
    /// Each step receives the previous step's output, so order matters: for example, the action
    /// override runs before the AWS block, which then checks the already-replaced action.
    /// </summary>
    internal async Task<ServiceResponse<(long signatureId, string finalRuleString)>> GetFinalRuleString(IDSRule rule,
        AppSettings appSettings, bool isAwsNetworkFirewallCompatible, ICollection<string> definedAwsRuleVariables)
    {
        try
        {
            _logger.LogTraceIfDebugBuild(
                "Running GetFinalRuleString with rule Id: {id} ,SID: {sid}, Msg: {msg}.", rule.Id, rule.SignatureId,
                rule.SignatureMessage);

            // Trimming first matters because the AWS header regex below is anchored with ^ and
            // expects the action at the very start of the text.
            var sourceCode = rule.SignatureSourceCode.Trim();

            sourceCode = TransformRuleAction(appSettings.TransformRuleAction.Value, sourceCode, rule.SignatureAction,
                isAwsNetworkFirewallCompatible);

            sourceCode =
                await TransformPriorityKeywordAsync(appSettings.TransformPriorityKeyword.Value, sourceCode,
                    rule.SignaturePriority);

            sourceCode = await TransformTargetKeywordAsync(appSettings.TransformTargetKeyword.Value,
                appSettings.UseHeuristicsToSetTargetKeyword.Value, sourceCode, rule.SignatureTarget);

            sourceCode = await TransformThresholdKeywordAsync(appSettings.TransformThresholdKeyword.Value, sourceCode,
                rule.SignatureThreshold);


            var metadataPatternRegex = GetOrAddCompiledRegex(MetadataAttributePattern);

            sourceCode = await InjectUserAddedAttributesAsync(appSettings.InjectUserAddedAttributesToRulesMetadataKeyword.Value,
                sourceCode,
                rule.RuleAttributes);

            var addedUserUserAttributes = rule.RuleAttributes
                .Where(ra => ra.Type == RuleAttributeType.UserAdded).ToList();

            sourceCode = await InjectRuleIdAsync(appSettings.InjectRuleIdToRulesMetadataKeyword.Value, sourceCode,
                rule.Id);

            // For rule Id 42 this gives the configured base URL followed by /rules/42.
            string ruleUrl = $"{_appConfig.GetUrl()}/rules/{rule.Id}";
            sourceCode = await InjectRuleUrlAsync(appSettings.InjectRuleUrlToRulesMetadataKeyword.Value, sourceCode,
                ruleUrl);

            // The null-conditional access means a rule without a loaded category passes a null
            // name.
            sourceCode = await InjectRuleCategoryAsync(appSettings.InjectCategoryToRulesMetadataKeyword.Value,
                sourceCode, rule.Category?.Name);

            sourceCode = await InjectExtractedReferencesAsync(appSettings.InjectExtractedReferencesToRulesMetadataKeyword.Value, sourceCode,
                rule.RuleAttributes);


            // This runs before the AWS block, so the variable check below sees the network section
            // after this substitution.
            sourceCode = await TransformExternalNetToAnyAsync(appSettings.TransformExternalNetToAny.Value, sourceCode);

            #region AWS Network Firewall

            if (isAwsNetworkFirewallCompatible)
            {
                _logger.LogTraceIfDebugBuild(
                    "Final rule string should be compatible with AWS Network Firewall.");
                // Anchored at the start, this captures action, protocol, source network, source
                // port, direction, destination network and destination port, each followed by
                // whitespace; the port groups allow brackets, spaces, commas, colons, ! and $, so
                // a list like [80, 443] is captured whole.
                var ruleNetworkPortsRegex = GetOrAddCompiledRegex(@"^(?<action>pass|drop|reject|alert|rejectsrc|rejectdst|rejectboth)\s+(?<protocol>[a-z0-9-]+)\s+(?<source_network>[^\s]+)\s+(?<source_port>[\[\]\s:!,$_0-9a-zA-Z]+|any)\s+(?<direction>->|<>|=>)\s+(?<destination_network>[^\s]+)\s+(?<destination_port>[\[\]\s:!,$_0-9a-zA-Z]+|any)\s+");

                var ruleNetworkSection = ruleNetworkPortsRegex.Match(sourceCode);

                // GroupCollection.ContainsKey tests whether the pattern defines a group under that
                // name, not whether that group captured anything.
                if (ruleNetworkSection.Groups.ContainsKey(ActionAttributePatternMatchGroupName))
                {
                    var ruleAction = ruleNetworkSection.Groups[ActionAttributePatternMatchGroupName].Value.Trim();
                    // Only pass, drop and alert are accepted; any other action ends the rule here
                    // with RuleSkipped, which GetFinalRulesString records as a warning.
                    if (ruleAction != "pass" && ruleAction != "drop" && ruleAction != "alert")
                    {
                        return new ServiceResponse<(long signatureId, string finalRuleString)>(false,
                            ResponseStatus.RuleSkipped,
                            $"Skipped IDS rule because its rule action ({ruleAction}) is not supported by AWS Network Firewall, Rule Id: {rule.Id} ,SID: {rule.SignatureId}, Msg: {rule.SignatureMessage}.");
                    }
                }
                else
                {
                    _logger.LogWarning(
                        "Could Not find rule action for rule: {Code}", sourceCode);
                }

                // A working copy of the matched header; the port fixes are applied to it and then
                // swapped into sourceCode as one replacement.
                var ruleNetworkSectionString = ruleNetworkSection.Value;
                if (ruleNetworkSection.Success)
                {
                    if (ruleNetworkSection.Groups.ContainsKey(SourcePortAttributePatternMatchGroupName))
                    {
                        var sourcePortSection =
                            ruleNetworkSection.Groups[SourcePortAttributePatternMatchGroupName].Value;
                        // Only bracketed lists that contain spaces are rewritten; for example, a
                        // source port of [80, 443] becomes [80,443] inside the header copy.
                        if (sourcePortSection.StartsWith('[') && sourcePortSection.Contains(' '))
                        {
                            // string.Replace changes every occurrence in the header, so an
                            // identical destination list is fixed at the same time.
                            ruleNetworkSectionString =
                                ruleNetworkSectionString.Replace(sourcePortSection,
                                    sourcePortSection.Replace(
                                        " ", ""));
                            _logger.LogWarning(
                                "Removed extra spaces from rule source port section so that it become AWS Network Firewall compatible, Rule Id: {Id} ,SID: {Sid}, Msg: {Msg}.",
                                rule.Id, rule.SignatureId, rule.SignatureMessage);
                        }
                    }
                    else
                    {
                        _logger.LogWarning(
                            "Could Not match rule network section source_port match group with rule: {Code}",
                            sourceCode);
                    }

                    if (ruleNetworkSection.Groups.ContainsKey(DestinationPortAttributePatternMatchGroupName))
                    {
                        var destinationPortSection =
                            ruleNetworkSection.Groups[DestinationPortAttributePatternMatchGroupName].Value;
                        if (destinationPortSection.StartsWith('[') && destinationPortSection.Contains(' '))
                        {
                            ruleNetworkSectionString =
                                ruleNetworkSectionString.Replace(destinationPortSection,
                                    destinationPortSection.Replace(
                                        " ",
                                        ""));
                            _logger.LogWarning(
                                "Removed extra spaces from rule destination port section so that it become AWS Network Firewall compatible, Rule Id: {Id} ,SID: {Sid}, Msg: {Msg}.",
                                rule.Id, rule.SignatureId, rule.SignatureMessage);
                        }
                    }
                    else
                    {
                        _logger.LogWarning(
                            "Could Not match rule network section destination_port match group with rule: {Code}",
                            sourceCode);
                    }

                    // Puts the rewritten header back into the rule; the text is unchanged when no
                    // port list needed fixing.
                    sourceCode = sourceCode.Replace(ruleNetworkSection.Value, ruleNetworkSectionString);
                }
                else
                {
                    _logger.LogWarning(
                        "Could Not match rule network section  with rule: {Code}",
                        sourceCode);
                }

                // These are plain substring checks over the whole rule text: a rule using pcre: is
                // kept only if it also contains content:, tls.sni;, http.host; or dns.query;
                // somewhere.
                if (sourceCode.Contains("pcre:") &&
                    !(sourceCode.Contains("content:") || sourceCode.Contains("tls.sni;") ||
                      sourceCode.Contains("http.host;") || sourceCode.Contains("dns.query;")))
                {
                    _logger.LogDebug(
                        "Skipped IDS rule because it is not compatible with AWS Network Firewall since the pcre keyword is used without any of the following keywords [tls.sni, http.host, dns.query, content], rule Id: {Id} ,SID: {Sid}, Msg: {Msg}.",
                        rule.Id, rule.SignatureId, rule.SignatureMessage);
                    return new ServiceResponse<(long signatureId, string finalRuleString)>(false,
                        ResponseStatus.RuleSkipped,
                        $"Skipped IDS rule because it is not compatible with AWS Network Firewall since the pcre keyword is used without any of the following keywords [tls.sni, http.host, dns.query, content], rule Id: {rule.Id} ,SID: {rule.SignatureId}, Msg: {rule.SignatureMessage}.");
                }

                if (ruleNetworkSection.Success)
                {
                    // Variables are checked in the originally matched header, not in the
                    // space-stripped copy; on failure Data lists the undefined names, which are
                    // joined into the skip message.
                    var ruleVarRes =
                        await IsRuleVariablesDefinedInList(ruleNetworkSection.Value, definedAwsRuleVariables);
                    if (!ruleVarRes.Success)
                    {
                        _logger.LogDebug(
                            "Skipped IDS rule because it has the following undefined rule variables {Vars}, rule Id: {Id} ,SID: {Sid}, Msg: {Msg}.",
                            string.Join(",", ruleVarRes.Data), rule.Id, rule.SignatureId, rule.SignatureMessage);
                        return new ServiceResponse<(long signatureId, string finalRuleString)>(false,
                            ResponseStatus.RuleSkipped,
                            $"Skipped IDS rule because it has the following undefined rule variables {string.Join(",", ruleVarRes.Data)}, Rule Id: {rule.Id} ,SID: {rule.SignatureId}, Msg: {rule.SignatureMessage}.");
                    }
                }
                else
                {
                    _logger.LogWarning(
                        "Could Not match rule network section  with rule: {Code}",
                        sourceCode);
                }
            }

            #endregion

            _logger.LogTraceIfDebugBuild(
                "final Rule source code: {code}", sourceCode);

            _logger.LogTraceIfDebugBuild("Exiting GetFinalRuleString successfully");

            return new ServiceResponse<(long signatureId, string finalRuleString)>(true, ResponseStatus.Ok,
                (rule.SignatureId, sourceCode));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in GetFinalRuleString: {Msg}", ex.Message);
            _logger.LogDebug(ex.ToString());
            // Any exception, including one thrown by a transform helper, becomes a failed
            // response, which the batch caller records as that rule's warning.
            return new ServiceResponse<(long signatureId, string finalRuleString)>(false,
                ResponseStatus.BackendError,
                "Unexpected error encountered while compiling final rule string.");
        }
    }

    /// <summary>
    /// Replaces the rule's action keyword with the stored SignatureAction when the two differ,
    /// compared case-insensitively by lowercasing both.
    /// </summary>
    internal string TransformRuleAction(bool applyTransformation, string sourceCode, string? signatureAction,
        bool isAwsNetworkFirewallCompatible)
    {
        _logger.LogTraceIfDebugBuild(
            "Running TransformRuleAction with applyTransformation: {applyTransformation}, sourceCode: {code} , signatureAction: {action}, isAwsNetworkFirewallCompatible: {aws}",
            applyTransformation, sourceCode, signatureAction, isAwsNetworkFirewallCompatible);

        if (applyTransformation == false)
        {
            _logger.LogTraceIfDebugBuild(
                "Skipping IDS Rule Action Transformation since applyTransformation is set to: {applyTransformation}",
                applyTransformation);
            return sourceCode;
        }

        // A null, empty or whitespace SignatureAction means there is no override to apply.
        if (string.IsNullOrWhiteSpace(signatureAction))
        {
            _logger.LogTraceIfDebugBuild(
                "Skipping IDS Rule Action Transformation since SignatureAction is null");
            return sourceCode;
        }

        // Reads the current action through MatchPattern; only the first match's group is used in
        // the comparison.
        var ruleSections = MatchPattern(sourceCode, ActionAttributePattern, [ActionAttributePatternMatchGroupName]);
        if (ruleSections.Success)
        {
            signatureAction = signatureAction.ToLower();
            // Example: a stored action of Drop with a rule starting alert tcp gives drop != alert,
            // so the action is replaced with "drop ".
            if (ruleSections.Data.First()[ActionAttributePatternMatchGroupName].ToLower() != signatureAction)
            {
                var regex = GetOrAddCompiledRegex(ActionAttributePattern);
                if (regex.IsMatch(sourceCode))
                {
                    if (isAwsNetworkFirewallCompatible)
                    {
                        if (signatureAction == "pass" || signatureAction == "drop" || signatureAction == "alert")
                        {
                            // Every match of ActionAttributePattern is replaced by the lowercased
                            // action followed by a space.
                            sourceCode = regex.Replace(sourceCode,
                                signatureAction + ' ');
                        }
                        else
                        {
                            // For an unsupported AWS override the rule keeps its original action,
                            // which GetFinalRuleString rejects later unless it is itself pass,
                            // drop or alert.
                            _logger.LogWarning(
                                "Skipping IDS Rule Action Transformation since AWS Network Firewall dose not support the Action: {Action} , rule: {Code}",
                                signatureAction, sourceCode);
                        }
                    }
                    else
                    {
                        sourceCode = regex.Replace(sourceCode,
                            signatureAction + ' ');
                    }
                }
                else
                {
                    _logger.LogWarning("Unknown IDS Rule Action value found when trying to Transform Rule Action, rule: {Code}",
                        sourceCode);
                }
            }
            else
            {
                _logger.LogTraceIfDebugBuild(
                    "Skipping IDS Rule Action Transformation since rule action has not been overridden.");
            }
        }
        else
        {
            // MatchPattern failed through no match, a missing group or an exception, so the rule
            // is returned unchanged.
            _logger.LogWarning(
                "Unknown IDS Rule Action, allowed actions are: alert, pass, drop, reject, rejectsrc, rejectdst, rejectboth, rule: {Code}",
                sourceCode);
        }

        return sourceCode;
    }

    /// <summary>
    /// This method has no await, so it completes synchronously; a disabled transformation or a null
    /// priority returns the text unchanged.
    /// </summary>
    internal async Task<string> TransformPriorityKeywordAsync(bool applyTransformation, string sourceCode,
        long? signaturePriority)
    {
        _logger.LogTraceIfDebugBuild(
            "Running TransformPriorityKeywordAsync with applyTransformation: {applyTransformation}, sourceCode: {code} , signaturePriority: {priority}",
            applyTransformation, sourceCode,signaturePriority);

        if (applyTransformation == false)
        {
            _logger.LogTraceIfDebugBuild(
                "Skipping Priority Keyword Transformation since applyTransformation is set to: {applyTransformation}",
                applyTransformation);
            return sourceCode;
        }

        if (signaturePriority == null)
        {
            _logger.LogTraceIfDebugBuild(
                "Skipping Priority Keyword Transformation since signaturePriority is null");
            return sourceCode;
        }

        _logger.LogTraceIfDebugBuild(
            "Injecting signaturePriority to Rule string");
        // Priority 3 gives " priority: 3;" with a leading space, so it sits after the preceding
        // keyword's semicolon.
        var priorityKeyword = $" priority: {signaturePriority};";

        var regex = GetOrAddCompiledRegex(PriorityPattern);
        // An existing priority keyword matched by PriorityPattern is overwritten in place; every
        // match is replaced with the new value.
        if (regex.IsMatch(sourceCode))
        {
            return regex.Replace(sourceCode, priorityKeyword);
        }

        // Without an existing priority the keyword is appended: the text matched by
        // EndOfRulePattern becomes ";", the keyword and ")", which is "; priority: 3;)" for
        // priority 3.
        var endOfRuleRegex = GetOrAddCompiledRegex(EndOfRulePattern);
        return endOfRuleRegex.Replace(sourceCode, ";" + priorityKeyword + ")");
    }
}
