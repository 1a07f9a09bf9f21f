/*
 * Serves two read-only lookups for IDS rules, each wrapped in a ServiceResponse that carries a
 * success flag, a status code and either data or a message. The stats method runs three separate
 * no-tracking queries and returns them together: categories with rule counts, distinct classtypes
 * and selectable attributes. The heuristic method parses a rule header with a regular expression.
 * It then checks well-known network variables on each side to choose src_ip or dest_ip. Both
 * methods catch every exception, log it and return BackendError instead of throwing.
 */
using System.Text.Encodings.Web;
using CsvHelper;
using BrameRix.Dtos.IDSRuleDtos;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Serilog.Context;

namespace BrameRix.Services.IDSRuleService;

public partial class IDSRuleService : IIDSRuleService {
    #region Get all rules stats

    /// <summary>
    /// The three queries run one after another on the same context, and any failure discards all of
    /// them, so callers never get partial stats.
    /// </summary>
    public async Task<ServiceResponse<GetIDSRulesStatsOutputDto>> GetIDSRulesStatsAsync() {
        _logger.LogDebug("Running {MethodName}.", nameof(GetIDSRulesStatsAsync));

        try {
            // RulesCount comes from the IDSRules navigation inside the projection, so rule rows
            // are not loaded. A category with no rules gets 0.
            var categories = await _dbcontext.Categories.AsNoTracking()
                .Include(cat => cat.ParentCategory)
                .Select(cat => new CategoryOutputDto {
                    Id = cat.Id,
                    ParentCategoryId = cat.ParentCategory.Id,
                    Name = cat.Name,
                    Description = cat.Description,
                    RulesCount = cat.IDSRules.Count
                })
                .ToListAsync();

            // Nulls are removed before Distinct, so each non-null classtype appears once, in no
            // guaranteed order.
            var classtypes = await _dbcontext.IDSRules.AsNoTracking()
                .Select(r => r.SignatureClasstype)
                .Where(c => c != null)
                .Distinct()
                .ToListAsync();

            // Only protocol, metadata and user-added attributes are offered, minus the created_at
            // and updated_at names. Distinct compares the projected values, so rows with the same
            // name, type and value collapse. For example, Name flow and Value established give
            // Label flow:established.
            var attributes = await _dbcontext.RuleAttributes.AsNoTracking()
                .Where(a => a.Type == RuleAttributeType.RuleProtocol
                            || a.Type == RuleAttributeType.RuleMetadata
                            || a.Type == RuleAttributeType.UserAdded)
                .Where(a => a.Name != "created_at" && a.Name != "updated_at")
                .Select(a => new RuleAttributeOutputDto {
                    Name = a.Name,
                    Type = a.Type,
                    Value = a.Value,
                    Label = string.Format("{0}:{1}", a.Name, a.Value)
                })
                .Distinct()
                .ToListAsync();

            _logger.LogDebug("Exiting {MethodName} successfully", nameof(GetIDSRulesStatsAsync));
            return
                new ServiceResponse<GetIDSRulesStatsOutputDto>(success: true, statusCode: ResponseStatus.Ok,
                    data: new GetIDSRulesStatsOutputDto {
                        Categories = categories,
                        Classtypes = classtypes,
                        Attributes = attributes
                    });
        }
        catch (Exception ex) {
            // The error log gets the message and the debug log gets the full exception, while the
            // caller only sees a fixed message.
            _logger.LogError(ex, "Error in {MethodName}: {Msg}", nameof(GetIDSRulesStatsAsync), ex.Message);
            _logger.LogDebug(ex.ToString());
            return
                new ServiceResponse<GetIDSRulesStatsOutputDto>(success: false,
                    errorSummary: "Unexpected error encountered while retrieving IDS Rules stats.",
                    statusCode: ResponseStatus.BackendError);
        }
    }

    #endregion

    #region Heuristics

    public async Task<ServiceResponse<string>> getRuleTargetKeywordValueUsingHeuristicsAsync(string ruleSourceCode) {
        try {
            // The text must begin with an action keyword, followed by protocol, source network,
            // source port, direction, destination network and destination port, separated by
            // whitespace. Bracketed lists use the network_group_depth balancing group, so nested
            // brackets form one field and unbalanced brackets fail the match.
            const string ruleHeaderPattern =
                @"^(?<action>pass|drop|reject|alert|rejectsrc|rejectdst|rejectboth)\s+(?<protocol>[a-z0-9-]+)\s+(?<source_network>(?>(?>!?\[(?>[^\[\]();""]+|\[(?<network_group_depth>)|\](?<-network_group_depth>))*(?(network_group_depth)(?!))\])(?=\s)|[^\s]+))\s+(?<source_port>[\[\]\s:!,$_0-9a-zA-Z]+|any)\s+(?<direction>->|<>|=>)\s+(?<destination_network>(?>(?>!?\[(?>[^\[\]();""]+|\[(?<network_group_depth>)|\](?<-network_group_depth>))*(?(network_group_depth)(?!))\])(?=\s)|[^\s]+))\s+(?<destination_port>[\[\]\s:!,$_0-9a-zA-Z]+|any)\s+";

            var patternMatch = MatchPattern(ruleSourceCode, ruleHeaderPattern, NetworkPatternMatchGroupNames);

            // A failed match passes MatchPattern's status code and error summary straight through.
            if (!patternMatch.Success) {
                return new ServiceResponse<string>(
                    success: false,
                    statusCode: patternMatch.StatusCode,
                    errorSummary: patternMatch.ErrorSummary
                );
            }

            // Only the first match is read.
            var sourceNetwork =
                patternMatch.Data.First()[SourceNetworkAttributePatternMatchGroupName];
            var destinationNetwork =
                patternMatch.Data.First()[DestinationNetworkAttributePatternMatchGroupName];

            // This test runs first, so it wins ties: $HOME_NET -> $HOME_NET, or $EXTERNAL_NET on
            // both sides, yields src_ip. These are substring tests, so a variable inside a list or
            // after ! still counts.
            if (sourceNetwork.Contains("$HOME_NET")
                || sourceNetwork.Contains("$HTTP_SERVERS")
                || sourceNetwork.Contains("$SMTP_SERVERS")
                || sourceNetwork.Contains("$SQL_SERVERS")
                || sourceNetwork.Contains("$DNS_SERVERS")
                || sourceNetwork.Contains("$TELNET_SERVERS")
                || sourceNetwork.Contains("$AIM_SERVERS")
                || sourceNetwork.Contains("$DC_SERVERS")
                || destinationNetwork.Contains("$EXTERNAL_NET")) {
                return
                    new ServiceResponse<string>(
                        success: true,
                        statusCode: ResponseStatus.Ok,
                        data: "src_ip"
                    );
            }

            // Example: alert tcp $EXTERNAL_NET any -> $HOME_NET 80 (...) fails the first test and
            // returns dest_ip here.
            if (sourceNetwork.Contains("$EXTERNAL_NET")
                || destinationNetwork.Contains("$HOME_NET")
                || destinationNetwork.Contains("$HTTP_SERVERS")
                || destinationNetwork.Contains("$SMTP_SERVERS")
                || destinationNetwork.Contains("$SQL_SERVERS")
                || destinationNetwork.Contains("$DNS_SERVERS")
                || destinationNetwork.Contains("$TELNET_SERVERS")
                || destinationNetwork.Contains("$AIM_SERVERS")
                || destinationNetwork.Contains("$DC_SERVERS")) {
                return
                    new ServiceResponse<string>(
                        success: true,
                        statusCode: ResponseStatus.Ok,
                        data: "dest_ip"
                    );
            }

            // Reached when neither side names a listed variable, such as literal addresses or any
            // on both sides. NotFound separates this case from an error.
            return
                new ServiceResponse<string>(
                    success: false,
                    statusCode: ResponseStatus.NotFound,
                    errorSummary: "Could not determine Target Keyword Value using Heuristics"
                );
        }
        catch (Exception ex) {
            _logger.LogError(ex,
                "Error in {MethodName}: {Msg}",
                nameof(getRuleTargetKeywordValueUsingHeuristicsAsync),
                ex.Message
            );

            _logger.LogDebug(ex.ToString());
            // The caller gets the method name but no exception details.
            return
                new ServiceResponse<string>(
                    success: false,
                    errorSummary: $"Unexpected error encountered while running {nameof(getRuleTargetKeywordValueUsingHeuristicsAsync)}.",
                    statusCode: ResponseStatus.BackendError
                );
        }
    }

    #endregion
}
