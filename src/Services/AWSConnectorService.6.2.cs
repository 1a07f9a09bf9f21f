/*
 * Pushes the enabled, transformed IDS rules into one AWS Network Firewall stateful rule group,
 * creating it or updating it in place. The method loads app settings, builds the list of rule
 * variable names, and fetches the rules string. It then describes any existing group with the
 * configured name. If the requested capacity or rule order differs and no firewall policy uses the
 * group, it deletes the group and polls until AWS reports it gone. Next it trims the rules to the
 * group's capacity and to the 2,000,000 limit, then sends a create or update request. Non-fatal
 * problems collect as warnings, and AWS exceptions become failed ServiceResponse values.
 */
using Amazon;
using Amazon.NetworkFirewall;
using Amazon.NetworkFirewall.Model;
using BrameRix.Data.UnitOfWorks.Interfaces;
using BrameRix.Helpers;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using BrameRix.Services.Interfaces;
using Microsoft.Extensions.Options;
using Cronos;
using BrameRix.Models.Dto.IDSSettings;
using System.Text.RegularExpressions;

namespace BrameRix.Services;

public partial class AWSConnectorService : IAWSConnectorService
{
    /// <summary>
    /// Returns true with Ok or OkWithWarnings after a create or update succeeds. Every failure
    /// returns false with a status and message instead of throwing. Only the delete-timeout failure
    /// also carries the warnings gathered so far.
    /// </summary>
    public async Task<ServiceResponse<bool>> ExportToAwsAsync(AwsConnector awsExport, AwsConnectorExportSettings exportSettings, RegionEndpoint region)
    {
        _logger.LogInformation("Exporting IDS Rules for AWS Connector Export: ({Name}).", awsExport.Name);
        try
        {
            _logger.LogDebug("Exporting IDS Rules to AWS Network Firewall as Stateful Rule Group for AWS Connector Export: ({Name})", awsExport.Name);
            // With this 30 second client timeout, an unanswered call ends in the
            // TaskCanceledException catch at the bottom, which reports it as a failure to connect.
            AmazonNetworkFirewallConfig clientConfig = new()
            {
                RegionEndpoint = region,
                Timeout = TimeSpan.FromSeconds(30)
            };
            // Collects messages that don't stop the export, such as a capacity or rule order
            // change that cannot be applied, or rules dropped by trimming. The client below uses
            // the connector credential's UserName and Password as the AWS access key id and secret
            // key, and the using disposes it when the method exits.
            List<string> warnings = [];
            using AmazonNetworkFirewallClient client = new(awsExport.ConnectorCredential.UserName,
                awsExport.ConnectorCredential.Password, clientConfig);

            var appSettingsResponse = await _settingsService.GetAppSettingsAsync();

            // The settings are needed as input for building the rules string, so the export stops
            // here without them.
            if (!appSettingsResponse.Success)
            {
                _logger.LogError("Could not get app settings.");
                return new ServiceResponse<bool>(false, ResponseStatus.BackendError, "Could not get app settings.");
            }

            // HOME_NET and EXTERNAL_NET go into the list unless the user already defines an IP_SET
            // variable with that name; only the IP_SET type counts for this check. Every user
            // variable name is then appended. Example: user variables [IP_SET HOME_NET, PORT_SET
            // HTTP_PORTS] give [EXTERNAL_NET, HOME_NET, HTTP_PORTS]. With null RulesVariables the
            // list is [HOME_NET, EXTERNAL_NET].
            List<string> varsNamesToInclude = [];
            if (exportSettings.RulesVariables == null || 
                    !exportSettings.RulesVariables.Where(rv => rv.Type == AwsConnectorIdsRuleVariableType.IP_SET && rv.Name == "HOME_NET").Any())
                varsNamesToInclude.Add("HOME_NET");
            if (exportSettings.RulesVariables == null ||
                    !exportSettings.RulesVariables.Where(rv => rv.Type == AwsConnectorIdsRuleVariableType.IP_SET && rv.Name == "EXTERNAL_NET").Any())
                varsNamesToInclude.Add("EXTERNAL_NET");
            if (exportSettings.RulesVariables != null)
                varsNamesToInclude.AddRange(exportSettings.RulesVariables.Select(rv => rv.Name).ToList());

            // The key passed here is built from the connector id, so each connector export gets
            // its own value.
            var getRulesResponse = await _idsRuleService.GetEnabledAndTransformedIDSRulesAsync(appSettingsResponse.Data,
                $"awsConnector_{awsExport.Id}", true, varsNamesToInclude);

            if (!getRulesResponse.Success)
            {
                _logger.LogError("Could not get final rules string.");
                return new ServiceResponse<bool>(false, ResponseStatus.BackendError, "Could not get final rules string.");
            }

            // While rule compilation is still running, nothing is sent to AWS. The success flag,
            // status and description pass straight back to the caller, so the caller can tell this
            // case apart from a finished export.
            if (getRulesResponse.Success && getRulesResponse.StatusCode == ResponseStatus.IDSRulesCompilationUnderProcess)
            {
                return new ServiceResponse<bool> (getRulesResponse.Success, getRulesResponse.StatusCode, getRulesResponse.Description);
            }

            // Rule-building warnings are copied only when the status is OkWithWarnings and the
            // list is not empty.
            if (getRulesResponse.StatusCode == ResponseStatus.OkWithWarnings && getRulesResponse.Warnings.Count > 0)
                warnings.AddRange(getRulesResponse.Warnings);

            // Every export run uses the same fixed name, built from the configured prefix. That is
            // how a later run finds and replaces the group an earlier run created.
            string statefulRuleGroupName = $"{_appConfig.AdvancedSettings.AwsExportsNamePrefix}-suricata-rules";

            // Now we try to create or update stateful rule group
            // First we need to see if there is currently Rule group with the name

            DescribeRuleGroupResponse? oldRuleGroup = null;
            // A ResourceNotFoundException from the describe call leaves oldRuleGroup null, which
            // later selects the create path. Any other exception from this call goes to the outer
            // catch blocks.
            try
            {
                DescribeRuleGroupRequest describeRequest = new()
                {
                    Type = RuleGroupType.STATEFUL,
                    RuleGroupName = statefulRuleGroupName
                };
                _logger.LogDebug("Obtaining Stateful Rule Group: {RuleGroupName}", statefulRuleGroupName);
                oldRuleGroup = await client.DescribeRuleGroupAsync(describeRequest);
                _logger.LogDebug("Found Stateful Rule Group: {Name} with ARN: {Arn}"
                    , oldRuleGroup.RuleGroupResponse.RuleGroupName, oldRuleGroup.RuleGroupResponse.RuleGroupArn);

                // A group that is still being deleted cannot be updated, and a new group cannot be
                // created under its name yet, so the export fails and asks for a retry.
                if (oldRuleGroup.RuleGroupResponse.RuleGroupStatus == ResourceStatus.DELETING)
                {
                    // AWS is still deleting the stateful rule group with the same name from previous export, we can't proceed with the current export.
                    _logger.LogWarning("Stateful Rule Group ({Name}) is still being deleted by AWS Network Firewall, please re-run the export again in few minutes.",
                        oldRuleGroup.RuleGroupResponse.RuleGroupName);

                    return new ServiceResponse<bool>(false, ResponseStatus.BackendError, $"Stateful Rule Group ({oldRuleGroup.RuleGroupResponse.RuleGroupName})"
                        + $" is still being deleted by AWS Network Firewall, please re-run the export again in few minutes.");
                }
            }
            catch (ResourceNotFoundException ex)
            {
                _logger.LogDebug(ex, "Rule Group: {RuleGroupName} was not found in region.", statefulRuleGroupName);
            }

            // This timestamp is stored in the group's description on both the create and the
            // update path.
            string description = $"This Rule Group is automatically managed by BrameRix, last update (UTC): {DateTime.UtcNow}";
            // Set to true only when a capacity or rule order change is wanted and the group is in
            // no firewall policy. It decides whether the group is deleted so it can be recreated
            // with the new settings.
            bool deleteAndCreateStatefulRuleGroup = false;

            // The capacity of an existing group is compared with the requested one. When they
            // differ and the group is attached to any policy, the change is only reported as a
            // warning. The update then goes ahead with the old capacity, which also limits how
            // many rules are kept further down.
            if (oldRuleGroup is not null)
            {
                // Rule group exists and we need to check its capacity.
                if (exportSettings.Capacity != oldRuleGroup?.RuleGroupResponse?.Capacity)
                {
                    // users want change capacity to a new one. check if we have the permissions to do this.
                    if (oldRuleGroup.RuleGroupResponse.Capacity == null)
                    {
                        // A missing capacity makes the capacity change impossible to judge, so the
                        // export fails here.
                        _logger.LogError("AWS Network Firewall returned a rule group without capacity information for rule group: {RuleGroupName}. This may indicate an API issue.",
                            oldRuleGroup.RuleGroupResponse.RuleGroupName);

                        return new ServiceResponse<bool>(false, ResponseStatus.BackendError, $"AWS Network Firewall returned a rule group without capacity "
                            + $"information for rule group: {oldRuleGroup.RuleGroupResponse.RuleGroupName}. "
                            + $"This may indicate an API issue.");
                    }

                    // An attached group cannot be deleted, so the requested capacity is not
                    // applied. The user is told to detach or delete the group first.
                    if (oldRuleGroup?.RuleGroupResponse.NumberOfAssociations > 0)
                    {
                        string msg = $"Can not update the capacity of AWS Network Firewall Stateful "
                            + $"Rule Group ({statefulRuleGroupName}) from {oldRuleGroup.RuleGroupResponse.Capacity.Value} "
                            + $"to {exportSettings.Capacity} since the rule group already used in {oldRuleGroup.RuleGroupResponse.NumberOfAssociations} firewall policies, please "
                            + $"remove the rule group from those policies or delete it so that BrameRix can "
                            + $"recreate the rule group with the new Capacity.";
                        _logger.LogWarning(msg);
                        warnings.Add(msg);
                    }
                    else
                    {
                        deleteAndCreateStatefulRuleGroup = true;
                    }
                }
            }

            // GetRuleOrder maps the export setting to an AWS RuleOrder, which is compared with the
            // group's current order. As with capacity, an attached group only produces a warning
            // and keeps its current order. In the message, a group with no rule order is shown as
            // DEFAULT_ACTION_ORDER.
            if (oldRuleGroup is not null
                && await GetRuleOrder(exportSettings.StatefulRuleOrder) != oldRuleGroup?.RuleGroup?.StatefulRuleOptions?.RuleOrder)
            {
                // users want change Rule order to a different one. check if we have the permissions to do this.
                if (oldRuleGroup?.RuleGroupResponse.NumberOfAssociations > 0)
                {
                    string msg = $"Can not update Rule Order of AWS Network Firewall Stateful "
                        + $"Rule Group ({statefulRuleGroupName}) from {await GetRuleOrderAsWord(oldRuleGroup.RuleGroup?.StatefulRuleOptions?.RuleOrder ?? RuleOrder.DEFAULT_ACTION_ORDER)} "
                        + $"to {await GetRuleOrderAsWord(exportSettings.StatefulRuleOrder)} since the rule group already used in {oldRuleGroup.RuleGroupResponse.NumberOfAssociations} firewall policies, please "
                        + $"remove the rule group from those policies so that BrameRix can "
                        + $"update the Rule Group settings or revert the Stateful rule order to "
                        + $"{await GetRuleOrderAsWord(oldRuleGroup.RuleGroup?.StatefulRuleOptions?.RuleOrder ?? RuleOrder.DEFAULT_ACTION_ORDER)} in export settings.";
                    _logger.LogWarning(msg);
                    warnings.Add(msg);
                }
                else
                {
                    deleteAndCreateStatefulRuleGroup = true;
                }
            }

            // at this point deleteAndCreateStatefulRuleGroup can be true only if we have (capacity change or 
            // StatefulRuleOrder change) and those changes are applicable ie. Rule group is not in use in any 
            // firewall policies.
            if (deleteAndCreateStatefulRuleGroup && oldRuleGroup?.RuleGroupResponse.NumberOfAssociations == 0)
            {
                bool deleted = false;
                // Delete attempts come after sleeps of 2, 4, 8, 16, 32 and 64 seconds. After the
                // sleep of 64 seconds the value doubles to 128, the limit is passed and the export
                // fails. That means at most six delete calls and about 126 seconds of sleeping.
                // Thread.Sleep blocks the current thread during each wait.
                int totalSleepTimeSeconds = 2; // start by 2 seconds and double till 1 min
                _logger.LogDebug("Deleting Stateful Rule Group: {RuleGroupName}...", oldRuleGroup.RuleGroupResponse.RuleGroupName);
                while (true)
                {
                    _logger.LogDebug("Sleep for {WaitTime} seconds.", totalSleepTimeSeconds);
                    Thread.Sleep(totalSleepTimeSeconds * 1000); // needed because AWS limits the updates/deletes to only two in 15 seconds
                    DeleteRuleGroupRequest deleteRuleGroupRequest = new()
                    {
                        RuleGroupArn = oldRuleGroup.RuleGroupResponse.RuleGroupArn,
                        RuleGroupName = oldRuleGroup.RuleGroupResponse.RuleGroupName,
                        Type = RuleGroupType.STATEFUL
                    };

                    DeleteRuleGroupResponse? response = null;
                    try
                    {
                        // A delete call that succeeds does not end the loop; only a later
                        // ResourceNotFoundException confirms the group is gone. So the first call
                        // normally starts the deletion and a later call sees its result.
                        response = await client.DeleteRuleGroupAsync(deleteRuleGroupRequest);
                    }
                    catch (ResourceNotFoundException ex)
                    {
                        // Rule group delete successfully
                        _logger.LogDebug(ex, "Deleted Stateful Rule Group: {RuleGroupName} with ARN: {RuleGroupArn}"
                            , oldRuleGroup.RuleGroupResponse.RuleGroupName, oldRuleGroup.RuleGroupResponse.RuleGroupArn);
                        deleted = true;
                        break;
                    }

                    // The wait doubles after each attempt that has not yet confirmed the deletion.
                    totalSleepTimeSeconds *= 2;

                    if (totalSleepTimeSeconds > 64)
                    {
                        _logger.LogWarning("AWS Network Firewall took too long to delete Stateful Rule Group {RuleGroupName}."
                            , oldRuleGroup.RuleGroupResponse.RuleGroupName);
                        return new ServiceResponse<bool>(false, ResponseStatus.BackendError, $"AWS Network Firewall took too long to delete Stateful Rule Group {oldRuleGroup.RuleGroupResponse.RuleGroupName}"
                            + ", please wait for a couple of minutes and re-run the export again, or wait for the scheduled export to run."
                            , warnings);
                    }
                }
                // Clearing oldRuleGroup sends the flow to the create path, so the group is rebuilt
                // with the requested capacity and rule order.
                if (deleted)
                    oldRuleGroup = null;
            }


            // Counts matches of Environment.NewLine used as a regex pattern (\n on Linux, \r\n on
            // Windows), minus one. Example: "a\nb\nc\nd\ne\n" on Linux has 5 matches, so
            // numOfRules is 4.
            int numOfRules = Regex.Matches(getRulesResponse.Data, Environment.NewLine).Count - 1;
            int maximumNumRulesToExport = numOfRules;


            // A new group will have the requested capacity. An existing group keeps its own
            // capacity, which can differ from the request when a change was blocked above.
            if (oldRuleGroup == null)
            {
                maximumNumRulesToExport = exportSettings.Capacity; //Since we are creating new rule group we can export up to capacity
            }
            else
            {
                if (oldRuleGroup.RuleGroupResponse.Capacity == null)
                {
                    _logger.LogError("AWS Network Firewall returned a rule group without capacity information for rule group: {RuleGroupName}. This may indicate an API issue.",
                        oldRuleGroup.RuleGroupResponse.RuleGroupName);
                    return new ServiceResponse<bool>(false, ResponseStatus.BackendError, $"AWS Network Firewall returned a rule group without capacity information for rule group: " +
                        $"{oldRuleGroup.RuleGroupResponse.RuleGroupName}. This may indicate an API issue.");
                }
                maximumNumRulesToExport = oldRuleGroup.RuleGroupResponse.Capacity.Value;
            }

            // We can't export more than capacity rules so removing the last rules.
            if (maximumNumRulesToExport < numOfRules)
            {
                int numRulesBeforeDeletingExtra = 0;
                maximumNumRulesToExport++;
                _logger.LogDebug("removing rules so that rules list count is equal to maximumNumRulesToExport of {MaxRules}...", maximumNumRulesToExport);

                // When we trim the rules string after removing the extra rules at its end, except the 
                // last one we will have an empty line "Environment.NewLine" at the end. and this empty
                // line will be counted as a valid rule, so while checking the rule list length we need to
                // remove that empty line first so that we have a correct length.
                int numberOfLinesInRulesString = Regex.Matches(getRulesResponse.Data.TrimEnd(), Environment.NewLine).Count;
                // When the trimmed string has no more separators than the limit, nothing is cut.
                // The warning is still added and reports 0 removed rules.
                if (numberOfLinesInRulesString > maximumNumRulesToExport)
                {
                    // Take keeps the leading lines, so the rules removed are always the ones at
                    // the end of the string.
                    IEnumerable<string> newList = getRulesResponse.Data.TrimEnd().Split(Environment.NewLine).Take(maximumNumRulesToExport);
                    getRulesResponse.Data = string.Join(Environment.NewLine, newList);
                    int numRulesAfterDeletingExtra = Regex.Matches(getRulesResponse.Data.TrimEnd(), Environment.NewLine).Count;
                    numRulesBeforeDeletingExtra = numberOfLinesInRulesString - numRulesAfterDeletingExtra;
                }

                string msg = $"Enabled IDS Rules list count exceeds current stateful group capacity, " +
                        $"we removed ({numRulesBeforeDeletingExtra}) IDS rules from the end of the rules list so that we can update the stateful rule group in AWS Firewall " +
                        $"(rules are ordered ascendingly by SID), to avoid this, please increase the export capacity to minimum of ({numOfRules}) or disable some IDS Rules.";
                _logger.LogWarning(msg);
                // Insert(0) puts this trimming warning ahead of all earlier warnings.
                warnings.Insert(0, msg);
            }

            _logger.LogDebug("rules string size: {DataLength}", getRulesResponse.Data.Length);
            // The check uses string.Length, which counts UTF-16 characters, and compares it with
            // the 2,000,000 limit on the rules string. It runs after the capacity trim, so both
            // limits apply to the data that is sent.
            if (getRulesResponse.Data.Length > 2000000)
            {
                // Remove the extra rules from the rules string to make sure its size is less than 2,000,000 Bytes (about 2MB). this is the AWS Limitation
                int powerOfNumOfRulesToRemove = 0;
                
                _logger.LogDebug("removing rules so that rules list size is less than 2M bytes...");
                int totalRulesSize = 0;
                int numberOfLinesInRulesString = Regex.Matches(getRulesResponse.Data.TrimEnd(), Environment.NewLine).Count;
                // The TakeWhile predicate adds each line's length plus one separator to a captured
                // running total. It stops at the first line that brings the total to 2,000,000 or
                // more, and that line and every line after it are dropped. Because the total lives
                // outside the lambda, newList must be enumerated only once, which string.Join does
                // below.
                IEnumerable<string> newList = getRulesResponse.Data.TrimEnd().Split(Environment.NewLine).TakeWhile(line => 
                {
                    totalRulesSize += line.Length + Environment.NewLine.Length;
                    return totalRulesSize < 2000000;
                });

                getRulesResponse.Data = string.Join(Environment.NewLine, newList);
                // The number of removed rules is the separator count before trimming minus the
                // count after it.
                powerOfNumOfRulesToRemove = numberOfLinesInRulesString - Regex.Matches(getRulesResponse.Data.TrimEnd(), Environment.NewLine).Count;
                string msg = $"Enabled IDS Rules list file length exceeds AWS Network Firewall limit of 2,000,000 bytes, " +
                        $"we removed ({powerOfNumOfRulesToRemove}) IDS rules from the end of the rules list so that we can update the stateful rule group in AWS Firewall " +
                        $"(rules are ordered ascendingly by SID), to avoid this, please disable some of the enabled rules.";
                _logger.LogWarning(msg);
                warnings.Insert(0, msg);
            }

            // Both the create and the update request carry the same rules string, rule order and
            // variables. With null RulesVariables, IPSets and PortSets are sent as null.
            if (oldRuleGroup == null)
            {
                CreateRuleGroupRequest request = new()
                {
                    RuleGroupName = statefulRuleGroupName,
                    Description = description,
                    Capacity = exportSettings.Capacity,
                    Type = RuleGroupType.STATEFUL,
                    RuleGroup = new RuleGroup
                    {
                        RulesSource = new RulesSource
                        {
                            RulesString = getRulesResponse.Data
                        },
                        StatefulRuleOptions = new StatefulRuleOptions
                        {
                            RuleOrder = await GetRuleOrder(exportSettings.StatefulRuleOrder)
                        },
                        RuleVariables = new RuleVariables
                        {
                            IPSets = exportSettings.RulesVariables == null ? null : await GetIPSetsRuleVariables(exportSettings.RulesVariables),
                            PortSets = exportSettings.RulesVariables == null ? null : await GetPortSetsRuleVariables(exportSettings.RulesVariables)
                        }
                    },
                };

                // Capacity and limit errors from the create call become a failed response with a
                // message. Other exceptions go to the outer catch blocks.
                try
                {
                    _logger.LogDebug("Creating Stateful Rule Group: {RuleGroupName}", statefulRuleGroupName);
                    CreateRuleGroupResponse response = await client.CreateRuleGroupAsync(request);
                    _logger.LogDebug("Created Stateful Rule Group: {Name} with ARN: {Arn}"
                        , response.RuleGroupResponse.RuleGroupName, response.RuleGroupResponse.RuleGroupArn);
                }
                catch (InsufficientCapacityException ex)
                {
                    _logger.LogWarning(ex, "AWS Network Firewall in Region: {RegionName} couldn't perform the operation " +
                        "because It doesn't currently have enough available capacity to fulfill our request.", region.DisplayName);
                    return new ServiceResponse<bool>(false, ResponseStatus.BackendError, $"AWS Network Firewall in Region: {region.DisplayName} couldn't perform the operation "
                        + "because It doesn't currently have enough available capacity to fulfill our request.");
                }
                catch (LimitExceededException ex)
                {
                    _logger.LogWarning(ex, "AWS Network Firewall in Region: {RegionName} couldn't perform the operation " +
                        "because doing so would violate a limit setting.", region.DisplayName);
                    return new ServiceResponse<bool>(false, ResponseStatus.BackendError, $"AWS Network Firewall in Region: {region.DisplayName} couldn't perform the operation "
                        + "because doing so would violate a limit setting.");
                }
            }
            else
            {
                // Obtained rule group exists one and we need to update it since capacity is the same.
                UpdateRuleGroupRequest request = new UpdateRuleGroupRequest
                {
                    RuleGroupName = oldRuleGroup.RuleGroupResponse.RuleGroupName,
                    Description = description,
                    Type = RuleGroupType.STATEFUL,
                    RuleGroup = new RuleGroup
                    {
                        RulesSource = new RulesSource
                        {
                            RulesString = getRulesResponse.Data
                        },
                        StatefulRuleOptions = new StatefulRuleOptions
                        {
                            RuleOrder = await GetRuleOrder(exportSettings.StatefulRuleOrder)
                        },
                        RuleVariables = new RuleVariables
                        {
                            IPSets = exportSettings.RulesVariables == null ? null : await GetIPSetsRuleVariables(exportSettings.RulesVariables),
                            PortSets = exportSettings.RulesVariables == null ? null : await GetPortSetsRuleVariables(exportSettings.RulesVariables)
                        }
                    },
                    UpdateToken = oldRuleGroup.UpdateToken
                };

                // The update request sends no Capacity, and the UpdateToken comes from the
                // describe call. If the group changed after that call, AWS rejects the token and
                // the InvalidTokenException catch below reports it.
                try
                {
                    _logger.LogDebug("Updating Stateful Rule Group: {RuleGroupName}", oldRuleGroup.RuleGroupResponse.RuleGroupName);
                    UpdateRuleGroupResponse response = await client.UpdateRuleGroupAsync(request);
                    _logger.LogDebug("Updated Stateful Rule Group: {Name} with ARN: {Arn}"
                        , response.RuleGroupResponse.RuleGroupName, response.RuleGroupResponse.RuleGroupArn);
                }
                catch (ResourceNotFoundException ex)
                {
                    // The group was found earlier but can vanish before the update runs. That case
                    // is reported as NotFound rather than as a backend error.
                    _logger.LogError(ex, "Stateful Rule Group Was not found name: {RuleGroupName} with ARN: {RuleGroupArn} in AWS Network Firewall in Region: {RegionName}."
                        , oldRuleGroup.RuleGroupResponse.RuleGroupName, oldRuleGroup.RuleGroupResponse.RuleGroupArn, region.DisplayName);
                    return new ServiceResponse<bool>(false, ResponseStatus.NotFound, $"Stateful Rule Group Was not found name: {oldRuleGroup.RuleGroupResponse.RuleGroupName} with ARN:"
                        + $" {oldRuleGroup.RuleGroupResponse.RuleGroupArn} in AWS Network Firewall in Region: {region.DisplayName}.");
                }
                catch (InvalidTokenException ex)
                {
                    _logger.LogError(ex, "Update token is invalid or stale for Stateful Rule Group: {RuleGroupName} with ARN: {RuleGroupArn} in AWS Network Firewall in Region: {RegionName}."
                        , oldRuleGroup.RuleGroupResponse.RuleGroupName, oldRuleGroup.RuleGroupResponse.RuleGroupArn, region.DisplayName);
                    return new ServiceResponse<bool>(false, ResponseStatus.BackendError, $"Update token is invalid or stale for Stateful Rule Group: {oldRuleGroup.RuleGroupResponse.RuleGroupName}"
                        + $" with ARN: {oldRuleGroup.RuleGroupResponse.RuleGroupArn} in AWS Network Firewall in Region: {region.DisplayName}.");
                }
            }

            // Finished exporting IDS Rules to AWS Network Firewall
            _logger.LogInformation("Finished Exporting IDS Rules for AWS Connector Export: ({Name}).", awsExport.Name);
            // Success is reported as OkWithWarnings when any warning was collected, such as a
            // blocked setting change or trimmed rules. Otherwise it is reported as Ok.
            return new ServiceResponse<bool>(true, warnings.Count > 0 ? ResponseStatus.OkWithWarnings : ResponseStatus.Ok, warnings);
        }
        catch (InternalServerErrorException ex)
        {
            // The exception is logged twice: once as the structured exception and once as its full
            // ToString text.
            _logger.LogWarning(ex, "AWS Network Firewall in Region: {DisplayName} couldn't perform the operation and returned an Internal Server Error Exception." , region.DisplayName);
            _logger.LogWarning("{Exception}", ex.ToString());
            return new ServiceResponse<bool>(false, ResponseStatus.BackendError, $"AWS Network Firewall in Region: {region.DisplayName} couldn't perform the operation and returned an Internal Server Error Exception.");
        }
        catch (ThrottlingException ex)
        {
            _logger.LogWarning(ex, "AWS Network Firewall in Region: {DisplayName} returned a Throttling Exception indicating that we are sending too many requests.", region.DisplayName);
            return new ServiceResponse<bool>(false, ResponseStatus.BackendError, $"AWS Network Firewall in Region: {region.DisplayName} returned a Throttling Exception indicating that we are sending too many requests.");
        }
        catch (InvalidRequestException ex)
        {
            string msg = "";
            // Messages that start with either prefix are treated as rule syntax errors, so the
            // user is told to fix or disable rules. Other invalid requests keep the generic
            // message. Both cases return BadRequest.
            if (ex.Message.StartsWith("stateful rule is invalid") || ex.Message.StartsWith("RulesString is invalid"))
            {
                msg = $"Invalid/Incompatible IDS Rules sent to AWS Network Firewall, please disable or update the " +
                    $"incompatible rules, " +
                    $"details: {ex.Message}.";
            }
            else
            {
                msg = $"Invalid Request sent to AWS Network Firewall: {ex.Message}.";
            }


            _logger.LogError(ex, msg);
            return new ServiceResponse<bool>(false, ResponseStatus.BadRequest, msg);
        }
        catch (TaskCanceledException ex)
        {
            // This catch also covers the 30 second client timeout set at the top, which is
            // reported as a failure to reach the API.
            _logger.LogError(ex, "BrameRix was unable to connect to AWS Network Firewall API in Region: {DisplayName}.", region.DisplayName);
            return new ServiceResponse<bool>(false, ResponseStatus.BackendError, $"BrameRix was unable to connect to AWS Network Firewall API in Region: {region.DisplayName}.");
        }
        catch (Exception ex)
        {
            // This catch covers everything not caught above, including failures in the settings
            // and rules services. The exception message is included in the response.
            _logger.LogError(ex, "Unexpected error encountered while Exporting IDS Rules for AWS Connector Export: ({Name}), details: {Message}", awsExport.Name, ex.Message);
            return new ServiceResponse<bool>(false, ResponseStatus.BackendError, $"Unexpected error encountered while Exporting IDS Rules for AWS Connector Export: ({awsExport.Name}), details: {ex.Message}");
        }
    }
}
