/*
 * Turns Snort/Suricata-style IDS rule text into an IDSRule with its RuleAttribute rows and an AWS
 * Network Firewall StatefulRule, stores batches of such rules through EF Core, changes rule status
 * and builds filtered, ordered rule queries. ParseIDSRuleAsync checks the rule shape with two
 * regexes and reads the header from named groups. It then calls MatchPattern for sid and rev and
 * ParseOptions for msg, reference, classtype and metadata. AddOrUpdateIdsRuleInDbAsync takes
 * (IDSRule, attributes) pairs, the shape the parser yields, compares each with the stored row of
 * the same SignatureId by revision, and adds new entities to the shared context. The parse, match,
 * store, status and delete methods catch exceptions and return a failed ServiceResponse instead of
 * throwing.
 */
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Amazon.NetworkFirewall;
using Amazon.NetworkFirewall.Model;
using Microsoft.EntityFrameworkCore;
using BrameRix.Data;
using BrameRix.Dtos.IDSRuleDtos;
using BrameRix.Infrastructure.Extensions;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using BrameRix.Services.Interfaces;
using BrameRix.Helpers;

namespace BrameRix.Services;

/// <summary>
/// Implements IIDSRuleService. Its only instance state is the context and logger below, so calls
/// share nothing except the entities tracked by that one context.
/// </summary>
public class IDSRuleService : IIDSRuleService
{
    /// <summary>
    /// EF Core context that every database method here queries and adds to. None of these methods
    /// calls SaveChanges, so the entities added by AddOrUpdateIdsRuleInDbAsync and the history rows
    /// from SetRuleStatusAsync stay pending in the context until it is saved.
    /// </summary>
    private readonly BrameRixContext _dbcontext;
    /// <summary>
    /// Parse failures are logged together with the raw rule text, so rule contents end up in the
    /// logs at Error or Debug level.
    /// </summary>
    private readonly ILogger<IDSRuleService> _logger;

    /// <summary>
    ///     Parse Suricata or Snort rule and return IDSRule object with its attributes
    /// </summary>
    /// <param name="rule">
    ///     The Signature as string
    /// </param>
    /// <param name="awsCompatible">
    ///     if true it will only import compatible IDS Rules with AWS Network Firewall (pass actions only)
    /// </param>
    /// <returns></returns>
    public async Task<ServiceResponse<(IDSRule rule, ICollection<RuleAttribute> ruleAttributes, StatefulRule awsrule)>>
        ParseIDSRuleAsync(string rule, bool awsCompatible = false)
    {
        // Everything below, including the ArgumentNullException for a null rule, a duplicate group
        // key in ToDictionary and an overflow in Convert.ToInt64, ends in the catch at the bottom
        // and comes back as a ParseError response rather than an exception.
        try
        {
            ArgumentNullException.ThrowIfNull(rule);
            IDSRule idsRule = new();
            List<RuleAttribute> rulesAttributes = new(15);
            idsRule.SignatureSourceCode = rule;
            // Every parsed rule starts with StandBy false; nothing later in this method changes
            // it.
            idsRule.StandBy = false;
            // A coarse shape check before the detailed parse. It allows leading '#' characters, so
            // commented-out rules pass. It needs a word for the action, a word for the protocol, a
            // direction of "->" or "<>", and options in parentheses. A rule using "<-" fails here
            // even though the detailed pattern below would accept that direction.
            var idsSourceCodeRegex = GetOrAddCompiledRegex(@"^(\#)*\s*(?<actions>\w+)\s(?<protocol>\w+)\s(.+)\s(->|<>)\s.+\s\((.+)\)");
            if (!idsSourceCodeRegex.IsMatch(rule))
            {
                _logger.LogError("Invalid Snort IDS Rule format detected. Original rule is: {Rule}", rule);
                _logger.LogError("regex is: {Regex}", idsSourceCodeRegex.ToString());

                return new ServiceResponse<(IDSRule rule, ICollection<RuleAttribute> ruleAttributes, StatefulRule awsrule)>(
                    false, ResponseStatus.ParseError, "Invalid Snort IDS Rule format detected. Original rule is: " + rule);
            }

            // The detailed pattern is not anchored, so IsMatch and Matches search the whole
            // string. For a rule starting with "# alert", the match therefore starts at "alert"
            // and the '#' prefix is left out of every group.
            var actionRegexPattern = @"(?<action>alert|pass|drop|alert|reject|rejectsrc|rejectdst|rejectboth)";
            var protocolRegexPattern = @"(?<protocol>.+)";
            // Accepts an optional bracketed list of items, each optionally negated with '!'. An
            // item is an IPv4 address with an optional /prefix, a $VARIABLE or a bare word, and
            // items are separated by ',' or by two spaces, e.g. "[$HOME_NET,!$DNS_SERVERS]".
            var sourceAddressRegexPattern = @"(?<sourceAddress>\[?(?:!?((?:\d{1,3}\.){3}\d{1,3}(?:/\d{1,2})?|\$[\w_]+|[\w_]+)(?:,|\s\s)?)+\]?)";
            // The whole group is optional. Its alternatives cover plain numbers, bracketed lists,
            // ranges such as "1024:" or ":1024", negated numbers, $VARIABLE names, bare words, and
            // " any " together with its surrounding whitespace, which Trim later removes.
            var sourcePortRegexPattern =
                @"(?<sourcePort>(?:\d+|\[[\d:,\ \]]+!?|\d+(?=\s+->)|\s+any\s+|!?\d+:\d*|:\d+|!?\d+|\$[\w_]+|[\w_]+))?";
            var directionRegexPattern = @"(?<direction>->|\<\>|<-)";
            var destinationAddressRegexPattern =
                @"(?<destinationAddress>\[?(?:!?((?:\d{1,3}\.){3}\d{1,3}(?:/\d{1,2})?|\$[\w_]+|[\w_]+)(?:,|\s\s)?)+\]?)";
            // Only digits, ':', ',' and '!' are accepted, optionally in brackets. The group is
            // optional, so an empty capture leaves SignatureDestinationPort unset by the check
            // further down.
            var destinationPortRegexPattern = @"(?<destinationPort>\[?([\d:,\!]+)\]?)?";
            var optionsRegexPattern = @"(?<options>.+)";
            // Joins the header parts with mandatory whitespace and requires the options to be
            // wrapped in parentheses at the end. The greedy options group stops before the last
            // ')' that still lets the match succeed.
            var ruleRegex = GetOrAddCompiledRegex(actionRegexPattern + @"\s+" + protocolRegexPattern + @"\s+" + sourceAddressRegexPattern + @"\s+" +
                                                  sourcePortRegexPattern + @"\s+" + directionRegexPattern + @"\s+" + destinationAddressRegexPattern + @"\s+" +
                                                  destinationPortRegexPattern + @"\s+\(" + optionsRegexPattern + @"\)");
            if (!ruleRegex.IsMatch(rule))
            {
                _logger.LogError("Invalid Snort IDS Rule format detected. Original rule is: {Rule}", rule);
                _logger.LogError("regex is: {Regex}", ruleRegex.ToString());
                return new ServiceResponse<(IDSRule rule, ICollection<RuleAttribute> ruleAttributes, StatefulRule awsrule)>(false, ResponseStatus.ParseError, "ERROR: invalid ids rule format. Original rule is: " + rule);
            }

            // Flattens every group of every match into a name-to-value map, including the numbered
            // groups such as "0". If the text matched more than once, the repeated group names
            // make ToDictionary throw, which surfaces as the generic parse error from the catch.
            var fields = ruleRegex.Matches(rule).SelectMany(f => f.Groups.Cast<Group>()).ToDictionary(g => g.Name, g => g.Value);
            // Removes any ')' still left at the end of the captured options, so ParseOptions and
            // the sid/rev search only see the option list itself.
            fields["options"] = fields["options"].TrimEnd(')');
            _logger.LogDebug("MatchPattern results: {regexResult}", fields);

            // The action is mapped to RuleAttributeRuleAction through GetEnumMemberValue. A value
            // that fails IsValid stops the parse with ParseError before anything is stored on the
            // entity.
            if (fields.TryGetValue("action", out string? value) && !string.IsNullOrEmpty(value))
            {
                var parsedAction = GetEnumMemberValue<RuleAttributeRuleAction>(value);
                if (!parsedAction.IsValid())
                {
                    _logger.LogError("ERROR ParseIDSRuleAsync(): Invalid rule action '{RuleAction}'", parsedAction);
                    return new ServiceResponse<(IDSRule rule, ICollection<RuleAttribute> ruleAttributes, StatefulRule awsrule)>(false, ResponseStatus.ParseError, "ERROR: unsupported rule action");
                }

                idsRule.SignatureAction = value.Trim().ToLower();
                if (awsCompatible)
                {
                    // In AWS mode, alert and every reject variant are refused. Pass and drop are
                    // not in this list, so they continue.
                    if (parsedAction is RuleAttributeRuleAction.Alert or RuleAttributeRuleAction.Reject 
                        or RuleAttributeRuleAction.RejectBoth or RuleAttributeRuleAction.RejectDst or RuleAttributeRuleAction.RejectSource)
                    {
                        _logger.LogDebug("ERROR ParseIDSRuleAsync(): Impossible to parse the rule, AWS network firewall only supports pass rules if the awsCompatible arg is set to true");
                        return new ServiceResponse<(IDSRule rule, ICollection<RuleAttribute> ruleAttributes, StatefulRule awsrule)>(
                            false, ResponseStatus.ParseError, "ERROR: Impossible to parse the rule, AWS network firewall only supports pass rules if the awsCompatible arg is set to true");
                    }
                }
            }

            // Protocols go through the same enum mapping as actions. The entity only receives the
            // lowercased protocol after both the enum check and the AWS check below have passed.
            if (fields.TryGetValue("protocol", out value) && !string.IsNullOrEmpty(value))
            {
                var parsedProtocol = GetEnumMemberValue<RuleAttributeRuleProtocol>(value);
                if (!parsedProtocol.IsValid())
                {
                    _logger.LogError("ERROR ParseIDSRuleAsync(): Invalid rule protocol '{RuleProtocol}'", parsedProtocol);
                    return new ServiceResponse<(IDSRule rule, ICollection<RuleAttribute> ruleAttributes, StatefulRule awsrule)>(false, ResponseStatus.ParseError, "ERROR: not found rule protocol");
                }

                if (awsCompatible)
                {
                    // The AWS-mode allow list: tcp, ip, udp, tls, http, http2, dns, ftp, ssh, smb,
                    // icmp and ntp. Any other protocol the enum accepts is refused here.
                    if (parsedProtocol != RuleAttributeRuleProtocol.Tcp 
                        && parsedProtocol != RuleAttributeRuleProtocol.Ip
                        && parsedProtocol != RuleAttributeRuleProtocol.Udp
                        && parsedProtocol != RuleAttributeRuleProtocol.Tls
                        && parsedProtocol != RuleAttributeRuleProtocol.Http
                        && parsedProtocol != RuleAttributeRuleProtocol.Http2
                        && parsedProtocol != RuleAttributeRuleProtocol.Dns
                        && parsedProtocol != RuleAttributeRuleProtocol.Ftp
                        && parsedProtocol != RuleAttributeRuleProtocol.Ssh
                        && parsedProtocol != RuleAttributeRuleProtocol.Smb
                        && parsedProtocol != RuleAttributeRuleProtocol.Icmp
                        && parsedProtocol != RuleAttributeRuleProtocol.Ntp)
                    {
                        _logger.LogDebug("ERROR ParseIDSRuleAsync(): aws network firewall only supports TCP, UDP and IP rule protocols");
                        return new ServiceResponse<(IDSRule rule, ICollection<RuleAttribute> ruleAttributes, StatefulRule awsrule)>(false, ResponseStatus.ParseError, "ERROR: aws network firewall only supports TCP, UDP and IP rule protocols");
                    }
                }

                idsRule.SignatureProtocol = value.Trim().ToLower();
            }

            // The source network keeps its original case after Trim, while the destination network
            // below is lowercased.
            if (fields.TryGetValue("sourceAddress", out value) && !string.IsNullOrEmpty(value))
            {
                idsRule.SignatureSourceNetwork = value.Trim();

                if (awsCompatible)
                {
                    // In AWS mode, any value that starts with '[', ends with ']' or '!', or
                    // contains ',' is refused. For example "[$HOME_NET,$DMZ]" fails, while a
                    // single "$HOME_NET" passes.
                    if (idsRule.SignatureSourceNetwork.First() == '[' ||
                        idsRule.SignatureSourceNetwork.Last() == ']' ||
                        idsRule.SignatureSourceNetwork.Last() == '!' ||
                        idsRule.SignatureSourceNetwork.Contains(','))
                    {
                        _logger.LogDebug("ERROR ParseIDSRuleAsync(): aws network firewall do not support negation, multiple subnets or multiple ip addresses per rule");
                        return new ServiceResponse<(IDSRule rule, ICollection<RuleAttribute> ruleAttributes, StatefulRule awsrule)>(
                            false, ResponseStatus.ParseError, "ERROR: aws network firewall do not support negation, multiple subnets or multiple ip addresses per rule");
                    }
                }
            }

            if (fields.TryGetValue("sourcePort", out value) && !string.IsNullOrEmpty(value))
            {
                idsRule.SignatureSourcePort = value.Trim().ToLower();

                if (awsCompatible)
                {
                    // Same bracket, '!' and ',' checks as for addresses. In addition, a value made
                    // only of letters is refused, so "any" fails. "80" and "1024:" pass these
                    // checks, and so does "$HTTP_PORTS", because '$' and '_' are not letters.
                    if (idsRule.SignatureSourcePort!.First() == '[' ||
                        idsRule.SignatureSourcePort!.Last() == ']' ||
                        idsRule.SignatureSourcePort!.Last() == '!' ||
                        idsRule.SignatureSourcePort!.All(char.IsLetter) ||
                        idsRule.SignatureSourcePort!.Contains(','))
                    {
                        _logger.LogDebug("ERROR ParseIDSRuleAsync(): aws network firewall do not support negation, multiple ports or port ranges per rule, and it only uses integers");
                        return new ServiceResponse<(IDSRule rule, ICollection<RuleAttribute> ruleAttributes, StatefulRule awsrule)>(
                            false, ResponseStatus.ParseError,
                            "ERROR: aws network firewall do not support negation, multiple ports or port ranges per rule, and it only uses integers");
                    }
                }
            }

            // The destination network is lowercased, unlike the source network, and gets the same
            // AWS checks.
            if (fields.TryGetValue("destinationAddress", out value) && !string.IsNullOrEmpty(value))
            {
                idsRule.SignatureDestinationNetwork = value.Trim().ToLower();

                if (awsCompatible)
                {
                    if (idsRule.SignatureDestinationNetwork.First() == '[' ||
                        idsRule.SignatureDestinationNetwork.Last() == ']' ||
                        idsRule.SignatureDestinationNetwork.Last() == '!' ||
                        idsRule.SignatureDestinationNetwork.Contains(','))
                    {
                        _logger.LogDebug("ERROR ParseIDSRuleAsync(): aws network firewall do not support negation, multiple subnets or multiple ip addresses per rule");
                        return new ServiceResponse<(IDSRule rule, ICollection<RuleAttribute> ruleAttributes, StatefulRule awsrule)>(
                            false, ResponseStatus.ParseError, "ERROR: aws network firewall do not support negation, multiple subnets or multiple ip addresses per rule");
                    }
                }
            }

            // The destination port is stored without any AWS-mode check.
            if (fields.TryGetValue("destinationPort", out value) && !string.IsNullOrEmpty(value))
            {
                idsRule.SignatureDestinationPort = value.Trim().ToLower();
            }

            // Everything from here to the successful return only runs when options were captured.
            // Otherwise the code falls through to the "missing rule options" error at the end.
            if (fields.TryGetValue("options", out value) && !string.IsNullOrEmpty(value))
            {
                var matchGroupNames = new List<string>(2) { "rsid", "rev" };
                // Needs "sid" before "rev", a ',' or ';' after the sid digits, and at least one
                // character before "rev". For "msg:\"x\"; sid:1000001; rev:2", rsid is "1000001"
                // and rev is "2". If rev is written before sid, nothing matches and the rule is
                // refused.
                var sidRevMatch = MatchPattern(value, @"sid\s*:\s*(?<rsid>\d+)\s*[,;].+rev\s*:\s*(?<rev>\d+)", matchGroupNames);
                // MatchPattern fails when there is no match or when a requested group did not take
                // part in one. Either case rejects the rule here.
                if (!sidRevMatch.IsSuccess || !sidRevMatch.Result!.Any())
                {
                    _logger.LogError("Missing required SID and Rev options, invalid rule!");
                    return new ServiceResponse<(IDSRule rule, ICollection<RuleAttribute> ruleAttributes, StatefulRule awsrule)>(
                        false,
                        ResponseStatus.ParseError,
                        "Invalid rule, missing rule Sid (signature id) and Rev (rule version)");
                }

                // Each match sets SignatureId and SignatureRev and adds one sid attribute and one
                // rev attribute. If there were several matches, the last one's numbers are left on
                // the entity.
                foreach (var match in sidRevMatch.Result!)
                {
                    if (match.TryGetValue("rsid", out string sid) && !string.IsNullOrEmpty(sid))
                    {
                        // Convert.ToInt64 throws for digit strings above Int64.MaxValue; the catch
                        // turns that into the generic parse error.
                        idsRule.SignatureId = Convert.ToInt64(sid);
                        rulesAttributes.Add(new RuleAttribute
                        {
                            IDSRule = idsRule,
                            Type = RuleAttributeType.RuleSignatureID,
                            Name = "sid",
                            Value = sid
                        });
                    }
                    else
                    {
                        return new ServiceResponse<(IDSRule rule, ICollection<RuleAttribute> ruleAttributes, StatefulRule awsrule)>(
                            false,
                            ResponseStatus.ParseError,
                            "ERROR: missing signature id rule att");
                    }

                    if (!match.TryGetValue("rev", out string? rev) || string.IsNullOrEmpty(rev))
                    {
                        _logger.LogError("Missing required Rev option, invalid rule!");
                        return new ServiceResponse<(IDSRule rule, ICollection<RuleAttribute> ruleAttributes, StatefulRule awsrule)>(
                            false,
                            ResponseStatus.ParseError,
                            "Invalid rule, missing rule Rev (rule version)");
                    }

                    idsRule.SignatureRev = Convert.ToInt64(rev);
                    rulesAttributes.Add(new RuleAttribute
                    {
                        IDSRule = idsRule,
                        Type = RuleAttributeType.RuleRev,
                        Name = "rev",
                        Value = rev
                    });
                }

                // If ParseOptions fails or returns null, the switch is skipped and the rule is
                // still returned as parsed, only without msg, reference, classtype or metadata
                // data.
                var parseOptions = ParseOptions(value);
                if (parseOptions.IsSuccess && parseOptions.Result != null)
                {
                    foreach (var (name, values) in parseOptions.Result)
                    {
                        // Option names are compared in lowercase. Options other than the four
                        // handled cases are ignored here; sid and rev were already read above.
                        switch (name.ToLower())
                        {
                            case "msg":
                            {
                                // Exactly one msg value is required. Both zero and several values
                                // produce the same "missing" error.
                                if (values.Count != 1)
                                {
                                    return new ServiceResponse<(IDSRule rule, ICollection<RuleAttribute> ruleAttributes, StatefulRule awsrule)>(
                                        false,
                                        ResponseStatus.ParseError,
                                        "ERROR: rule is missing the MSG option");
                                }

                                // The entity gets the trimmed message, while the attribute keeps
                                // the untrimmed value.
                                idsRule.SignatureMessage = values[0].Trim();
                                rulesAttributes.Add(new RuleAttribute
                                {
                                    IDSRule = idsRule,
                                    Type = RuleAttributeType.RuleMessage,
                                    Name = name,
                                    Value = values[0]
                                });
                            }

                                break;
                            case "reference":
                            {
                                _logger.LogTraceIfDebugBuild("Found rule reference {Reference}", values);
                                foreach (var pair in values)
                                {
                                    // Each value is split at its first ',' into name and value,
                                    // both trimmed and lowercased. For example, "cve,1234" gives
                                    // name "cve" and value "1234". A comma at the start or end, or
                                    // no comma at all, refuses the whole rule.
                                    var separatorIndex = pair.IndexOf(',');
                                    if (separatorIndex == pair.Length - 1 || separatorIndex == 0)
                                    {
                                        return new ServiceResponse<(IDSRule rule, ICollection<RuleAttribute> ruleAttributes, StatefulRule awsrule)>(
                                            false,
                                            ResponseStatus.ParseError,
                                            "ERROR: rule reference options with wrong ',' separator char");
                                    }

                                    if (separatorIndex != -1)
                                    {
                                        var refAttr = pair[..separatorIndex].Trim().ToLower();
                                        var refVal = pair[(separatorIndex + 1)..].Trim().ToLower();
                                        rulesAttributes.Add(new RuleAttribute
                                        {
                                            IDSRule = idsRule,
                                            Type = RuleAttributeType.RuleRefrence,
                                            Name = refAttr,
                                            Value = refVal
                                        });
                                    }
                                    else
                                    {
                                        return new ServiceResponse<(IDSRule rule, ICollection<RuleAttribute> ruleAttributes, StatefulRule awsrule)>(
                                            false,
                                            ResponseStatus.ParseError,
                                            "ERROR: rule reference with wrong ',' separator char");
                                    }
                                }
                            }
                                break;
                            case "classtype":

                                // Outside AWS mode, several classtype values are accepted and the
                                // first one is used. An empty list would throw at values[0] and
                                // end in the catch.
                                if (values.Count != 1)
                                {
                                    if (awsCompatible)
                                    {
                                        _logger.LogError("AWS Firewall only allows for one rule classtype/category per rule!");
                                        return new ServiceResponse<(IDSRule rule, ICollection<RuleAttribute> ruleAttributes, StatefulRule awsrule)>(
                                            false,
                                            ResponseStatus.ParseError,
                                            "ERROR: The firewall rule has more than one classtype option, which is not compatible with AWS Firewall");
                                    }

                                    _logger.LogError("Multiple classtype options per idsrule, taking the first available");
                                }

                                // Only the lowercased classtype string is stored here. Category is
                                // not set by this method, so AddOrUpdateIdsRuleInDbAsync later
                                // falls back to category id 1 for these rules unless Category is
                                // filled in between.
                                idsRule.SignatureClasstype = values[0].Trim().ToLower();
                                rulesAttributes.Add(new RuleAttribute
                                {
                                    IDSRule = idsRule,
                                    Type = RuleAttributeType.RuleClassType,
                                    Name = name,
                                    Value = values[0]
                                });
                                break;
                            case "metadata":
                            {
                                // Only the first value starting with "product " (lowercase, with
                                // the trailing space) is used. A rule without any metadata option
                                // never enters this case and keeps Software unset.
                                string? productOption = values.FirstOrDefault(o => o.StartsWith("product "));
                                if (productOption == null)
                                {
                                    // When metadata exists but has no product entry, the rule is
                                    // tagged as "generic", both on Software and as one metadata
                                    // attribute.
                                    idsRule.Software = new[] { "generic" };
                                    rulesAttributes.Add(new RuleAttribute
                                    {
                                        IDSRule = idsRule,
                                        Type = RuleAttributeType.RuleMetadata,
                                        Name = "product",
                                        Value = "generic"
                                    });
                                }
                                else
                                {
                                    // Drops the leading "product" word and keeps the rest as
                                    // lowercased names. For example, "product Foo bar" yields
                                    // ["foo", "bar"] and one metadata attribute per name.
                                    idsRule.Software = productOption.Split(' ', StringSplitOptions.RemoveEmptyEntries).Skip(1).Select(x => x.Trim().ToLower())
                                        .ToArray();
                                    foreach (var product in idsRule.Software)
                                    {
                                        rulesAttributes.Add(new RuleAttribute
                                        {
                                            IDSRule = idsRule,
                                            Type = RuleAttributeType.RuleMetadata,
                                            Name = "product",
                                            Value = product
                                        });
                                    }
                                }
                            }
                                break;
                        }
                    }
                }

                // The entity and the returned collection share the same list, so later changes to
                // one are visible through the other.
                idsRule.RuleAttributes = rulesAttributes;

                // Builds the AWS rule from the parsed header fields. "->" maps to Forward, and
                // both "<>" and "<-" map to Any. Only sid, rev, metadata and reference attributes
                // become rule options, so msg and classtype are not carried over.
                var awsFirewallRule = new StatefulRule()
                {
                    Header = new Header()
                    {
                        Protocol = idsRule.SignatureProtocol,
                        Source = idsRule.SignatureSourceNetwork,
                        SourcePort = idsRule.SignatureSourcePort,
                        Direction = fields["direction"] == "->" ? StatefulRuleDirection.Forward : StatefulRuleDirection.Any,
                        Destination = idsRule.SignatureDestinationNetwork,
                        DestinationPort = idsRule.SignatureDestinationPort
                    },
                    RuleOptions = rulesAttributes
                        .Where(att => att.Type == RuleAttributeType.RuleSignatureID || att.Type == RuleAttributeType.RuleRev 
                                      || att.Type == RuleAttributeType.RuleMetadata || att.Type == RuleAttributeType.RuleRefrence)
                        .Select(att =>
                        {
                            // References and metadata carry their name inside the setting. For
                            // example, reference cve/1234 becomes "cve 1234", while sid and rev
                            // pass only their number.
                            var val = att.Type switch
                            {
                                RuleAttributeType.RuleRefrence => $"{att.Name} {att.Value}",
                                RuleAttributeType.RuleMetadata => $"{att.Name} {att.Value}",
                                _ => $"{att.Value}"
                            };
                            // References and metadata use a fixed keyword because their attribute
                            // Name holds the sub-key. Sid and rev reuse their Name ("sid", "rev")
                            // as the keyword.
                            var keyword = att.Type switch
                            {
                                RuleAttributeType.RuleRefrence => "reference",
                                RuleAttributeType.RuleMetadata => "metadata",
                                _ => att.Name
                            };
                            return new RuleOption() { Keyword = keyword, Settings = new List<string>() { val } };
                        })
                        .ToList()
                };
                // This method contains no await, so the Task already holds its result when it is
                // returned.
                return new ServiceResponse<(IDSRule rule, ICollection<RuleAttribute> ruleAttributes, StatefulRule awsrule)>(
                    true, ResponseStatus.Ok, (idsRule, rulesAttributes, awsFirewallRule));
            }

            // Reached only when the options group was missing or empty.
            _logger.LogError("ERROR ParseIDSRuleAsync(): missing rule options in the rule, probably the regex is not properly detecting rule options for this signature: {Rule}", rule);
            _logger.LogDebug("ERROR ParseIDSRuleAsync(): missing rule options in the rule, probably the regex is not properly detecting rule options for this signature, matched regex: {Rule}", fields);
            return new ServiceResponse<(IDSRule rule, ICollection<RuleAttribute> ruleAttributes, StatefulRule awsrule)>(
                false,
                ResponseStatus.ParseError,
                "ERROR: missing rule options");
        }
        catch (Exception e)
        {
            // Only the message is logged at Error level; the full exception goes to Debug.
            _logger.LogError("Unexpected Error in ParseSurucataOrSnortIDSRuleAsync(): {Msg}", e.Message);
            _logger.LogDebug(e, "Unexpected Error in ParseSurucataOrSnortIDSRuleAsync()");
            return new ServiceResponse<(IDSRule rule, ICollection<RuleAttribute> ruleAttributes, StatefulRule awsrule)>(
                false,
                ResponseStatus.ParseError,
                "Unexpected error encountered while parsing ids rule");
        }
    }
    
    /// <summary>
    /// Runs the pattern over the whole text and returns one dictionary per match, holding only the
    /// requested group names. The call succeeds only if there is at least one match and every
    /// requested group took part in every match. A single gap fails the whole call rather than
    /// skipping that match.
    /// </summary>
    public ServiceResponse<ICollection<IDictionary<string, string>>> MatchPattern(string text, string pattern, ICollection<string> matchGroupNames)
    {
        try
        {
            var regexPattern = GetOrAddCompiledRegex(pattern);
            var matches = regexPattern.Matches(text);
            // A pattern that finds nothing is reported as a ParseError response, not as an empty
            // success.
            if (matches.Count == 0)
            {
                _logger.LogTraceIfDebugBuild("MatchPattern(): No match found for provided regex: {pattern} in text: {text}", pattern, text);
                return new ServiceResponse<ICollection<IDictionary<string, string>>>(
                    false,
                    ResponseStatus.ParseError,
                    "No match found for provided regex: " + pattern + " in text: " + text);
            }

            ICollection<IDictionary<string, string>> results = new List<IDictionary<string, string>>(matches.Count);
            foreach (Match match in matches)
            {
                IDictionary<string, string> matchGroup = new Dictionary<string, string>(matchGroupNames.Count);
                foreach (var matchGroupName in matchGroupNames)
                {
                    // Groups.Success is false both for a group that did not take part in this
                    // match and for a name the pattern does not define, so a misspelled group name
                    // also fails the call.
                    if (match.Groups[matchGroupName].Success)
                    {
                        matchGroup[matchGroupName] = match.Groups[matchGroupName].Value;
                    }
                    else
                    {
                        _logger.LogTraceIfDebugBuild("MatchPattern(): No match found for provided regex: {pattern} in text: {text}", pattern, text);
                        return new ServiceResponse<ICollection<IDictionary<string, string>>>(
                            false,
                            ResponseStatus.ParseError,
                            "No match found for provided regex: " + pattern + " in text: " + text);
                    }
                }
                // Each dictionary holds exactly the requested names with their captured text, e.g.
                // { rsid: "1000001", rev: "2" }.
                results.Add(matchGroup);
            }

            return new ServiceResponse<ICollection<IDictionary<string, string>>>(true, ResponseStatus.Ok, results);
        }
        catch (Exception e)
        {
            _logger.LogError("Error in MatchPattern(): {Msg}", e.Message);
            _logger.LogDebug(e.ToString());
            return new ServiceResponse<ICollection<IDictionary<string, string>>>(
                false,
                ResponseStatus.ParseError,
                "Unexpected error encountered while matching regex pattern");
        }
    }

    /// <summary>
    /// For each (rule, attributes) pair, looks up a stored rule with the same SignatureId and
    /// chooses an outcome. An unknown sid is added as new. A matching rev is skipped. A higher rev
    /// is added as a new row, and the stored one is flagged IsUpdated. A lower rev is added only
    /// when importOldRuleRev is set. Every pair gets a (rule, status, message) entry; errors for
    /// one rule do not stop the batch.
    /// </summary>
    private async Task<ServiceResponse<ICollection<(IDSRule, ResponseStatus, string)>>>
        AddOrUpdateIdsRuleInDbAsync(
            ICollection<(IDSRule, ICollection<RuleAttribute>)> rulesBatch,
            string statusForNewRule,
            string statusForNewRuleRev,
            string statusForCurrentRuleRev,
            bool importOldRuleRev,
            string idsRuleSourceName,
            WhereToDeploy whereToDeploy,
            ICollection<Cluster> clusters,
            string changedBy)
    {
        try
        {
            ArgumentNullException.ThrowIfNull(rulesBatch);
            // An empty batch returns success with a null result rather than an empty list, so
            // callers must handle null.
            if (rulesBatch.Count == 0) return new ServiceResponse<ICollection<(IDSRule, ResponseStatus, string)>>(true, ResponseStatus.Ok, null!);
            var result = new List<(IDSRule, ResponseStatus, string)>(rulesBatch.Count);
            
            foreach (var (idsRule, idsRuleAttributes) in rulesBatch)
            {
                // Each branch that adds a rule links this source record to it; the IDSRule
                // placeholder is replaced before the rule is added.
                var ruleSource = new RuleSource()
                {
                    DateAddedOrUpdated = DateTime.Now,
                    IDSRule = null!,
                    Name = idsRuleSourceName
                };
                // Example: with sid 2001 stored at rev 3, an incoming rev 3 is reported as
                // existing, rev 4 is added as a new row, and rev 2 is added only when
                // importOldRuleRev is true.
                var currDrule = await _dbcontext.IDSRules.FirstOrDefaultAsync(r => r.SignatureId == idsRule.SignatureId);
                if (currDrule == null) // Add Rule First Time
                {
                    // A new rule without a Category gets the category with Id 1. If that row is
                    // absent, the rule is reported as OperationError and skipped.
                    if(idsRule.Category == null!)
                    {
                        var defaultCategory = await _dbcontext.Categories.FirstOrDefaultAsync(c => c.Id == 1);
                        if(defaultCategory == null)
                        {
                            _logger.LogWarning("AddOrUpdateIdsRuleInDbAsync(): Missing category with id '1' (default category), add the default category id to fix this error");
                            result.Add((idsRule, ResponseStatus.OperationError,
                            "ERROR: The rule classtype is missing and this default category is missing"));
                            continue;
                        }

                        idsRule.Category = defaultCategory;
                    }

                    // A new rule that already has a Category keeps it; the classtype lookup below
                    // only runs for sids that already exist.
                    idsRule.Category.IsCategoryApplied = true;
                    var ruleStatusChanged = new RuleStatusChanged()
                    {
                        Changed = DateTime.Now,
                        IDSRule = null!,
                        New = statusForNewRule,
                        Previous = null,
                        ChangedBy = changedBy
                    };
                    // AddClusterStageInRule runs once per rule, so new rules do not share one
                    // cluster collection instance returned by a single call.
                    var clustersTask = AddClusterStageInRule(clusters);
                    idsRule.Clusters = (await clustersTask)!;

                    // The history entry and source record are attached through the rule's
                    // collections, so EF Core sets their foreign keys when the rule is added.
                    idsRule.RulesStatusChanged = new[] { ruleStatusChanged };
                    idsRule.WhereToDeploy = whereToDeploy;
                    ruleSource.IDSRule = idsRule;
                    idsRule.RuleSources = new[] { ruleSource };
                    await _dbcontext.IDSRules.AddAsync(idsRule);
                    result.Add((idsRule, ResponseStatus.Ok, "OK: rule added"));
                    continue;
                }

                // For an existing sid, the incoming rule's Category is resolved before the rev
                // comparison, even when the rev turns out to be the same and nothing is added.
                Category? category;
                if(idsRule.Category == null!)
                {
                    category = await _dbcontext.Categories.FirstOrDefaultAsync(c => c.Id == 1);
                    if (category == null)
                    {
                        _logger.LogWarning("AddOrUpdateIdsRuleInDbAsync(): Missing category with id '1' (default category), add the default category id to fix this error");
                        result.Add((idsRule, ResponseStatus.OperationError,
                        "ERROR: The rule classtype is missing and this default category is missing"));
                        continue;
                    }

                    idsRule.Category = category;
                }
                else
                {
                    // Case-insensitive substring match on the stored ClassType. For example, an
                    // incoming classtype "trojan" would match a stored "trojan-activity". The
                    // first category returned by the query wins.
                    category = await _dbcontext.Categories.FirstOrDefaultAsync(c => c.ClassType.ToLower().Contains(idsRule.Category.ClassType.ToLower()));
                    // The Local lookup comes first, because a "Missing Category" created earlier
                    // in the same batch is only tracked, not yet saved. Querying the database
                    // alone would create a second one.
                    if (category == null)
                    {
                        // Category not found, set as missing
                        var missingCategory = _dbcontext.Categories.Local.FirstOrDefault(c => c.ClassType.ToLower().Contains("missing"))
                                              ?? await _dbcontext.Categories.FirstOrDefaultAsync(c => c.ClassType.ToLower().Contains("missing"));
                        // Created on the fly when neither the tracked entities nor the database
                        // have a category whose ClassType contains "missing".
                        if (missingCategory == null)
                        {
                            // Missing category not found, add it to DB on the fly
                            missingCategory = new Category()
                            {
                                ClassType = "Missing Category",
                                ShortDescription = "Rule has a classtype that is not mapped to any category.\n" +
                                                   "Change the rule classtype to one of the valid categories",
                                LongDescription = "Suricata and Snort rules has a classtype option available for rule categorization.\n" +
                                                  "This Tool requires that the rule classtype option is present to make better assessment for the rule.\n" +
                                                  "The IDS Rule CSV file must not contain classtypes that are not mapped to any Category, this serve as so.\n" +
                                                  "Please Check and correct the IDS rule file. Suricata and Snort rules has a classtype option available for rule categorization.\n" +
                                                  "This Tool requires that the rule classtype option is present to make better assessment for the rule.\n" +
                                                  "If category is not mapped, the rule will be applied to this category and require manual check and classtype changing.",
                                DefaultPriority = 1
                            };
                            await _dbcontext.Categories.AddAsync(missingCategory);
                        }

                        missingCategory.IsCategoryApplied = true;
                        idsRule.Category = missingCategory;
                    }
                    else
                    {
                        category.IsCategoryApplied = true;
                        idsRule.Category = category;
                    }
                }

                    
                    

                // CASE WHERE SIGNATURE ID IS THE SAME
                if (currDrule.SignatureRev == idsRule.SignatureRev) //OK --> this signature is already imported
                {
                    // The same sid and rev count as already imported. Nothing is added, and the
                    // existing row's Id is reported.
                    result.Add((idsRule, ResponseStatus.Ok, $"OK: rule already exists at id '{currDrule.Id}'!"));
                    continue;
                }

                // CASE WHERE SIGNATURE ID IS THE SAME
                if (currDrule.SignatureRev < idsRule.SignatureRev) //NEW UPDATE CASE --> This signature is newer version
                {
                    // The stored row is only flagged IsUpdated. The newer revision becomes a
                    // separate row, filled from the incoming rule through CopyProperties.
                    currDrule.IsUpdated = true;
                    var newRule = new IDSRule();
                    idsRule.CopyProperties(newRule);
                    var ruleStatusChanged = new RuleStatusChanged()
                    {
                        Changed = DateTime.Now,
                        IDSRule = null!,
                        New = statusForNewRuleRev,
                        Previous = currDrule.Status,
                        CurrentRuleVersion = currDrule.SignatureRev,
                        PreviousRuleVersion = idsRule.SignatureRev,
                        ChangedBy = changedBy
                    };
                    // The new revision reuses the clusters collection of the stored row instead of
                    // building a fresh one.
                    newRule.Clusters = currDrule.Clusters;
                    newRule.RulesStatusChanged = new[] { ruleStatusChanged };
                    newRule.WhereToDeploy = whereToDeploy;
                    newRule.Status = statusForNewRuleRev;
                    ruleSource.IDSRule = newRule;
                    newRule.RuleSources = new[] { ruleSource };
                    if (newRule.Category.Id != idsRule.Category.Id) newRule.Category = idsRule.Category;
                    await _dbcontext.IDSRules.AddAsync(newRule);
                    result.Add((newRule, ResponseStatus.Ok, "OK: rule rev updated!"));
                    continue;
                }

                // CASE: OLD IDS RULE
                currDrule.IsUpdated = false; // CURRENTLY IN DB IS VALID
                // From here on, the incoming rev is lower than the stored one. Without
                // importOldRuleRev, nothing is added.
                if (!importOldRuleRev)
                {
                    result.Add((idsRule, ResponseStatus.Ok, $"OK: old rule rev is found at id '{currDrule.Id}'. Nothing to update!"));
                    continue;
                }

                //OLD UPDATE CASE --> This signature is older version and it will be added as inactive.
                var oldRule = new IDSRule();
                // The older revision is stored as its own row with fresh clusters from
                // AddClusterStageInRule and a history entry with no previous status.
                idsRule.CopyProperties(oldRule);

                var ruleStatusChanged_NO_REAL_USE = new RuleStatusChanged()
                {
                    Changed = DateTime.Now,
                    IDSRule = null!,
                    New = statusForCurrentRuleRev, // Already in DB
                    Previous = (SignatureStatus?)null,
                    ChangedBy = changedBy
                };
                var oldRuleClusters = await AddClusterStageInRule(clusters);
                oldRule.Clusters = oldRuleClusters!;
                oldRule.RulesStatusChanged = new[] { ruleStatusChanged_NO_REAL_USE };
                oldRule.WhereToDeploy = whereToDeploy;
                ruleSource.IDSRule = oldRule;
                oldRule.RuleSources = new[] { ruleSource };
                if (oldRule.Category.Id != idsRule.Category.Id) oldRule.Category = idsRule.Category;
                await _dbcontext.IDSRules.AddAsync(oldRule);
                result.Add((oldRule, ResponseStatus.Ok, "OK: older rule rev was added!"));
            }

            // The overall response is a success even when some entries carry OperationError;
            // callers need to check each tuple's status.
            return new ServiceResponse<ICollection<(IDSRule, ResponseStatus, string)>>(true, ResponseStatus.Ok, result);
        }
        catch (Exception e)
        {
            // A failure here loses the per-rule results collected so far, and only a generic error
            // is returned.
            _logger.LogError(e, "ERROR in AddRuleToDataBaseAsync.");
            return new ServiceResponse<ICollection<(IDSRule, ResponseStatus, string)>>(
                false,
                ResponseStatus.OperationError,
                "ERROR: Unexpected exception occured while adding rule to Database.");
        }
    }

    /// <summary>
    ///     Set Rule Status and Create and Add RuleStatusChanged properly
    /// </summary>
    /// <param name="input">
    ///     <see cref="IDSRulesActionInputDto" />
    /// </param>
    /// <param name="newStatus">
    ///     <see cref="SignatureStatus" />
    /// </param>
    /// <returns></returns>
    public async Task<ServiceResponse<bool>> SetRuleStatusAsync(IDSRulesActionInputDto input, SignatureStatus newStatus, string changedBy)
    {
        try
        {
            // Loads the matching rules as tracked entities and appends a history entry whose
            // Previous is the status read now. This has to happen before the bulk update,
            // otherwise the freshly loaded rows would already show the new status.
            await _dbcontext.IDSRules.Where(r => input.RuleIds.Contains(r.Id))
                .ForEachAsync(r => r.RulesStatusChanged.Add(new RuleStatusChanged
                {
                    Changed = DateTime.Now,
                    IDSRule = r,
                    Previous = r.Status,
                    New = newStatus,
                    ChangedBy = changedBy
                }));
            // ExecuteUpdateAsync writes Status straight to the database without going through the
            // change tracker, while the history entries above stay pending in the context.
            var updatedRows = await _dbcontext.IDSRules.Where(r => input.RuleIds.Contains(r.Id))
                .ExecuteUpdateAsync(r => r.SetProperty(t => t.Status, newStatus));
            // Success requires the updated row count to equal the number of requested ids.
            // Duplicate ids, or ids with no row, produce an error response even though the
            // matching rows were already updated.
            if (updatedRows == input.RuleIds.Count)
            {
                return new ServiceResponse<bool>(true, ResponseStatus.Ok, true);
            }

            _logger.LogError("SetRuleStatusAsync(): Impossible to Update rule to the new status, rule not found in search");
            return new ServiceResponse<bool>(false, ResponseStatus.OperationError, "ERROR: Impossible to Update rule to the new status");
        }
        catch (Exception e)
        {
            _logger.LogError("Error in SetRuleStatusAsync(): {Msg}", e.Message);
            _logger.LogDebug(e.ToString());
            return new ServiceResponse<bool>(false, ResponseStatus.OperationError, "Unexpected error encountered while setting rule status");
        }
    }

    public async Task<ServiceResponse<bool>> DeleteRuleAsync(IDSRulesActionInputDto input, string changedBy)
    {
        try
        {
            // The deletion is done entirely by DeleteBulkRules; changedBy is not passed on.
            return await DeleteBulkRules(input);
        }
        catch (Exception e)
        {
            _logger.LogError("Error in DeleteRuleAsync(): {Msg}", e.Message);
            _logger.LogDebug(e.ToString());
            return new ServiceResponse<bool>(false, ResponseStatus.OperationError, "Unexpected error encountered while deleting rule");
        }
    }

    /// <summary>
    ///     Build a IDS Rule Search Query
    /// </summary>
    /// <param name="trackEntities">
    ///     if true enable Entity tracking, do this if the entity will be modified and saved to
    ///     Database
    /// </param>
    /// <param name="input">
    ///     <see cref="GetIDSRulesInputDto" />
    /// </param>
    /// <param name="includeCategories"></param>
    /// <param name="includeRuleAttributes"></param>
    /// <param name="includeRuleSources"></param>
    /// <param name="includeRuleClusters"></param>
    /// <returns>
    ///     IQueryable&#60IDSRule&#62
    /// </returns>
    public async Task<IQueryable<IDSRule>> BuildIDSRulesSearchQueryAsync(
        bool trackEntities,
        GetIDSRulesInputDto input,
        bool includeCategories = true,
        bool includeRuleAttributes = true,
        bool includeRuleSources = true,
        bool includeRuleClusters = true
    )
    {
        // Builds the query only; it is returned unexecuted, and this method awaits nothing. Filter
        // groups combine with AND. Within a group, categories, statuses, actions, protocols and
        // classtypes match if any value matches, while search terms, references, metadata and user
        // tags must all match.
        IQueryable<IDSRule> query = _dbcontext.IDSRules;
        // Without tracking, returned entities cannot be modified and saved through this context.
        if (!trackEntities) query = query.AsNoTracking();
        if (includeCategories) query = query.Include(r => r.Category);
        if (includeRuleAttributes) query = query.Include(r => r.RuleAttributes);
        if (includeRuleSources) query = query.Include(r => r.RuleSources);
        if (includeRuleClusters) query = query.Include(r => r.Clusters);
        // Keeps rules whose Category Id is in the filter list.
        if (input.CategoryFilter.Count > 0)
        {
            _logger.LogDebug("setting CategoryFilter to Categories with Id: {CategoriesIds}", string.Join(", ", input.CategoryFilter.Select(x => x.Id.ToString())));
            var categoriesIds = input.CategoryFilter.Select(cat => cat.Id).ToList();
            query = query.Where(r => categoriesIds.Contains(r.Category.Id));
        }

        // Keeps rules whose Status is one of the given values.
        if (input.StatusFilter.Count > 0)
        {
            _logger.LogDebug("setting StatusFilter to Status with Id: {StatusesIds}", string.Join(", ", input.StatusFilter.Select(x => x.ToString())));
            query = query.Where(r => input.StatusFilter.Contains(r.Status));
        }

        if (input.Search.Count > 0)
        {
            _logger.LogDebug("setting Search Query to : {QueryItems}", string.Join(", ", input.Search));
            var searchItemsLowerCase = input.Search.Select(q => q.Trim().ToLower()).ToList();
            // Each term adds its own Where, so all terms must appear. For example, ["  SID:",
            // "Alert"] requires both "sid:" and "alert" in the lowercased source code.
            foreach (var queryTerm in searchItemsLowerCase)
            {
                query = query.Where(r => r.SignatureSourceCode.ToLower().Contains(queryTerm));
            }
        }

        var ruleActionsTags = input.TagsFilter.Where(tg => tg.Type == RuleAttributeType.RuleAction).ToList();
        if (ruleActionsTags.Count > 0)
        {
            _logger.LogDebug("setting RuleAction TagsFilter to: {TagsFilter}", string.Join(",", ruleActionsTags));
            // The OR chains start from False, so the result is exactly the OR of the added tests.
            var predicateRuleActions = PredicateBuilder.False<IDSRule>();
            foreach (var tagFilter in ruleActionsTags)
            {
                predicateRuleActions = predicateRuleActions.Or(p => p.RuleAttributes.Any(
                    ra => ra.Type == tagFilter.Type &&
                          ra.Name == tagFilter.Name &&
                          ra.Value == tagFilter.Value));
                // Besides an attribute match, a rule also qualifies when its lowercased
                // SignatureAction equals the tag value as given; this second test is not
                // lowercased on the tag side.
                predicateRuleActions = predicateRuleActions.Or(p => p.SignatureAction.ToLower() == tagFilter.Value);
            }

            query = query.Where(predicateRuleActions);
        }

        var ruleProtocolsTags = input.TagsFilter.Where(tg => tg.Type == RuleAttributeType.RuleProtocol).ToList();
        if (ruleProtocolsTags.Count > 0)
        {
            _logger.LogDebug("setting RuleProtocol TagsFilter to: {TagsFilter}", string.Join(",", ruleProtocolsTags));
            // Protocol and classtype tags only match stored RuleAttribute rows with the same Type,
            // Name and Value.
            var predicateRuleProtocols = PredicateBuilder.False<IDSRule>();
            foreach (var tagFilter in ruleProtocolsTags)
            {
                predicateRuleProtocols = predicateRuleProtocols.Or(p => p.RuleAttributes.Any(
                    ra => ra.Type == tagFilter.Type &&
                          ra.Name == tagFilter.Name &&
                          ra.Value == tagFilter.Value));
            }

            query = query.Where(predicateRuleProtocols);
        }

        var ruleClassTypeTags = input.TagsFilter.Where(tg => tg.Type == RuleAttributeType.RuleClassType).ToList();
        if (ruleClassTypeTags.Count > 0)
        {
            _logger.LogDebug("setting RuleClassType TagsFilter to: {TagsFilter}", string.Join(",", ruleClassTypeTags));
            var predicateRuleClassType = PredicateBuilder.False<IDSRule>();
            foreach (var tagFilter in ruleClassTypeTags)
            {
                predicateRuleClassType = predicateRuleClassType.Or(p => p.RuleAttributes.Any(
                    ra => ra.Type == tagFilter.Type &&
                          ra.Name == tagFilter.Name &&
                          ra.Value == tagFilter.Value));
            }

            query = query.Where(predicateRuleClassType);
        }

        var ruleReferenceTags = input.TagsFilter.Where(tg => tg.Type == RuleAttributeType.RuleRefrence).ToList();
        if (ruleReferenceTags.Count > 0)
        {
            _logger.LogDebug("setting RuleReference TagsFilter to: {TagsFilter}", string.Join(",", ruleReferenceTags));
            // The AND chains start from True, so every reference tag must be present as an
            // attribute on the rule.
            var predicateRuleReference = PredicateBuilder.True<IDSRule>();
            foreach (var tagFilter in ruleReferenceTags)
            {
                predicateRuleReference = predicateRuleReference.And(p => p.RuleAttributes.Any(
                    ra => ra.Type == tagFilter.Type &&
                          ra.Name == tagFilter.Name &&
                          ra.Value == tagFilter.Value));
            }

            query = query.Where(predicateRuleReference);
        }

        var ruleMetadataTags = input.TagsFilter.Where(tg => tg.Type == RuleAttributeType.RuleMetadata).ToList();
        if (ruleMetadataTags.Count > 0)
        {
            _logger.LogDebug("setting RuleMetadata TagsFilter to: {TagsFilter}", string.Join(",", ruleMetadataTags));
            var predicateRuleMetadata = PredicateBuilder.True<IDSRule>();
            foreach (var tagFilter in ruleMetadataTags)
            {
                predicateRuleMetadata = predicateRuleMetadata.And(p => p.RuleAttributes.Any(
                    ra => ra.Type == tagFilter.Type &&
                          ra.Name == tagFilter.Name &&
                          ra.Value == tagFilter.Value));
            }

            query = query.Where(predicateRuleMetadata);
        }

        var ruleUserAddedTags = input.TagsFilter.Where(tg => tg.Type == RuleAttributeType.UserAdded).ToList();
        if (ruleUserAddedTags.Count > 0)
        {
            _logger.LogDebug("setting UserAdded TagsFilter to: {TagsFilter}", string.Join(",", ruleUserAddedTags));
            var predicateUserAdded = PredicateBuilder.True<IDSRule>();
            foreach (var tagFilter in ruleUserAddedTags)
            {
                predicateUserAdded = predicateUserAdded.And(p => p.RuleAttributes.Any(
                    ra => ra.Type == tagFilter.Type &&
                          ra.Name == tagFilter.Name &&
                          ra.Value == tagFilter.Value));
            }

            query = query.Where(predicateUserAdded);
        }

        // Order keys are matched in lowercase. Unknown keys fall back to Id.
        if (input.OrderBy != null)
        {
            _logger.LogDebug("setting OrderBy to : {OrderBy}", input.OrderBy);
            var orderBy = input.OrderBy.ToLower();
            if (orderBy == nameof(IDSRule.Id).ToLower())
            {
                query = query.OrderBy(r => r.Id);
            }
            else if (orderBy == "sid")
            {
                // "sid" sorts by SignatureId, with the newest revision first within each sid.
                query = query.OrderBy(r => r.SignatureId).ThenByDescending(r => r.SignatureRev);
            }
            else if (orderBy == "message")
            {
                query = query.OrderBy(r => r.SignatureMessage);
            }
            else if (orderBy == nameof(IDSRule.Category).ToLower())
            {
                query = query.OrderBy(r => r.Category.Name);
            }
            else if (orderBy == nameof(IDSRule.WhereToDeploy).ToLower())
            {
                query = query.OrderBy(r => r.WhereToDeploy);
            }
            else if (orderBy == nameof(IDSRule.Status).ToLower())
            {
                query = query.OrderBy(r => r.Status);
            }
            else if (orderBy == nameof(IDSRule.Software).ToLower())
            {
                // Sorts by the first entry of Software.
                query = query.OrderBy(r => r.Software.First());
            }
            else
            {
                query = query.OrderBy(r => r.Id);
            }

            // Descending order reverses the already ordered query instead of using a descending
            // sort, and it only applies when OrderBy was given.
            if (input.DescendingOrder)
            {
                _logger.LogDebug("setting DescendingOrder");
                query = query.Reverse();
            }
        }
        else
        {
            _logger.LogDebug("by default, order by id");
            // Without OrderBy, the result is always sorted by Id ascending, and DescendingOrder is
            // ignored.
            query = query.OrderBy(r => r.Id);
        }

        return query;
    }
}
