/*
 * Pushes the enabled IP and IP:port indicators from the database into an AWS Network Firewall
 * stateful rule group as drop rules. It creates the group, updates it in place, or deletes and
 * recreates it when its capacity has to change. The method reads indicators through the shared
 * _dbcontext, names the group from the configured export prefix, and builds a regional client from
 * the connector's stored credential pair. Control runs describe, then an optional delete-and-wait
 * loop, then create or update. The exception cases handled here all end as a ServiceResponse<bool>
 * carrying false and a status rather than escaping the method.
 */
using Amazon;
using Amazon.NetworkFirewall;
using Amazon.NetworkFirewall.Model;
using BrameRix.Infrastructure;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Infrastructure.StateContainer;
using BrameRix.Models;
using BrameRix.Services.Interfaces;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace BrameRix.Services;

public partial class AWSConnectorService : IAWSConnectorService
{
    /// <summary>
    /// Returns true with Ok on success, and false with a status and message on handled failures.
    /// hardFail turns two soft cases into failures instead of warnings: a capacity change blocked
    /// by policy associations, and more enabled indicators than the group can hold.
    /// </summary>
    public async Task<ServiceResponse<bool>> ExportMaliciousIpsIOCsForAWSConnector(AwsConnector awsExport,
        AwsConnectorIdsExport exportSettings, RegionEndpoint region, bool hardFail = false)
    {
        _logger.LogDebug("Exporting Malicious IPs IOCs to AWS Network Firewall as Stateful Rule Group for AWS Connector Export: ({Name})",
            awsExport.Name);

        try
        {
            // Every call made through this client targets the given region and uses a 30-second
            // timeout.
            var awsConfigurations = new AmazonNetworkFirewallConfig
            {
                RegionEndpoint = region,
                Timeout = TimeSpan.FromSeconds(30)
            };
            // The credential's UserName and Password are passed as the key pair for the client.
            // The using declaration disposes the client when the method returns on any path.
            using var awsClient = new AmazonNetworkFirewallClient(awsExport.ConnectorCredential.UserName,
                awsExport.ConnectorCredential.Password, awsConfigurations);

            // Ordering by Id makes any later truncation deterministic: when capacity is short, the
            // indicators with the highest Ids are the ones left out.
            var enabledIps = await _dbcontext.Indicators
                .Where(i => i.Status == IndicatorStatus.Enabled && (i.Type == IndicatorType.IP || i.Type == IndicatorType.IP_PORT))
                .OrderBy(i => i.Id)
                .ToListAsync();

            _logger.LogDebug("Found {Count} Enabled IP/IP_PORT IOCs.", enabledIps.Count);

            // This returns success before any call to AWS, so an existing rule group keeps
            // whatever rules it already held.
            if (enabledIps.Count == 0)
            {
                return new ServiceResponse<bool>(true, ResponseStatus.Ok, "No Enabled IP/IP_PORT IOCs found.");
            }

            // For example, prefix "prod" gives "prod-malicious-ips". The same name is used to
            // describe, create and update, which is how a later run finds the group an earlier run
            // made.
            var statefulRuleGroupName = _appConfig.AdvancedSettings.AwsExportsNamePrefix + "-malicious-ips";
            DescribeRuleGroupResponse? currentRuleGroup = null;
            // Only not-found is caught here, and it leaves currentRuleGroup null, which selects
            // the create path further down. Any other exception goes to the outer handlers.
            try
            {
                var ruleGroupRequest = new DescribeRuleGroupRequest
                {
                    Type = RuleGroupType.STATEFUL,
                    RuleGroupName = statefulRuleGroupName
                };

                _logger.LogDebug("Obtaining Stateful Rule Group: {RuleGroupName}", statefulRuleGroupName);
                var groupResponse = await awsClient.DescribeRuleGroupAsync(ruleGroupRequest);
                currentRuleGroup = groupResponse;

                _logger.LogDebug("Found Stateful Rule Group: {RuleGroupName} with ARN: {RuleGroupArn}",
                    currentRuleGroup.RuleGroupResponse.RuleGroupName, currentRuleGroup.RuleGroupResponse.RuleGroupArn);

                // A group that is still being deleted cannot be updated or recreated under the
                // same name yet, so the export stops with a failure and asks for a rerun.
                if (currentRuleGroup.RuleGroupResponse.RuleGroupStatus == ResourceStatus.DELETING)
                {
                    var message =
                        "Stateful Rule Group ({RuleGroupName}) is still being deleted by AWS Network Firewall, please re-run the export again in few minutes.";
                    _logger.LogWarning(message, currentRuleGroup.RuleGroupResponse.RuleGroupName);
                    return new ServiceResponse<bool>(false, ResponseStatus.BackendError,
                        $"Stateful Rule Group ({currentRuleGroup.RuleGroupResponse.RuleGroupName}) is still being deleted by AWS Network Firewall, please re-run the export again in few minutes.");
                }
            }
            catch (ResourceNotFoundException rne)
            {
                _logger.LogDebug(rne, "Rule Group: {RuleGroupName} was not found in region.", statefulRuleGroupName);
            }

            // The description is rewritten on every create or update, so it always records the
            // time of the latest export.
            var ruleGroupDescription =
                $"This Rule Group is automatically managed by BrameRix, last update (UTC): {DateTime.UtcNow}";
            var deleteAndReCreateActive = false;
            // Capacity is only compared when a group already exists; a new group simply receives
            // the configured capacity.
            if (currentRuleGroup is not null &&
                exportSettings.Capacity != currentRuleGroup?.RuleGroupResponse?.Capacity)
            {
                // Without a capacity the comparison and the later rule limit have nothing to work
                // from, so the export stops here.
                if (currentRuleGroup.RuleGroupResponse.Capacity is null)
                {
                    _logger.LogError(
                        "AWS Network Firewall returned a rule group without capacity information for rule group: {RuleGroupName}. This may indicate an API issue.",
                        currentRuleGroup.RuleGroupResponse.RuleGroupName);
                    return new ServiceResponse<bool>(false, ResponseStatus.BackendError,
                        $"AWS Network Firewall returned a rule group without capacity " +
                        $"information for rule group: {currentRuleGroup.RuleGroupResponse.RuleGroupName}. " +
                        $"This may indicate an API issue.");
                }

                // you can not update the capacity of a rule group if it's currently used on firewall policies.
                if (currentRuleGroup.RuleGroupResponse.NumberOfAssociations > 0)
                {
                    var message =
                        "Can not update the capacity of AWS Network Firewall Stateful Rule Group ({RuleGroupName}) from {CurrentCapacity} to {NewCapacity} " +
                        "since the rule group already used in {AssociationCount} firewall policies, " +
                        "please remove the rule group from those policies or delete it so that BrameRix can recreate the rule group with the new Capacity.";
                    _logger.LogWarning(message, statefulRuleGroupName, currentRuleGroup.RuleGroupResponse.Capacity.Value,
                        exportSettings.Capacity, currentRuleGroup.RuleGroupResponse.NumberOfAssociations);
                    // Without hardFail the method carries on: deleteAndReCreateActive stays false,
                    // so the existing group is updated in place at its old capacity, and the rule
                    // count is later trimmed to that old capacity.
                    if (hardFail)
                    {
                        return new ServiceResponse<bool>(false,
                            ResponseStatus.BackendError,
                            $"Can not update the capacity of AWS Network Firewall Stateful Rule Group ({statefulRuleGroupName}) from {currentRuleGroup.RuleGroupResponse.Capacity.Value} to {exportSettings.Capacity} " +
                            $"since the rule group already used in {currentRuleGroup.RuleGroupResponse.NumberOfAssociations} firewall policies, " +
                            "please remove the rule group from those policies or delete it so that BrameRix can recreate the rule group with the new Capacity.");
                    }
                }
                else
                {
                    // Set only when a group exists, its capacity differs from the settings, and no
                    // firewall policy uses it.
                    deleteAndReCreateActive = true;
                }
            }

            // IF NumberOfAssociations is 0 and Capacity current capacity is not equal to export settings Capacity (Delete and Recreate is required) 
            if (deleteAndReCreateActive)
            {
                // CAPACITY IS NOT THE SAME SO WE NEED TO RECREATE
                var sleepDurationSeconds = 2;
                _logger.LogDebug("Deleting Stateful Rule Group: {RuleGroupName}...",
                    currentRuleGroup?.RuleGroupResponse.RuleGroupName);
                // Each pass waits, then asks for the delete again. The loop ends only when AWS
                // reports the group as not found, or when the wait budget runs out.
                while (true)
                {
                    _logger.LogDebug("Sleep for {WaitTime} seconds.", sleepDurationSeconds);
                    Thread.Sleep(sleepDurationSeconds * 1000);
                    var deleteRuleGroupRequest = new DeleteRuleGroupRequest
                    {
                        RuleGroupArn = currentRuleGroup?.RuleGroupResponse.RuleGroupArn,
                        RuleGroupName = currentRuleGroup?.RuleGroupResponse.RuleGroupName,
                        Type = RuleGroupType.STATEFUL
                    };
                    DeleteRuleGroupResponse? deleteRuleGroupResponse = null;
                    try
                    {
                        // A delete that returns normally does not end the loop. The same request
                        // is repeated until the group no longer exists, because creating a group
                        // with the same name while the old one remains would fail.
                        var deleteResponse = await awsClient.DeleteRuleGroupAsync(deleteRuleGroupRequest);
                        deleteRuleGroupResponse = deleteResponse;
                    }
                    catch (ResourceNotFoundException rne)
                    {
                        _logger.LogDebug(rne, "Deleted Stateful Rule Group: {RuleGroupName} with ARN: {RuleGroupArn}",
                            currentRuleGroup.RuleGroupResponse.RuleGroupName,
                            currentRuleGroup.RuleGroupResponse.RuleGroupArn);
                        // Not found means the deletion has finished, so the loop is left and the
                        // create path follows.
                        break;
                    }

                    // The wait doubles after each attempt: 2, 4, 8, 16, 32 and 64 seconds. After
                    // the sixth attempt the value becomes 128, which exceeds 64, so the method
                    // gives up after about 126 seconds of waiting.
                    sleepDurationSeconds *= 2;
                    if (sleepDurationSeconds > 64)
                    {
                        const string timeoutMessage =
                            "AWS Network Firewall took too much time to delete Stateful Rule Group {RuleGroupName}, please wait for a couple of minutes and re-run the export again, or wait for the scheduled export to run.";
                        _logger.LogWarning(timeoutMessage, currentRuleGroup?.RuleGroupResponse.RuleGroupName);
                        return new ServiceResponse<bool>(false, ResponseStatus.BackendError,
                            $"AWS Network Firewall took too much time to delete Stateful Rule Group {currentRuleGroup?.RuleGroupResponse.RuleGroupName}, please wait for a couple of minutes and re-run the export again, or wait for the scheduled export to run.");
                    }
                }

                // Clearing the reference sends control to the create path. It also makes the rule
                // limit below use the new configured capacity instead of the deleted group's.
                currentRuleGroup = null;
            }

            // Starts as the full count and is lowered only when the capacity is smaller.
            var totalIOCsToBeExported = enabledIps.Count;
            if (currentRuleGroup is not null && currentRuleGroup.RuleGroupResponse.Capacity is null)
            {
                _logger.LogError(
                    "AWS Network Firewall returned a rule group without capacity information for rule group: {RuleGroupName}. This may indicate an API issue.",
                    currentRuleGroup.RuleGroupResponse.RuleGroupName);
                return new ServiceResponse<bool>(false, ResponseStatus.BackendError,
                    $"AWS Network Firewall returned a rule group without capacity " +
                    $"information for rule group: {currentRuleGroup.RuleGroupResponse.RuleGroupName}. " +
                    $"This may indicate an API issue.");
            }

            // For a new or recreated group the limit is the configured capacity. For a group being
            // updated it is the group's own capacity, which can differ from the settings when
            // policy associations blocked the change.
            var currentCapactiy = currentRuleGroup is null
                ? exportSettings.Capacity
                : (currentRuleGroup.RuleGroupResponse.Capacity ?? 0);
            // For example, with a capacity of 100 and 150 enabled indicators, only the first 100
            // by Id are exported; with hardFail the method returns a failure instead.
            if (currentCapactiy < enabledIps.Count)
            {
                totalIOCsToBeExported = currentCapactiy;
                _logger.LogWarning(
                    "Enabled IP/IP_PORT IOCs count exceeds current stateful group capacity, we will remove some " +
                    "IOCs from the end of the list so that we can update the stateful rule group in AWS Firewall, this will cause some IOCs at the end of the list " +
                    "to be skipped (IOCs are ordered ascendingly by id), to avoid this, please increase the export capacity to minimum of ({TotalIOCs}) or disable some IP/IP_PORT IOCs, " +
                    "only ({ExportedIOCs}) IOCs will be exported now.",
                    enabledIps.Count, totalIOCsToBeExported);
                // hardFail refuses a partial export rather than sending a truncated rule list.
                if (hardFail)
                {
                    return new ServiceResponse<bool>(false, ResponseStatus.BackendError,
                        $"Enabled IP/IP_PORT IOCs count exceeds current stateful group capacity, please increase the export " +
                        $"capacity to minimum of ({enabledIps.Count}) or disable some IP/IP_PORT IOCs, current export capacity " +
                        $"limit allows for ({totalIOCsToBeExported}) IOCs to be exported.");
                }
            }

            if (currentRuleGroup is null)
            {
                var createRuleGroupRequest = new CreateRuleGroupRequest
                {
                    RuleGroupName = statefulRuleGroupName,
                    Description = ruleGroupDescription,
                    Capacity = exportSettings.Capacity,
                    Type = RuleGroupType.STATEFUL,
                    RuleGroup = new RuleGroup
                    {
                        RulesSource = new RulesSource
                        {
                            StatefulRules = enabledIps.Take(totalIOCsToBeExported).Select(ioc => new StatefulRule
                            {
                                Action = StatefulAction.DROP,
                                Header = new Header
                                {
                                    Source = "$HOME_NET",
                                    SourcePort = "ANY",
                                    Destination = ioc.Type == IndicatorType.IP_PORT
                                        ? ioc.Value.Split(":").First()
                                        : ioc.Value,
                                    DestinationPort = ioc.Type == IndicatorType.IP_PORT ? ioc.Value.Split(":").Last() : "ANY",
                                    Direction = StatefulRuleDirection.ANY,
                                    Protocol = StatefulRuleProtocol.IP
                                },
                                RuleOptions =
                                [
                                    new RuleOption
                                    {
                                        // Each rule's sid is set to its indicator's Id, tying
                                        // every firewall rule back to the database row it came
                                        // from.
                                        Keyword = "sid",
                                        Settings = [$"{ioc.Id}"] // store reference in sid to either use later
                                    }
                                ]
                            }).ToList()
                        },
                        RuleVariables = new RuleVariables
                        {
                            IPSets = exportSettings.RulesVariables is null
                                ? null
                                : await GetIPSetsRuleVariables(exportSettings.RulesVariables
                                    .Where(v => v.Name.ToLower() == "home_net").ToList()),
                            PortSets = null
                        },
                        StatefulRuleOptions = new StatefulRuleOptions
                        {
                            RuleOrder = RuleOrder.DEFAULT_ACTION_ORDER
                        },
                    }
                };

                CreateRuleGroupResponse? createRuleGroupResponse = null;
                // Only capacity and limit errors are handled locally; throttling, server errors,
                // invalid requests and others fall through to the outer catch blocks.
                try
                {
                    _logger.LogDebug("Creating Stateful Rule Group: {RuleGroupName}", statefulRuleGroupName);
                    var createRuleGroupResult = await awsClient.CreateRuleGroupAsync(createRuleGroupRequest);
                    createRuleGroupResponse = createRuleGroupResult;
                    _logger.LogDebug("Created Stateful Rule Group: {RuleGroupName} with ARN: {RuleGroupArn}",
                        createRuleGroupResponse.RuleGroupResponse.RuleGroupName,
                        createRuleGroupResponse.RuleGroupResponse.RuleGroupArn);
                }
                catch (InsufficientCapacityException ice)
                {
                    // This is the service lacking capacity in the region, not the rule group's own
                    // capacity setting.
                    _logger.LogWarning(ice,
                        "AWS Network Firewall in Region: {RegionName} couldn't perform the operation because It doesn't " +
                        "currently have enough available capacity to fulfill our request.",
                        region.DisplayName);
                    return new ServiceResponse<bool>(false, ResponseStatus.BackendError,
                        $"AWS Network Firewall in Region: {region.DisplayName} couldn't perform the operation because It doesn't " +
                        $"currently have enough available capacity to fulfill our request.");
                }
                catch (LimitExceededException lee)
                {
                    // Raised when creating the group would break one of the account's service
                    // limits.
                    _logger.LogWarning(lee,
                        "AWS Network Firewall in Region: {RegionName} couldn't perform the operation because doing so would violate a limit setting.",
                        region.DisplayName);
                    return new ServiceResponse<bool>(false, ResponseStatus.BackendError,
                        $"AWS Network Firewall in Region: {region.DisplayName} couldn't perform the operation because doing so would " +
                        $"violate a limit setting.");
                }
            }
            else
            {
                // current rule group not null, we need to update it
                var updateRuleGroupRequest = new UpdateRuleGroupRequest
                {
                    RuleGroupName = statefulRuleGroupName,
                    RuleGroupArn = currentRuleGroup.RuleGroupResponse.RuleGroupArn,
                    Description = ruleGroupDescription,
                    Type = RuleGroupType.STATEFUL,
                    RuleGroup = new RuleGroup
                    {
                        RulesSource = new RulesSource
                        {
                            StatefulRules = enabledIps.Take(totalIOCsToBeExported).Select(ioc => new StatefulRule
                            {
                                Action = StatefulAction.DROP,
                                Header = new Header
                                {
                                    Source = "$HOME_NET",
                                    SourcePort = "ANY",
                                    Destination = ioc.Type == IndicatorType.IP_PORT
                                        ? ioc.Value.Split(":").First()
                                        : ioc.Value,
                                    DestinationPort = ioc.Type == IndicatorType.IP_PORT ? ioc.Value.Split(":").Last() : "ANY",
                                    Direction = StatefulRuleDirection.ANY,
                                    Protocol = StatefulRuleProtocol.IP
                                },
                                RuleOptions =
                                [
                                    new RuleOption
                                    {
                                        // The rules are built exactly as in the create request.
                                        // This request sets no Capacity, which is why the rule
                                        // limit above uses the existing group's capacity. It
                                        // carries the UpdateToken returned by the describe call.
                                        Keyword = "sid",
                                        Settings = [$"{ioc.Id}"] // store reference in sid to either use later
                                    }
                                ]
                            }).ToList()
                        },
                        RuleVariables = new RuleVariables
                        {
                            IPSets = exportSettings.RulesVariables is null
                                ? null
                                : await GetIPSetsRuleVariables(exportSettings.RulesVariables
                                    .Where(v => v.Name.ToLower() == "home_net").ToList()),
                            PortSets = null
                        },
                        StatefulRuleOptions = new StatefulRuleOptions
                        {
                            RuleOrder = RuleOrder.DEFAULT_ACTION_ORDER
                        },
                    },
                    UpdateToken = currentRuleGroup.UpdateToken
                };

                UpdateRuleGroupResponse? updateRuleGroupResponse = null;
                // The update token ties this request to the state seen at describe time. If the
                // group changed or vanished between the two calls, one of the catch blocks below
                // ends the export.
                try
                {
                    _logger.LogDebug("Updating Stateful Rule Group: {RuleGroupName}",
                        currentRuleGroup.RuleGroupResponse.RuleGroupName);
                    var updateRuleGroupResponseResult = await awsClient.UpdateRuleGroupAsync(updateRuleGroupRequest);
                    updateRuleGroupResponse = updateRuleGroupResponseResult;
                    _logger.LogDebug("Updated Stateful Rule Group: {RuleGroupName} with ARN: {RuleGroupArn}",
                        updateRuleGroupResponse.RuleGroupResponse.RuleGroupName,
                        updateRuleGroupResponse.RuleGroupResponse.RuleGroupArn);
                }
                catch (ResourceNotFoundException rnfe)
                {
                    var message =
                        "Stateful Rule Group Was not found name: {RuleGroupName} with ARN: {RuleGroupArn} " +
                        "in AWS Network Firewall in Region: {RegionName}.";
                    _logger.LogError(rnfe, message,
                        currentRuleGroup.RuleGroupResponse.RuleGroupName,
                        currentRuleGroup.RuleGroupResponse.RuleGroupArn, region.DisplayName);
                    // A group deleted after the describe call is reported as NotFound rather than
                    // as a backend error.
                    return new ServiceResponse<bool>(false, ResponseStatus.NotFound,
                        $"Stateful Rule Group Was not found name: {currentRuleGroup.RuleGroupResponse.RuleGroupName} with ARN: {currentRuleGroup.RuleGroupResponse.RuleGroupArn} " +
                        $"in AWS Network Firewall in Region: {region.DisplayName}.");
                }
                catch (InvalidTokenException ite)
                {
                    // A stale token means the group was modified after it was described; a rerun
                    // describes it again and gets a fresh token.
                    var message =
                        "Update token is invalid or stale for Stateful Rule Group: {RuleGroupName}" + 
                        " with ARN: {RuleGroupArn} in AWS Network Firewall in Region: {RegionName}.";
                    _logger.LogError(ite, message,
                        currentRuleGroup.RuleGroupResponse.RuleGroupName,
                        currentRuleGroup.RuleGroupResponse.RuleGroupArn, region.DisplayName);
                    return new ServiceResponse<bool>(false, ResponseStatus.BackendError,
                        $"Update token is invalid or stale for Stateful Rule Group: {currentRuleGroup.RuleGroupResponse.RuleGroupName}" +
                        $" with ARN: {currentRuleGroup.RuleGroupResponse.RuleGroupArn} in AWS Network Firewall in Region: {region.DisplayName}.");
                }
            }

            // Reached only after a create or update call has returned without an exception.
            _logger.LogInformation("Finished Exporting Malicious IPs IOCs for AWS Connector Export: ({Name}).",
                awsExport.Name);
            return new ServiceResponse<bool>(true, ResponseStatus.Ok);
        }
        catch (InternalServerErrorException ise)
        {
            // The outer catch blocks cover every AWS call in the method, including the describe
            // and delete calls, which have no handlers of their own for these exceptions.
            _logger.LogWarning(ise,
                "AWS Network Firewall in Region: {RegionName} couldn't perform the operation and returned an " +
                "Internal Server Error Exception.", region.DisplayName);
            _logger.LogWarning(ise.ToString());
            return new ServiceResponse<bool>(false, ResponseStatus.BackendError,
                $"AWS Network Firewall in Region: {region.DisplayName} couldn't perform the operation and returned an " +
                $"Internal Server Error Exception.");
        }
        catch (ThrottlingException te)
        {
            // Throttling is reported as a backend error, and nothing is retried here.
            const string message =
                "AWS Network Firewall in Region: {RegionName} returned a Throttling Exception indicating that we are sending too many requests.";
            _logger.LogWarning(te, message, region.DisplayName);
            return new ServiceResponse<bool>(false, ResponseStatus.BackendError,
                $"AWS Network Firewall in Region: {region.DisplayName} returned a Throttling Exception indicating that we are sending too many requests.");
        }
        catch (InvalidRequestException ire)
        {
            // Only this case maps to BadRequest, and the service's own message is passed through
            // to the caller.
            const string message = "Invalid Request sent to AWS Network Firewall: {Message}.";
            _logger.LogError(ire, message, ire.Message);
            return new ServiceResponse<bool>(false, ResponseStatus.BadRequest,
                $"Invalid Request sent to AWS Network Firewall: {ire.Message}.");
        }
        catch (TaskCanceledException tce)
        {
            // A cancelled task is reported to the caller as a failure to reach the regional API.
            const string message = "BrameRix was unable to connect to AWS Network Firewall API in Region: {RegionName}.";
            _logger.LogError(tce, message, region.DisplayName);
            return new ServiceResponse<bool>(false, ResponseStatus.BackendError,
                $"BrameRix was unable to connect to AWS Network Firewall API in Region: {region.DisplayName}.");
        }
        catch (Exception ex)
        {
            // Catches everything else, including failures of the database query, since that query
            // runs inside the same try block.
            const string message =
                "Unexpected error encountered while Exporting Malicious IPs IOCs for AWS Connector Export: ({Name}), details: {Message}";
            _logger.LogError(ex, message, awsExport.Name, ex.Message);
            return new ServiceResponse<bool>(false, ResponseStatus.BackendError,
                $"Unexpected error encountered while Exporting Malicious IPs IOCs for AWS Connector Export: ({awsExport.Name}), details: {ex.Message}");
        }
    }
}
