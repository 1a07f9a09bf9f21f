/*
 * Turns one Suricata-style IDS rule line into three results: an IDSRule record, a list of
 * RuleAttribute entries, and an AWS Network Firewall StatefulRule that carries the action and the
 * rule options. ParseIDSRuleAsync runs a fixed sequence of MatchPattern lookups against the
 * trimmed line, each with a pattern and its group names kept elsewhere in the partial class.
 * Captured values are read by group name, from the first match or, for references and metadata,
 * from every match. Required pieces (sid, action, msg) end parsing early with a ParseError
 * response, while optional ones (rev, classtype, priority, target, threshold) are filled only when
 * found. Every outcome, including thrown exceptions, comes back as a ServiceResponse whose status
 * tells the caller whether the line was empty, a comment, unreadable or Ok.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Microsoft.Extensions.Logging;

using Amazon.NetworkFirewall.Model;
using BrameRix.Infrastructure.Extensions;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;

namespace BrameRix.Services
{
    public partial class IDSRuleService : Interfaces.IIDSRuleService
    {
        /// <summary>
        /// Bad input produces a failed response rather than an exception. Callers must check the
        /// status: EmptyLine and CommentedLine mark lines that hold no rule, ParseError marks a
        /// rule that could not be read, and only Ok carries the tuple.
        /// </summary>
        public async Task<ServiceResponse<(IDSRule, ICollection<RuleAttribute>, StatefulRule)>> ParseIDSRuleAsync(string rule)
        {
            _logger.LogTraceIfDebugBuild("Running ParseIDSRuleAsync");

            try
            {
                // Trimming first means leading spaces cannot hide a leading '#', and a
                // whitespace-only line becomes empty. A null rule throws here and ends in the
                // catch block as a ParseError.
                rule = rule.Trim();

                if (string.IsNullOrWhiteSpace(rule))
                {
                    _logger.LogTraceIfDebugBuild("IDS Rule is empty");
                    return new ServiceResponse<(IDSRule, ICollection<RuleAttribute>, StatefulRule)>(false, ResponseStatus.EmptyLine, "IDS Rule is empty");
                }

                // Only the first character after trimming is checked, so '  # alert ...' counts as
                // a comment, while 'alert ... # note' goes on to be parsed.
                if (rule.First().ToString() == "#")
                {
                    _logger.LogTraceIfDebugBuild("Line is commented out, Line: {rule}", rule);
                    return new ServiceResponse<(IDSRule, ICollection<RuleAttribute>, StatefulRule)>(false, ResponseStatus.CommentedLine, "Line is commented out");
                }

                var idsRule = new IDSRule();
                var statefulRule = new StatefulRule();

                // _actionCache holds the action text for the StatefulRule built at the end.
                // _ruleOptionCache collects options in the order they are found: sid, rev and msg,
                // then classtype, priority and target when present.
                string? _actionCache = null;

                var _ruleOptionCache = new List<RuleOption>();

                // The whole trimmed line is stored as the signature source, whatever the later
                // matches extract.
                idsRule.SignatureSourceCode = rule;

                // Each MatchPattern result exposes Success plus Data, a sequence of captures keyed
                // by the group names passed in; the sid value is read from the first capture.
                var sidMatchResult = MatchPattern(rule, SIDPattern, SIDPatternMatchGroupNames);

                if (!sidMatchResult.Success)
                {
                    _logger.LogDebug("IDS Rule Has no SID defined, rule: {Rule}", rule);
                    return new ServiceResponse<(IDSRule, ICollection<RuleAttribute>, StatefulRule)>(false, ResponseStatus.ParseError, "IDS Rule Has no SID defined");
                }
                // long.Parse throws on a non-numeric or out-of-range sid. The catch block turns
                // that into a ParseError with the generic message, not the missing-SID message.
                idsRule.SignatureId = long.Parse(sidMatchResult.Data.First()["sid"]);
                _ruleOptionCache.Add(new RuleOption
                {
                    Keyword = "sid",
                    Settings = new List<string> { $"{idsRule.SignatureId}" }
                });

                var revMatchResult = MatchPattern(rule, RevPattern, RevPatternMatchGroupNames);

                // A rule with no rev is treated as revision 1. Both branches add a rev option, so
                // the StatefulRule always carries one.
                if (!revMatchResult.Success)
                {
                    idsRule.SignatureRev = 1;
                    _ruleOptionCache.Add(new RuleOption
                    {
                        Keyword = "rev",
                        Settings = new List<string> { $"1" }
                    });
                }
                else
                {
                    idsRule.SignatureRev = long.Parse(revMatchResult.Data.First()["rev"]);
                    _ruleOptionCache.Add(new RuleOption
                    {
                        Keyword = "rev",
                        Settings = new List<string> { $"{idsRule.SignatureRev}" }
                    });
                }

                var actionMatchResult = MatchPattern(rule, ActionAttributePattern, ActionAttributePatternMatchGroupNames);

                // The action is required; without it the StatefulRule action could not be set, so
                // parsing stops here.
                if (!actionMatchResult.Success)
                {
                    _logger.LogDebug("Unknown IDS Rule Action, allowed actions are: alert, pass, drop, reject, rejectsrc, rejectdst, rejectboth, rule: {Rule}", rule);
                    return new ServiceResponse<(IDSRule, ICollection<RuleAttribute>, StatefulRule)>(false, ResponseStatus.ParseError, "Unknown IDS Rule Action, allowed actions are: alert, pass, drop, reject, rejectsrc, rejectdst, rejectboth.");
                }
                // The same captured action is stored on the IDSRule, kept in _actionCache for the
                // StatefulRule, and added again below as a RuleAttribute.
                idsRule.SignatureAction = actionMatchResult.Data.First()["action"];
                _actionCache = actionMatchResult.Data.First()["action"];

                var msgMatchResult = MatchPattern(rule, MsgPattern, MsgPatternMatchGroupNames);

                if (!msgMatchResult.Success)
                {
                    _logger.LogDebug("IDS Rule Has no Message defined, rule: {Rule}", rule);
                    return new ServiceResponse<(IDSRule, ICollection<RuleAttribute>, StatefulRule)>(false, ResponseStatus.ParseError, "IDS Rule Has no Message defined");
                }
                idsRule.SignatureMessage = msgMatchResult.Data.First()["msg"];
                // A null message is written as an empty setting instead of a null entry. The same
                // applies to classtype and target below.
                _ruleOptionCache.Add(new RuleOption
                {
                    Keyword = "msg",
                    Settings = new List<string> { $"{idsRule.SignatureMessage ?? ""}" }
                });


                var classtypeMatchResult = MatchPattern(rule, ClassTypePattern, ClassTypePatternMatchGroupNames);

                if (classtypeMatchResult.Success)
                {
                    idsRule.SignatureClasstype = classtypeMatchResult.Data.First()["classtype"];
                    _ruleOptionCache.Add(new RuleOption
                    {
                        Keyword = "classtype",
                        Settings = new List<string> { $"{idsRule.SignatureClasstype ?? ""}" }
                    });
                }
                else
                {
                    // A missing optional option is not an error. When the keyword text appears but
                    // the pattern did not match, only a debug log records it, which helps find
                    // rules that the patterns cannot read.
                    if (rule.Contains("classtype"))
                    {
                        _logger.LogDebug("classtype not found but rule has classtype text: {Rule}", rule);
                    }
                }

                var priorityMatchResult = MatchPattern(rule, PriorityPattern, PriorityPatternMatchGroupNames);

                if (priorityMatchResult.Success)
                {
                    idsRule.SignaturePriority = long.Parse(priorityMatchResult.Data.First()["priority"]);
                    _ruleOptionCache.Add(new RuleOption
                    {
                        Keyword = "priority",
                        Settings = new List<string> { $"{idsRule.SignaturePriority}" }
                    });
                }
                else
                {
                    if (rule.Contains("priority:"))
                    {
                        _logger.LogDebug("priority not found but rule has priority text: {Rule}", rule);
                    }
                }

                var targetMatchResult = MatchPattern(rule, TargetPattern, TargetPatternMatchGroupNames);

                if (targetMatchResult.Success)
                {
                    idsRule.SignatureTarget = targetMatchResult.Data.First()["target"];
                    _ruleOptionCache.Add(new RuleOption
                    {
                        Keyword = "target",
                        Settings = new List<string> { $"{idsRule.SignatureTarget ?? ""}" }
                    });
                }
                else
                {
                    if (rule.Contains("target:"))
                    {
                        _logger.LogDebug("target not found but rule has target text: {Rule}", rule);
                    }
                }

                // Threshold values go onto the IDSRule as a SignatureThreshold object with type,
                // track, count and seconds.
                var thresholdMatchResult = MatchPattern(rule, ThresholdPattern, ThresholdPatternMatchGroupNames);

                if (thresholdMatchResult.Success)
                {
                    var segments = new SignatureThreshold();
                    var thresholdRuleOptionCache = new List<string>();

                    segments.Type = thresholdMatchResult.Data.First()["type"];
                    thresholdRuleOptionCache.Add($"type {segments.Type}");

                    // Track, count and seconds may sit in any of the three key slots. Each field
                    // takes the value of the first slot whose key matches after lower-casing. For
                    // 'count 5, track by_src, seconds 60', key1 gives Count 5, key2 gives Track
                    // by_src and key3 gives Seconds 60. A field whose key is in no slot keeps its
                    // default.
                    if (thresholdMatchResult.Data.First()["key1"].ToLower() == "track")
                    {
                        segments.Track = thresholdMatchResult.Data.First()["key1_value"];
                        thresholdRuleOptionCache.Add($"track {segments.Track}");
                    }
                    else if (thresholdMatchResult.Data.First()["key2"].ToLower() == "track")
                    {
                        segments.Track = thresholdMatchResult.Data.First()["key2_value"];
                        thresholdRuleOptionCache.Add($"track {segments.Track}");
                    }
                    else if (thresholdMatchResult.Data.First()["key3"].ToLower() == "track")
                    {
                        segments.Track = thresholdMatchResult.Data.First()["key3_value"];
                        thresholdRuleOptionCache.Add($"track {segments.Track}");
                    }

                    if (thresholdMatchResult.Data.First()["key1"].ToLower() == "count")
                    {
                        // A non-numeric count or seconds value throws, and the whole rule then
                        // fails as a ParseError.
                        segments.Count = long.Parse(thresholdMatchResult.Data.First()["key1_value"]);
                    }
                    else if (thresholdMatchResult.Data.First()["key2"].ToLower() == "count")
                    {
                        segments.Count = long.Parse(thresholdMatchResult.Data.First()["key2_value"]);
                    }
                    else if (thresholdMatchResult.Data.First()["key3"].ToLower() == "count")
                    {
                        segments.Count = long.Parse(thresholdMatchResult.Data.First()["key3_value"]);
                    }

                    if (thresholdMatchResult.Data.First()["key1"].ToLower() == "seconds")
                    {
                        segments.Seconds = long.Parse(thresholdMatchResult.Data.First()["key1_value"]);
                    }
                    else if (thresholdMatchResult.Data.First()["key2"].ToLower() == "seconds")
                    {
                        segments.Seconds = long.Parse(thresholdMatchResult.Data.First()["key2_value"]);
                    }
                    else if (thresholdMatchResult.Data.First()["key3"].ToLower() == "seconds")
                    {
                        segments.Seconds = long.Parse(thresholdMatchResult.Data.First()["key3_value"]);
                    }

                    idsRule.SignatureThreshold = segments;
                }
                else
                {
                    if (rule.Contains("threshold:"))
                    {
                        _logger.LogDebug("threshold not found but rule has threshold text: {Rule}", rule);
                    }
                }

                // Every parsed rule is tagged with Suricata as its software.
                idsRule.Software = new List<string> { "Suricata" };

                // Attributes are collected apart from the rule options and returned as the second
                // tuple element. They cover action, protocol, classtype, references and metadata.
                var ruleAttributeCache = new List<RuleAttribute>();

                if (actionMatchResult.Success)
                {
                    ruleAttributeCache.Add(
                        new RuleAttribute
                        {
                            Name = "action",
                            Value = actionMatchResult.Data.First()["action"],
                            Type = RuleAttributeType.RuleAction
                        }
                    );
                }

                // Protocol is optional. A rule whose protocol does not match gets no protocol
                // attribute, and parsing continues.
                var protocolMatchResult = MatchPattern(rule, ProtocolAttributePattern, ProtocolAttributePatternMatchGroupNames);
                if (protocolMatchResult.Success)
                {
                    ruleAttributeCache.Add(
                        new RuleAttribute
                        {
                            Name = "protocol",
                            Value = protocolMatchResult.Data.First()["protocol"],
                            Type = RuleAttributeType.RuleProtocol
                        }
                    );
                }

                // This reuses the earlier classtype match, so the classtype appears both as a rule
                // option and as an attribute.
                if (classtypeMatchResult.Success)
                {
                    ruleAttributeCache.Add(
                        new RuleAttribute
                        {
                            Name = "classtype",
                            Value = classtypeMatchResult.Data.First()["classtype"],
                            Type = RuleAttributeType.RuleClassType
                        }
                    );
                }

                var refrenceMatchResult = MatchPattern(rule, RefrenceAttributePattern, RefrenceAttributePatternMatchGroupNames);
                if (refrenceMatchResult.Success)
                {
                    // Unlike the single-valued options, every reference match becomes its own
                    // attribute, named by its reference type. A rule with two references yields
                    // two RuleRefrence entries.
                    foreach (var result in refrenceMatchResult.Data)
                    {
                        ruleAttributeCache.Add(
                            new RuleAttribute
                            {
                                Name = result["referencetype"],
                                Value = result["referencevalue"],
                                Type = RuleAttributeType.RuleRefrence,
                            }
                        );
                    }
                }

                var meatdataMatchResult = MatchPattern(rule, MetadataAttributePattern, MetadataAttributePatternMatchGroupNames);
                if (meatdataMatchResult.Success)
                {
                    // The captured metadata body is trimmed and matched a second time with the
                    // key/value pattern. Each pair found becomes one RuleMetadata attribute, so a
                    // body with three pairs yields three attributes. Only the first metadata match
                    // is read.
                    var metadataArrayMatchResult = MatchPattern(meatdataMatchResult.Data.First()["metadata"].Trim(), MetadataKeyValuePairPattern, MetadataKeyValuePairPatternMatchGroupNames);
                    if (metadataArrayMatchResult.Success)
                    {
                        foreach (var metadataArrayElementResult in metadataArrayMatchResult.Data)
                        {
                            ruleAttributeCache.Add(
                            new RuleAttribute
                            {
                                Name = metadataArrayElementResult["key"],
                                Value = metadataArrayElementResult["value"],
                                Type = RuleAttributeType.RuleMetadata,
                            }
                            );
                        }
                    }
                }

                // Attributes whose value is longer than 255 characters are dropped silently
                // instead of failing the rule. A 300-character reference value is left out, and
                // the remaining attributes are kept.
                ruleAttributeCache = ruleAttributeCache.Where(a => a.Value.Length <= 255).ToList();

                // The action is upper-cased before the lookup, so 'drop' is passed to
                // StatefulAction.FindValue as 'DROP'.
                statefulRule.Action = StatefulAction.FindValue(_actionCache.ToUpper());
                // The collected options list is assigned to the StatefulRule as is, still in the
                // order it was built above.
                statefulRule.RuleOptions = _ruleOptionCache;

                _logger.LogTraceIfDebugBuild("Exiting ParseIDSRuleAsync successfully");
                // Success returns the rule, the filtered attributes and the stateful rule
                // together, in that tuple order.
                return new ServiceResponse<(IDSRule, ICollection<RuleAttribute>, StatefulRule)>(true, ResponseStatus.Ok, (idsRule, ruleAttributeCache, statefulRule));
            }
            catch (Exception ex)
            {
                // Any exception, such as a failed numeric parse, becomes a ParseError. The short
                // message is logged as an error, and the full exception text is logged only at
                // debug level. The response message echoes the rule text.
                _logger.LogError("Error in ParseIDSRuleAsync: {Msg}", ex.Message);
                _logger.LogDebug(ex.ToString());
                return new ServiceResponse<(IDSRule, ICollection<RuleAttribute>, StatefulRule)>(false, ResponseStatus.ParseError, $"Unexpected error encountered while parsing IDS Rule: {rule}");
            }
        }
    }
}
