/*
 * Parses one IDS rule line into an IDSRule, a list of RuleAttribute records and a StatefulRule,
 * wrapped in a ServiceResponse. On rejection the response instead carries a ResponseStatus and a
 * message. Blank lines and lines starting with '#' are turned away first. Next, a header regex and
 * an options regex run side by side, and when only one of them matches, narrower checks name the
 * part that is missing. Each option keyword is then pulled out through MatchPattern and fills
 * IDSRule fields, a local RuleOption list or the attribute list. Any exception while parsing
 * becomes a ParseError response, so nothing escapes to the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Amazon.NetworkFirewall;
using Amazon.NetworkFirewall.Model;
using CsvHelper;
using ICSharpCode.SharpZipLib.Zip;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace BrameRix.Services.IDSRuleService
{
    public partial class IDSRuleService : IIDSRuleService
    {
        /// <summary>
        /// Returns success only when the header and options both matched and sid and a non-blank
        /// msg were found. Every other outcome returns Success false with EmptyLine, CommentedLine
        /// or ParseError and a message a user can read. The tuple's StatefulRule is created fresh
        /// and returned as constructed.
        /// </summary>
        public ServiceResponse<(IDSRule, ICollection<RuleAttribute>, StatefulRule)> ParseIDSRule(string rule, bool awsCompatible = false)
        {
            try
            {
                // Trimming comes before both checks, so a line of only spaces counts as empty and
                // "   # alert ..." still counts as commented. A null rule throws here and is
                // caught by the handler at the end of the method.
                rule = rule.Trim();
                if (string.IsNullOrWhiteSpace(rule))
                {
                    return new ServiceResponse<(IDSRule, ICollection<RuleAttribute>, StatefulRule)>(false,
                        ResponseStatus.EmptyLine, "IDS Rule is empty");
                }
                char firstChar = rule.First();
                // Only the first character after trimming is tested, so a '#' later in the line,
                // for example inside msg text, does not mark the line as commented.
                if (firstChar.ToString() == "#")
                {
                    return new ServiceResponse<(IDSRule, ICollection<RuleAttribute>, StatefulRule)>(false,
                        ResponseStatus.CommentedLine, "Line is commented out");
                }
                IDSRule idsRule = new IDSRule();
                StatefulRule statefulRule = new StatefulRule();
                string action = null;
                List<RuleOption> ruleOptions = new List<RuleOption>();
                idsRule.SignatureSourceCode = rule;
                     
                /*
                 *  Rule attribute matching
                 */
                ServiceResponse<ICollection<IDictionary<string, string>>> fullNetworkPatternMatchResult =
                    MatchPattern(rule,
                        @"^(?<action>pass|drop|reject|alert|rejectsrc|rejectdst|rejectboth)\s+(?<protocol>[a-z0-9-]+)\s+(?<source_network>(?>(?>!?\[(?>[^\[\]();""]+|\[(?<network_group_depth>)|\](?<-network_group_depth>))*(?(network_group_depth)(?!))\])(?=\s)|[^\s]+))\s+(?<source_port>[\[\]\s:!,$_0-9a-zA-Z]+|any)\s+(?<direction>->|<>|=>)\s+(?<destination_network>(?>(?>!?\[(?>[^\[\]();""]+|\[(?<network_group_depth>)|\](?<-network_group_depth>))*(?(network_group_depth)(?!))\])(?=\s)|[^\s]+))\s+(?<destination_port>[\[\]\s:!,$_0-9a-zA-Z]+|any)\s+",
                        fullNetworkPatternMatchGroupNames);
                // The options match runs even when the header fails, because the outcome of each
                // of the two matches picks which error message is returned below.
                ServiceResponse<ICollection<IDictionary<string, string>>> optionsPatternMatchResult =
                    MatchPattern(rule,
                        OptionsPattern, [OptionsPatternMatchGroupName]);
                
                // invalid rule, does not have both options and network portion
                if (fullNetworkPatternMatchResult.Success == false &&
                    optionsPatternMatchResult.Success == false)
                {
                    // Neither part was recognised, so a generic syntax message is returned rather
                    // than naming a single field.
                    const string message =
                        "Invalid or incomplete IDS Rule, please ensure that the rule syntax is correct.";
                    _logger.LogDebug(message);
                    _logger.LogDebug("Rule: {Rule}", rule);
                    return new ServiceResponse<(IDSRule, ICollection<RuleAttribute>, StatefulRule)>(false,
                        ResponseStatus.ParseError, message);
                }

                // The options matched but the full header did not. The checks below rerun
                // field-by-field patterns in rule order, so the message names the first field that
                // is missing or malformed. Reordering them would change which field gets blamed.
                if (fullNetworkPatternMatchResult.Success == false)
                {
                    // Checked first because every later field pattern follows the action.
                    var actionAttrMatchResult =
                        MatchPattern(rule,
                            ActionAttributePattern, [ActionAttributePatternMatchGroupName]);
                    if (actionAttrMatchResult.Success == false)
                    {
                        const string message =
                            "IDS Rule has invalid or missing Action, allowed action values are: alert, pass, drop, reject, rejectsrc, rejectdst, rejectboth.";
                        _logger.LogDebug(message);
                        _logger.LogDebug("Rule: {Rule}", rule);
                        return new ServiceResponse<(IDSRule, ICollection<RuleAttribute>, StatefulRule)>(false,
                            ResponseStatus.ParseError, message);
                    }

                    // Protocol is checked only once the action is known to be valid.
                    var protocolAttrMatchResult =
                        MatchPattern(rule,
                            ProtocolAttributePattern, [ProtocolAttributePatternMatchGroupName]);
                    if (protocolAttrMatchResult.Success == false)
                    {
                        const string message = "IDS Rule has invalid or missing Protocol.";
                        _logger.LogDebug(message);
                        _logger.LogDebug("Rule: {Rule}", rule);
                        return new ServiceResponse<(IDSRule, ICollection<RuleAttribute>, StatefulRule)>(false,
                            ResponseStatus.ParseError, message);
                    }

                    // Source network is checked after action and protocol have both passed.
                    var sourceNetworkAttrMatchResult =
                        MatchPattern(rule,
                            SourceNetworkAttributePattern, [SourceNetworkAttributePatternMatchGroupName]);
                    if (sourceNetworkAttrMatchResult.Success == false)
                    {
                        const string message = "IDS Rule has invalid or missing Source Network.";
                        _logger.LogDebug(message);
                        _logger.LogDebug("Rule: {Rule}", rule);
                        return new ServiceResponse<(IDSRule, ICollection<RuleAttribute>, StatefulRule)>(false,
                            ResponseStatus.ParseError, message);
                    }

                    // Source port is checked after the source network has passed.
                    var sourcePortAttrMatchResult =
                        MatchPattern(rule,
                            SourcePortAttributePattern, [SourcePortAttributePatternMatchGroupName]);
                    if (sourcePortAttrMatchResult.Success == false)
                    {
                        const string message = "IDS Rule has invalid or missing Source Port.";
                        _logger.LogDebug(message);
                        _logger.LogDebug("Rule: {Rule}", rule);
                        return new ServiceResponse<(IDSRule, ICollection<RuleAttribute>, StatefulRule)>(false,
                            ResponseStatus.ParseError, message);
                    }

                    // Only the three listed arrows are accepted as the direction, as the message
                    // tells the user.
                    var directionAttrMatchResult =
                        MatchPattern(rule,
                            DirectionAttributePattern, [DirectionAttributePatternMatchGroupName]);
                    if (directionAttrMatchResult.Success == false)
                    {
                        const string message =
                            "IDS Rule has invalid or missing Direction, allowed direction values are: ->, <>, =>.";
                        _logger.LogDebug(message);
                        _logger.LogDebug("Rule: {Rule}", rule);
                        return new ServiceResponse<(IDSRule, ICollection<RuleAttribute>, StatefulRule)>(false,
                            ResponseStatus.ParseError, message);
                    }

                    // Destination network is checked after the direction has passed.
                    var destinationNetworkAttrMatchResult =
                        MatchPattern(rule,
                            DestinationNetworkAttributePattern, [DestinationNetworkAttributePatternMatchGroupName]);
                    if (destinationNetworkAttrMatchResult.Success == false)
                    {
                        const string message = "IDS Rule has invalid or missing Destination Network.";
                        _logger.LogDebug(message);
                        _logger.LogDebug("Rule: {Rule}", rule);
                        return new ServiceResponse<(IDSRule, ICollection<RuleAttribute>, StatefulRule)>(false,
                            ResponseStatus.ParseError, message);
                    }

                    // This is the same anchored header expression as the full match, now asked
                    // only for the destination port group.
                    var destinationPortAttrMatchResult =
                        MatchPattern(rule,
                            @"^(?<action>pass|drop|reject|alert|rejectsrc|rejectdst|rejectboth)\s+(?<protocol>[a-z0-9-]+)\s+(?<source_network>(?>(?>!?\[(?>[^\[\]();""]+|\[(?<network_group_depth>)|\](?<-network_group_depth>))*(?(network_group_depth)(?!))\])(?=\s)|[^\s]+))\s+(?<source_port>[\[\]\s:!,$_0-9a-zA-Z]+|any)\s+(?<direction>->|<>|=>)\s+(?<destination_network>(?>(?>!?\[(?>[^\[\]();""]+|\[(?<network_group_depth>)|\](?<-network_group_depth>))*(?(network_group_depth)(?!))\])(?=\s)|[^\s]+))\s+(?<destination_port>[\[\]\s:!,$_0-9a-zA-Z]+|any)\s+",
                            [DestinationPortAttributePatternMatchGroupName]);
                    if (destinationPortAttrMatchResult.Success == false)
                    {
                        const string message = "IDS Rule has invalid or missing Destination Port.";
                        _logger.LogDebug(message);
                        _logger.LogDebug("Rule: {Rule}", rule);
                        return new ServiceResponse<(IDSRule, ICollection<RuleAttribute>, StatefulRule)>(false,
                            ResponseStatus.ParseError, message);
                    }
                }
                else
                {
                    // The header matched but no options section was found, so only the options are
                    // reported.
                    if (optionsPatternMatchResult.Success == false)
                    {
                        const string message =
                            "IDS Rule has invalid or missing Options section, please ensure that the rule syntax is correct.";
                        _logger.LogDebug(message);
                        _logger.LogDebug("Rule: {Rule}", rule);
                        return new
                            ServiceResponse<(IDSRule, ICollection<RuleAttribute>, StatefulRule)>(false,
                                ResponseStatus.ParseError, message);
                    }
                }

                /*
                 *  Rule OPTIONs matching
                 */
                action = fullNetworkPatternMatchResult.Data.First()[ActionAttributePatternMatchGroupName];
                // The action is read from the first header match dictionary. The local action
                // variable assigned just above holds the same value.
                idsRule.SignatureAction = fullNetworkPatternMatchResult.Data.First()[ActionAttributePatternMatchGroupName];
                // A sid is mandatory, and a rule without one is rejected rather than given a
                // default.
                ServiceResponse<ICollection<IDictionary<string, string>>> sidMatchResult =
                    MatchPattern(rule, SIDPattern, [SIDPatternMatchGroupName]);
                if (sidMatchResult.Success == false)
                {
                    _logger.LogDebug("IDS Rule Has no SID defined, rule: {Rule}", rule);
                    return new ServiceResponse<(IDSRule, ICollection<RuleAttribute>, StatefulRule)>(false,
                        ResponseStatus.ParseError, "IDS Rule Has no SID defined");
                }
                // long.Parse runs on the captured text, so a captured value of "2100498" gives
                // SignatureId 2100498. Text that does not fit in a long throws and ends in the
                // generic ParseError from the catch block.
                idsRule.SignatureId = long.Parse(sidMatchResult.Data.First()[SIDPatternMatchGroupName]);
                ruleOptions.Add(new RuleOption()
                {
                    Keyword = SIDPatternMatchGroupName,
                    Settings = new List<string>() { $"{idsRule.SignatureId}" }
                });
                // Unlike sid, a missing rev is not an error.
                ServiceResponse<ICollection<IDictionary<string, string>>> revMatchResult =
                    MatchPattern(rule, RevPattern, [RevPatternMatchGroupName]);
                if (revMatchResult.Success == false)
                {
                    // With no rev captured, the revision defaults to 1, and a matching rev option
                    // of "1" is still recorded so that the option list always holds a rev entry.
                    idsRule.SignatureRev = 1;
                    ruleOptions.Add(new RuleOption()
                    {
                        Keyword = RevPatternMatchGroupName,
                        Settings = new List<string>() { "1" }
                    });
                }
                else
                {
                    idsRule.SignatureRev = long.Parse(revMatchResult.Data.First()[RevPatternMatchGroupName]);
                    ruleOptions.Add(new RuleOption()
                    {
                        Keyword = RevPatternMatchGroupName,
                        Settings = new List<string>() { $"{idsRule.SignatureRev}" }
                    });
                }
                // msg is mandatory, and a rule without one is rejected.
                ServiceResponse<ICollection<IDictionary<string, string>>> msgMatchResult =
                    MatchPattern(rule, MsgPattern, [MsgPatternMatchGroupName]);
                if (msgMatchResult.Success == false)
                {
                    _logger.LogDebug("IDS Rule Has no Message defined, rule: {Rule}", rule);
                    return new ServiceResponse<(IDSRule, ICollection<RuleAttribute>, StatefulRule)>(false,
                        ResponseStatus.ParseError, "IDS Rule Has no Message defined");
                }
                // A msg that is present but captures only whitespace, for example msg:" ", is
                // rejected separately so the user sees a more precise reason.
                if (string.IsNullOrWhiteSpace(msgMatchResult.Data.First()[MsgPatternMatchGroupName]))
                {
                    _logger.LogDebug("IDS Rule Has empty Message defined, rule: {Rule}", rule);
                    return new ServiceResponse<(IDSRule, ICollection<RuleAttribute>, StatefulRule)>(false,
                        ResponseStatus.ParseError, "IDS Rule Has empty Message defined");
                }
                idsRule.SignatureMessage = msgMatchResult.Data.First()[MsgPatternMatchGroupName];
                ruleOptions.Add(new RuleOption()
                {
                    Keyword = MsgPatternMatchGroupName,
                    Settings = new List<string>() { idsRule.SignatureMessage ?? "" }
                });
                // classtype is optional. When it matches, the value goes both to the rule and to
                // the option list.
                ServiceResponse<ICollection<IDictionary<string, string>>> classTypeMatchResult =
                    MatchPattern(rule, ClassTypePattern, [ClassTypePatternMatchGroupName]);
                if (classTypeMatchResult.Success)
                {
                    idsRule.SignatureClasstype =
                        classTypeMatchResult.Data.First()[ClassTypePatternMatchGroupName];
                    ruleOptions.Add(new RuleOption()
                    {
                        Keyword = ClassTypePatternMatchGroupName,
                        Settings = new List<string>() { idsRule.SignatureClasstype ?? "" }
                    });
                }
                else if (rule.Contains(ClassTypePatternMatchGroupName))
                {
                    // Reached when the text contains the classtype keyword but the pattern failed.
                    // The rule still parses without a classtype, and only a debug entry is
                    // written.
                    _logger.LogDebug("classtype not found but rule has classtype text: {Rule}", rule);
                }
                // priority is optional and is parsed as a long, so oversized digits throw into the
                // catch block.
                ServiceResponse<ICollection<IDictionary<string, string>>> priorityMatchResult =
                    MatchPattern(rule, PriorityPattern, [PriorityPatternMatchGroupName]);
                if (priorityMatchResult.Success)
                {
                    idsRule.SignaturePriority =
                        long.Parse(priorityMatchResult.Data.First()[PriorityPatternMatchGroupName]);
                    ruleOptions.Add(new RuleOption()
                    {
                        Keyword = PriorityPatternMatchGroupName,
                        Settings = new List<string>() { $"{idsRule.SignaturePriority}" }
                    });
                }
                else if (rule.Contains("priority:"))
                {
                    // Reached when the text has "priority:" but no value was captured. Parsing
                    // continues without a priority.
                    _logger.LogDebug("priority not found but rule has priority text: {Rule}", rule);
                }
                // target is optional and is stored as captured, with no check against a list of
                // allowed values.
                ServiceResponse<ICollection<IDictionary<string, string>>> targetMatchResult =
                    MatchPattern(rule, TargetPattern, [TargetPatternMatchGroupName]);
                if (targetMatchResult.Success)
                {
                    idsRule.SignatureTarget =
                        targetMatchResult.Data.First()[TargetPatternMatchGroupName];
                    ruleOptions.Add(new RuleOption()
                    {
                        Keyword = TargetPatternMatchGroupName,
                        Settings = new List<string>() { idsRule.SignatureTarget ?? "" }
                    });
                }
                else if (rule.Contains("target:"))
                {
                    // Reached when the text has "target:" but the pattern failed. Only a log entry
                    // is written.
                    _logger.LogDebug("target not found but rule has target text: {Rule}", rule);
                }
                // threshold is optional. Its match is expected to yield a "type" group plus up to
                // four key/value pairs, named key1..key4 and key1_value..key4_value.
                ServiceResponse<ICollection<IDictionary<string, string>>> thresholdMatchResult =
                    MatchPattern(rule, ThresholdPattern, ThresholdPatternMatchGroupNames);
                if (thresholdMatchResult.Success)
                {
                    SignatureThreshold signatureThreshold = new SignatureThreshold();
                    List<string> suricataThreshold = new List<string>();
                    // The "type" group is read with the indexer rather than TryGetValue, so the
                    // threshold match must always contain it.
                    signatureThreshold.Type = thresholdMatchResult.Data.First()["type"];
                    suricataThreshold.Add($"type {signatureThreshold.Type}");
                    
                    List<(string? K, string? V)> thresholdKvp = [];
                    // All four key slots are scanned. A slot is kept only when both its key and
                    // its value are non-empty, and keys are lowercased while values keep their
                    // case.
                    for (int i = 1; i <= 4; i++)
                    {
                        string keyField = $"key{i}";
                        string valueField = $"key{i}_value";
                        if (thresholdMatchResult.Data.First().TryGetValue(keyField, out var k) && !string.IsNullOrEmpty(k) &&
                            thresholdMatchResult.Data.First().TryGetValue(valueField, out var v) && !string.IsNullOrEmpty(v))
                        {
                            thresholdKvp.Add((k.ToLower(), v));
                        }
                    }

                    // FirstOrDefault on a tuple list returns (null, null) when nothing matches,
                    // which is why each lookup tests K and V for null before use. If the pairs
                    // were track by_src, count 1 and seconds 60, the result would be Track
                    // "by_src", Count 1 and Seconds 60, with Multiplier left unset.
                    var track = thresholdKvp.FirstOrDefault(kv => kv.K == "track");
                    if (track.K is not null || track.V is not null)
                    {
                        signatureThreshold.Track = track.V;
                        suricataThreshold.Add($"track {signatureThreshold.Track}");
                    }

                    var count = thresholdKvp.FirstOrDefault(kv => kv.K == "count");
                    if (count.K is not null || count.V is not null)
                    {
                        // Count, seconds and multiplier go through long.Parse, so a non-numeric
                        // value such as "count x" throws and ends the whole parse with ParseError.
                        signatureThreshold.Count = long.Parse(count.V);
                    }

                    var seconds = thresholdKvp.FirstOrDefault(kv => kv.K == "seconds");
                    if (seconds.K is not null || seconds.V is not null)
                    {
                        signatureThreshold.Seconds = long.Parse(seconds.V);
                    }

                    var multiplier = thresholdKvp.FirstOrDefault(kv => kv.K == "multiplier");
                    if (multiplier.K is not null || multiplier.V is not null)
                    {
                        signatureThreshold.Multiplier = long.Parse(multiplier.V);
                    }

                    // The threshold object is attached only when the threshold pattern matched, so
                    // SignatureThreshold keeps its default otherwise.
                    idsRule.SignatureThreshold = signatureThreshold;
                }
                else if (rule.Contains("threshold:"))
                {
                    // Reached when the text has "threshold:" but the pattern failed. The rule is
                    // still returned without threshold settings.
                    _logger.LogDebug("threshold not found but rule has threshold text: {Rule}", rule);
                }
                // Every parsed rule is tagged with the single software value "Suricata".
                idsRule.Software = ["Suricata"];
                List<RuleAttribute> ruleAttributes = new List<RuleAttribute>();
                // Action and protocol become attributes only when the full header matched.
                if (fullNetworkPatternMatchResult.Success)
                {
                    ruleAttributes.Add(new RuleAttribute()
                    {
                        Name = ActionAttributePatternMatchGroupName,
                        Value = fullNetworkPatternMatchResult.Data.First()[ActionAttributePatternMatchGroupName],
                        Type = RuleAttributeType.RuleAction
                    });
                }
                if (fullNetworkPatternMatchResult.Success)
                {
                    ruleAttributes.Add(new RuleAttribute()
                    {
                        Name = ProtocolAttributePatternMatchGroupName,
                        Value = fullNetworkPatternMatchResult.Data.First()[ProtocolAttributePatternMatchGroupName],
                        Type = RuleAttributeType.RuleProtocol
                    });
                }

                // The classtype attribute mirrors the classtype option added earlier and uses the
                // same match result.
                if (classTypeMatchResult.Success)
                {
                    ruleAttributes.Add(new RuleAttribute()
                    {
                        Name = ClassTypePatternMatchGroupName,
                        Value = classTypeMatchResult.Data.First()[ClassTypePatternMatchGroupName],
                        Type = RuleAttributeType.RuleClassType
                    });
                }
                // Unlike the single-valued options, every reference match is turned into an
                // attribute, so a rule with three reference entries yields three RuleReference
                // attributes.
                ServiceResponse<ICollection<IDictionary<string, string>>> referenceMatchResult =
                    MatchPattern(rule, ReferenceAttributePattern, ReferenceAttributePatternMatchGroupNames);
                if (referenceMatchResult.Success)
                {
                    foreach (var match in referenceMatchResult.Data)
                    {
                        ruleAttributes.Add(new RuleAttribute()
                        {
                            Name = match["referencetype"],
                            Value = match["referencevalue"],
                            Type = RuleAttributeType.RuleReference
                        });
                    }
                }
                // Metadata is parsed in two stages. The first pattern captures the whole metadata
                // text, and a second pattern splits that text into key/value pairs.
                ServiceResponse<ICollection<IDictionary<string, string>>> metadataMatchResult =
                    MatchPattern(rule, MetadataAttributePattern, MetadataAttributePatternMatchGroupNames);
                if (metadataMatchResult.Success)
                {
                    // Only the first metadata capture is split. It is trimmed so that surrounding
                    // spaces do not break the key/value pattern.
                    ServiceResponse<ICollection<IDictionary<string, string>>> metadataKeyValuePairMatchResult =
                        MatchPattern(metadataMatchResult.Data.First()["metadata"].Trim(),
                            MetadataKeyValuePairPattern, MetadataKeyValuePairPatternMatchGroupNames);
                    if (metadataKeyValuePairMatchResult.Success)
                    {
                        // Each key/value pair becomes its own RuleMetadata attribute. Repeated
                        // keys are kept as separate attributes.
                        foreach (var match in metadataKeyValuePairMatchResult.Data)
                        {
                            ruleAttributes.Add(new RuleAttribute()
                            {
                                Name = match["key"],
                                Value = match["value"],
                                Type = RuleAttributeType.RuleMetadata
                            });
                        }
                    }
                }

                // Attributes whose value is longer than 255 characters are dropped without any log
                // entry, and the rest are kept. A 300-character metadata value disappears from the
                // result while the rule itself still parses successfully.
                ruleAttributes =
                    ruleAttributes.Where(a => a.Value.Length <= 255).ToList();
                // The attribute list returned here is the filtered one.
                return new ServiceResponse<(IDSRule, ICollection<RuleAttribute>, StatefulRule)>(true, ResponseStatus.Ok,
                    (idsRule, ruleAttributes, statefulRule));
            }
            catch (Exception e)
            {
                // This catches any failure above, such as a null rule, a numeric overflow or a
                // missing dictionary key, and logs the message at error level and the full
                // exception at debug level. Interpolating a null rule into the message gives empty
                // text.
                _logger.LogError(e, "Error in ParseIDSRule: {Msg}", e.Message);
                _logger.LogDebug(e.ToString());
                return new ServiceResponse<(IDSRule, ICollection<RuleAttribute>, StatefulRule)>(false,
                    ResponseStatus.ParseError, $"Unexpected error encountered while parsing IDS Rule: {rule}");
            }
        }
    }
}
