/*
 * Guesses which address of a rule is the target by checking the source and destination network
 * fields that NetworkPattern extracts. A source naming a home or server variable, or a destination
 * naming $EXTERNAL_NET, gives "src_ip". The mirror case gives "dest_ip", and anything else is a
 * NotFound failure. A failed match passes its status and description through, and unexpected
 * exceptions become BackendError.
 */
using BrameRix.Infrastructure.ResponseHandler;
using Amazon.NetworkFirewall.Model;
using BrameRix.Infrastructure.Extensions;
using BrameRix.Models;

namespace BrameRix.Services
{
	public partial class IDSRuleService
	{

		/// <summary>
		/// Gets a Heuristics-based mapping of specific rule source network or destination network keywords to targets, 
		/// indicating whether the source or the destination is likely to be the intended target of the rule.
		/// </summary>
		/// <param name="ruleSourceCode">The source code of the rule to analyze.</param>
		/// <returns>
		/// A <see cref="ServiceResponse{T}"/> containing a string indicating the heuristic result: 
		/// "src_ip" if the source IP is the likely target based on heuristic analysis, or "dest_ip" if the destination IP is the likely target.
		/// </returns>

		private async Task<ServiceResponse<string>> getRuleTargetKeywordValueUsingHeuristicsAsync(string ruleSourceCode)
		{
			try
			{
				// Data holds one dictionary per match, keyed by the listed group names. Only the
				// first match is used below, and an empty result makes First throw into the catch.
				ServiceResponse<ICollection<IDictionary<string, string>>> matchingResult = MatchPattern(ruleSourceCode, NetworkPattern, NetworkPatternMatchGroupNames);
				if (!matchingResult.Success)
				{
					_logger.LogTraceIfDebugBuild("pattern matching failed in getRuleTargetKeywordValueUsingHeuristicsAsync, description: {desc}", matchingResult.Description);
					return new ServiceResponse<string>(
						success: false,
						statusCode: matchingResult.StatusCode,
						description: matchingResult.Description
					);
				}

				string source = matchingResult.Data!.First()["source_network"];
				string destination = matchingResult.Data!.First()["destination_network"];

				if (source.Contains("$HOME_NET")
				 || source.Contains("$HTTP_SERVERS")
				 || source.Contains("$SMTP_SERVERS")
				 || source.Contains("$SQL_SERVERS")
				 || source.Contains("$DNS_SERVERS")
				 || source.Contains("$TELNET_SERVERS")
				 || source.Contains("$AIM_SERVERS")
				 || source.Contains("$DC_SERVERS")
				 || destination.Contains("$EXTERNAL_NET"))
				{
					_logger.LogTraceIfDebugBuild("Target Keyword Heuristics results for rule: {code} is: src_ip", ruleSourceCode);
					return new ServiceResponse<string>(
						success: true,
						statusCode: ResponseStatus.Ok,
						data: "src_ip"
					);
				}
				else if
				(
					source.Contains("$EXTERNAL_NET") ||
					destination.Contains("$HOME_NET") ||
					destination.Contains("$HTTP_SERVERS") ||
					destination.Contains("$SMTP_SERVERS") ||
					destination.Contains("$SQL_SERVERS") ||
					destination.Contains("$DNS_SERVERS") ||
					destination.Contains("$TELNET_SERVERS") ||
					destination.Contains("$AIM_SERVERS") ||
					destination.Contains("$DC_SERVERS")
				)
				{
					// Reached only when no src_ip keyword matched. For example, "$EXTERNAL_NET any
					// -> $HOME_NET 80" gives dest_ip.
					_logger.LogTraceIfDebugBuild("Target Keyword Heuristics results for rule: {code} is: dest_ip", ruleSourceCode);
					return new ServiceResponse<string>(
						success: true,
						statusCode: ResponseStatus.Ok,
						data: "dest_ip"
					);
				}
				else
				{
					// Covers headers such as "any any -> any any", where neither side names a
					// known variable.
					_logger.LogTraceIfDebugBuild("Could not detect Target Keyword Value using Heuristics for rule: {code}", ruleSourceCode);
					return new ServiceResponse<string>(
						success: false,
						statusCode: ResponseStatus.NotFound,
						description: "Could not determine Target Keyword Value using Heuristics"
					);
				}
			}
			catch (Exception e)
			{
				_logger.LogError("Error in getRuleTargetKeywordValueUsingHeuristicsAsync: {msg}", e.Message);
				_logger.LogDebug(e.ToString());

				return new ServiceResponse<string>(
					success: false,
					statusCode: ResponseStatus.BackendError,
					description: "Unexpected error encountered while running getRuleTargetKeywordValueUsingHeuristicsAsync."
				);
			}

		}
	}
}
