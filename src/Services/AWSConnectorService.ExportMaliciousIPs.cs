/*
 * Pushes every enabled IP and IP:port indicator into one stateful AWS Network Firewall rule group
 * as drop rules. The method loads indicators from the database, looks up the group by a fixed
 * name, and then creates it, updates it, or deletes and recreates it when the configured capacity
 * differs from the group's. The rule list is trimmed to the capacity that will apply, and the
 * hardFail flag turns some warnings into failures. Cloud and connection exceptions become failed
 * ServiceResponse values instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Amazon;
using Amazon.NetworkFirewall;
using Amazon.NetworkFirewall.Model;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using BrameRix.Services.Interfaces;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
namespace BrameRix.Services
{
    public partial class AWSConnectorService : IAWSConnectorService
    {
        /// <inheritdoc />
        public async Task<ServiceResponse<bool>> ExportMaliciousIPsToAwsNetworkFirewallAsStatefulRuleGroup(Connector awsExport, RegionEndpoint region, AwsConnectorSettings exportSettings, bool hardFail = false)
        {
            // The export name is only used for logging; everything sent to the firewall comes from
            // the indicators, the settings and the region.
            _logger.LogDebug("Exporting Malicious IPs IOCs to AWS Network Firewall as Stateful Rule Group for AWS Connector Export: ({Name})", awsExport.Name);
            try
            {
                // The 30-second timeout applies to each SDK call. A call that runs past it
                // surfaces as the TaskCanceledException handled at the end of the method.
                AmazonNetworkFirewallConfig clientConfig = new()
                {
                    RegionEndpoint = region,
                    Timeout = TimeSpan.FromSeconds(30)
                };
                // The connector credential's user name and password are passed as the access key
                // and secret key. The using declaration disposes the client when the method
                // returns on any path.
                using var awsClient = new AmazonNetworkFirewallClient(awsExport.ConnectorCredential.UserName, awsExport.ConnectorCredential.Password, clientConfig);
                // Ordering by Id makes the capacity trim below deterministic: when indicators must
                // be dropped, the ones with the highest Ids are dropped first.
                var iocs = await _dbcontext.Indicators.Where(i => i.Status == IndicatorStatus.Enabled && (i.Type == IndicatorType.IP || i.Type == IndicatorType.IP_PORT)).OrderBy(i => i.Id).ToListAsync();
                _logger.LogDebug("Found {Count} Enabled IP/IP_PORT IOCs.", iocs.Count);
                // With no indicators the method returns success before any cloud call. An existing
                // rule group is left untouched and keeps its previous rules.
                if (iocs.Count == 0)
                {
                    return new ServiceResponse<bool>(true, ResponseStatus.Ok, "No Enabled IP/IP_PORT IOCs found.");
                }
                // The name depends only on the configured prefix, so every run finds the group
                // that an earlier run created.
                var ruleGroupName = $"{_appConfig.AdvancedSettings.AwsExportsNamePrefix}-malicious-ips";
                DescribeRuleGroupResponse? existingRuleGroup = null;

                // Describe throws ResourceNotFoundException when the group does not exist. That is
                // caught below and leaves existingRuleGroup null, which sends the flow to the
                // create branch.
                try
                {
                    // if rule group exists, ResourceNotFoundException is thrown instead if the Group does not exist
                    DescribeRuleGroupRequest request = new DescribeRuleGroupRequest()
                    {
                        Type = RuleGroupType.STATEFUL,
                        RuleGroupName = ruleGroupName
                    };
                    _logger.LogDebug("Obtaining Stateful Rule Group: {RuleGroupName}", ruleGroupName);

                    // The describe response also carries the UpdateToken that the update request
                    // needs later, so this call must come before any update.
                    existingRuleGroup = await awsClient.DescribeRuleGroupAsync(request);
                    _logger.LogDebug("Found Stateful Rule Group: {RuleGroupName} with ARN: {RuleGroupArn}", existingRuleGroup.RuleGroupResponse.RuleGroupName, existingRuleGroup.RuleGroupResponse.RuleGroupArn);
                    // A group still in DELETING state cannot be reused under this name yet, so the
                    // run stops with BackendError and leaves the retry to a later export.
                    if (existingRuleGroup.RuleGroupResponse.RuleGroupStatus == ResourceStatus.DELETING)
                    {
                        var message = "Stateful Rule Group ({RuleGroupName}) is still being deleted by AWS Network Firewall, please re-run the export again in few minutes.";
                        _logger.LogWarning(message, existingRuleGroup.RuleGroupResponse.RuleGroupName);
                        return new ServiceResponse<bool>(false, ResponseStatus.BackendError, $"Stateful Rule Group ({existingRuleGroup.RuleGroupResponse.RuleGroupName}) is still being deleted by AWS Network Firewall, please re-run the export again in few minutes.");
                    }
                }
                catch (ResourceNotFoundException ex)
                {
                    // Not finding the group is normal on a first run, so it is logged at debug
                    // level and the method continues.
                    _logger.LogDebug(ex, "Rule Group: {RuleGroupName} was not found in region.", ruleGroupName);
                    // existingRuleGroup not set.
                }

                // The description embeds the current UTC time, so each successful export changes
                // the group's description even when the rules are unchanged.
                var description = $"This Rule Group is automatically managed by BrameRix, last update (UTC): {DateTime.UtcNow:yyyy-MM-dd HH:mm:ss}";

                // Set only when the group exists, its capacity differs from the settings, and no
                // firewall policy uses it.
                var deleteAndRecreate = false;
                // lets check capacities.
                if (existingRuleGroup != null && exportSettings.Capacity != existingRuleGroup?.RuleGroupResponse?.Capacity)
                {
                    if (existingRuleGroup.RuleGroupResponse.Capacity == null)
                    {
                        _logger.LogError("AWS Network Firewall returned a rule group without capacity information for rule group: {RuleGroupName}. This may indicate an API issue.", existingRuleGroup.RuleGroupResponse.RuleGroupName);
                        return new ServiceResponse<bool>(false, ResponseStatus.BackendError, $"AWS Network Firewall returned a rule group without capacity " +
                            $"information for rule group: {existingRuleGroup.RuleGroupResponse.RuleGroupName}. " +
                            $"This may indicate an API issue.");
                    }

                    // so we have capacity mismatch, we can't update capacity for stateful rule group with wiht NumberOfAssociations > 0
                    if (existingRuleGroup?.RuleGroupResponse.NumberOfAssociations > 0)
                    {
                        // With associations present, the group cannot be deleted. Without
                        // hardFail, the method only logs this and continues with an update that
                        // keeps the group's current capacity, so the trim below uses the old
                        // limit.
                        var message = "Can not update the capacity of AWS Network Firewall Stateful Rule Group ({RuleGroupName}) from {CurrentCapacity} to {NewCapacity} since the rule group already used in {AssociationCount} firewall policies, " +
                            "please remove the rule group from those policies or delete it so that BrameRix can recreate the rule group with the new Capacity.";
                        _logger.LogWarning(message, ruleGroupName, existingRuleGroup.RuleGroupResponse.Capacity.Value, exportSettings.Capacity, existingRuleGroup.RuleGroupResponse.NumberOfAssociations);
                        if (hardFail)
                        {
                            return new ServiceResponse<bool>(false, ResponseStatus.BackendError, $"Can not update the capacity of AWS Network Firewall Stateful Rule Group ({ruleGroupName}) from {existingRuleGroup.RuleGroupResponse.Capacity.Value} to {exportSettings.Capacity} since the rule group already used in {existingRuleGroup.RuleGroupResponse.NumberOfAssociations} firewall policies, " +
                                "please remove the rule group from those policies or delete it so that BrameRix can recreate the rule group with the new Capacity.");
                        }
                    }
                    else
                    {
                        // No policy references the group, so it can be deleted and created again
                        // with the configured capacity.
                        deleteAndRecreate = true;
                    }
                }

                if (deleteAndRecreate)
                {
                    // Delete attempts back off exponentially. The sleeps are 2, 4, 8, 16, 32 and
                    // 64 seconds, which gives six attempts and about 126 seconds before the
                    // timeout failure.
                    var waitForRuleDeletion = 2;
                    _logger.LogDebug("Deleting Stateful Rule Group: {RuleGroupName}...", existingRuleGroup?.RuleGroupResponse.RuleGroupName);
                    while (true)
                    {
                        _logger.LogDebug("Sleep for {WaitTime} seconds.", waitForRuleDeletion);
                        // The pause comes before every attempt, including the first, so the first
                        // delete call goes out after two seconds.
                        System.Threading.Thread.Sleep(waitForRuleDeletion * 1000);
                        DeleteRuleGroupRequest request = new DeleteRuleGroupRequest()
                        {
                            RuleGroupArn = existingRuleGroup?.RuleGroupResponse.RuleGroupArn,
                            RuleGroupName = existingRuleGroup?.RuleGroupResponse.RuleGroupName,
                            Type = RuleGroupType.STATEFUL
                        };
                        DeleteRuleGroupResponse deleteResponse = null;
                        try
                        {
                            // A successful delete call does not end the loop. The loop keeps
                            // calling delete until AWS reports the group as not found, which means
                            // the deletion has finished.
                            deleteResponse = await awsClient.DeleteRuleGroupAsync(request);

                        }
                        catch (ResourceNotFoundException ex)
                        {
                            // ResourceNotFoundException is the only way out of the loop besides
                            // timing out. Clearing existingRuleGroup makes the later steps use the
                            // configured capacity and take the create branch.
                            _logger.LogDebug(ex, "Deleted Stateful Rule Group: {RuleGroupName} with ARN: {RuleGroupArn}", existingRuleGroup.RuleGroupResponse.RuleGroupName, existingRuleGroup.RuleGroupResponse.RuleGroupArn);
                            existingRuleGroup = null;
                            break;
                        }

                        // The wait doubles before the check, so after the 64-second attempt it
                        // becomes 128, passes the limit, and the method returns BackendError.
                        if ((waitForRuleDeletion *= 2) > 64)
                        {
                            string message = "AWS Network Firewall took too much time to delete Stateful Rule Group {RuleGroupName}, please wait for a couple of minutes and re-run the export again, or wait for the scheduled export to run.";
                            _logger.LogWarning(message, ruleGroupName);
                            return new ServiceResponse<bool>(false, ResponseStatus.BackendError, message.Replace("{RuleGroupName}", ruleGroupName));
                        }
                    }
                }


                // The code counts one capacity unit per indicator. Capacity starts as the full
                // indicator count and is lowered only when the limit is smaller.
                int capacity = iocs.Count;
                int capacityLimit = 0;
                // A new or recreated group gets the configured capacity. An existing group keeps
                // its own capacity, because the update request has no capacity field.
                if (existingRuleGroup == null)
                {
                    capacityLimit = exportSettings.Capacity;
                }
                else
                {
                    // Checked again before reading Value, because this path also covers groups
                    // whose capacity matched the settings.
                    if (existingRuleGroup.RuleGroupResponse.Capacity == null)
                    {
                        _logger.LogError("AWS Network Firewall returned a rule group without capacity information for rule group: {RuleGroupName}. This may indicate an API issue.", existingRuleGroup.RuleGroupResponse.RuleGroupName);
                        return new ServiceResponse<bool>(false, ResponseStatus.BackendError, $"AWS Network Firewall returned a rule group without capacity " +
                            $"information for rule group: {existingRuleGroup.RuleGroupResponse.RuleGroupName}. " +
                            $"This may indicate an API issue.");
                    }
                    capacityLimit = existingRuleGroup.RuleGroupResponse.Capacity.Value;
                }

                // Example: 1,200 indicators and a limit of 1,000 send the 1,000 lowest Ids. With
                // hardFail the method returns BackendError and sends nothing.
                if (capacityLimit < iocs.Count)
                {
                    capacity = capacityLimit;

                    _logger.LogWarning("Enabled IP/IP_PORT IOCs count exceeds current stateful group capacity, we will remove some IOCs from the end of the list so that we can update the stateful rule group in AWS Firewall, this will cause some IOCs at the end of the list to be skipped (IOCs are ordered ascendingly by id), to avoid this, please increase the export capacity to minimum of ({TotalIOCs}) or disable some IP/IP_PORT IOCs, only ({ExportedIOCs}) IOCs will be exported now.", iocs.Count, capacity);
                    if (hardFail)
                    {
                        return new ServiceResponse<bool>(false, ResponseStatus.BackendError, $"Enabled IP/IP_PORT IOCs count exceeds current stateful group capacity, please increase the export capacity to minimum of ({iocs.Count}) or disable some IP/IP_PORT IOCs, current export capacity limit allows for ({capacity}) IOCs to be exported.");
                    }
                }


                // not exists, we create a new one.
                if (existingRuleGroup == null)
                {
                    // Capacity is fixed when the group is created, which is why a capacity change
                    // needs the delete-and-recreate path above.
                    CreateRuleGroupRequest request = new CreateRuleGroupRequest()
                    {
                        RuleGroupName = ruleGroupName,
                        Description = description,
                        Capacity = exportSettings.Capacity,
                        Type = RuleGroupType.STATEFUL,
                        RuleGroup = new RuleGroup()
                        {
                            RulesSource = new RulesSource()
                            {
                                StatefulRules = iocs.Take(capacity).Select(ioc => new StatefulRule()
                                {
                                    Action = StatefulAction.DROP,
                                    Header = new Amazon.NetworkFirewall.Model.Header()
                                    {
                                        Source = "$HOME_NET",
                                        SourcePort = "ANY",
                                        Destination = ioc.Type == IndicatorType.IP_PORT ? ioc.Value.Split(":").First() : ioc.Value,
                                        DestinationPort = ioc.Type == IndicatorType.IP_PORT ? ioc.Value.Split(":").Last() : "ANY",
                                        Direction = "ANY",
                                        Protocol = StatefulRuleProtocol.IP
                                    },
                                    RuleOptions = new List<RuleOption>()
                                    {
                                        new RuleOption()
                                        {
                                            // Each rule's sid is the indicator Id, so every
                                            // firewall rule can be traced back to the database row
                                            // that produced it.
                                            Keyword = "sid",
                                            Settings = new List<string>(){ $"{ioc.Id}" }
                                        }
                                    }
                                }).ToList<StatefulRule>()
                            },
                            RuleVariables = new RuleVariables()
                            {
                                IPSets = exportSettings.RulesVariables == null ? null : await GetIPSetsRuleVariables(exportSettings.RulesVariables.Where(v => v.Name.ToLower() == "home_net").ToList()),
                                PortSets = null
                            },
                            StatefulRuleOptions = new StatefulRuleOptions()
                            {
                                RuleOrder = RuleOrder.DEFAULT_ACTION_ORDER
                            }
                        }

                    };
                    // Only the create-specific failures are caught here. Throttling, server and
                    // invalid-request errors go to the outer handlers.
                    try
                    {
                        _logger.LogDebug("Creating Stateful Rule Group: {RuleGroupName}", ruleGroupName);
                        var createResponse = await awsClient.CreateRuleGroupAsync(request);
                        _logger.LogDebug("Created Stateful Rule Group: {RuleGroupName} with ARN: {RuleGroupArn}", createResponse.RuleGroupResponse.RuleGroupName, createResponse.RuleGroupResponse.RuleGroupArn);
                    }
                    catch (InsufficientCapacityException ex)
                    {
                        // InsufficientCapacityException is a regional shortage on the AWS side,
                        // not the rule group's own capacity.
                        _logger.LogWarning(ex, "AWS Network Firewall in Region: {RegionName} couldn't perform the operation because It doesn't currently have enough available capacity to fulfill our request.", region.DisplayName);
                        return new ServiceResponse<bool>(false, ResponseStatus.BackendError, "AWS Network Firewall in Region: " + region.DisplayName + " couldn't perform the operation because It doesn't currently have enough available capacity to fulfill our request.");
                    }
                    catch (LimitExceededException ex)
                    {
                        // LimitExceededException means an account or service limit in the region,
                        // for example on the number of rule groups or total capacity.
                        _logger.LogWarning(ex, "AWS Network Firewall in Region: {RegionName} couldn't perform the operation because doing so would violate a limit setting.", region.DisplayName);
                        return new ServiceResponse<bool>(false, ResponseStatus.BackendError, "AWS Network Firewall in Region: " + region.DisplayName + " couldn't perform the operation because doing so would violate a limit setting.");
                    }
                }
                else
                {
                    // we update existing one
                    var updateRequest = new UpdateRuleGroupRequest()
                    {
                        RuleGroupName = ruleGroupName,
                        RuleGroupArn = existingRuleGroup.RuleGroupResponse.RuleGroupArn,
                        Description = description,
                        Type = RuleGroupType.STATEFUL,
                        RuleGroup = new RuleGroup()
                        {
                            RulesSource = new RulesSource()
                            {
                                StatefulRules = iocs.Take(capacity).Select(ioc => new StatefulRule()
                                {
                                    Action = StatefulAction.DROP,
                                    Header = new Amazon.NetworkFirewall.Model.Header()
                                    {
                                        Source = "$HOME_NET",
                                        SourcePort = "ANY",
                                        Destination = ioc.Type == IndicatorType.IP_PORT ? ioc.Value.Split(":").First() : ioc.Value,
                                        DestinationPort = ioc.Type == IndicatorType.IP_PORT ? ioc.Value.Split(":").Last() : "ANY",
                                        Direction = "ANY",
                                        Protocol = StatefulRuleProtocol.IP
                                    },
                                    RuleOptions = new List<RuleOption>()
                                    {
                                        new RuleOption()
                                        {
                                            Keyword = "sid",
                                            Settings = new List<string>(){ $"{ioc.Id}" }
                                        }
                                    }
                                }).ToList<StatefulRule>()
                            },
                            RuleVariables = new RuleVariables()
                            {
                                IPSets = exportSettings.RulesVariables == null ? null : await GetIPSetsRuleVariables(exportSettings.RulesVariables.Where(v => v.Name.ToLower() == "home_net").ToList()),
                                PortSets = null
                            },
                            StatefulRuleOptions = new StatefulRuleOptions()
                            {
                                RuleOrder = RuleOrder.DEFAULT_ACTION_ORDER
                            }
                        },
                        // UpdateToken is set by calling the DescribeRuleGroup API.
                        UpdateToken = existingRuleGroup.UpdateToken
                    };
                    // The update replaces the whole rule list with the trimmed set, so rules for
                    // indicators that are no longer enabled disappear.
                    try
                    {
                        _logger.LogDebug("Updating Stateful Rule Group: {RuleGroupName}", existingRuleGroup.RuleGroupResponse.RuleGroupName);
                        var updateResponse = await awsClient.UpdateRuleGroupAsync(updateRequest);
                        _logger.LogDebug("Updated Stateful Rule Group: {RuleGroupName} with ARN: {RuleGroupArn}", updateResponse.RuleGroupResponse.RuleGroupName, updateResponse.RuleGroupResponse.RuleGroupArn);
                    }
                    catch (ResourceNotFoundException ex)
                    {
                        // The group existed at describe time but was gone at update time, so the
                        // result is NotFound rather than BackendError.
                        var message = "Stateful Rule Group Was not found name: {RuleGroupName} with ARN: {RuleGroupArn} in AWS Network Firewall in Region: {RegionName}.";
                        _logger.LogError(ex, message, existingRuleGroup.RuleGroupResponse.RuleGroupName, existingRuleGroup.RuleGroupResponse.RuleGroupArn, region.DisplayName);
                        return new ServiceResponse<bool>(false, ResponseStatus.NotFound, $"Stateful Rule Group Was not found name: {existingRuleGroup.RuleGroupResponse.RuleGroupName} with ARN: {existingRuleGroup.RuleGroupResponse.RuleGroupArn} in AWS Network Firewall in Region: {region.DisplayName}.");
                    }
                    catch (InvalidTokenException ex)
                    {
                        // The UpdateToken from the earlier describe is stale if the group changed
                        // in between. The method does not describe again and retry; the next
                        // export picks up a fresh token.
                        var message = "Update token is invalid or stale for Stateful Rule Group: {RuleGroupName} with ARN: {RuleGroupArn} in AWS Network Firewall in Region: {RegionName}.";
                        _logger.LogError(ex, message, existingRuleGroup.RuleGroupResponse.RuleGroupName, existingRuleGroup.RuleGroupResponse.RuleGroupArn, region.DisplayName);
                        return new ServiceResponse<bool>(false, ResponseStatus.BackendError, $"Update token is invalid or stale for Stateful Rule Group: {existingRuleGroup.RuleGroupResponse.RuleGroupName} with ARN: {existingRuleGroup.RuleGroupResponse.RuleGroupArn} in AWS Network Firewall in Region: {region.DisplayName}.");
                    }
                }

                // Reached only after a create or update succeeds. The create, update and
                // no-indicators paths all report Ok.
                _logger.LogInformation("Finished Exporting Malicious IPs IOCs for AWS Connector Export: ({Name}).", awsExport.Name);
                return new ServiceResponse<bool>(true, ResponseStatus.Ok);
            }
            catch (InternalServerErrorException ex)
            {
                // The second log call writes the full exception text, including the stack trace,
                // as a separate warning entry.
                _logger.LogWarning(ex, "AWS Network Firewall in Region: {RegionName} couldn't perform the operation and returned an Internal Server Error Exception.", region.DisplayName);
                _logger.LogWarning(ex.ToString());
                return new ServiceResponse<bool>(false, ResponseStatus.BackendError, "AWS Network Firewall in Region: " + region.DisplayName + " couldn't perform the operation and returned an Internal Server Error Exception.");
            }
            catch (ThrottlingException ex)
            {
                // Throttling is returned as a failure with no retry in this method, so a later
                // scheduled run has to try again.
                var message = "AWS Network Firewall in Region: {RegionName} returned a Throttling Exception indicating that we are sending too many requests.";
                _logger.LogWarning(ex, message, region.DisplayName);
                return new ServiceResponse<bool>(false, ResponseStatus.BackendError, message.Replace("{RegionName}", region.DisplayName));
            }
            catch (InvalidRequestException ex)
            {
                // Malformed requests, such as a bad address or port taken from an indicator value,
                // map to BadRequest instead of BackendError.
                var message = "Invalid Request sent to AWS Network Firewall: {Message}.";
                _logger.LogError(ex, message, ex.Message);
                return new ServiceResponse<bool>(false, ResponseStatus.BadRequest, message.Replace("{Message}", ex.Message));
            }
            catch (TaskCanceledException ex)
            {
                // Given the 30-second client timeout, a timed-out call is reported as a connection
                // failure to the regional endpoint.
                var message = "BrameRix was unable to connect to AWS Network Firewall API in Region: {RegionName}.";
                _logger.LogError(ex, message, region.DisplayName);
                return new ServiceResponse<bool>(false, ResponseStatus.BackendError, message.Replace("{RegionName}", region.DisplayName));
            }
            catch (Exception ex)
            {
                // Any other failure ends up here, including database errors from the indicator
                // query and SDK exceptions not caught above.
                var message = "Unexpected error encountered while Exporting Malicious IPs IOCs for AWS Connector Export: ({Name}), details: {Message}";
                _logger.LogError(ex, message, awsExport.Name, ex.Message);
                return new ServiceResponse<bool>(false, ResponseStatus.BackendError, $"Unexpected error encountered while Exporting Malicious IPs IOCs for AWS Connector Export: ({awsExport.Name}), details: {ex.Message}");
            }
        }
    }
}
