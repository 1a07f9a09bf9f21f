/*
 * Holds the regular expressions used to read intrusion-detection rule text: the rule header
 * (action, protocol, networks, ports, direction) and options such as sid, rev, msg, classtype,
 * priority, target, threshold, reference and metadata. The constructor builds each pattern
 * together with a list of its named capture groups, so callers can pull values out of a match by
 * group name. The patterns and lists are internal and readonly, and are set once per instance
 * alongside the injected database context, cache, license service, configuration, clock and
 * logger.
 */
using System.Collections.Generic;
using BrameRix.Data;
using BrameRix.Helpers;
using BrameRix.Services.Interfaces;

namespace BrameRix.Services;

using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;

public partial class IDSRuleService : IIDSRuleService
{
    private readonly BrameRixContext _dbcontext;
    private readonly IMemoryCache _cache;
    private readonly ILicenseService _licenseService;
    private readonly AppConfig _appConfig;
    private readonly IDateTimeProvider _dateTimeProvider;
    private readonly ILogger<IDSRuleService> _logger;
    /// <summary>
    /// Matches a semicolon, optional whitespace and the closing parenthesis at the very end of the
    /// text, as in "sid:1; )".
    /// </summary>
    internal readonly string EndOfRulePattern;


    /// <summary>
    /// Anchored at the start and stops after the destination network, so it accepts only the
    /// "-&gt;" direction and never reads the destination port.
    /// </summary>
    internal readonly string NetworkPattern;
    internal readonly List<string> NetworkPatternMatchGroupNames;

    internal readonly string fullNetworkPattern;


    internal readonly string SIDPattern;
    internal readonly List<string> SIDPatternMatchGroupNames;

    internal readonly string RevPattern;
    internal readonly List<string> RevPatternMatchGroupNames;

    internal readonly string MsgPattern;
    internal readonly List<string> MsgPatternMatchGroupNames;

    internal readonly string ClassTypePattern;
    internal readonly List<string> ClassTypePatternMatchGroupNames;

    internal readonly string PriorityPattern;
    internal readonly List<string> PriorityPatternMatchGroupNames;

    internal readonly string TargetPattern;
    internal readonly List<string> TargetPatternMatchGroupNames;

    internal readonly string ThresholdPattern;
    internal readonly List<string> ThresholdPatternMatchGroupNames;

    internal readonly string ActionAttributePattern;
    internal readonly List<string> ActionAttributePatternMatchGroupNames;

    internal readonly string ProtocolAttributePattern;
    internal readonly List<string> ProtocolAttributePatternMatchGroupNames;

    internal readonly string RefrenceAttributePattern;
    internal readonly List<string> RefrenceAttributePatternMatchGroupNames;

    internal readonly string MetadataAttributePattern;
    internal readonly List<string> MetadataAttributePatternMatchGroupNames;

    internal readonly string MetadataKeyValuePairPattern;
    internal readonly List<string> MetadataKeyValuePairPatternMatchGroupNames;

    public IDSRuleService(
    BrameRixContext dbcontext,
    IMemoryCache memoryCache,
    ILicenseService licenseService,
    IOptions<AppConfig> options,
    IDateTimeProvider dateTimeProvider,
    ILogger<IDSRuleService> logger
    )
    {
        EndOfRulePattern = @";\s*\)\s*$"; // match end of rule

        // only capture the beginning of rule and does not match the end of rule
        NetworkPattern =
            @"^(?<action>pass|drop|reject|alert|rejectsrc|rejectdst|rejectboth)\s+(?<protocol>[^\s]+)\s+(?<source_network>[^\s]+)\s+(?<source_port>[^\s]+)\s+->\s+(?<destination_network>[^\s]+)";

        NetworkPatternMatchGroupNames = new List<string> { "source_network", "destination_network" };

        // Unlike the header-only pattern, this also accepts "<>" and captures the destination
        // port. It needs whitespace after that port, so "alert tcp any any -> any 80 (" matches up
        // to the space before "(".
        fullNetworkPattern =
            @"^(?<action>pass|drop|reject|alert|rejectsrc|rejectdst|rejectboth)\s+(?<protocol>[^\s]+)\s+(?<source_network>[^\s]+)\s+(?<source_port>[\[\]\s:!,$_0-9a-zA-Z]+|any)\s+(?<direction>->|<>)\s+(?<destination_network>[^\s]+)\s+(?<destination_port>[\[\]\s:!,$_0-9a-zA-Z]+|any)\s+";

        // Only digits are accepted, so "sid: 2001 ;" gives sid "2001" and "sid:abc;" does not
        // match.
        SIDPattern = @"\s*sid:\s*(?<sid>\d+)\s*;";
        SIDPatternMatchGroupNames = new List<string>() { "sid" };

        //Rev could also be null or empty
        RevPattern = @"\s*rev:\s*(?<rev>\d+)\s*;";
        RevPatternMatchGroupNames = new List<string>() { "rev" };

        // The negative lookahead stops the capture only at a quote followed by a semicolon, so
        // msg:"a;b"; captures "a;b".
        MsgPattern = @"msg:\s*""(?<msg>((?!""\s*;).)*)""\s*;";
        MsgPatternMatchGroupNames = new List<string> { "msg" };

        // The greedy class keeps trailing spaces, so "classtype: trojan ;" captures "trojan " with
        // the space.
        ClassTypePattern = @"classtype:\s*(?<classtype>[^"";]+)\s*;";
        ClassTypePatternMatchGroupNames = new List<string> { "classtype" };

        //Priority could also be null or empty
        PriorityPattern = @"\s*priority:\s*(?<priority>\d+)\s*;";
        PriorityPatternMatchGroupNames = new List<string> { "priority" };

        TargetPattern = @"\s*target:\s*(?<target>src_ip|dest_ip)\s*;";
        TargetPatternMatchGroupNames = new List<string> { "target" };

        // Exactly three key/value pairs must follow the type. For example "threshold: type limit,
        // track by_src, count 1, seconds 60;" gives key1 "track" with value "by_src", key2 "count"
        // with value "1", and key3 "seconds" with value "60".
        ThresholdPattern =
            @"\s*threshold:\s*type\s*(?<type>threshold|limit|both)\s*,\s*(?<key1>[^\s,]+)\s+(?<key1_value>[^\s,]+)\s*,\s*(?<key2>[^\s,]+)\s+(?<key2_value>[^\s,]+)\s*,\s*(?<key3>[^\s,]+)\s+(?<key3_value>[^\s,;]+)\s*;";

        ThresholdPatternMatchGroupNames = new List<string>
        {
            "type", "key1", "key1_value",
            "key2", "key2_value",
            "key3", "key3_value"
        };

        ActionAttributePattern = @"^(?<action>pass|drop|reject|alert|rejectsrc|rejectdst|rejectboth)";
        ActionAttributePatternMatchGroupNames = new List<string> { "action" };

        // Requires a recognised action before the protocol and whitespace after it.
        ProtocolAttributePattern =
            @"^(?<action>pass|drop|reject|alert|rejectsrc|rejectdst|rejectboth)\s+(?<protocol>[a-z1-9]+)\s+";

        ProtocolAttributePatternMatchGroupNames = new List<string> { "protocol" };

        // The type must be one of the listed names, and the value stops at a comma, space or
        // semicolon. For example "reference:bid,1234;" gives "bid" and "1234".
        RefrenceAttributePattern =
            @"reference:\s*(?<referencetype>bugtraq|bid|cve|secunia|arachNIDS|McAfee|nessus|url|et|etpro|telus|osvdb|threatexpert|md5|exploitdb|openpacket|securitytracker|secunia|xforce|msft)\s*,\s*(?<referencevalue>[^, ;]+)\s*;";

        RefrenceAttributePatternMatchGroupNames = new List<string> { "referencetype", "referencevalue" };

        // Captures the whole run of space-separated pairs up to the semicolon. Applied to that
        // capture, the key/value pattern below splits "metadata: a b, c d;" into the pairs (a, b)
        // and (c, d).
        MetadataAttributePattern =
            @"metadata:\s*(?<metadata>([^\s,;]+\s+[^\s,;]+\s*,?\s*)+);";

        MetadataAttributePatternMatchGroupNames = new List<string> { "metadata" };

        MetadataKeyValuePairPattern = "(?<key>[^\\s,;]+)\\s+(?<value>[^\\s,;]+)";

        MetadataKeyValuePairPatternMatchGroupNames = new List<string> { "key", "value" };

        _dbcontext = dbcontext;
        _cache = memoryCache;
        _licenseService = licenseService;
        // Options are read once here, so this instance keeps the configuration value it was built
        // with.
        _appConfig = options.Value;
        _dateTimeProvider = dateTimeProvider;
        _logger = logger;
    }
}
