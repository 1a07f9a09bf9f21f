/*
 * Holds the state shared by every part of the IDS rule service: the injected database context,
 * clock and logger, a static regex cache, the named capture groups for the seven fields of a rule
 * header, and the list of allowed rule actions.
 */
using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using Amazon.NetworkFirewall;
using Amazon.NetworkFirewall.Model;
using Amazon.Runtime;
using BrameRix.Data;
using BrameRix.Dtos.IDSRuleDtos;
using BrameRix.Infrastructure.Extensions.DtoMapping;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using BrameRix.Services.Interfaces;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using StatefulRule = Amazon.NetworkFirewall.Model.StatefulRule;

namespace BrameRix.Services.IDSRuleService;

public partial class IDSRuleService : IIDSRuleService
{
    private readonly BrameRixContext _dbcontext;
    private readonly IDateTimeProvider _dateTimeProvider;
    private readonly ILogger<IDSRuleService> _logger;

    /// <summary>
    /// Static, so one cache is shared by all service instances and threads; ConcurrentDictionary
    /// lets them add compiled patterns at the same time without locking.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Regex> _regexCache = new();

    /// <summary>
    /// Each constant is used as a regex group name, so a pattern must name its groups with exactly
    /// these strings for a match to be read back by name.
    /// </summary>
    internal const string ActionAttributePatternMatchGroupName = "action";
    internal const string ProtocolAttributePatternMatchGroupName = "protocol";
    internal const string SourceNetworkAttributePatternMatchGroupName = "source_network";
    internal const string SourcePortAttributePatternMatchGroupName = "source_port";
    internal const string DirectionAttributePatternMatchGroupName = "direction";
    internal const string DestinationNetworkAttributePatternMatchGroupName = "destination_network";
    internal const string DestinationPortAttributePatternMatchGroupName = "destination_port";
    /// <summary>
    /// Lists all seven header group names in header order, from action to destination port.
    /// </summary>
    internal static readonly List<string> fullNetworkPatternMatchGroupNames = [
        ActionAttributePatternMatchGroupName, ProtocolAttributePatternMatchGroupName, SourceNetworkAttributePatternMatchGroupName,
        SourcePortAttributePatternMatchGroupName, DirectionAttributePatternMatchGroupName, DestinationNetworkAttributePatternMatchGroupName, DestinationPortAttributePatternMatchGroupName
    ];

    /// <summary>
    /// The permitted action keywords; "ResetToDefault" appears here next to the rule actions.
    /// </summary>
    private static readonly List<string> AcceptedRuleActions = new List<string>
        { "ResetToDefault","alert", "drop", "pass", "reject", "rejectsrc", "rejectdst", "rejectboth" };
}
