/*
 * Pushes every enabled FQDN indicator into one stateful AWS Network Firewall rule group that
 * builds a deny list matched on TLS SNI and HTTP Host. The method builds a regional client from
 * the connector credentials and loads the indicators in Id order. It looks up the prefixed rule
 * group by name, then chooses create, update, or delete-then-create, depending on whether the
 * group exists and whether its capacity matches the settings. The list is cut from the end to fit
 * the effective capacity unless hardFail turns the shortage into an error. Every outcome, caught
 * service errors included, becomes a ServiceResponse<bool> instead of a thrown exception.
 */
using BrameRix.Models;
using BrameRix.Services.Interfaces;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace BrameRix.Services
{
    public partial class AWSConnectorService : IAWSConnectorService
    {
        /// <summary>
        /// Returns true with Ok on success or when there is nothing to export, otherwise false with
        /// BackendError, NotFound or BadRequest. hardFail decides two cases: whether a capacity
        /// mismatch on an associated group, and whether a list that does not fit, stop the export
        /// or let it go on. Relies on the _logger, _dbcontext and _appConfig fields shared across
        /// the partial class.
        /// </summary>
        public async Task<Infrastructure.ResponseHandler.ServiceResponse<bool>> ExportMaliciousFQDNsToAwsNetworkFirewallAsStatefulRuleGroup(Models.Connector awsExport, Amazon.RegionEndpoint region, Models.AwsConnectorSettings exportSettings, bool hardFail)
        {
            // This outer try turns service exceptions not handled by the inner blocks, and any
            // other exception, into failed responses at the end of the method.
            try
            {
                _logger.LogDebug("Exporting Malicious FQDNs IOCs to AWS Network Firewall as Stateful Rule Group for" +
                    " AWS Connector Export: ({Name})", awsExport.Name);

                // AWS Network Firewall specifics
                List<string> TargetTypes = new()
                {   "TLS_SNI",
                    "HTTP_HOST"
                };
                // The 30 second timeout applies to each call made through this client.
                var aWSNetworkFirewallConfig = new Amazon.NetworkFirewall.AmazonNetworkFirewallConfig
                {
                    RegionEndpoint = region, // Specify the AWS region
                    Timeout = TimeSpan.FromSeconds(30) // Timeout duration for commands
                };
                // The credential UserName and Password are passed as the access key and the
                // secret. The using declaration disposes the client when the method returns, on
                // every path.
                using var aWSNetworkFirewallClient = new Amazon.NetworkFirewall.AmazonNetworkFirewallClient(
                    awsExport.ConnectorCredential.UserName, awsExport.ConnectorCredential.Password, aWSNetworkFirewallConfig);

                // Get list of FQDN IOCs
                var FQDNs = await _dbcontext.Indicators
                    .Where(i => i.Status == IndicatorStatus.Enabled && i.Type == IndicatorType.FQDN)
                    .OrderBy(i => i.Id)
                    .ToListAsync();
                // Ordering by Id makes truncation repeatable: when capacity is short, the
                // indicators with the highest Ids are the ones dropped. An empty list returns Ok
                // before any firewall call, so no rule group is created or emptied.
                _logger.LogDebug("Found {Count} Enabled FQDNs IOCs.", FQDNs.Count);

                // Check FQDNs count
                if (FQDNs.Count == 0)
                    return new Infrastructure.ResponseHandler.ServiceResponse<bool>(true,
                        Infrastructure.ResponseHandler.ResponseStatus.Ok, "No Enabled FQDNs IOCs found.");

                // Get Stateful Rule Group
                var RuleGroupName = $"{_appConfig.AdvancedSettings.AwsExportsNamePrefix}-malicious-fqdns";
                // Stays null when the group does not exist. Null later selects the create path and
                // the configured capacity.
                Amazon.NetworkFirewall.Model.DescribeRuleGroupResponse? DescribeRuleGroupResponse = null;
                try
                {
                    // The name is the configured prefix plus a fixed suffix, so each prefix maps
                    // to one group name per region.
                    Amazon.NetworkFirewall.Model.DescribeRuleGroupRequest describeRuleGroupRequest = new()
                    {
                        Type = Amazon.NetworkFirewall.RuleGroupType.STATEFUL,
                        RuleGroupName = RuleGroupName
                    };
                    _logger.LogDebug("Obtaining Stateful Rule Group: {RuleGroupName}", RuleGroupName);
                    // A missing group throws ResourceNotFoundException, which is caught below.
                    // Other service errors go to the outer catches.
                    DescribeRuleGroupResponse = await aWSNetworkFirewallClient.DescribeRuleGroupAsync(describeRuleGroupRequest);
                    _logger.LogDebug("Found Stateful Rule Group: {RuleGroupName} with ARN: {RuleGroupArn}",
                        DescribeRuleGroupResponse.RuleGroupResponse.RuleGroupName,
                        DescribeRuleGroupResponse.RuleGroupResponse.RuleGroupArn);

                    // While the group is still being deleted, the export fails instead of trying
                    // to create or update it, and asks for a later rerun.
                    if (DescribeRuleGroupResponse.RuleGroupResponse.RuleGroupStatus == Amazon.NetworkFirewall.ResourceStatus.DELETING)
                    {
                        _logger.LogWarning("Stateful Rule Group ({RuleGroupName}) is still being deleted by AWS Network Firewall, please re-run the export again in few minutes.",
                        DescribeRuleGroupResponse.RuleGroupResponse.RuleGroupName);
                        return new Infrastructure.ResponseHandler.ServiceResponse<bool>(false,
                            Infrastructure.ResponseHandler.ResponseStatus.BackendError,
                            $"Stateful Rule Group ({DescribeRuleGroupResponse.RuleGroupResponse.RuleGroupName}) is" +
                            $" still being deleted by AWS Network Firewall, please re-run the export again in few minutes.");
                    }
                }
                catch (Amazon.NetworkFirewall.Model.ResourceNotFoundException ex)
                {
                    // A missing group is a normal case here: the response stays null and the group
                    // is created further down.
                    _logger.LogDebug(ex, "Rule Group: {RuleGroupName} was not found in region.", RuleGroupName);
                }

                // The timestamp makes the description different on every run, so each update sends
                // a changed description along with the current targets.
                var RuleGroupDescription = $"This Rule Group is automatically managed by BrameRix," +
                    $" last update (UTC): {DateTime.UtcNow}";

                // Determine if we have to recreate the rule group
                bool mustRecreateRuleGroup = false;
                if (DescribeRuleGroupResponse is not null)
                {
                    // Comparing the int setting with the nullable Capacity counts a null Capacity
                    // as not equal, so the null check below is only reached inside this branch.
                    // Example: setting 500 and existing 300 lead to recreation or a warning;
                    // setting 300 and existing 300 skip the branch, and the group is updated in
                    // place.
                    if (exportSettings.Capacity != DescribeRuleGroupResponse?.RuleGroupResponse?.Capacity)
                    {
                        // Check if we have a null value to prevent runtime error
                        if (DescribeRuleGroupResponse.RuleGroupResponse.Capacity == null)
                        {
                            // Returning here for a missing capacity means any existing group that
                            // goes on has a known capacity when MaxIOCs is computed.
                            _logger.LogError("AWS Network Firewall returned a rule group without capacity information for rule group: {RuleGroupName}. This may indicate an API issue.",
                                DescribeRuleGroupResponse.RuleGroupResponse.RuleGroupName);
                            return new Infrastructure.ResponseHandler.ServiceResponse<bool>(
                                false, Infrastructure.ResponseHandler.ResponseStatus.BackendError,
                                $"AWS Network Firewall returned a rule group without " +
                                $"capacity information for rule group: {DescribeRuleGroupResponse.RuleGroupResponse.RuleGroupName}. " +
                                $"This may indicate an API issue.");
                        }
                        // Check if the rule set associated with a firwall policy or not
                        if (DescribeRuleGroupResponse?.RuleGroupResponse?.NumberOfAssociations > 0)
                        {
                            // A group that firewall policies still reference is never deleted. Its
                            // existing capacity is kept instead.
                            _logger.LogWarning("Can not update the capacity of AWS Network Firewall Stateful Rule Group ({RuleGroupName}) " +
                                "from {CurrentCapacity} to {NewCapacity} since the rule group already used in {AssociationCount} firewall policies, " +
                                "please remove the rule group from those policies or delete it so that BrameRix can recreate the rule group with the new Capacity.",
                                RuleGroupName, DescribeRuleGroupResponse?.RuleGroupResponse?.Capacity.Value, exportSettings.Capacity,
                                DescribeRuleGroupResponse?.RuleGroupResponse?.NumberOfAssociations);

                            // Without hardFail the export goes on and updates the group in place.
                            // MaxIOCs below then takes the group's current capacity, not the
                            // configured one, so the list may be cut to fit it.
                            if (hardFail)
                                return new Infrastructure.ResponseHandler.ServiceResponse<bool>(false,
                                Infrastructure.ResponseHandler.ResponseStatus.BackendError,
                                $"Can not update the capacity of AWS Network Firewall Stateful Rule Group ({RuleGroupName}) " +
                                $"from {DescribeRuleGroupResponse?.RuleGroupResponse?.Capacity.Value} to {exportSettings.Capacity}" +
                                $" since the rule group already used in {DescribeRuleGroupResponse?.RuleGroupResponse?.NumberOfAssociations}" +
                                $" firewall policies, please remove the rule group from those policies or delete it so that BrameRix" +
                                $" can recreate the rule group with the new Capacity.");

                            // If we reached here, do nothing so that the code will update the rule group in next steps
                        }
                        else
                        {
                            // Mark the rule group to be recreated
                            mustRecreateRuleGroup = true;
                        }
                    }
                }

                // Delete the rule group so that it can be recreated
                if (mustRecreateRuleGroup)
                {
                    // The delete loop doubles its wait each time: it sleeps 2, 4, 8, 16, 32 and
                    // then 64 seconds before each attempt. That makes six attempts and up to 126
                    // seconds of waiting, and it gives up once currentWait passes 64.
                    int currentWait = 2;
                    _logger.LogDebug("Deleting Stateful Rule Group: {RuleGroupName}...",
                        DescribeRuleGroupResponse?.RuleGroupResponse.RuleGroupName);
                    while (true)
                    {
                        _logger.LogDebug("Sleep for {WaitTime} seconds.", currentWait);
                        // The wait comes before every delete request, the first one included.
                        Thread.Sleep(currentWait * 1000);
                        Amazon.NetworkFirewall.Model.DeleteRuleGroupRequest deleteRuleGroupRequest = new()
                        {
                            RuleGroupArn = DescribeRuleGroupResponse?.RuleGroupResponse.RuleGroupArn,
                            RuleGroupName = DescribeRuleGroupResponse?.RuleGroupResponse.RuleGroupName,
                            Type = Amazon.NetworkFirewall.RuleGroupType.STATEFUL
                        };
                        Amazon.NetworkFirewall.Model.DeleteRuleGroupResponse? deleteRuleGroupResponse = null;
                        try
                        {
                            // The delete request is sent again on each pass. The loop only ends
                            // normally when a call throws ResourceNotFoundException, which means
                            // the group is gone. Any other exception from delete leaves the loop
                            // through the outer catches.
                            deleteRuleGroupResponse = await aWSNetworkFirewallClient.DeleteRuleGroupAsync(deleteRuleGroupRequest);
                        }
                        catch (Amazon.NetworkFirewall.Model.ResourceNotFoundException ex)
                        {
                            // Not found after a delete request is the success signal, so it is
                            // logged as deleted and the loop exits.
                            _logger.LogDebug(ex, "Deleted Stateful Rule Group: {RuleGroupName} with ARN: {RuleGroupArn}",
                            DescribeRuleGroupResponse?.RuleGroupResponse.RuleGroupName,
                            DescribeRuleGroupResponse?.RuleGroupResponse.RuleGroupArn);
                            break;
                        }
                        // Trace: after the sixth attempt currentWait goes from 64 to 128, which
                        // passes the limit and returns BackendError while the group may still be
                        // deleting. A later run may then find the DELETING status and stop early.
                        currentWait *= 2;
                        if (currentWait > 64)
                        {
                            return new Infrastructure.ResponseHandler.ServiceResponse<bool>(false,
                                Infrastructure.ResponseHandler.ResponseStatus.BackendError,
                                $"AWS Network Firewall took too much time to delete Stateful Rule Group" +
                                $" {DescribeRuleGroupResponse?.RuleGroupResponse.RuleGroupName}, please wait for a couple of" +
                                $" minutes and re-run the export again, or wait for the scheduled export to run.");
                        }
                    }
                    // Clearing the response sends control to the create branch and makes MaxIOCs
                    // use the configured capacity.
                    DescribeRuleGroupResponse = null;
                }

                // Determine how many FQDNs IOCs can be exported
                int IocIterateCount = FQDNs.Count;
                // The effective capacity is the configured value for a new or recreated group, and
                // the group's own capacity when the group is kept. A value of -1 marks a missing
                // capacity.
                int MaxIOCs = (DescribeRuleGroupResponse is null) ?
                    exportSettings.Capacity :
                        (DescribeRuleGroupResponse.RuleGroupResponse.Capacity == null ?
                        -1 : DescribeRuleGroupResponse.RuleGroupResponse.Capacity.Value);
                if (MaxIOCs == -1)
                {
                    _logger.LogError("AWS Network Firewall returned a rule group without capacity information for " +
                        "rule group: {RuleGroupName}. This may indicate an API issue.",
                        DescribeRuleGroupResponse?.RuleGroupResponse.RuleGroupName);
                    return new Infrastructure.ResponseHandler.ServiceResponse<bool>(
                        false, Infrastructure.ResponseHandler.ResponseStatus.BackendError,
                        $"AWS Network Firewall returned a rule group without capacity " +
                        $"information for rule group: {DescribeRuleGroupResponse?.RuleGroupResponse.RuleGroupName}. " +
                        $"This may indicate an API issue.");
                }
                // Each domain is counted once per target type, plus one extra unit overall, so the
                // minimum capacity is Count × 2 + 1. Example: 60 domains need 121; with capacity
                // 100, only 100 / 2 − 1 = 49 domains are kept (integer division), and the warning
                // reports 121 as the minimum.
                if (MaxIOCs < FQDNs.Count * TargetTypes.Count + 1)
                {
                    // With a capacity of 1 this gives −1. Take with a zero or negative count
                    // produces an empty target list.
                    IocIterateCount = (MaxIOCs / TargetTypes.Count) - 1;
                    _logger.LogWarning("Enabled FQDNs IOCs count exceeds current stateful group capacity," +
                        " we will remove some IOCs from the end of the list so that we can update the stateful rule group in AWS Firewall, " +
                        "this will cause some IOCs at the end of the list to be skipped (IOCs are ordered ascendingly by id), " +
                        "to avoid this, please increase the export capacity to minimum of ({MinCapacity}) or disable some FQDNs IOCs," +
                        " only ({MaxIOCs}) IOCs will be exported now.",
                        (FQDNs.Count * TargetTypes.Count) + 1, IocIterateCount);
                    // With hardFail the shortage is an error and nothing is sent. Otherwise only
                    // the first IocIterateCount indicators go into the request.
                    if (hardFail)
                        return new Infrastructure.ResponseHandler.ServiceResponse<bool>(false,
                            Infrastructure.ResponseHandler.ResponseStatus.BackendError,
                            $"Enabled FQDNs IOCs count exceeds current stateful group capacity, please increase" +
                            $" the export capacity to minimum of ({(FQDNs.Count * TargetTypes.Count) + 1})" +
                            $" or disable some FQDNs IOCs, current export capacity limit allows for ({IocIterateCount}) IOCs to be exported.");
                }
                // Create path, taken when no group existed or it was just deleted.
                if (DescribeRuleGroupResponse is null)
                {
                    // Capacity is set only here. The update request below carries none, which is
                    // why a different capacity needs a delete and a recreate.
                    Amazon.NetworkFirewall.Model.CreateRuleGroupRequest
                        CreateRuleGroupRequest = new()
                        {
                            RuleGroupName = RuleGroupName,
                            Description = RuleGroupDescription,
                            Capacity = exportSettings.Capacity,
                            Type = Amazon.NetworkFirewall.RuleGroupType.STATEFUL,
                            RuleGroup = new Amazon.NetworkFirewall.Model.RuleGroup
                            {
                                RulesSource = new Amazon.NetworkFirewall.Model.RulesSource
                                {
                                    RulesSourceList = new Amazon.NetworkFirewall.Model.RulesSourceList
                                    {
                                        GeneratedRulesType = Amazon.NetworkFirewall.GeneratedRulesType.DENYLIST,
                                        Targets = [.. FQDNs.Select(ioc => ioc.Value).Take(IocIterateCount)],
                                        TargetTypes = TargetTypes
                                    }
                                }
                            }
                        };
                    Amazon.NetworkFirewall.Model.CreateRuleGroupResponse? createRuleGroupResponse = null;
                    try
                    {
                        _logger.LogDebug("Creating Stateful Rule Group: {RuleGroupName}", RuleGroupName);
                        // The capacity and limit exceptions below end the export with
                        // BackendError. Other failures go to the outer catches.
                        createRuleGroupResponse = await aWSNetworkFirewallClient.CreateRuleGroupAsync(CreateRuleGroupRequest);
                        _logger.LogDebug("Created Stateful Rule Group: {RuleGroupName} with ARN: {RuleGroupArn}",
                            createRuleGroupResponse.RuleGroupResponse.RuleGroupName,
                            createRuleGroupResponse.RuleGroupResponse.RuleGroupArn);
                    }
                    catch (Amazon.NetworkFirewall.Model.InsufficientCapacityException ex)
                    {
                        // Neither capacity-related create failure is retried; each returns at
                        // once.
                        _logger.LogWarning(ex, "AWS Network Firewall in Region: {DisplayName} couldn't perform the operation" +
                            " because It doesn't currently have enough available capacity to fulfill our request.", region.DisplayName);
                        return new Infrastructure.ResponseHandler.ServiceResponse<bool>(false,
                        Infrastructure.ResponseHandler.ResponseStatus.BackendError,
                        $"AWS Network Firewall in Region: {region.DisplayName} couldn't perform" +
                            $" the operation because It doesn't currently have enough available capacity to fulfill our request.");
                    }
                    catch (Amazon.NetworkFirewall.Model.LimitExceededException ex)
                    {
                        _logger.LogWarning(ex, "AWS Network Firewall in Region: {DisplayName} couldn't perform the operation" +
                            " because doing so would violate a limit setting.", region.DisplayName);
                        return new Infrastructure.ResponseHandler.ServiceResponse<bool>(false,
                        Infrastructure.ResponseHandler.ResponseStatus.BackendError,
                        $"AWS Network Firewall in Region: {region.DisplayName} couldn't perform" +
                            $" the operation because doing so would violate a limit setting.");
                    }
                }
                else
                {
                    // Update path, taken when the group exists and its capacity either matches or
                    // was kept because of its associations. The UpdateToken from the describe call
                    // ties this update to the state that was read, and InvalidTokenException below
                    // is raised when the group changed in between.
                    Amazon.NetworkFirewall.Model.UpdateRuleGroupRequest UpdateRuleGroupRequest = new()
                    {
                        RuleGroupName = DescribeRuleGroupResponse.RuleGroupResponse.RuleGroupName,
                        Description = RuleGroupDescription,
                        Type = Amazon.NetworkFirewall.RuleGroupType.STATEFUL,
                        RuleGroup = new Amazon.NetworkFirewall.Model.RuleGroup
                        {
                            RulesSource = new Amazon.NetworkFirewall.Model.RulesSource
                            {
                                RulesSourceList = new Amazon.NetworkFirewall.Model.RulesSourceList
                                {
                                    GeneratedRulesType = Amazon.NetworkFirewall.GeneratedRulesType.DENYLIST,
                                    Targets = [.. FQDNs.Select(ioc => ioc.Value).Take(IocIterateCount)],
                                    TargetTypes = TargetTypes
                                }
                            }
                        },
                        UpdateToken = DescribeRuleGroupResponse.UpdateToken
                    };
                    Amazon.NetworkFirewall.Model.UpdateRuleGroupResponse? updateRuleGroupResponse = null;
                    try
                    {
                        _logger.LogDebug("Updating Stateful Rule Group: {RuleGroupName}", DescribeRuleGroupResponse.RuleGroupResponse.RuleGroupName);
                        // ResourceNotFoundException here means the group disappeared after the
                        // describe call. This is the only path that returns NotFound.
                        updateRuleGroupResponse = await aWSNetworkFirewallClient.UpdateRuleGroupAsync(UpdateRuleGroupRequest);
                        _logger.LogDebug("Updated Stateful Rule Group: {RuleGroupName} with ARN: {RuleGroupArn}",
                            updateRuleGroupResponse.RuleGroupResponse.RuleGroupName,
                            updateRuleGroupResponse.RuleGroupResponse.RuleGroupArn);
                    }
                    catch (Amazon.NetworkFirewall.Model.ResourceNotFoundException ex)
                    {
                        _logger.LogError(ex, "Stateful Rule Group Was not found name: {RuleGroupName} with ARN: {RuleGroupArn} in" +
                            " AWS Network Firewall in Region: {DisplayName}.",
                            DescribeRuleGroupResponse.RuleGroupResponse.RuleGroupName,
                            DescribeRuleGroupResponse.RuleGroupResponse.RuleGroupArn,
                            region.DisplayName);
                        return new Infrastructure.ResponseHandler.ServiceResponse<bool>(false,
                            Infrastructure.ResponseHandler.ResponseStatus.NotFound,
                            $"Stateful Rule Group Was not found name: {DescribeRuleGroupResponse.RuleGroupResponse.RuleGroupName}" +
                            $" with ARN: {DescribeRuleGroupResponse.RuleGroupResponse.RuleGroupArn} in" +
                            $" AWS Network Firewall in Region: {region.DisplayName}.");
                    }
                    catch (Amazon.NetworkFirewall.Model.InvalidTokenException ex)
                    {
                        _logger.LogError(ex, "Update token is invalid or stale for Stateful Rule Group: " +
                            "{RuleGroupName} with ARN: {RuleGroupArn}" +
                            " in AWS Network Firewall in Region: {DisplayName}.",
                            DescribeRuleGroupResponse.RuleGroupResponse.RuleGroupName,
                            DescribeRuleGroupResponse.RuleGroupResponse.RuleGroupArn,
                            region.DisplayName);
                        // A stale token fails this run only: the next run calls describe again and
                        // gets a fresh token.
                        return new Infrastructure.ResponseHandler.ServiceResponse<bool>(false,
                            Infrastructure.ResponseHandler.ResponseStatus.BackendError,
                            $"Update token is invalid or stale for Stateful Rule Group: " +
                            $"{DescribeRuleGroupResponse.RuleGroupResponse.RuleGroupName}" +
                            $" with ARN: {DescribeRuleGroupResponse.RuleGroupResponse.RuleGroupArn}" +
                            $" in AWS Network Firewall in Region: {region.DisplayName}.");
                    }
                }

                // Reached after a successful create or update. A truncated export still returns
                // true with Ok and only logs the warning.
                _logger.LogInformation("Finished Exporting Malicious FQDNs IOCs for AWS Connector Export: ({Name}).",
                    awsExport.Name);
                return new Infrastructure.ResponseHandler.ServiceResponse<bool>(true,
                        Infrastructure.ResponseHandler.ResponseStatus.Ok);
            }
            catch (Amazon.NetworkFirewall.Model.InternalServerErrorException ex)
            {
                _logger.LogWarning(ex, "AWS Network Firewall in Region: {DisplayName} couldn't perform the operation and" +
                    " returned an Internal Server Error Exception.", region.DisplayName);
                // Logs the full exception text a second time as a separate entry.
                _logger.LogWarning("{Exception}", ex.ToString());
                return new Infrastructure.ResponseHandler.ServiceResponse<bool>(false,
                    Infrastructure.ResponseHandler.ResponseStatus.BackendError, $"AWS Network Firewall in Region:" +
                    $" {region.DisplayName} couldn't perform the operation and returned an Internal Server Error Exception.");
            }
            catch (Amazon.NetworkFirewall.Model.ThrottlingException ex)
            {
                _logger.LogWarning(ex, "AWS Network Firewall in Region: {DisplayName} returned a Throttling Exception" +
                    " indicating that we are sending too many requests.", region.DisplayName);
                return new Infrastructure.ResponseHandler.ServiceResponse<bool>(false,
                    Infrastructure.ResponseHandler.ResponseStatus.BackendError, $"AWS Network Firewall in Region: {region.DisplayName}" +
                    $" returned a Throttling Exception indicating that we are sending too many requests.");
            }
            catch (Amazon.NetworkFirewall.Model.InvalidRequestException ex)
            {
                // Message is a log template whose placeholder is filled from ex.Message. This is
                // the only case that returns BadRequest.
                string Message = "Invalid Request sent to AWS Network Firewall: {Message}.";
                _logger.LogError(ex, Message, ex.Message);
                return new Infrastructure.ResponseHandler.ServiceResponse<bool>(false,
                    Infrastructure.ResponseHandler.ResponseStatus.BadRequest,
                    $"Invalid Request sent to AWS Network Firewall: {ex.Message}.");
            }
            catch (TaskCanceledException ex)
            {
                // A cancelled task is reported as a failure to reach the API in the region.
                _logger.LogError(ex, "BrameRix was unable to connect to AWS Network Firewall API in Region: {DisplayName}.",
                    region.DisplayName);
                return new Infrastructure.ResponseHandler.ServiceResponse<bool>(false,
                    Infrastructure.ResponseHandler.ResponseStatus.BackendError, $"" +
                    $"BrameRix was unable to connect to AWS Network Firewall API in Region: {region.DisplayName}.");
            }
            catch (Exception ex)
            {
                // The catch-all takes every other exception and returns BackendError with the
                // exception message. This covers database errors while loading indicators and
                // delete errors other than not found.
                _logger.LogError(ex, "Unexpected error encountered while Exporting Malicious FQDNs IOCs for AWS Connector Export:" +
                    " ({Name}), details: {Message}", awsExport.Name, ex.Message);
                return new Infrastructure.ResponseHandler.ServiceResponse<bool>(false,
                    Infrastructure.ResponseHandler.ResponseStatus.BackendError, $"Unexpected error encountered while Exporting" +
                    $" Malicious FQDNs IOCs for AWS Connector Export: ({awsExport.Name}), details: {ex.Message}");
            }
        }
    }
}
