/*
 * Turns one rule's text into three results: an IDSRule with the header fields, msg, sid, rev and
 * full text; a RuleAttribute list from the remaining options; and a StatefulRule that
 * CreateStatefulRule builds from both. Header parts are matched against the whole text with
 * separate patterns, while sid, rev and msg are matched only inside the extracted options body.
 * Each step must succeed before the next one runs. The first failed match returns its own status
 * and description, and any exception becomes BackendError.
 */
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Dtos.IDSRuleDtos;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using BrameRix.Infrastructure.Extensions;
using BrameRix.Models;
using BrameRix.Services.Interfaces;
using static BrameRix.Models.Rule.Rule;
using Amazon.NetworkFirewall.Model;

namespace BrameRix.Services
{
	public partial class IDSRuleService : IIDSRuleService
	{

		/// <summary>
		/// Parses the source code of a single IDS rule into a rule model, its attributes and an AWS Network Firewall stateful rule.
		/// </summary>
		/// <param name="rule">The rule source code.</param>
		/// <returns>A tuple containing the parsed rule model, rule attributes, and the parsed stateful rule.</returns>
		private async Task<ServiceResponse<(IDSRule, ICollection<RuleAttribute>, StatefulRule)>> parseRule(string rule)
		{
		// Everything runs inside this try, including uint parsing and the First calls on match
		// results. A malformed number or an empty match list therefore ends in the BackendError
		// response below instead of an exception reaching the caller.
		try
		{
			//Sample Rule: 
			//pass http 192.168.0.0/24 any <> 10.1.0.0/24 8080 (msg:"# Name: PlugGO - Data Logger"; content:"POST /Lists/List/Attachments/100/t.suffix HTTP/1.1|0d 0a|Host:"; offset:0; depth:184; classtype:policy-violation; sid:81299709065321; rev:2025; priority:1; metadata: former_category POLICY, attack_target Client_and_Server, deployment Datacenter, signature_severity Major, created_at 2021_03_02;)
			//pass smb 192.168.0.110 42 -> any any (msg:"# Name: PlugGO - Data Logger"; content:"POST /Lists/List/Attachments/100/t.suffix HTTP/1.1|0d 0a|Host:"; offset:0; depth:184; classtype:policy-violation; sid:81299709065321; rev:2025; priority:1; metadata: former_category POLICY, attack_target Client_and_Server, deployment Datacenter, signature_severity Major, created_at 2021_03_02;)

				string ruleAction;
				string ruleProtocol;
				string ruleSourceIp;
				string ruleSourcePort;
				string ruleDirection = "";
				string ruleDestinationIp;
				string ruleDestinationPort;
				string ruleOptions;
				uint ruleSid;
				uint ruleRev;
				string ruleMsg;

				// Extract rule action
				var ruleActionMatchingResult = MatchPattern(rule, RuleActionPattern, RuleActionGroupNames);
				// Every pattern step below has this shape: on failure nothing is built, and the
				// matcher's status code and description are passed back unchanged.
				if (!ruleActionMatchingResult.Success)
				{
					_logger.LogError("Error Matching Rule Action");
					return new ServiceResponse<(IDSRule, ICollection<RuleAttribute>, StatefulRule)>(
						success: false,
						statusCode: ruleActionMatchingResult.StatusCode,
						description: ruleActionMatchingResult.Description
					);
				}
				// Only the first match's rule_action value is used.
				ruleAction = ruleActionMatchingResult.Data!.First()["rule_action"];

				// Extract rule protocol
				var ruleProtocolMatchingResult = MatchPattern(rule, RuleProtocolPattern, RuleProtocolGroupNames);
				if (!ruleProtocolMatchingResult.Success)
				{
					_logger.LogError("Error Matching Rule Action");
					return new ServiceResponse<(IDSRule, ICollection<RuleAttribute>, StatefulRule)>(
						success: false,
						statusCode: ruleProtocolMatchingResult.StatusCode,
						description: ruleProtocolMatchingResult.Description
					);
				}
				ruleProtocol = ruleProtocolMatchingResult.Data!.First()["rule_protocol"];

				// Extract network and port
				var networkMatchingResult = MatchPattern(rule, NetworkPattern, NetworkPatternMatchGroupNames);
				if (!networkMatchingResult.Success)
				{
					_logger.LogError("Error Matching Rule Network");
					return new ServiceResponse<(IDSRule, ICollection<RuleAttribute>, StatefulRule)>(
						success: false,
						statusCode: networkMatchingResult.StatusCode,
						description: networkMatchingResult.Description
					);
				}
				// All five network fields come from the first match of the same pattern, so
				// source, direction and destination always describe one header.
				ruleSourceIp = networkMatchingResult.Data!.First()["source_network"];
				ruleSourcePort = networkMatchingResult.Data!.First()["source_port"];
				ruleDirection = networkMatchingResult.Data!.First()["direction"];
				ruleDestinationIp = networkMatchingResult.Data!.First()["destination_network"];
				ruleDestinationPort = networkMatchingResult.Data!.First()["destination_port"];

				// Extract rule options
				var ruleOptionsMatchingResult = MatchPattern(rule, RuleOptionsPattern, RuleOptionsGroupNames);
				if (!ruleOptionsMatchingResult.Success)
				{
					_logger.LogError("Error Matching Rule Options");
					return new ServiceResponse<(IDSRule, ICollection<RuleAttribute>, StatefulRule)>(
						success: false,
						statusCode: ruleOptionsMatchingResult.StatusCode,
						description: ruleOptionsMatchingResult.Description
					);
				}
				
				// From here on, sid, rev and msg are searched for in this options text only, not
				// in the whole rule.
				ruleOptions = ruleOptionsMatchingResult.Data!.First()["rule_options"];

				// Extract SID and REV
				var sidMatchingResult = MatchPattern(ruleOptions, SidPattern, SidGroupNames);
				if (!sidMatchingResult.Success)
				{
					_logger.LogError("Error Matching Rule SID");
					return new ServiceResponse<(IDSRule, ICollection<RuleAttribute>, StatefulRule)>(
						success: false,
						statusCode: sidMatchingResult.StatusCode,
						description: sidMatchingResult.Description
					);
				}
				ruleSid = ParseSidString(sidMatchingResult.Data!.First()["sid"]);

				var revMatchingResult = MatchPattern(ruleOptions, RevPattern, RevGroupNames);
				if (!revMatchingResult.Success)
				{
					_logger.LogError("error parsing rev in rule option");
					return new ServiceResponse<(IDSRule, ICollection<RuleAttribute>, StatefulRule)>(
						success: false,
						statusCode: revMatchingResult.StatusCode,
						description: revMatchingResult.Description
					);
				}
				// rev must parse as a uint, so "2025" gives 2025. A negative, non-numeric or
				// too-large value throws and is reported as BackendError.
				ruleRev = uint.Parse(revMatchingResult.Data!.First()["rev"]);

				// Extract message
				var msgMatchingResult = MatchPattern(ruleOptions, MessagePattern, MessageGroupNames);
				if (!msgMatchingResult.Success)
				{
					_logger.LogError("Error Matching Rule Options");
					return new ServiceResponse<(IDSRule, ICollection<RuleAttribute>, StatefulRule)>(
						success: false,
						statusCode: msgMatchingResult.StatusCode,
						description: msgMatchingResult.Description
					);
				}
				ruleMsg = msgMatchingResult.Data!.First()["msg"];



				// Create new IDSRule instance
				var ruleModel = new IDSRule
				{
					Action = ruleAction,
					Protocol = ruleProtocol,
					SourceIp = ruleSourceIp,
					SourcePort = ruleSourcePort,
					Direction = ruleDirection,
					DestinationIp = ruleDestinationIp,
					DestinationPort = ruleDestinationPort,
					Message = ruleMsg,
					Sid = ruleSid,
					Rev = ruleRev,
					Text = rule
				};

				// Stays null when none of the keywords checked below appears, and that null is
				// passed to CreateStatefulRule and returned in the tuple. The check uses substring
				// matching, so the word appearing inside msg text also triggers attribute parsing.
				ICollection<RuleAttribute>? ruleAttributes = null;

				// Extract remaining attributes from rule options
				if (ruleOptions.Contains("content") ||
					ruleOptions.Contains("pcre") ||
					ruleOptions.Contains("classtype") ||
					ruleOptions.Contains("metadata"))
				{
					// Remove already parsed attributes (msg, sid, rev)
					var ruleOptionsCopy = ruleOptions;

					// Removes the exact strings already stored on the model so ParseRuleOptions
					// does not see them again. For sid 5 and rev 2 it strips "sid:5;" and
					// "rev:2;", and only text with exactly that spacing is removed.
					ruleOptionsCopy = ruleOptionsCopy
						.Replace($"msg:\"{ruleMsg}\";", "")
						.Replace($"sid:{ruleSid};", "")
						.Replace($"rev:{ruleRev};", "");

					// Parse remaining attributes into RuleAttribute objects
					var parseAttributesResult = ParseRuleOptions(ruleModel, ruleOptionsCopy);

					// A failure here also discards the parsed model, and the caller gets only the
					// attribute parser's status and description.
					if (!parseAttributesResult.Success)
					{
						_logger.LogError("Error Parsing Rule Attributes");
						return new ServiceResponse<(IDSRule, ICollection<RuleAttribute>, StatefulRule)>(
							success: false,
							statusCode: parseAttributesResult.StatusCode,
							description: parseAttributesResult.Description
						);
					}
					ruleAttributes = parseAttributesResult.Data;

				}
				else
				{
					_logger.LogTraceIfDebugBuild("No additional rule attributes to parse in rule options: {ruleOptions}", ruleOptions);
				}

				// Built last because it needs both the finished model and the attribute list,
				// which may be null.
				var statefulRule = CreateStatefulRule(ruleModel, ruleAttributes);

				// The null-forgiving operator only silences the nullable warning, so the tuple can
				// still carry null attributes.
				return new ServiceResponse<(IDSRule, ICollection<RuleAttribute>, StatefulRule)>(
					success: true,
					statusCode: ResponseStatus.Ok,
					data: (ruleModel, ruleAttributes!, statefulRule),
					description: "Rule, rule attributes and stateful rule parsed successfully."
				);
			}
			catch (Exception ex)
			{
				_logger.LogError("Error in ParseRule(): {msg}", ex.Message);

				List<string> stringList = new List<string>();

				// Logs the exception's stack trace, with each line indented
				// by three spaces and rejoined with \n.
				foreach (var line in (ex.StackTrace ?? string.Empty).Split(new string[] { Environment.NewLine }, StringSplitOptions.None))
					stringList.Add("   " + line.ToString());

				_logger.LogError("StackTrace: {trace}", String.Join("\n", stringList));

				// data is default, so all three tuple items are null on this path.
				return new ServiceResponse<(IDSRule, ICollection<RuleAttribute>, StatefulRule)>(
					success: false,
					statusCode: ResponseStatus.BackendError,
					data: default,
					description: "Unexpected error occurred while parsing the rule."
				);
			}
		}
	}
}
