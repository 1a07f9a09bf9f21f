/*
 * Serves two IDS rule operations that report failure through a ServiceResponse instead of
 * throwing. One gathers rule catalog data into a single stats result: categories with rule counts,
 * distinct signature classtypes and distinct rule attributes. The other reads a rule's header and
 * labels it "src_ip" or "dest_ip" from its source and destination network fields. That labelling
 * depends on MatchPattern and on group-name constants defined elsewhere in this partial class.
 * Exceptions in either operation become a BackendError response with a generic description.
 */
using BrameRix.Dtos.IDSRuleDtos;
using BrameRix.Infrastructure.Extensions;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using Microsoft.EntityFrameworkCore;

namespace BrameRix.Services.IDSRuleService;

public partial class IDSRuleService : IIDSRuleService
{
    #region API/Controller Methods
    /// <summary>
    /// Runs three read-only queries, awaiting each in turn on the same context, and packs their
    /// lists into one result; any failure in any query yields no partial data.
    /// </summary>
    public async Task<ServiceResponse<GetIDSRulesStatsOutputDto>> GetIDSRulesStatsAsync()
    {
        try
        {
            _logger.LogDebug("Running GetIDSRulesStatsAsync.");

            // RulesCount is computed in the projection from each category's IDSRules collection,
            // so rules are counted without being loaded.
            var categories = await _dbcontext
                .Categories
                .AsNoTracking()
                .Include(cat => cat.ParentCategory)
                .Select(cat => new CategoryOutputDto
                {
                    Id = cat.Id,
                    ParentCategoryId = cat.ParentCategory.Id,
                    Name = cat.Name,
                    Description = cat.Description,
                    RulesCount = cat.IDSRules.Count
                }).ToListAsync();
            
            // Nulls are removed before Distinct, so the list holds each non-null classtype exactly
            // once.
            var classtypes = await _dbcontext
                .IDSRules
                .AsNoTracking()
                .Select(r => r.SignatureClasstype)
                .Where(c => c != null)
                .Distinct()
                .ToListAsync();
                
            // Keeps only protocol, metadata and user-added attributes and drops the created_at and
            // updated_at entries. Distinct then runs on the projected name, type, value and label,
            // so a pair shared by many rules appears once. For example, name "flow" with value
            // "established" gets label "flow:established".
            var attributes = await _dbcontext
                .RuleAttributes
                .AsNoTracking()
                .Where(a => a.Type == RuleAttributeType.RuleProtocol || a.Type == RuleAttributeType.RuleMetadata || a.Type == RuleAttributeType.UserAdded)
                .Where(a => a.Name != "created_at" && a.Name != "updated_at")
                .Select(a => new RuleAttributeOutputDto 
                { 
                    Name = a.Name,
                    Type = a.Type,
                    Value = a.Value,
                    Label = $"{a.Name}:{a.Value}"
                })
                .Distinct()
                .ToListAsync();
        
            _logger.LogDebug("Exiting GetIDSRulesStatsAsync successfully");

            return new ServiceResponse<GetIDSRulesStatsOutputDto>(
                success: true,
                statusCode: ResponseStatus.Ok,
                data: new GetIDSRulesStatsOutputDto
                {
                    Categories = categories,
                    Classtypes = classtypes,
                    Attributes = attributes
                }
            );
        }
        catch (Exception ex)
        {
            // Only the message is logged at error level; the full exception text goes to debug
            // output.
            _logger.LogError("Error in GetIDSRulesStatsAsync: {Msg}", ex.Message);
            _logger.LogDebug(ex.ToString());
            return new ServiceResponse<GetIDSRulesStatsOutputDto>(
                success: false,
                statusCode: ResponseStatus.BackendError,
                description: "Unexpected error encountered while retrieving IDS Rules stats."
            );
        }
    }
    
    /// <summary>
    /// Captures a rule header's action, protocol, networks, ports and direction, then uses the two
    /// network fields. For example, "alert tcp $HOME_NET any -&gt; $EXTERNAL_NET 80 (...)" gives
    /// "src_ip".
    /// </summary>
    public async Task<ServiceResponse<string>> GetRuleTargetKeywordValueUsingHeuristicsAsync(string ruleSourceCode)
    {
        try
        {
            // See: https://www.snort.org/faq/what-are-the-usages-and-best-practices-for-ip-header-fields-src-dst-etc
            const string pattern = "^(?<action>pass|drop|reject|alert|rejectsrc|rejectdst|rejectboth)\\s+(?<protocol>[a-z0-9-]+)\\s+(?<source_network>[^\\s]+)\\s+(?<source_port>[\\[\\]\\s:!,$_0-9a-zA-Z]+|any)\\s+(?<direction>->|<>|=>)\\s+(?<destination_network>[^\\s]+)\\s+(?<destination_port>[\\[\\]\\s:!,$_0-9a-zA-Z]+|any)\\s+";
            // On success, Data is read as a sequence of maps from group name to captured text.
            var matchResult = MatchPattern(ruleSourceCode, pattern, NetworkPatternMatchGroupNames);
            if (!matchResult.Success)
            {
                _logger.LogTraceIfDebugBuild("pattern matching failed in getRuleTargetKeywordValueUsingHeuristicsAsync, description: {desc}", matchResult.Description);
                return new ServiceResponse<string>(success: false, statusCode: matchResult.StatusCode, description: matchResult.Description);
            }

            // Only the first match is used, and both networks are read from that same match.
            string sourceNetwork = matchResult.Data.First()[SourceNetworkAttributePatternMatchGroupName];
            string destinationNetwork = matchResult.Data.First()[DestinationNetworkAttributePatternMatchGroupName];
            
            // If source network contains any of those keywords, then it should be a src_ip rule
            // else if destination network contains any of those keywords, then it should be a dest_ip rule
            if (
                sourceNetwork.Contains("$HOME_NET") || sourceNetwork.Contains("$HTTP_SERVERS") || 
                sourceNetwork.Contains("$SMTP_SERVERS") || sourceNetwork.Contains("$SQL_SERVERS") || 
                sourceNetwork.Contains("$DNS_SERVERS") || sourceNetwork.Contains("$TELNET_SERVERS") || 
                sourceNetwork.Contains("$AIM_SERVERS") || sourceNetwork.Contains("$DC_SERVERS") || 
                destinationNetwork.Contains("$EXTERNAL_NET")
            )
            {
                // This branch is tested first, so it wins when both sides qualify. For example,
                // "$HOME_NET" to "$HOME_NET" gives src_ip. Contains matches substrings, so
                // bracketed lists or "!$HOME_NET" also count.
                _logger.LogTraceIfDebugBuild("Target Keyword Heuristics results for rule: {code} is: src_ip", ruleSourceCode);
                return new ServiceResponse<string>(success: true, statusCode: ResponseStatus.Ok, data: "src_ip");
            }

            else if (
                sourceNetwork.Contains("$EXTERNAL_NET") || destinationNetwork.Contains("$HOME_NET") || 
                destinationNetwork.Contains("$HTTP_SERVERS") || destinationNetwork.Contains("$SMTP_SERVERS") || 
                destinationNetwork.Contains("$SQL_SERVERS") || destinationNetwork.Contains("$DNS_SERVERS") || 
                destinationNetwork.Contains("$TELNET_SERVERS") || destinationNetwork.Contains("$AIM_SERVERS") || 
                destinationNetwork.Contains("$DC_SERVERS")
            )
            {
                // Reached only when the src_ip test failed. For example, "$EXTERNAL_NET any ->
                // $SQL_SERVERS 1433" gives dest_ip.
                _logger.LogTraceIfDebugBuild("Target Keyword Heuristics results for rule: {code} is: dest_ip", ruleSourceCode);
                return new ServiceResponse<string>(success: true, statusCode: ResponseStatus.Ok, data: "dest_ip");
            }

            _logger.LogTraceIfDebugBuild("Could not detect Target Keyword Value using Heuristics for rule: {code}", ruleSourceCode);
            // Neither side names a known variable, as in "any any -> any any". This returns
            // NotFound, which is separate from the BackendError returned when an exception occurs.
            return new ServiceResponse<string>(success: false, statusCode: ResponseStatus.NotFound, description: "Could not determine Target Keyword Value using Heuristics");
        }
        catch (Exception ex)
        {
            // Unlike the stats method, this passes the exception object itself to the error log as
            // well as its message.
            _logger.LogError(ex, "Error in getRuleTargetKeywordValueUsingHeuristicsAsync: {Msg}", ex.Message);
            _logger.LogDebug(ex.ToString());

            return new ServiceResponse<string>(
                success: false,
                statusCode: ResponseStatus.BackendError,
                description: "Unexpected error encountered while running getRuleTargetKeywordValueUsingHeuristicsAsync."
            );
        }
    }
    #endregion
}
