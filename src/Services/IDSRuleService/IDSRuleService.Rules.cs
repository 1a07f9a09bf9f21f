/*
 * Parses one Suricata-style IDS rule line into an IDSRule signature, a list of RuleAttribute
 * entries and a StatefulRule, wrapped in a ServiceResponse whose status tells the caller whether
 * the line was empty, commented out, malformed or parsed. The header (action, protocol, networks,
 * ports, direction) and the options section are matched first, and then single options such as
 * sid, rev, msg, classtype, priority, target and threshold are pulled from the whole rule text
 * through MatchPattern. Every field lookup reads a match's group dictionary by group name, so each
 * group-name constant must agree with the pattern it is used with. Any exception raised while
 * parsing becomes a ParseError response instead of escaping to the caller.
 */
using Amazon.NetworkFirewall.Model;
using BrameRix.Infrastructure.Extensions;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrameRix.Services.IDSRuleService
{
    public partial class IDSRuleService : IIDSRuleService
    {
        /// <summary>
        /// Returns a successful response only after the header or field checks pass and a numeric
        /// sid and a non-blank msg are found. Every earlier exit returns false with a
        /// ResponseStatus and a readable message, and logs the rule text at debug level so it can
        /// be traced.
        /// </summary>
        public ServiceResponse<(IDSRule, ICollection<RuleAttribute>, StatefulRule)> ParseIDSRule(string rule, bool awsCompatible = false)
        {
            // The try also covers a null rule, because Trim throws NullReferenceException and the
            // catch below turns that into ParseError. Any long.Parse of malformed or out-of-range
            // digits is handled the same way.
            try
            {
                _logger.LogTraceIfDebugBuild("Running ParseIDSRule");
                // Trimming first means leading spaces cannot hide a comment marker and a line of
                // only whitespace is reported as EmptyLine.
                rule = rule.Trim();
                if (string.IsNullOrWhiteSpace(rule))
                {
                    _logger.LogTraceIfDebugBuild("IDS Rule is empty");
                    return new ServiceResponse<(IDSRule, ICollection<RuleAttribute>, StatefulRule)>(false, ResponseStatus.EmptyLine, "IDS Rule is empty");
                }

                // Only the first non-blank character counts. "  # alert tcp ..." is reported as
                // CommentedLine after trimming, while a '#' later in the line, for example inside
                // a msg, does not make it a comment.
                if (rule.First().ToString() == "#")
                {
                    _logger.LogTraceIfDebugBuild("Line is commented out, Line: {rule}", rule);
                    return new ServiceResponse<(IDSRule, ICollection<RuleAttribute>, StatefulRule)>(false, ResponseStatus.CommentedLine, "Line is commented out");
                }

                var signature = new IDSRule();
                var statefulRule = new StatefulRule();
                string? action = null;
                var options = new List<RuleOption>();
                // The full trimmed text is kept as the signature's source, before any fields are
                // extracted.
                signature.SignatureSourceCode = rule;

                // Anchored at the start, this expects one of seven actions, a lowercase protocol
                // token, then source network, source port, direction (->, <> or =>), destination
                // network and destination port, each separated by whitespace. It also needs
                // trailing whitespace before the options. The port classes include whitespace,
                // brackets, commas, colons and '!' so that lists like [80, 443] or ranges can
                // match as one port field.
                var networkMatch = MatchPattern(rule, "^(?<action>pass|drop|reject|alert|rejectsrc|rejectdst|rejectboth)\\s+(?<protocol>[a-z0-9-]+)\\s+(?<source_network>[^\\s]+)\\s+(?<source_port>[\\[\\]\\s:!,$_0-9a-zA-Z]+|any)\\s+(?<direction>->|<>|=>)\\s+(?<destination_network>[^\\s]+)\\s+(?<destination_port>[\\[\\]\\s:!,$_0-9a-zA-Z]+|any)\\s+", fullNetworkPatternMatchGroupNames);
                // The options section is matched on its own so that a bad header and a bad options
                // section can be reported separately.
                var optionsMatch = MatchPattern(rule, OptionsPattern, [OptionsPatternMatchGroupName]);

                // When neither part matches, the input is not treated as a rule at all and one
                // generic syntax error is returned.
                if (!networkMatch.Success && !optionsMatch.Success)
                {
                    var msg = "Invalid or incomplete IDS Rule, please ensure that the rule syntax is correct.";
                    _logger.LogDebug(msg);
                    _logger.LogDebug("Rule: {Rule}", rule);
                    return new ServiceResponse<(IDSRule, ICollection<RuleAttribute>, StatefulRule)>(false, ResponseStatus.ParseError, msg);
                }

                // The options matched but the header did not, so each header field is checked with
                // its own pattern in rule order. The first field that fails decides the error
                // message, which points the user at the exact part that is wrong.
                if (!networkMatch.Success)
                {
                    var actionMatch = MatchPattern(rule, ActionAttributePattern, [ActionAttributePatternMatchGroupName]);
                    if (!actionMatch.Success)
                    {
                        var msg = "IDS Rule has invalid or missing Action, allowed action values are: alert, pass, drop, reject, rejectsrc, rejectdst, rejectboth.";
                        _logger.LogDebug(msg);
                        _logger.LogDebug("Rule: {Rule}", rule);
                        return new ServiceResponse<(IDSRule, ICollection<RuleAttribute>, StatefulRule)>(false, ResponseStatus.ParseError, msg);
                    }

                    var protocalMatch = MatchPattern(rule, ProtocolAttributePattern, [ProtocolAttributePatternMatchGroupName]);
                    if (!protocalMatch.Success)
                    {
                        var msg = "IDS Rule has invalid or missing Protocol.";
                        _logger.LogDebug(msg);
                        _logger.LogDebug("Rule: {Rule}", rule);
                        return new ServiceResponse<(IDSRule, ICollection<RuleAttribute>, StatefulRule)>(false, ResponseStatus.ParseError, msg);
                    }

                    var sourceNetworkMatch = MatchPattern(rule, SourceNetworkAttributePattern, [SourceNetworkAttributePatternMatchGroupName]);
                    if (!sourceNetworkMatch.Success)
                    {
                        var msg = "IDS Rule has invalid or missing Source Network.";
                        _logger.LogDebug(msg);
                        _logger.LogDebug("Rule: {Rule}", rule);
                        return new ServiceResponse<(IDSRule, ICollection<RuleAttribute>, StatefulRule)>(false, ResponseStatus.ParseError, msg);
                    }

                    var sourcePortMatch = MatchPattern(rule, SourcePortAttributePattern, [SourcePortAttributePatternMatchGroupName]);
                    if (!sourcePortMatch.Success)
                    {
                        var msg = "IDS Rule has invalid or missing Source Port.";
                        _logger.LogDebug(msg);
                        _logger.LogDebug("Rule: {Rule}", rule);
                        return new ServiceResponse<(IDSRule, ICollection<RuleAttribute>, StatefulRule)>(false, ResponseStatus.ParseError, msg);
                    }

                    var directionMatch = MatchPattern(rule, DirectionAttributePattern, [DirectionAttributePatternMatchGroupName]);
                    if (!directionMatch.Success)
                    {
                        var msg = "IDS Rule has invalid or missing Direction, allowed direction values are: ->, <>, =>.";
                        _logger.LogDebug(msg);
                        _logger.LogDebug("Rule: {Rule}", rule);
                        return new ServiceResponse<(IDSRule, ICollection<RuleAttribute>, StatefulRule)>(false, ResponseStatus.ParseError, msg);
                    }

                    var destinationNetworkMatch = MatchPattern(rule, DestinationNetworkAttributePattern, [DestinationNetworkAttributePatternMatchGroupName]);
                    if (!destinationNetworkMatch.Success)
                    {
                        var msg = "IDS Rule has invalid or missing Destination Network.";
                        _logger.LogDebug(msg);
                        _logger.LogDebug("Rule: {Rule}", rule);
                        return new ServiceResponse<(IDSRule, ICollection<RuleAttribute>, StatefulRule)>(false, ResponseStatus.ParseError, msg);
                    }

                    var destinationPortMatch = MatchPattern(rule, "^(?<action>pass|drop|reject|alert|rejectsrc|rejectdst|rejectboth)\\s+(?<protocol>[a-z0-9-]+)\\s+(?<source_network>[^\\s]+)\\s+(?<source_port>[\\[\\]\\s:!,$_0-9a-zA-Z]+|any)\\s+(?<direction>->|<>|=>)\\s+(?<destination_network>[^\\s]+)\\s+(?<destination_port>[\\[\\]\\s:!,$_0-9a-zA-Z]+|any)\\s+", [DestinationPortAttributePatternMatchGroupName]);
                    if (!destinationPortMatch.Success)
                    {
                        var msg = "IDS Rule has invalid or missing Destination Port.";
                        _logger.LogDebug(msg);
                        _logger.LogDebug("Rule: {Rule}", rule);
                        return new ServiceResponse<(IDSRule, ICollection<RuleAttribute>, StatefulRule)>(false, ResponseStatus.ParseError, msg);
                    }
                }
                else if (!optionsMatch.Success)
                {
                    // The header matched but no options section was found; sid and msg live there,
                    // so parsing cannot continue.
                    var msg = "IDS Rule has invalid or missing Options section, please ensure that the rule syntax is correct.";
                    _logger.LogDebug(msg);
                    _logger.LogDebug("Rule: {Rule}", rule);
                    return new ServiceResponse<(IDSRule, ICollection<RuleAttribute>, StatefulRule)>(false, ResponseStatus.ParseError, msg);
                }


                // The action is taken from the first result of the combined header match, keyed by
                // the action group name.
                signature.SignatureAction = networkMatch.Data.First()[ActionAttributePatternMatchGroupName];
                action = networkMatch.Data.First()[ActionAttributePatternMatchGroupName];

                // A sid is mandatory. Without one the rule cannot be identified, so parsing stops
                // with ParseError.
                var sidMatch = MatchPattern(rule, SIDPattern, [SIDPatternMatchGroupName]);
                if (!sidMatch.Success)
                {
                    _logger.LogDebug("IDS Rule Has no SID defined, rule: {Rule}", rule);
                    return new ServiceResponse<(IDSRule, ICollection<RuleAttribute>, StatefulRule)>(false, ResponseStatus.ParseError, "IDS Rule Has no SID defined");
                }
                // The captured sid text is parsed as a long; text that is not a valid long throws
                // and ends in the catch block.
                signature.SignatureId = long.Parse(sidMatch.Data.First()[SIDPatternMatchGroupName]);
                // The option records the parsed number rather than the raw text, so a captured
                // value of 00123 is stored as "123".
                options.Add(new RuleOption
                {
                    Keyword = SIDPatternMatchGroupName,
                    Settings = [$"{signature.SignatureId}"]
                });

                var revMatch = MatchPattern(rule, RevPattern, [RevPatternMatchGroupName]);
                // When rev is absent the signature defaults to revision 1 and a rev option is
                // still recorded, so every parsed rule carries a revision.
                if (!revMatch.Success)
                {
                    signature.SignatureRev = 1;
                    options.Add(new RuleOption
                    {
                        Keyword = RevPatternMatchGroupName,
                        Settings = [$"1"]
                    });
                }
                else
                {
                    signature.SignatureRev = long.Parse(revMatch.Data.First()[RevPatternMatchGroupName]);
                    options.Add(new RuleOption
                    {
                        Keyword = RevPatternMatchGroupName,
                        Settings = [$"{signature.SignatureRev}"]
                    });
                }

                // A msg is mandatory. A missing msg and one that is present but blank fail with
                // different messages so the user can tell them apart.
                var msgMatch = MatchPattern(rule, MsgPattern, [MsgPatternMatchGroupName]);
                if (!msgMatch.Success)
                {
                    _logger.LogDebug("IDS Rule Has no Message defined, rule: {Rule}", rule);
                    return new ServiceResponse<(IDSRule, ICollection<RuleAttribute>, StatefulRule)>(false, ResponseStatus.ParseError, "IDS Rule Has no Message defined");
                }
                if (string.IsNullOrWhiteSpace(msgMatch.Data.First()[MsgPatternMatchGroupName]))
                {
                    _logger.LogDebug("IDS Rule Has empty Message defined, rule: {Rule}", rule);
                    return new ServiceResponse<(IDSRule, ICollection<RuleAttribute>, StatefulRule)>(false, ResponseStatus.ParseError, "IDS Rule Has empty Message defined");
                }
                signature.SignatureMessage = msgMatch.Data.First()[MsgPatternMatchGroupName];
                options.Add(new RuleOption
                {
                    Keyword = MsgPatternMatchGroupName,
                    Settings = [signature.SignatureMessage ?? ""]
                });

                // classtype is optional; when it does not match, no classtype option, signature
                // field or attribute is produced.
                var classTypeMatch = MatchPattern(rule, ClassTypePattern, [ClassTypePatternMatchGroupName]);
                if (classTypeMatch.Success)
                {
                    signature.SignatureClasstype = classTypeMatch.Data.First()[ClassTypePatternMatchGroupName];
                    options.Add(new RuleOption
                    {
                        Keyword = ClassTypePatternMatchGroupName,
                        Settings = [signature.SignatureClasstype ?? ""]
                    });
                }
                else
                {
                    // The word appears in the rule but the pattern did not match, which usually
                    // means a malformed value. That case is only logged and parsing goes on
                    // without a classtype.
                    if (rule.Contains(ClassTypePatternMatchGroupName))
                    {
                        _logger.LogDebug("classtype not found but rule has classtype text: {Rule}", rule);
                    }
                }

                // priority is optional and, when present, is parsed as a long, so a non-numeric
                // value throws and ends in the catch block.
                var priorityMatch = MatchPattern(rule, PriorityPattern, [PriorityPatternMatchGroupName]);
                if (priorityMatch.Success)
                {
                    signature.SignaturePriority = long.Parse(priorityMatch.Data.First()[PriorityPatternMatchGroupName]);
                    options.Add(new RuleOption
                    {
                        Keyword = PriorityPatternMatchGroupName,
                        Settings = [$"{signature.SignaturePriority}"]
                    });
                }
                else
                {
                    // The check looks for the literal "priority:" with the colon, so the bare word
                    // elsewhere in the rule, for example in msg text, is not logged.
                    if (rule.Contains("priority:"))
                    {
                        _logger.LogDebug("priority not found but rule has priority text: {Rule}", rule);
                    }
                }

                // target is optional and stored as text, with the same log-only handling when the
                // pattern fails.
                var targetMatch = MatchPattern(rule, TargetPattern, [TargetPatternMatchGroupName]);
                if (targetMatch.Success)
                {
                    signature.SignatureTarget = targetMatch.Data.First()[TargetPatternMatchGroupName];
                    options.Add(new RuleOption
                    {
                        Keyword = TargetPatternMatchGroupName,
                        Settings = [signature.SignatureTarget ?? ""]
                    });
                }
                else
                {
                    if (rule.Contains("target:"))
                    {
                        _logger.LogDebug("target not found but rule has target text: {Rule}", rule);
                    }
                }

                // The threshold pattern captures a type plus up to three key/value pairs in any
                // order. For each of track, count and seconds, key1 is checked first, then key2,
                // then key3, and the first key that matches wins. Key names are compared in
                // lowercase. For example key1=count/5, key2=seconds/60, key3=track/by_src gives
                // Count 5, Seconds 60 and Track by_src.
                var thresholdMatch = MatchPattern(rule, ThresholdPattern, ThresholdPatternMatchGroupNames);
                if (thresholdMatch.Success)
                {
                    var thr = new SignatureThreshold();
                    var thrOpts = new List<string>();
                    thr.Type = thresholdMatch.Data.First()["type"];
                    thrOpts.Add("type " + thr.Type);
                    if (thresholdMatch.Data.First()["key1"].ToLower() == "track")
                    {
                        thr.Track = thresholdMatch.Data.First()["key1_value"];
                        thrOpts.Add("track " + thr.Track);
                    }
                    else if (thresholdMatch.Data.First()["key2"].ToLower() == "track")
                    {
                        thr.Track = thresholdMatch.Data.First()["key2_value"];
                        thrOpts.Add("track " + thr.Track);
                    }
                    else if (thresholdMatch.Data.First()["key3"].ToLower() == "track")
                    {
                        thr.Track = thresholdMatch.Data.First()["key3_value"];
                        thrOpts.Add("track " + thr.Track);
                    }

                    // count and seconds go through long.Parse, so a non-numeric value throws and
                    // the whole rule fails with ParseError. A key that matches none of the three
                    // names leaves that field at its default.
                    if (thresholdMatch.Data.First()["key1"].ToLower() == "count")
                    {
                        thr.Count = long.Parse(thresholdMatch.Data.First()["key1_value"]);
                    }
                    else if (thresholdMatch.Data.First()["key2"].ToLower() == "count")
                    {
                        thr.Count = long.Parse(thresholdMatch.Data.First()["key2_value"]);
                    }
                    else if (thresholdMatch.Data.First()["key3"].ToLower() == "count")
                    {
                        thr.Count = long.Parse(thresholdMatch.Data.First()["key3_value"]);
                    }

                    if (thresholdMatch.Data.First()["key1"].ToLower() == "seconds")
                    {
                        thr.Seconds = long.Parse(thresholdMatch.Data.First()["key1_value"]);
                    }
                    else if (thresholdMatch.Data.First()["key2"].ToLower() == "seconds")
                    {
                        thr.Seconds = long.Parse(thresholdMatch.Data.First()["key2_value"]);
                    }
                    else if (thresholdMatch.Data.First()["key3"].ToLower() == "seconds")
                    {
                        thr.Seconds = long.Parse(thresholdMatch.Data.First()["key3_value"]);
                    }

                    // The threshold is attached only when the threshold pattern matched; otherwise
                    // the signature keeps no threshold.
                    signature.SignatureThreshold = thr;
                }
                else
                {
                    if (rule.Contains("threshold:"))
                    {
                        _logger.LogDebug("threshold not found but rule has threshold text: {Rule}", rule);
                    }
                }

                // Every parsed rule is tagged as Suricata, whatever its content.
                signature.Software = ["Suricata"];

                var attributes = new List<RuleAttribute>();
                // Action and protocol attributes come only from the combined header match, so they
                // are added only when that match succeeded.
                if (networkMatch.Success)
                {
                    attributes.Add(new RuleAttribute
                    {
                        Name = ActionAttributePatternMatchGroupName,
                        Value = networkMatch.Data.First()[ActionAttributePatternMatchGroupName],
                        Type = RuleAttributeType.RuleAction
                    });
                }
                if (networkMatch.Success)
                {
                    attributes.Add(new RuleAttribute
                    {
                        Name = ProtocolAttributePatternMatchGroupName,
                        Value = networkMatch.Data.First()[ProtocolAttributePatternMatchGroupName],
                        Type = RuleAttributeType.RuleProtocol
                    });
                }
                // The classtype attribute reuses the earlier match rather than matching again.
                if (classTypeMatch.Success)
                {
                    attributes.Add(new RuleAttribute
                    {
                        Name = ClassTypePatternMatchGroupName,
                        Value = classTypeMatch.Data.First()[ClassTypePatternMatchGroupName],
                        Type = RuleAttributeType.RuleClassType
                    });
                }

                // References can repeat, so every match is used, not just the first. Each one
                // becomes an attribute named after its reference type, for example two reference
                // options yield two RuleRefrence attributes.
                var refrences = MatchPattern(rule, RefrenceAttributePattern, RefrenceAttributePatternMatchGroupNames);
                if (refrences.Success)
                {
                    foreach (var reference in refrences.Data!)
                    {
                        attributes.Add(new RuleAttribute
                        {
                            Name = reference["referencetype"],
                            Value = reference["referencevalue"],
                            Type = RuleAttributeType.RuleRefrence
                        });
                    }
                }

                var metadata = MatchPattern(rule, MetadataAttributePattern, MetadataAttributePatternMatchGroupNames);
                if (metadata.Success)
                {
                    // The body of the first metadata option is trimmed and then split by a second
                    // pattern into key/value pairs. Each pair becomes its own RuleMetadata
                    // attribute, so a body with three pairs yields three attributes.
                    var metadatakvps = MatchPattern(metadata.Data.First()["metadata"].Trim(), MetadataKeyValuePairPattern, MetadataKeyValuePairPatternMatchGroupNames);
                    if (metadatakvps.Success)
                    {
                        foreach (var kvp in metadatakvps.Data)
                        {
                            attributes.Add(new RuleAttribute
                            {
                                Name = kvp["key"],
                                Value = kvp["value"],
                                Type = RuleAttributeType.RuleMetadata
                            });
                        }
                    }
                }

                // drop attributes whose value is longer than 255 chars
                attributes = attributes.Where(a => a.Value.Length <= 255).ToList();

                _logger.LogTraceIfDebugBuild("Exiting ParseIDSRule successfully");
                // The success response carries the signature, the filtered attribute list and the
                // StatefulRule created earlier.
                return new ServiceResponse<(IDSRule, ICollection<RuleAttribute>, StatefulRule)>(true, ResponseStatus.Ok, (signature, attributes, statefulRule));
            }
            catch (Exception ex)
            {
                // The full exception is logged at error level with its message and again at debug
                // level. The response then echoes the rule text so the caller can see which line
                // failed.
                _logger.LogError(ex, "Error in ParseIDSRule: {Msg}", ex.Message);
                _logger.LogDebug(ex.ToString());
                return new ServiceResponse<(IDSRule, ICollection<RuleAttribute>, StatefulRule)>(false, ResponseStatus.ParseError, "Unexpected error encountered while parsing IDS Rule: " + rule);
            }
        }
    }
}
