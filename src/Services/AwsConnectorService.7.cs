/*
 * Builds one newline-joined rule string from a local template, then replaces the named stateful
 * rule group in AWS Network Firewall. The group is looked up first, deleted if it exists, created
 * with that string, and then updated with the same content using the token returned by the create.
 * The result is true only when every call succeeds. Any exception becomes a false result carrying
 * its message.
 */
using Amazon;
using Amazon.NetworkFirewall;
using Amazon.NetworkFirewall.Model;
using Amazon.Runtime;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using BrameRix.Services.Interfaces;
using Microsoft.IdentityModel.Tokens;
using System.Text.Json;
using AwsFirewall = Amazon.NetworkFirewall;

namespace BrameRix.Services
{
    public class AWSConnectorService : IAWSConnectorService
    {
        //The run of related methods
        /*
           ExportToAWS
           DescribeRuleGroup
           {
            delete
            create
           }
           update
        */
        public async Task<ServiceResponse<bool>> ExportToAWS(Connector awsExport, RegionEndpoint region, AwsConnectorSettings exportSettings, bool hardFail)
        {
            try
            {
                // A null filter is replaced by a default-constructed one, so the lookup always
                // receives an instance.
                var indicators = await Connector.GetActiveIndicatorsBasedOnFilters(exportSettings.Filter ?? new(), awsExport.RoutineId);

                //Authenticating with api client
                AmazonNetworkFirewallClient client = new AmazonNetworkFirewallClient(awsExport.ClientId, awsExport.ClientSecret, region);

                // Suricata settings take precedence when present. Otherwise Template must be
                // non-null, or the dereference throws and the outer catch reports the failure.
                List<string> rules = exportSettings.Suricata != null ? LocalRuleService.GetAll(exportSettings.Suricata.ExportTemplate_path) : LocalRuleService.GetAll(exportSettings.Template!.ExportTemplate_path);

                // The rule group accepts all its rules as a single string, so the template lines
                // are joined one per line, for example "a" and "b" become "a\nb".
                string stateful_rules_with_nl = string.Join("\n", rules);

                DescribeRuleGroupResponse? describeResponse;
                try
                {
                    // A missing group surfaces as ResourceNotFoundException and is mapped to null.
                    // Any other error falls through to the outer catch.
                    describeResponse = await client.DescribeRuleGroupAsync(new DescribeRuleGroupRequest
                    {
                        RuleGroupName = awsExport.GroupName,
                        Type = RuleGroupType.STATEFUL
                    });
                }
                catch (ResourceNotFoundException)
                {
                    describeResponse = null;
                }

                //Delete old 
                if (describeResponse != null)
                {
                    // The old group is removed first so the create below does not clash with the
                    // existing name.
                    var responseDeletion = await client.DeleteRuleGroupAsync(new DeleteRuleGroupRequest
                    {
                        RuleGroupName = awsExport.GroupName,
                        Type = RuleGroupType.STATEFUL
                    });
                }
                //create 
                {
                    // STRICT_ORDER makes the firewall evaluate the rules in the order they appear
                    // in the joined string.
                    var crateResponse = await client.CreateRuleGroupAsync(new CreateRuleGroupRequest
                    {
                        RuleGroupName = awsExport.GroupName,
                        Capacity = 10000,
                        Type = RuleGroupType.STATEFUL,
                        RuleGroup = new RuleGroup
                        {
                            RulesSource = new RulesSource
                            {
                                RulesString = stateful_rules_with_nl
                            },
                            RuleVariables = LocalRuleService.ParseExportVariables(exportSettings),
                            StatefulRuleOptions = new() { RuleOrder = RuleOrder.STRICT_ORDER }
                        }
                    });

                    // With hardFail set, an unattached new group ends the export with a failure.
                    // The group created above is left in place.
                    if (crateResponse.RuleGroupResponse.NumberOfAssociations == 0 && hardFail)
                    {
                        return new ServiceResponse<bool>("The rule could not be assigned to an firewall, please try again.", false);
                    }
                        // The update token from the create is passed back, and the same rules and
                        // variables are sent again.
                        await client.UpdateRuleGroupAsync(new UpdateRuleGroupRequest
                    {
                        UpdateToken = crateResponse.UpdateToken,
                        RuleGroupArn = crateResponse.RuleGroupResponse.RuleGroupArn,
                        Type = RuleGroupType.STATEFUL,
                        RuleGroup = new AwsFirewall.Model.RuleGroup
                        {
                            RulesSource = new RulesSource {
                                RulesString = stateful_rules_with_nl
                            },
                            RuleVariables = LocalRuleService.ParseExportVariables(exportSettings),
                            StatefulRuleOptions = new() { RuleOrder = RuleOrder.STRICT_ORDER }
                        }
                    });
                }
                // The count reports the indicators fetched by the filter, not the number of
                // template rules.
                return new("Exported " + indicators.Count + " Indicators to AWS Network Firewall", true);
            }
            catch (Exception ex) { 
                // Errors never propagate to the caller; they are returned as a false result with
                // the exception text.
                return new ServiceResponse<bool>(ex.Message,false); }
        }
    }
}
