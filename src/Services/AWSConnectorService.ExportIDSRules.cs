/*
 * Exports the enabled IDS rules to AWS Network Firewall as one stateful rule group for a given
 * connector export and region. It builds the rule variable list and gets the compiled rules text
 * from the IDS rule service. It then looks up the existing group to choose between creating it,
 * updating it, or deleting and recreating it when capacity or rule order must change. Before
 * sending, it cuts the rules text to the group's capacity and to a 2,000,000-character limit, and
 * each cut adds a warning. Failures are caught and returned as unsuccessful ServiceResponse values
 * with readable messages, while success reports OK or OkWithWarnings.
 */
using System.Text.RegularExpressions;
using Amazon;
using Amazon.NetworkFirewall;
using Amazon.NetworkFirewall.Model;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using BrameRix.Services.Interfaces;

namespace BrameRix.Services;

public partial class AWSConnectorService : IAWSConnectorService
{
    /// <summary>
    /// Every path ends in a ServiceResponse rather than an exception. Failures return Success false
    /// with a status and a message, and only the last line reports success, carrying the warnings
    /// gathered along the way.
    /// </summary>
    public async Task<ServiceResponse<bool>> ExportIDSRulesToAwsNetworkFirewallAsStatefulRuleGroup(Connector awsExport,
        RegionEndpoint region, AwsConnectorSettings exportSettings)
    {
        _logger.LogDebug("Exporting IDS Rules to AWS Network Firewall as Stateful Rule Group for AWS Connector Export: ({Name})",
            awsExport.Name);

        // Captured once so that this single timestamp goes to the rule service together with the
        // export's UpdatedAt when the payload is requested.
        var lastUpdateTimestamp = _dateTimeProvider.UtcNow;
        // Each request to the firewall API is limited to 30 seconds under this config.
        AmazonNetworkFirewallConfig networkFirewallAwsConfig = new()
        {
            RegionEndpoint = region,
            Timeout = TimeSpan.FromSeconds(30)
        };
        // Collects warnings from the rule service and from each settings conflict or trimming
        // step; trimming warnings are inserted at the front so they lead the list.
        List<string> generatedWarnings = [];
        using AmazonNetworkFirewallClient networkFirewallClient = new AmazonNetworkFirewallClient(awsExport.ConnectorCredential.UserName, awsExport.ConnectorCredential.Password, networkFirewallAwsConfig);
        try
        {
            var settingsResponse = await _settingsService.GetAppSettingsAsync();

            // The rule service needs these settings to build the rules text, so the export stops
            // before any firewall call without them.
            if (!settingsResponse.Success)
            {
                _logger.LogError("Could not get app settings.");
                return new ServiceResponse<bool>(false, ResponseStatus.BackendError, "Could not get app settings.");
            }

            // Builds the variable names the rule service may reference. HOME_NET and EXTERNAL_NET
            // are added by default unless an IP_SET variable with that name is configured, and
            // every configured name follows. For example, a configured IP_SET HOME_NET and
            // PORT_SET WEB_PORTS give [EXTERNAL_NET, HOME_NET, WEB_PORTS].
            List<string> ruleVariableNames = [];
            if (exportSettings.RulesVariables is null || !exportSettings.RulesVariables.Any(rv =>
                    rv.Type == AwsConnectorIdsRuleVariableType.IP_SET && rv.Name == "HOME_NET"))
            {
                ruleVariableNames.Add("HOME_NET");
            }

            if (exportSettings.RulesVariables is null || !exportSettings.RulesVariables.Any(rv =>
                    rv.Type == AwsConnectorIdsRuleVariableType.IP_SET && rv.Name == "EXTERNAL_NET"))
            {
                ruleVariableNames.Add("EXTERNAL_NET");
            }

            if (exportSettings.RulesVariables is not null)
            {
                ruleVariableNames.AddRange(exportSettings.RulesVariables.Select(rv => rv.Name).ToList());
            }

            // The payload key joins the export id with a hash of the variable names, so the same
            // export with a different variable list asks for a differently keyed payload.
            var rulesPayloadKey = $"awsConnector_{awsExport.Id}_variables_{HashRuleVariableNames(ruleVariableNames)}";

            // The rule service receives the settings, the key, the variable names, the export's
            // UpdatedAt and the captured timestamp; its result wraps the rules text as content
            // that is read below.
            ServiceResponse<GeneratedPayload> stringPayload =
                await _idsRuleService.GetEnabledAndTransformedIDSRulesAsync(
                    settingsResponse.Data, rulesPayloadKey, true, ruleVariableNames, null, awsExport.UpdatedAt,
                    lastUpdateTimestamp);

            // A failed rule fetch ends the export before the firewall is contacted.
            if (!stringPayload.Success)
            {
                _logger.LogError("Could not get final rules string.");
                return new ServiceResponse<bool>(false, ResponseStatus.BackendError, "Could not get final rules string.");
            }

            // While rule compilation is still under way, the export stops here and passes the
            // service's success flag, status and summary through unchanged, so no firewall call is
            // made.
            if (stringPayload is { Success: true, StatusCode: ResponseStatus.IDSRulesCompilationUnderProcess })
            {
                return new ServiceResponse<bool>(stringPayload.Success, stringPayload.StatusCode, stringPayload.ErrorSummary);
            }

            // Rule-service warnings are kept only when its status is OkWithWarnings.
            if (stringPayload.StatusCode == ResponseStatus.OkWithWarnings && stringPayload.Warnings.Count > 0)
            {
                generatedWarnings.AddRange(stringPayload.Warnings);
            }

            string idsRulesString;
            // The payload content is disposed once its text has been read into memory.
            using (stringPayload.Data)
            {
                idsRulesString = await stringPayload.Data.ReadAsStringAsync();
            }

            // There is one group name per configured prefix: the prefix "prod" gives
            // "prod-suricata-rules". The describe, delete, create and update calls all use this
            // name.
            string ruleGroupName = string.Concat(_appConfig.AdvancedSettings.AwsExportsNamePrefix, "-suricata-rules");

            // Stays null when no group exists; null later selects the create path.
            DescribeRuleGroupResponse? response = null;
            // get rule group arn
            try
            {
                DescribeRuleGroupRequest request = new DescribeRuleGroupRequest()
                {
                    Type = RuleGroupType.STATEFUL,
                    RuleGroupName = ruleGroupName
                };
                _logger.LogDebug("Obtaining Stateful Rule Group: {RuleGroupName}", ruleGroupName);
                response = await networkFirewallClient.DescribeRuleGroupAsync(request);

                _logger.LogDebug("Found Stateful Rule Group: {Name} with ARN: {Arn}",
                    response.RuleGroupResponse.RuleGroupName, response.RuleGroupResponse.RuleGroupArn);

                // A group that is still being deleted can be neither updated nor recreated, so the
                // export fails and asks for a rerun.
                if (response.RuleGroupResponse.RuleGroupStatus == ResourceStatus.DELETING)
                {
                    _logger.LogWarning("Stateful Rule Group ({Name}) is still being deleted by AWS Network Firewall, please re-run the export again in few minutes.",
                        response.RuleGroupResponse.RuleGroupName);
                    return new ServiceResponse<bool>(false, ResponseStatus.BackendError, $"Stateful Rule Group ({response.RuleGroupResponse.RuleGroupName}) is still being deleted by AWS Network Firewall, please re-run the export again in few minutes.");
                }
            }
            catch (ResourceNotFoundException e)
            {
                // A missing group is the normal first-export case. The response stays null and the
                // group is created below.
                _logger.LogDebug(e, "Rule Group: {RuleGroupName} was not found in region.", ruleGroupName);
            }

            // The description carries the current UTC time, so each export changes the group's
            // description.
            var ruleGroupDescription = $"This Rule Group is automatically managed by BrameRix, last update (UTC): {DateTime.UtcNow}";

            // Set when the existing group's capacity or rule order differs from the settings and
            // no firewall policy uses the group.
            var recreateRuleGroup = false;
            // AWS Network Firewall fixes a rule group's capacity when the group is created, so a
            // changed capacity can only be applied by deleting and recreating the group.
            if (response != null && exportSettings.Capacity != response?.RuleGroupResponse?.Capacity)
            {
                // Without a capacity there is nothing to compare against or to limit the rule
                // count by, so the export stops.
                if (response.RuleGroupResponse.Capacity is null)
                {
                    _logger.LogError(
                        "AWS Network Firewall returned a rule group without capacity information for rule group: {RuleGroupName}. This may indicate an API issue.",
                        response.RuleGroupResponse.RuleGroupName);
                    return new ServiceResponse<bool>(false, ResponseStatus.BackendError, $"AWS Network Firewall returned a rule group without capacity " +
                                                                        $"information for rule group: {response.RuleGroupResponse.RuleGroupName}. " +
                                                                        $"This may indicate an API issue.");
                }

                // A group referenced by firewall policies cannot be deleted. The capacity change
                // is therefore only reported as a warning, and the export continues with the
                // group's old capacity.
                if (response?.RuleGroupResponse.NumberOfAssociations > 0)
                {
                    var recreateIncompleteMessage = $"Can not update the capacity of AWS Network Firewall Stateful " +
                                                    $"Rule Group ({ruleGroupName}) from {response.RuleGroupResponse.Capacity.Value} " +
                                                    $"to {exportSettings.Capacity} since the rule group already used in {response.RuleGroupResponse.NumberOfAssociations} firewall policies, please " +
                                                    $"remove the rule group from those policies or delete it so that BrameRix can " +
                                                    $"recreate the rule group with the new Capacity.";
                    _logger.LogWarning(recreateIncompleteMessage);
                    generatedWarnings.Add(recreateIncompleteMessage);
                }
                else
                {
                    recreateRuleGroup = true;
                }
            }

            // The stateful rule order is also fixed when a group is created. The setting is
            // converted through GetRuleOrder before it is compared with the group's current order.
            if (response != null &&
                await GetRuleOrder(exportSettings.StatefulRuleOrder) != response?.RuleGroup?.StatefulRuleOptions?.RuleOrder)
            {
                if (response?.RuleGroupResponse.NumberOfAssociations > 0)
                {
                    // The last placeholder repeats the group's current order as the value the
                    // settings can be reverted to.
                    var warnMessage = string.Format(
                        "Can not update Rule Order of AWS Network Firewall Stateful Rule Group ({0}) from {1} to {2} " +
                        "since the rule group already used in {3} firewall policies, please remove the " +
                        "rule group from those policies so that BrameRix can update the Rule Group settings " +
                        "or revert the Stateful rule order to {4} in export settings.",
                        ruleGroupName, await GetRuleOrderAsWord(response.RuleGroup?.StatefulRuleOptions?.RuleOrder ?? RuleOrder.DEFAULT_ACTION_ORDER),
                        await GetRuleOrderAsWord(exportSettings.StatefulRuleOrder),
                        response.RuleGroupResponse.NumberOfAssociations,
                        await GetRuleOrderAsWord(response.RuleGroup?.StatefulRuleOptions?.RuleOrder ?? RuleOrder.DEFAULT_ACTION_ORDER));
                    _logger.LogWarning(warnMessage);
                    generatedWarnings.Add(warnMessage);
                }
                else
                {
                    recreateRuleGroup = true;
                }
            }

            // The number of seconds to wait before each delete attempt; it doubles after every
            // attempt.
            var waitTime = 2;
            // The association count is checked again, so a group used by policies is never deleted
            // here.
            if (recreateRuleGroup && response?.RuleGroupResponse.NumberOfAssociations == 0)
            {
                _logger.LogDebug("Deleting Stateful Rule Group: {RuleGroupName}...",
                    response?.RuleGroupResponse.RuleGroupName);
                // Each round sleeps and then asks AWS to delete the group; only
                // ResourceNotFoundException, meaning the group is gone, ends the loop. The waits
                // run 2, 4, 8, 16, 32 and 64 seconds. After the sixth attempt waitTime becomes 128
                // and the export fails, about 126 seconds in all.
                while (true)
                {
                    _logger.LogDebug("Sleep for {WaitTime} seconds.", waitTime);
                    Thread.Sleep(waitTime * 1000);

                    var deleteRequest
                        = new DeleteRuleGroupRequest
                        {
                            RuleGroupArn = response?.RuleGroupResponse.RuleGroupArn,
                            RuleGroupName = response?.RuleGroupResponse.RuleGroupName,
                            Type = RuleGroupType.STATEFUL
                        };
                    DeleteRuleGroupResponse? deleteResponse = null;

                    try
                    {
                        // A normal return means the group still exists, so the loop waits longer
                        // and tries again.
                        deleteResponse = await networkFirewallClient.DeleteRuleGroupAsync(deleteRequest);
                    }
                    catch (ResourceNotFoundException e)
                    {
                        _logger.LogDebug(e, "Deleted Stateful Rule Group: {RuleGroupName} with ARN: {RuleGroupArn}",
                            response?.RuleGroupResponse.RuleGroupName, response?.RuleGroupResponse.RuleGroupArn);
                        break;
                    }

                    waitTime *= 2;
                    // The loop repeats while the next wait is at most 64 seconds; otherwise the
                    // block below ends the export, keeping the warnings gathered so far.
                    if (waitTime <= 64) continue;
                    {
                        _logger.LogWarning("AWS Network Firewall took too long to delete Stateful Rule Group {RuleGroupName}.",
                            response?.RuleGroupResponse.RuleGroupName);
                        return new ServiceResponse<bool>(false, ResponseStatus.BackendError,
                            $"AWS Network Firewall took too long to delete Stateful Rule Group {response?.RuleGroupResponse.RuleGroupName}, please wait for a couple of minutes and" +
                            $" re-run the export again, or wait for the scheduled export to run.", generatedWarnings);
                    }
                }

                // Clearing the response sends the code below down the create path, with the new
                // capacity and rule order.
                response = null;
            }

            // The rule service joins the rules with "\n" and adds no trailing newline, so the rules
            // are counted as the newlines plus one: three rules give two newlines and a count of three.
            var countRulesRequestedToBeExported = System.Text.RegularExpressions.Regex.Matches(idsRulesString, "\n").Count + 1;
            var maximumNumRulesToExport = countRulesRequestedToBeExported;

            // A new group is limited by the configured capacity. An existing group is limited by
            // the capacity it already has, which can differ from the settings when a policy
            // association blocked recreation.
            if (response is null)
            {
                maximumNumRulesToExport = exportSettings.Capacity;
            }
            else
            {
                // The capacity is checked again here because it bounds how many rules are sent to
                // an existing group.
                if (!response.RuleGroupResponse.Capacity.HasValue)
                {
                    _logger.LogError(
                        "AWS Network Firewall returned a rule group without capacity information for rule group: {RuleGroupName}. This may indicate an API issue.",
                        response.RuleGroupResponse.RuleGroupName);
                    return new ServiceResponse<bool>(false, ResponseStatus.BackendError, $"AWS Network Firewall returned a rule group without capacity information for rule group: {response.RuleGroupResponse.RuleGroupName}. This may indicate an API issue.");
                }
                maximumNumRulesToExport = response.RuleGroupResponse.Capacity.Value;
            }

            // Cuts the rules text to maximumNumRulesToExport lines, one rule each. For example, a
            // capacity of 100 and a text of 150 rules keeps the first 100 rules, so
            // removedRulesCount is 150 - 100 = 50.
            if (maximumNumRulesToExport < countRulesRequestedToBeExported)
            {
                var rulesListCount = maximumNumRulesToExport;
                _logger.LogDebug(
                    "removing rules so that rules list count is equal to maximumNumRulesToExport of {MaxRules}...",
                    rulesListCount);

                var splitArr = idsRulesString.Split("\n", StringSplitOptions.None).Take(rulesListCount);
                idsRulesString = string.Join("\n", splitArr);
                var removedRulesCount = countRulesRequestedToBeExported - rulesListCount;

                var rulesListLengthExceedsGroupCapacity =
                    $"Enabled IDS Rules list count exceeds current stateful group capacity, we removed ({removedRulesCount}) " +
                    $"IDS rules from the end of the rules list so that we can update the stateful rule group " +
                    $"in AWS Firewall (rules are ordered ascendingly by SID), to avoid this, please increase the" +
                    $" export capacity to minimum of ({countRulesRequestedToBeExported}) or disable some IDS Rules.";

                _logger.LogWarning(rulesListLengthExceedsGroupCapacity);
                // Index 0 puts this warning ahead of the rule-service warnings.
                generatedWarnings.Insert(0, rulesListLengthExceedsGroupCapacity);
            }

            _logger.LogDebug("rules string size: {DataLength}", idsRulesString.Length);
            // 2 MB
            if (idsRulesString.Length > 2000000)
            {
                var removedRulesCount = 0;
                _logger.LogDebug(
                    "removing rules so that rules list size is less than 2M bytes...");
                var totalRulesSize = 0;
                var rulesCount = System.Text.RegularExpressions.Regex.Matches(idsRulesString.TrimEnd(), Environment.NewLine)
                    .Count;
                // TakeWhile is lazy, so totalRulesSize only grows while string.Join enumerates
                // result2 on the next line.
                var result2 = idsRulesString.TrimEnd()
                    .Split(Environment.NewLine, StringSplitOptions.None).TakeWhile(rule =>
                    {
                        totalRulesSize += rule.Length + Environment.NewLine.Length;
                        return totalRulesSize < 2000000;
                    });
                idsRulesString = string.Join(Environment.NewLine, result2);
                removedRulesCount = rulesCount - System.Text.RegularExpressions.Regex.Matches(idsRulesString.TrimEnd(), Environment.NewLine)
                    .Count;

                var rulesListLengthExceedsLimit =
                    $"Enabled IDS Rules list file length exceeds AWS Network Firewall limit of 2,000,000 bytes, we removed ({removedRulesCount}) IDS rules from the end of the rules list " +
                    $"so that we can update the stateful rule group in AWS Firewall (rules are ordered ascendingly by SID), " +
                    $"to avoid this, please disable some of the enabled rules.";
                _logger.LogWarning(rulesListLengthExceedsLimit);
                // Inserted after the capacity warning, so this warning comes first in the list.
                generatedWarnings.Insert(0, rulesListLengthExceedsLimit);
            }

            // Create Rule Group if it is not present (new).
            if (response is null)
            {
                // A new group takes its capacity, rule order and variables from the export
                // settings; the IP and port sets are left null when no variables are configured.
                CreateRuleGroupRequest createRuleGroupRequest = new()
                {
                    RuleGroupName = ruleGroupName,
                    Description = ruleGroupDescription,
                    Capacity = exportSettings.Capacity,
                    Type = RuleGroupType.STATEFUL,
                    RuleGroup = new RuleGroup()
                    {
                        RulesSource = new RulesSource()
                        {
                            RulesString = idsRulesString
                        },
                        StatefulRuleOptions = new StatefulRuleOptions()
                        {
                            RuleOrder = await GetRuleOrder(exportSettings.StatefulRuleOrder),
                        },
                        RuleVariables = new RuleVariables
                        {
                            IPSets = exportSettings.RulesVariables is null ? null : await GetIPSetsRuleVariables(exportSettings.RulesVariables),
                            PortSets = exportSettings.RulesVariables is null ? null : await GetPortSetsRuleVariables(exportSettings.RulesVariables)
                        }
                    }
                };

                CreateRuleGroupResponse? createRuleGroupResponse = null;
                try
                {
                    _logger.LogDebug("Creating Stateful Rule Group: {RuleGroupName}", ruleGroupName);
                    createRuleGroupResponse = await networkFirewallClient.CreateRuleGroupAsync(createRuleGroupRequest);
                    _logger.LogDebug("Created Stateful Rule Group: {Name} with ARN: {Arn}",
                        createRuleGroupResponse.RuleGroupResponse.RuleGroupName, createRuleGroupResponse.RuleGroupResponse.RuleGroupArn);
                }
                catch (InsufficientCapacityException e)
                {
                    // Capacity and limit errors from the create call both end the export with
                    // BackendError, and the collected warnings are not returned.
                    _logger.LogWarning(e, "AWS Network Firewall in Region: {RegionName} couldn't perform the operation because It doesn't currently have enough available capacity to fulfill our request.", region.DisplayName);
                    return new ServiceResponse<bool>(false, ResponseStatus.BackendError, $"AWS Network Firewall in Region: {region.DisplayName} couldn't perform the operation because It doesn't currently have enough available capacity to fulfill our request.");
                }
                catch (LimitExceededException e)
                {
                    _logger.LogWarning(e, "AWS Network Firewall in Region: {RegionName} couldn't perform the operation because doing so would violate a limit setting.", region.DisplayName);
                    return new ServiceResponse<bool>(false, ResponseStatus.BackendError, $"AWS Network Firewall in Region: {region.DisplayName} couldn't perform the operation because doing so would violate a limit setting.");
                }
            }
            // update
            else
            {
                // The update request carries no capacity, because the existing group keeps the
                // capacity it was created with; the rules text, rule order and variables are
                // replaced. The UpdateToken from the describe call lets AWS reject the update if
                // the group changed after it was read.
                UpdateRuleGroupRequest updateRuleGroupRequest = new()
                {
                    RuleGroupName = response.RuleGroupResponse.RuleGroupName,
                    Description = ruleGroupDescription,
                    Type = RuleGroupType.STATEFUL,
                    RuleGroup = new RuleGroup()
                    {
                        RulesSource = new RulesSource()
                        {
                            RulesString = idsRulesString
                        },
                        StatefulRuleOptions = new StatefulRuleOptions()
                        {
                            RuleOrder = await GetRuleOrder(exportSettings.StatefulRuleOrder),
                        },
                        RuleVariables = new RuleVariables
                        {
                            IPSets = exportSettings.RulesVariables is null ? null : await GetIPSetsRuleVariables(exportSettings.RulesVariables),
                            PortSets = exportSettings.RulesVariables is null ? null : await GetPortSetsRuleVariables(exportSettings.RulesVariables)
                        }
                    },
                    UpdateToken = response.UpdateToken
                };

                UpdateRuleGroupResponse? updateRuleGroupResponse;
                try
                {
                    _logger.LogDebug("Updating Stateful Rule Group: {RuleGroupName}", response.RuleGroupResponse.RuleGroupName);
                    updateRuleGroupResponse = await networkFirewallClient.UpdateRuleGroupAsync(updateRuleGroupRequest);
                    _logger.LogDebug("Updated Stateful Rule Group: {Name} with ARN: {Arn}",
                        updateRuleGroupResponse.RuleGroupResponse.RuleGroupName, updateRuleGroupResponse.RuleGroupResponse.RuleGroupArn);
                }
                catch (ResourceNotFoundException e)
                {
                    // The group disappeared between the describe and update calls; this is the
                    // only path that returns NotFound.
                    _logger.LogError(e, "Stateful Rule Group Was not found name: {RuleGroupName} with ARN: {RuleGroupArn} in AWS Network Firewall in Region: {RegionName}.", response.RuleGroupResponse.RuleGroupName, response.RuleGroupResponse.RuleGroupArn, region.DisplayName);
                    return new ServiceResponse<bool>(false, ResponseStatus.NotFound, $"Stateful Rule Group Was not found name: {response.RuleGroupResponse.RuleGroupName} with ARN: {response.RuleGroupResponse.RuleGroupArn} in AWS Network Firewall in Region: {region.DisplayName}.");
                }
                catch (InvalidTokenException e)
                {
                    // A change made to the group after it was described makes the token stale, and
                    // the export fails without sending the rules.
                    _logger.LogError(e, "Update token is invalid or stale for Stateful Rule Group: {RuleGroupName} with ARN: {RuleGroupArn} in AWS Network Firewall in Region: {RegionName}.", response.RuleGroupResponse.RuleGroupName, response.RuleGroupResponse.RuleGroupArn, region.DisplayName);
                    return new ServiceResponse<bool>(false, ResponseStatus.BackendError, $"Update token is invalid or stale for Stateful Rule Group: {response.RuleGroupResponse.RuleGroupName} with ARN: {response.RuleGroupResponse.RuleGroupArn} in AWS Network Firewall in Region: {region.DisplayName}.");
                }
            }
        }
        catch (InternalServerErrorException e)
        {
            // These outer handlers cover every call in the try block, including the settings and
            // rule-service calls, and each returns a failed response without the collected
            // warnings. Internal server errors are logged twice, the second time with the full
            // exception text.
            _logger.LogWarning(e, "AWS Network Firewall in Region: {DisplayName} couldn't perform the operation and returned an Internal Server Error Exception.", region.DisplayName);
            _logger.LogWarning("{Exception}", e.ToString());
            return new ServiceResponse<bool>(false, ResponseStatus.BackendError, $"AWS Network Firewall in Region: {region.DisplayName} couldn't perform the operation and returned an Internal Server Error Exception.");
        }
        catch (ThrottlingException e)
        {
            _logger.LogWarning(e, "AWS Network Firewall in Region: {DisplayName} returned a Throttling Exception indicating that we are sending too many requests.", region.DisplayName);
            return new ServiceResponse<bool>(false, ResponseStatus.BackendError, $"AWS Network Firewall in Region: {region.DisplayName} returned a Throttling Exception indicating that we are sending too many requests.");
        }
        catch (InvalidRequestException e)
        {
            var errorMessage = "";
            // Messages that start with either prefix are reported as incompatible rule content, so
            // the user knows to disable or fix rules; both branches return BadRequest.
            if (e.Message.StartsWith("stateful rule is invalid") || e.Message.StartsWith("RulesString is invalid"))
            {
                errorMessage =
                    $"Invalid/Incompatible IDS Rules sent to AWS Network Firewall, please disable or update the incompatible rules, details: {e.Message}.";
            }
            else
            {
                errorMessage = $"Invalid Request sent to AWS Network Firewall: {e.Message}.";
            }
            _logger.LogError(e, errorMessage);
            return new ServiceResponse<bool>(false, ResponseStatus.BadRequest, errorMessage);
        }
        catch (TaskCanceledException e)
        {
            // A cancelled task is reported as a failure to reach the firewall API in this region.
            _logger.LogError(e, "BrameRix was unable to connect to AWS Network Firewall API in Region: {DisplayName}.", region.DisplayName);
            return new ServiceResponse<bool>(false, ResponseStatus.BackendError, $"BrameRix was unable to connect to AWS Network Firewall API in Region: {region.DisplayName}.");
        }
        catch (Exception e)
        {
            // Any other exception, including one from the settings or rule services, becomes a
            // BackendError that carries the exception's message.
            _logger.LogError(e, "Unexpected error encountered while Exporting IDS Rules for AWS Connector Export: ({Name}), details: {Message}",
                awsExport.Name, e.Message);
            return new ServiceResponse<bool>(false, ResponseStatus.BackendError, $"Unexpected error encountered while Exporting IDS Rules for AWS Connector Export: ({awsExport.Name}), details: {e.Message}");
        }

        _logger.LogInformation("Finished Exporting IDS Rules for AWS Connector Export: ({Name}).", awsExport.Name);
        // Success reports OkWithWarnings whenever a warning was collected, and OK otherwise, and
        // carries the warnings list.
        return new ServiceResponse<bool>(true, generatedWarnings.Count > 0 ? ResponseStatus.OkWithWarnings : ResponseStatus.Ok, generatedWarnings);
    }
}
