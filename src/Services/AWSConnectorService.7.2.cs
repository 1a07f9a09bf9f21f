/*
 * Pushes every enabled FQDN indicator in the database to an AWS Network Firewall stateful rule
 * group as a generated deny list matched on TLS SNI and HTTP Host. The method reads the indicators
 * and describes the named rule group. It then creates the group, or updates it in place using the
 * update token from that describe call. When the configured capacity differs and no firewall
 * policy uses the group, it first deletes the group in a polling loop and then creates it again.
 * The capacity in force limits how many indicators are sent, and hardFail decides whether a
 * capacity problem stops the export or only logs a warning. Exceptions raised inside the method's
 * try block are logged and returned as a failed ServiceResponse with a status and message.
 */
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
        /// <summary>
        /// Returns true with Ok when the group is created or updated, or when there is nothing to
        /// export. With hardFail set, a capacity shortfall or a capacity change blocked by policy
        /// associations becomes a BackendError result instead of a warning. The connector
        /// credential's user name and password are passed to the client as the AWS access key and
        /// secret key.
        /// </summary>
        public async Task<ServiceResponse<bool>> ExportMaliciousFQDNsAsIOCsToAwsAsStatefulRuleGroup(
            Connector awsExport,
            RegionEndpoint region,
            AwsConnectorSettings exportSettings,
            bool hardFail)
        {
            // This outer try covers every AWS call and the database query. Catches around single
            // calls inside it handle their specific cases, and anything else falls through to the
            // catches at the end of the method.
            try
            {
                _logger.LogDebug("Exporting Malicious FQDNs IOCs to AWS Network Firewall as Stateful Rule Group" +
                    " for AWS Connector Export: ({Name})", awsExport.Name);

                // Both target types are sent on every rule group write. The capacity check below
                // budgets one unit per FQDN for each target type, so the size of this list (2)
                // acts as a multiplier in that arithmetic.
                List<string> csv_targetTypes = new()
                {
                    "TLS_SNI",
                    "HTTP_HOST"
                };

                // The client is disposed when the try block exits. Its 30 second timeout is one
                // way the TaskCanceledException handled at the end of the method can arise.
                using var nfFetchClient = new Amazon.NetworkFirewall.AmazonNetworkFirewallClient(
                    awsExport.ConnectorCredential.UserName,
                    awsExport.ConnectorCredential.Password,
                    new Amazon.NetworkFirewall.AmazonNetworkFirewallConfig
                    {
                        RegionEndpoint = region,
                        Timeout = TimeSpan.FromSeconds(30)
                    });

                // Sorting by Id fixes the order of Targets. When capacity forces truncation, the
                // indicators with the highest Ids are left out, and repeated runs drop the same
                // ones.
                var iocsToExport = await _dbcontext.Indicators
                    .Where(i => i.Status == IndicatorStatus.Enabled && i.Type == IndicatorType.FQDN)
                    .OrderBy(i => i.Id)
                    .ToListAsync();

                _logger.LogDebug("Found {Count} Enabled FQDNs IOCs.", iocsToExport.Count);

                // With nothing enabled, the method returns success before any AWS call, so an
                // existing rule group keeps its old targets.
                if (iocsToExport.Count == 0)
                {
                    return new ServiceResponse<bool>(
                        true,
                        ResponseStatus.Ok,
                        "No Enabled FQDNs IOCs found.");
                }

                // The name depends only on the configured prefix, so exports in the same region
                // that share a prefix read and write the same rule group.
                var ruleGroupName = $"{_appConfig.AdvancedSettings.AwsExportsNamePrefix}-malicious-fqdns";
                // This stays null when the group does not exist, and it is reset to null after a
                // delete completes. Later, null selects the create path and the configured
                // capacity, and non-null selects the update path and the existing capacity.
                DescribeRuleGroupResponse? ruleGroupDescribe = null;
                try
                {
                    // The describe response also supplies the UpdateToken that the update request
                    // needs further down.
                    DescribeRuleGroupRequest desribeStatefulRuleRequest = new DescribeRuleGroupRequest
                    {
                        Type = RuleGroupType.STATEFUL,
                        RuleGroupName = ruleGroupName
                    };
                    _logger.LogDebug("Obtaining Stateful Rule Group: {RuleGroupName}", ruleGroupName);
                    // If the rule group does not exist, this call will throw
                    // ResourceNotFoundException
                    ruleGroupDescribe = await nfFetchClient.DescribeRuleGroupAsync(desribeStatefulRuleRequest);
                    _logger.LogDebug("Found Stateful Rule Group: {RuleGroupName} with ARN: {RuleGroupArn}",
                        ruleGroupDescribe.RuleGroupResponse.RuleGroupName,
                        ruleGroupDescribe.RuleGroupResponse.RuleGroupArn);

                    // The export does not write to a group that is in DELETING state. It stops
                    // with BackendError whatever the value of hardFail.
                    if (ruleGroupDescribe.RuleGroupResponse.RuleGroupStatus == ResourceStatus.DELETING)
                    {
                        _logger.LogWarning("Stateful Rule Group ({RuleGroupName}) is still being deleted" +
                            " by AWS Network Firewall" +
                            ", please re-run the export again in few minutes.",
                            ruleGroupDescribe.RuleGroupResponse.RuleGroupName);

                        return new ServiceResponse<bool>(
                            false,
                            ResponseStatus.BackendError,
                            $"Stateful Rule Group ({ruleGroupDescribe.RuleGroupResponse.RuleGroupName}) is still being deleted" +
                            " by AWS Network Firewall" +
                            ", please re-run the export again in few minutes.");
                    }
                }
                catch (Amazon.NetworkFirewall.Model.ResourceNotFoundException notfound)
                {
                    // Not found is an expected outcome, so it is logged at debug level only.
                    // Execution continues with ruleGroupDescribe still null, so the group will be
                    // created.
                    _logger.LogDebug(
                        notfound,
                        "Rule Group: {RuleGroupName} was not found" +
                        " in region.",
                        ruleGroupName);
                }

                // The timestamp makes the description differ on every run, so each update writes a
                // new description even when the targets are unchanged.
                string ruleGroupDescription = "This Rule Group is automatically managed by BrameRix" +
                    $", last update (UTC): {DateTime.UtcNow}";

                // Stateful Rule Groups Capacity is immutable, so if We need to change
                // it, we will have to drop the Stateful rule group and recreate it.
                bool mustChangeCapacity = false;
                // Capacity is a nullable int, so a null reported capacity also counts as a
                // mismatch here and is rejected just below. Example: configured 200 against an
                // existing 100 enters this branch, while equal values skip it and keep the group
                // as it is.
                if (ruleGroupDescribe != null &&
                    exportSettings.Capacity != ruleGroupDescribe?.RuleGroupResponse?.Capacity)
                {
                    // Without a reported capacity, there is nothing to compare against or to base
                    // the truncation arithmetic on, so the export stops.
                    if (ruleGroupDescribe.RuleGroupResponse.Capacity == null)
                    {
                        _logger.LogError("AWS Network Firewall returned a rule group without capacity information" +
                            " for rule group: {RuleGroupName}. This may indicate an API issue.",
                            ruleGroupDescribe.RuleGroupResponse.RuleGroupName);

                        return new ServiceResponse<bool>(
                            false,
                            ResponseStatus.BackendError,
                            $"AWS Network Firewall returned a rule group without " +
                            $"capacity information for rule group: {ruleGroupDescribe.RuleGroupResponse.RuleGroupName}. " +
                            $"This may indicate an API issue.");
                    }

                    // NumberOfAssociations is nullable. A null count makes this comparison false,
                    // which is handled like zero associations and leads to the delete.
                    if (ruleGroupDescribe?.RuleGroupResponse.NumberOfAssociations > 0)
                    {
                        // The code does not try to delete a group that firewall policies
                        // reference. The warning reports both capacities and the policy count.
                        _logger.LogWarning(
                            "Can not update the capacity of AWS Network Firewall Stateful Rule Group" +
                            " ({RuleGroupName}) from {CurrentCapacity} to {NewCapacity} since the rule" +
                            " group already used in {AssociationCount} firewall policies, please remove" +
                            " the rule group from those policies or delete it so that BrameRix" +
                            " can recreate the rule group with the new Capacity.",
                            ruleGroupName,
                            ruleGroupDescribe.RuleGroupResponse.Capacity.Value,
                            exportSettings.Capacity,
                            ruleGroupDescribe.RuleGroupResponse.NumberOfAssociations);

                        // Without hardFail, mustChangeCapacity stays false and the export goes on
                        // to update the existing group at its old capacity, which may truncate the
                        // targets below.
                        if (hardFail)
                        {
                            return new ServiceResponse<bool>(
                                false,
                                ResponseStatus.BackendError,
                                $"Can not update the capacity of AWS Network Firewall Stateful Rule Group" +
                                $" ({ruleGroupName}) from {ruleGroupDescribe.RuleGroupResponse.Capacity.Value} to " +
                                $"{exportSettings.Capacity} since the rule" +
                                $" group already used in {ruleGroupDescribe.RuleGroupResponse.NumberOfAssociations}" +
                                $" firewall policies, please remove" +
                                $" the rule group from those policies or delete it so that BrameRix" +
                                $" can recreate the rule group with the new Capacity.");
                        }
                    }
                    else
                    {
                        // Reached only when no firewall policy uses the group, so it is deleted
                        // and then created again with exportSettings.Capacity.
                        mustChangeCapacity = true;
                    }
                }

                // We can not update the capacity of a Stateful Rule Group so we will
                // delete and create it.
                if (mustChangeCapacity)
                {
                    // Backoff delay in seconds. It doubles after each attempt and is checked
                    // against 64 to bound the loop.
                    int waitFor = 2; // seconds
                    _logger.LogDebug("Deleting Stateful Rule Group: {RuleGroupName}...", ruleGroupDescribe?.RuleGroupResponse.RuleGroupName);
                    // The loop ends in only two ways: AWS answers ResourceNotFoundException,
                    // meaning the group is gone, or the delay limit is exceeded. Trace: sleeps of
                    // 2, 4, 8, 16, 32 and 64 seconds come before six delete calls, about 126
                    // seconds in all. Then waitFor becomes 128 and the method returns
                    // BackendError.
                    while (true)
                    {
                        _logger.LogDebug("Sleep for {WaitTime} seconds.", waitFor);
                        // Blocks the current thread for the delay before every delete call, the
                        // first one included.
                        Thread.Sleep(waitFor * 1000);
                        // The ARN and name both come from the earlier describe result, so the
                        // request is rebuilt on each pass with the same values.
                        DeleteRuleGroupRequest deleteStatefulRuleGroupRequest = new DeleteRuleGroupRequest
                        {
                            RuleGroupArn = ruleGroupDescribe?.RuleGroupResponse.RuleGroupArn,
                            RuleGroupName = ruleGroupDescribe?.RuleGroupResponse.RuleGroupName,
                            Type = RuleGroupType.STATEFUL
                        };
                        DeleteRuleGroupResponse? deleteResponse = null;
                        try
                        {
                            // A call that returns normally does not end the loop. The group counts
                            // as deleted only once a later call reports it missing.
                            deleteResponse = await nfFetchClient.DeleteRuleGroupAsync(deleteStatefulRuleGroupRequest);
                        }
                        catch (Amazon.NetworkFirewall.Model.ResourceNotFoundException notfound)
                        {
                            // Inside this loop, not found is the success signal, which is why it
                            // is logged as a deletion.
                            _logger.LogDebug(
                                notfound,
                                "Deleted Stateful Rule Group: {RuleGroupName} with ARN: {RuleGroupArn}",
                                ruleGroupDescribe?.RuleGroupResponse.RuleGroupName,
                                ruleGroupDescribe?.RuleGroupResponse.RuleGroupArn);
                            // Clearing the describe result sends the rest of the method down the
                            // create path with the configured capacity, as if the group had never
                            // existed.
                            ruleGroupDescribe = null;
                            break;
                        }

                        // Doubling after each attempt that did not confirm deletion: 2 becomes 4,
                        // 8 and so on up to 64, and the next value, 128, fails the check below.
                        waitFor *= 2;
                        if (waitFor > 64)
                        {
                            // The group may still be in the middle of deletion. A rerun stops at
                            // the DELETING check while that lasts, and creates the group once the
                            // describe call finds it gone.
                            return new ServiceResponse<bool>(
                                false,
                                ResponseStatus.BackendError,
                                "AWS Network Firewall took too much time to delete Stateful" +
                                $" Rule Group {ruleGroupDescribe?.RuleGroupResponse.RuleGroupName}, please wait for a couple of minutes and" +
                                " re-run the export again, or wait for the scheduled export to run.");
                        }
                    }
                }

                // Defaults to sending every indicator. It is lowered only when the capacity check
                // below finds too little room.
                int maxIOCs = iocsToExport.Count;
                int groupsMaxCapacity = 0;
                // Null here means the group will be created, so the configured capacity is what it
                // will get. Otherwise the existing group's capacity applies, which differs from
                // the configured value when associations blocked the change.
                if (ruleGroupDescribe == null)
                {
                    groupsMaxCapacity = exportSettings.Capacity;
                }
                else
                {
                    // Capacity is read through its nullable Value below, so a missing value stops
                    // the export with the same error as the earlier guard.
                    if (ruleGroupDescribe.RuleGroupResponse.Capacity == null)
                    {
                        _logger.LogError("AWS Network Firewall returned a rule group without capacity information" +
                            " for rule group: {RuleGroupName}. This may indicate an API issue.",
                            ruleGroupDescribe.RuleGroupResponse.RuleGroupName);

                        return new ServiceResponse<bool>(
                            false,
                            ResponseStatus.BackendError,
                            $"AWS Network Firewall returned a rule group without capacity " +
                            $"information for rule group: {ruleGroupDescribe.RuleGroupResponse.RuleGroupName}. " +
                            $"This may indicate an API issue.");
                    }
                    groupsMaxCapacity = ruleGroupDescribe.RuleGroupResponse.Capacity.Value;
                }

                // The room needed is two units per indicator, one for each target type, plus one.
                // Example: 60 indicators need 121. With capacity 100, maxIOCs becomes 100 / 2 - 1
                // = 49 by integer division, and with capacity 121 or more nothing is cut.
                if (groupsMaxCapacity < (iocsToExport.Count * csv_targetTypes.Count) + 1)
                {
                    // With a capacity of 1 this gives -1, and with 2 it gives 0. LINQ Take with a
                    // count that is not positive yields no targets.
                    maxIOCs = (groupsMaxCapacity / csv_targetTypes.Count) - 1;
                    _logger.LogWarning(
                        "Enabled FQDNs IOCs count exceeds current" +
                        " stateful group capacity, we will remove some IOCs from the end of the list so that" +
                        " we can update the stateful rule group in AWS Firewall, this will cause some IOCs" +
                        " at the end of the list to be skipped (IOCs are ordered ascendingly by id)," +
                        " to avoid this, please increase the export capacity to minimum of ({MinCapacity})" +
                        " or disable some FQDNs IOCs, only ({MaxIOCs}) IOCs will be exported now.",
                        (iocsToExport.Count * csv_targetTypes.Count) + 1,
                        maxIOCs);

                    // Without hardFail, only the warning is logged, and the export goes on with
                    // just the first maxIOCs indicators.
                    if (hardFail)
                    {
                        return new ServiceResponse<bool>(
                                false,
                                ResponseStatus.BackendError,
                                $"Enabled FQDNs IOCs count exceeds current" +
                                $" stateful group capacity, please increase the export capacity to minimum of" +
                                $" ({(iocsToExport.Count * csv_targetTypes.Count) + 1})" +
                                $" or disable some FQDNs IOCs, current export capacity limit allows" +
                                $" for ({maxIOCs}) IOCs to be exported.");
                    }
                }

                // Create when no group exists or after it was just deleted; otherwise update the
                // existing group in place.
                if (ruleGroupDescribe == null)
                {
                    // The capacity is set at creation from exportSettings.Capacity, the same value
                    // used for maxIOCs above on this path.
                    CreateRuleGroupRequest createRuleGroupRequest = new()
                    {
                        RuleGroupName = ruleGroupName,
                        Description = ruleGroupDescription,
                        Capacity = exportSettings.Capacity,
                        Type = RuleGroupType.STATEFUL,
                        RuleGroup = new RuleGroup
                        {
                            RulesSource = new RulesSource
                            {
                                RulesSourceList = new RulesSourceList
                                {
                                    GeneratedRulesType = GeneratedRulesType.DENYLIST,
                                    Targets = iocsToExport.Select(ioc => ioc.Value).Take(maxIOCs).ToList(),
                                    TargetTypes = csv_targetTypes
                                }
                            }
                        }
                    };
                    CreateRuleGroupResponse? createResponse = null;
                    try
                    {
                        _logger.LogDebug("Creating Stateful Rule Group: {RuleGroupName}", ruleGroupName);
                        // Insufficient capacity and limit errors are returned here as
                        // BackendError. Other AWS errors go on to the outer catches.
                        createResponse = await nfFetchClient.CreateRuleGroupAsync(createRuleGroupRequest);
                        _logger.LogDebug("Created Stateful Rule Group: {RuleGroupName} with ARN: {RuleGroupArn}",
                            createResponse.RuleGroupResponse.RuleGroupName,
                            createResponse.RuleGroupResponse.RuleGroupArn);
                    }
                    catch (Amazon.NetworkFirewall.Model.InsufficientCapacityException insufficientCapacity)
                    {
                        _logger.LogWarning(insufficientCapacity,
                            "AWS Network Firewall in Region: {DisplayName} couldn't perform the operation" +
                            " because It doesn't currently have enough available capacity" +
                            " to fulfill our request.",
                            region.DisplayName);
                        return new ServiceResponse<bool>(
                            false,
                            ResponseStatus.BackendError,
                            $"AWS Network Firewall in Region: {region.DisplayName} couldn't perform the operation" +
                            " because It doesn't currently have enough available capacity" +
                            " to fulfill our request.");
                    }
                    catch (Amazon.NetworkFirewall.Model.LimitExceededException limitExceeded)
                    {
                        _logger.LogWarning(limitExceeded,
                            "AWS Network Firewall in Region: {DisplayName} couldn't perform the operation" +
                            " because doing so would violate a limit setting.",
                            region.DisplayName);
                        return new ServiceResponse<bool>(
                            false,
                            ResponseStatus.BackendError,
                            $"AWS Network Firewall in Region: {region.DisplayName} couldn't perform the operation" +
                            " because doing so would violate a limit setting.");
                    }
                }
                else
                {
                    // The update request carries no Capacity, so the group keeps the capacity it
                    // already has. The full list of the first maxIOCs indicators is sent, not a
                    // difference from the old list.
                    UpdateRuleGroupRequest updateRuleGroupRequest = new()
                    {
                        RuleGroupName = ruleGroupDescribe.RuleGroupResponse.RuleGroupName,
                        Description = ruleGroupDescription,
                        Type = RuleGroupType.STATEFUL,
                        RuleGroup = new RuleGroup
                        {
                            RulesSource = new RulesSource
                            {
                                RulesSourceList = new RulesSourceList
                                {
                                    GeneratedRulesType = GeneratedRulesType.DENYLIST,
                                    Targets = iocsToExport.Select(ioc => ioc.Value).Take(maxIOCs).ToList(),
                                    TargetTypes = csv_targetTypes
                                }
                            }
                        },
                        UpdateToken = ruleGroupDescribe.UpdateToken
                    };
                    UpdateRuleGroupResponse? updateResponse = null;
                    try
                    {
                        _logger.LogDebug("Updating Stateful Rule Group: {RuleGroupName}",
                            ruleGroupDescribe.RuleGroupResponse.RuleGroupName);
                        // The UpdateToken from the describe call ties this write to that earlier
                        // read. If the group changed or vanished in between, the catches below
                        // return without retrying.
                        updateResponse = await nfFetchClient.UpdateRuleGroupAsync(updateRuleGroupRequest);
                        _logger.LogDebug("Updated Stateful Rule Group: {RuleGroupName} with ARN: {RuleGroupArn}",
                            updateResponse.RuleGroupResponse.RuleGroupName,
                            updateResponse.RuleGroupResponse.RuleGroupArn);

                    }
                    catch (Amazon.NetworkFirewall.Model.ResourceNotFoundException resourceNotFound)
                    {
                        _logger.LogError(resourceNotFound,
                            "Stateful Rule Group Was not found name: {RuleGroupName} with ARN: {RuleGroupArn}" +
                            " in AWS Network Firewall in Region: {DisplayName}.",
                            ruleGroupDescribe.RuleGroupResponse.RuleGroupName,
                            ruleGroupDescribe.RuleGroupResponse.RuleGroupArn,
                            region.DisplayName);
                        // Returned as NotFound rather than BackendError, because the group existed
                        // at describe time but was gone by the update.
                        return new ServiceResponse<bool>(
                                false,
                                ResponseStatus.NotFound,
                                $"Stateful Rule Group Was not found name: {ruleGroupDescribe.RuleGroupResponse.RuleGroupName} with ARN: {ruleGroupDescribe.RuleGroupResponse.RuleGroupArn}" +
                                $" in AWS Network Firewall in Region: {region.DisplayName}.");
                    }
                    catch (Amazon.NetworkFirewall.Model.InvalidTokenException stateToken)
                    {
                        // An invalid or stale token is not retried here. The next run describes
                        // the group again and gets a fresh token.
                        _logger.LogError(stateToken,
                            "Update token is invalid or stale for Stateful Rule Group: {RuleGroupName} with ARN: {RuleGroupArn}" +
                            " in AWS Network Firewall in Region: {DisplayName}.",
                            ruleGroupDescribe.RuleGroupResponse.RuleGroupName,
                            ruleGroupDescribe.RuleGroupResponse.RuleGroupArn,
                            region.DisplayName);
                        return new ServiceResponse<bool>(
                                false,
                                ResponseStatus.BackendError,
                                $"Update token is invalid or stale for Stateful Rule Group: {ruleGroupDescribe.RuleGroupResponse.RuleGroupName} with ARN: {ruleGroupDescribe.RuleGroupResponse.RuleGroupArn}" +
                                $" in AWS Network Firewall in Region: {region.DisplayName}.");
                    }
                }
            }
            catch (Amazon.NetworkFirewall.Model.InternalServerErrorException internalServerError)
            {
                // Logged twice: once with the exception object and once as the exception's full
                // string text.
                _logger.LogWarning(internalServerError,
                    "AWS Network Firewall in Region: {DisplayName} couldn't perform" +
                    " the operation" +
                    " and returned an Internal Server Error Exception.",
                    region.DisplayName);
                _logger.LogWarning(
                    "{Exception}",
                    internalServerError.ToString());
                return new ServiceResponse<bool>(
                    false,
                    ResponseStatus.BackendError,
                    $"AWS Network Firewall in Region: {region.DisplayName} couldn't perform" +
                    " the operation" +
                    " and returned an Internal Server Error Exception.");
            }
            catch (Amazon.NetworkFirewall.Model.ThrottlingException throttlingException)
            {
                // Throttling is not retried. The export fails and has to be rerun.
                _logger.LogWarning(throttlingException,
                    "AWS Network Firewall in Region: {DisplayName} returned a Throttling Exception" +
                    " indicating that we are sending too many requests.",
                    region.DisplayName);
                return new ServiceResponse<bool>(
                    false,
                    ResponseStatus.BackendError,
                    $"AWS Network Firewall in Region: {region.DisplayName} returned a Throttling Exception" +
                    " indicating that we are sending too many requests.");
            }
            catch (Amazon.NetworkFirewall.Model.InvalidRequestException invalidRequest)
            {
                // A message template with a placeholder for the logger, kept separate from the
                // interpolated text returned below. Of the outer catches, this is the only one
                // mapped to BadRequest.
                const string errMsg = "Invalid Request sent to AWS Network Firewall: {Message}.";
                _logger.LogError(
                    invalidRequest,
                    errMsg,
                    invalidRequest.Message);
                return new ServiceResponse<bool>(
                    false,
                    ResponseStatus.BadRequest,
                    $"Invalid Request sent to AWS Network Firewall: {invalidRequest.Message}.");
            }
            catch (TaskCanceledException opCancel)
            {
                // Treated as a connection failure. Given the client's 30 second timeout, a slow or
                // unreachable endpoint can end up here.
                _logger.LogError(
                    opCancel,
                    "BrameRix was unable to connect to AWS Network Firewall API in Region: {DisplayName}.",
                    region.DisplayName);
                return new ServiceResponse<bool>(
                    false,
                    ResponseStatus.BackendError,
                    $"BrameRix was unable to connect to AWS Network Firewall API in Region: {region.DisplayName}.");
            }
            catch (Exception ex)
            {
                // Catch-all for anything else thrown in the try, including errors from the
                // indicator database query.
                _logger.LogError(
                    ex,
                    "Unexpected error encountered while Exporting Malicious FQDNs IOCs for AWS Connector" +
                    " Export: ({Name}), details: {Message}",
                    awsExport.Name, ex.Message);
                return new ServiceResponse<bool>(
                    false,
                    ResponseStatus.BackendError,
                    "Unexpected error encountered while Exporting Malicious FQDNs IOCs for" +
                        $" AWS Connector Export: ({awsExport.Name}), details: {ex.Message}");
            }

            // Reached only after a successful create or update, because every other path has
            // already returned.
            _logger.LogInformation("Finished Exporting Malicious FQDNs IOCs for" +
                " AWS Connector Export: ({Name}).",
                    awsExport.Name);
            // Unlike the early return for an empty indicator list, this success result carries no
            // message.
            return new ServiceResponse<bool>(
                true,
                ResponseStatus.Ok);
        }
    }
}
