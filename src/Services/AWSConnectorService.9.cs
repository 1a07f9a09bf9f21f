/*
 * Loads a profile's threat indicators from the database and writes their addresses into a
 * stateless AWS Network Firewall rule group. The rule group is read first, and its state plus the
 * settings decide the path. If the group has no variables and no IP set name is configured, the
 * group is deleted and recreated with one rule built from the settings. Otherwise it is updated
 * twice: first the existing addresses are emptied, then the indicator addresses are written. Each
 * AWS call's status is checked, and the first non-OK status returns a failure response.
 */
using Amazon;
using Amazon.NetworkFirewall;
using Amazon.NetworkFirewall.Model;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using BrameRix.Services.Interfaces;
using Microsoft.EntityFrameworkCore;
using System.Net;
using System.Text.Json;

namespace BrameRix.Services;

public partial class AWSConnectorService : IAWSConnectorService
{
    /// <summary>
    /// Returns a true response only when every AWS call on the chosen path reported OK. Database
    /// errors are caught and returned as a false response, while exceptions from the AWS client are
    /// not caught here.
    /// </summary>
    public async Task<ServiceResponse<bool>> ExportToAwsAsync(Connector awsExport, RegionEndpoint region, AwsConnectorSettings exportSettings, bool hardFail)
    {
        // Both branches return this same success response.
        var exportSucess = new ServiceResponse<bool>(true, "Export successful!");

        // The client is built from the connector's access key pair and the given region, and it
        // serves every call below.
        var client = new AmazonNetworkFirewallClient(awsExport.IamAccessKeyId, awsExport.IamSecretAccessKey, region);

        var indicators = new List<Indicator>();

        try
        {
            using var context = _contextFactory.CreateDbContext();
            // Keeps indicators whose TargetTypeId equals the connector's ProfileId. An indicator
            // with null metadata is kept, and one whose metadata text contains the revoked or
            // deprecated flag set to true is dropped.
            indicators = await context.Indicators.Where(x =>
               x.TargetTypeId == awsExport.ProfileId &&
               (x.Metadata == null || (!x.Metadata.Contains("revoked\":true") && !x.Metadata.Contains("deprecated\":true")))).ToListAsync();
        }
        catch (Exception ex)
        {
            // This returns before any AWS call, so the firewall is left unchanged, and the message
            // embeds the full exception text.
            return new ServiceResponse<bool>(false, $"Error getting indicators for remote SDN list (Blacklist) export: {ex}");
        }

        // The describe response supplies the current RuleGroup, its ARN and the UpdateToken that
        // the later delete and update calls depend on.
        var ruleGroupResponse = await client.DescribeRuleGroupAsync(new DescribeRuleGroupRequest
        {
            RuleGroupName = exportSettings.RuleGroupName,
            Type = RuleGroupType.STATELESS
        });

        // The group is rebuilt only when it has no variables and the settings name no IP set.
        // Because of the null-conditional, a response with no RuleGroup also takes this path.
        if (ruleGroupResponse.RuleGroup?.Variables == null && exportSettings.IpSetReferenceName == null)
        {
            // The delete must succeed before the create, because the new group reuses the same
            // name.
            var deleteRuleGroupResponse = await client.DeleteRuleGroupAsync(new DeleteRuleGroupRequest
            {
                RuleGroupName = exportSettings.RuleGroupName,
                RuleGroupArn = ruleGroupResponse.RuleGroupResponse.RuleGroupArn,
                Type = RuleGroupType.STATELESS
            });

            if (!deleteRuleGroupResponse.HttpStatusCode.Equals(HttpStatusCode.OK))
            {
                return new ServiceResponse<bool>(false, "Export to AWS failed!");
            }

            // The capacity is fixed at 1000 no matter how many indicators are exported.
            var createRuleGroupRequest = new CreateRuleGroupRequest
            {
                Capacity = 1000,
                Type = RuleGroupType.STATELESS,
                RuleGroupName = exportSettings.RuleGroupName,
                Description = "Rule Group created from BRAMERIX.",
            };

            // A single priority-1 rule is built from the settings' protocols, ports, addresses and
            // action.
            var ruleGroup = new RuleGroup
            {
                StatelessRulesAndCustomActions = new StatelessRulesAndCustomActions
                {
                    StatelessRules = new List<StatelessRule>
                    {
                        new StatelessRule
                        {
                            RuleDefinition = new RuleDefinition
                            {
                                MatchAttributes = new MatchAttributes
                                {
                                    Protocols = exportSettings.Protocols,
                                    Sources = exportSettings.SourceAddresses.Select(x => new Address
                                    {
                                        AddressDefinition = x.AddressDefinition,
                                    }).ToList(),
                                    SourcePorts = exportSettings.SourcePorts.Select(x => new PortRange
                                    {
                                        FromPort = x.FromPort,
                                        ToPort = x.ToPort,
                                    }).ToList(),
                                    Destinations = exportSettings.DestinationAddresses.Select(x => new Address
                                    {
                                        AddressDefinition = x.AddressDefinition,
                                    }).ToList(),
                                    DestinationPorts = exportSettings.DestinationPorts.Select(x => new PortRange
                                    {
                                        FromPort = x.FromPort,
                                        ToPort = x.ToPort,
                                    }).ToList(),
                                    TCPFlags = new List<TCPFlagField>
                                    {
                                        new TCPFlagField
                                        {
                                            // Together, Flags and Masks match packets where SYN is
                                            // set and ACK is clear, which are connection-opening
                                            // packets.
                                            Flags = new List<string>
                                            {
                                                "SYN",
                                            },
                                            Masks = new List<string>
                                            {
                                                "SYN",
                                                "ACK",
                                            }
                                        }
                                    }
                                },
                                Actions = new List<string>
                                {
                                    exportSettings.Action,
                                }
                            },
                            Priority = 1,
                        }
                    }
                }
            };

            // When a reference name is given, the addresses go into an IP set variable under that
            // name instead of into the rule's sources.
            if (exportSettings.IpSetReferenceName != null)
            {
                ruleGroup.Variables = new RuleVariables
                {
                    IPSets = new Dictionary<string, IPSet>
                    {
                        {
                            exportSettings.IpSetReferenceName,
                            new IPSet
                            {
                                Definition = indicators.ConvertAll(x => x.Value.Contains('/') ? $"{x.Value}" : x.Value.Contains(':') ? $"{x.Value}/128" : $"{x.Value}/32"),
                            }
                        }
                    }
                };
            }
            else
            {
                ruleGroup.StatelessRulesAndCustomActions.StatelessRules[0].RuleDefinition.MatchAttributes.Sources =
                    indicators.Select(x => new Address
                    {
                        AddressDefinition = x.Value.Contains('/') ? $"{x.Value}" : x.Value.Contains(':') ? $"{x.Value}/128" : $"{x.Value}/32",
                    }).ToList();
            }

            // The group definition is attached to the request only after its addresses have been
            // filled in.
            createRuleGroupRequest.RuleGroup = ruleGroup;

            var createRuleGroupResponse = await client.CreateRuleGroupAsync(createRuleGroupRequest);

            if (!createRuleGroupResponse.HttpStatusCode.Equals(HttpStatusCode.OK))
            {
                return new ServiceResponse<bool>(false, "Created new Rule Gruop but there was a problem!");
            }

            return exportSucess;
        }
        else
        {
            // The update reuses the token from the describe call, and both update calls below send
            // this same request object.
            var updateRuleGroupRequest = new UpdateRuleGroupRequest
            {
                RuleGroupName = exportSettings.RuleGroupName,
                UpdateToken = ruleGroupResponse.UpdateToken,
                Type = RuleGroupType.STATELESS,
            };

            // The first pass clears the existing addresses, either in the IP sets or in the rule's
            // sources.
            if (exportSettings.IpSetReferenceName != null && ruleGroupResponse.RuleGroup.Variables?.IPSets != null)
            {
                // Lists the local stateless IP sets. Every returned name becomes a key with an
                // empty definition, replacing the group's current IP set map.
                var ipSetResponse = await client.ListIPSetsAsync(
                    new ListIPSetsRequest
                    {
                        Type = RuleGroupType.STATELESS,
                        Scope = Scope.LOCAL,
                    });

                if (ipSetResponse.HttpStatusCode.Equals(HttpStatusCode.OK))
                {
                    // The described RuleGroup object is mutated in place, so the second pass
                    // starts from this same object.
                    updateRuleGroupRequest.RuleGroup = ruleGroupResponse.RuleGroup;
                    updateRuleGroupRequest.RuleGroup.Variables.IPSets = ipSetResponse.IPSets.ToDictionary(
                        x => x.Name, // Key: IPSet name
                        x => new IPSet { Definition = new List<string>() } // Value: IPSet object with empty Definition list
                    );

                    var updateRuleGroupResponse = await client.UpdateRuleGroupAsync(updateRuleGroupRequest);

                    if (!updateRuleGroupResponse.HttpStatusCode.Equals(HttpStatusCode.OK))
                    {
                        return new ServiceResponse<bool>(false, "Update to Rule Group failed!");
                    }
                }
            }
            else
            {
                updateRuleGroupRequest.RuleGroup = ruleGroupResponse.RuleGroup;
                // Only the first stateless rule is touched, and its sources are emptied before
                // they are refilled.
                updateRuleGroupRequest.RuleGroup.StatelessRulesAndCustomActions.StatelessRules[0].RuleDefinition.MatchAttributes.Sources = new List<Address>();

                var updateRuleGroupResponse = await client.UpdateRuleGroupAsync(updateRuleGroupRequest);

                if (!updateRuleGroupResponse.HttpStatusCode.Equals(HttpStatusCode.OK))
                {
                    return new ServiceResponse<bool>(false, "Update to Rule Group failed!");
                }
            }

            // The second pass writes the indicators. The IP set map is replaced by a single entry
            // keyed by the configured name, which drops the emptied sets added in the first pass.
            if (exportSettings.IpSetReferenceName != null && ruleGroupResponse.RuleGroup?.Variables?.IPSets != null)
            {
                updateRuleGroupRequest.RuleGroup = ruleGroupResponse.RuleGroup;
                updateRuleGroupRequest.RuleGroup.Variables.IPSets = new Dictionary<string, IPSet>
                        {
                            {
                                exportSettings.IpSetReferenceName,
                                new IPSet
                                {
                                    Definition = indicators.ConvertAll(x => x.Value.Contains('/') ? $"{x.Value}" : x.Value.Contains(':') ? $"{x.Value}/128" : $"{x.Value}/32"),
                                }
                            }
                        };
            }
            else
            {
                // The request's RuleGroup was already assigned in the first pass, and rule 0's
                // sources receive the indicators with the same /32 normalization.
                updateRuleGroupRequest.RuleGroup.StatelessRulesAndCustomActions.StatelessRules[0].RuleDefinition.MatchAttributes.Sources =
                    indicators.ConvertAll(x => new Address
                    {
                        AddressDefinition = x.Value.Contains('/') ? $"{x.Value}" : x.Value.Contains(':') ? $"{x.Value}/128" : $"{x.Value}/32",
                    });
            }

            // This sends the same request object, including the token taken from the describe
            // call.
            var updateResponse = await client.UpdateRuleGroupAsync(updateRuleGroupRequest);

            if (!updateResponse.HttpStatusCode.Equals(HttpStatusCode.OK))
            {
                return new ServiceResponse<bool>(false, "Update to Rule Group failed!");
            }
            // This point is reached only after the final update returned OK.
            return exportSucess;
        }
    }
}
