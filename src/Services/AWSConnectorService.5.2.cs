/*
 * Pushes indicator-based drop rules for one connector into AWS Network Firewall stateful rule
 * groups. Indicators are grouped by the rule file they belong to. Each group with a matching
 * rule-file config is turned into Suricata-style rule strings, merged with the rules already in
 * its AWS group, patched into linked firewall rule groups, optionally filtered against the
 * HOME_NET variable, and written back. Every step appends to a local log list that is emitted as
 * one Serilog entry at the end. An error inside one rule file skips only that file, so later files
 * still run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Amazon;
using Amazon.NetworkFirewall;
using Amazon.NetworkFirewall.Model;
using BrameRix.Helpers;
using BrameRix.Helpers.Constants;
using BrameRix.Helpers.DIConfig;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using BrameRix.Services.Interfaces;
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.Tokens;
using Serilog;

namespace BrameRix.Services;

public partial class AWSConnectorService : IAWSConnectorService
{
    /// <summary>
    /// Returns true in the response data when at least one rule file reached the success branch;
    /// per-file outcomes are only visible in the emitted log.
    /// </summary>
    public async Task<ServiceResponse<bool>> ExportToAWS(Connector awsExport, RegionEndpoint region,
        AwsConnectorSettings exportSettings)
    {
        List<string> outputLogs = [];
        var exportedAny = false;

        // One client built from the connector's key pair and region serves every describe and
        // update call below.
        var awsClient = new AmazonNetworkFirewallClient(exportSettings.AccessKeyId, exportSettings.SecretKeyId, region);

        // The fallback record has an empty Value, so when the setting is absent the HOME_NET
        // suppression step further down is skipped.
        var permittedRulesVariableResult = await _settingsService.GetSettingByKey(nameof(AppSetting.SuppressIocsIfPresentOnHomeNet),
            SettingsScope.Intel, defaultReturn: new()
            {
                Id = 0,
                Key = "",
                Scope = SettingsScope.Intel,
                Value = "",
                Type = SettingsType.Text
            });
        var permittedRulesVariable = permittedRulesVariableResult.Data.Value;

        outputLogs.Add(String.Concat(Enumerable.Repeat("-", 60)));

        outputLogs.Add($"[+] Starting to process '{awsExport.Name}' targeting region '{region.SystemName}'...");
        outputLogs.Add("[+] Output will be gently sent to logs used by the background task...");
        outputLogs.Add("[+] Ruleset handling functions will reply with OK or BAD if no issue were encountered...");
        outputLogs.Add(string.Empty);

        outputLogs.Add($"[+] Handling update of Rule Groups rules, custom Variables for '{awsExport.Name}'...");

        List<string> newRules = new();
        // Group keys are rule file names; they are matched against the rule-file configs, not
        // against AWS group names.
        IEnumerable<IGrouping<string, Indicator>> iocs = (await _connectorsService.GetIocsAssociableToRuleSets(AssociatedRuleSetType.AwsRuleGroup, awsExport.Id))!
            .GroupBy(x => x.AssociatedRuleSet.Name!);

        int totalRulesSize = 0;

        // Adds a single placeholder indicator (Id 0) under this rule file when none is associated,
        // so its AWS group is still processed and rewritten from the current indicator set.
        if (!iocs.Any(x => x.Key == IntelConstants.REDACTED_AWS_RULE_NAME))
            iocs = iocs.Concat(new List<Indicator>
            {
                new()
                {
                    Id = 0,
                    Type = IndicatorType.IP,
                    AssociatedRuleSet = new AwsConnectorIdsRuleFile
                    {
                        Name = IntelConstants.REDACTED_AWS_RULE_NAME
                    }
                }
            }.GroupBy(y => y.AssociatedRuleSet.Name!));

        // The configs map rule file names to AWS group names; a group whose key has no config is
        // skipped.
        var ids_rule_configs = (await _connectorsService.GetAwsConnectorIdsRuleFileConfigs()).Data;
        
        foreach (var indicators in iocs)
        {
            var indicatorList = indicators.ToList();
            // Both accumulators are reset per rule file, so the size cap below applies to each
            // file separately.
            newRules = new();
            totalRulesSize = 0;

            if (!ids_rule_configs.Any(x => x.Name.Equals(indicators.Key)))
                continue;

            outputLogs.Add($"[+] Checking rules to be exported to AWS for rule file {indicators.Key}...");

            var success = false;
            try
            {
                outputLogs.Add($"[+] Parsing {indicatorList.Count} indicators to match AWS rule TYPE...");

                // Each indicator becomes a DROP rule from $HOME_NET on any port, with sid set to
                // the indicator Id. For IP_PORT values the text is split at ':', so "x:443" gives
                // destination "x" and port "443", and for "a:b:c" First and Last give "a" and "c".
                newRules.AddRange(indicatorList.Select(ioc =>
                {
                    var newRule = new StatefulRule
                    {
                        Action = StatefulAction.DROP,
                        Header = new()
                        {
                            Source = "$HOME_NET",
                            SourcePort = "ANY",
                            Destination = ioc.Type == IndicatorType.IP_PORT ? ioc.Value.Split(":").First() : ioc.Value,
                            DestinationPort = ioc.Type == IndicatorType.IP_PORT ? ioc.Value.Split(":").Last() : "ANY",
                            Direction = nameof(StatefulRuleDirection.ANY),
                            Protocol = StatefulRuleProtocol.IP
                        },
                        RuleOptions = new()
                        {
                            new()
                            {
                                Keyword = "sid",
                                Settings = new() { $"{ioc.Id}" }
                            }
                        }
                    };

                    return ServiceAwsNetworkFirewallProvider
                        .GenerateStatefulRuleSuricataRepresentationString(newRule);
                }));

                // Swaps the placeholder variable names for the connector's configured values;
                // ReplaceFirst touches only the first occurrence in each string.
                for (var i = 0; i < newRules.Count; i++)
                {
                    var r = newRules[i];
                    if (r.Contains("$HOME_NET"))
                        newRules[i] = r.ReplaceFirst("$HOME_NET", exportSettings.HomeNet);

                    if (r.Contains("$EXTERNAL_NET"))
                        newRules[i] = r.ReplaceFirst("$EXTERNAL_NET", exportSettings.ExternalNet);

                    // This line is logged once per rule, not once per file.
                    outputLogs.Add($"[+] Replacing HOME_NET and EXTERNAL_NET indicators!");
                }

                // The running total counts each rule plus a newline and only grows. ToList walks
                // the rules in order, so once the total reaches 2,000,000 that rule and every
                // later one are dropped. For example, 20,000 rules of 100 characters each (newline
                // included) reach exactly 2,000,000 on the last rule, so 19,999 are kept.
                newRules = newRules.Where(r =>
                {
                    totalRulesSize += r.Length + Environment.NewLine.Length;
                    return totalRulesSize < 2_000_000;
                }).ToList();

                var ids_rule_config =
                    ids_rule_configs.FirstOrDefault(x => x.Name.Equals(indicators.Key));

                if (ids_rule_config is null)
                    continue;

                // The response is reused later: its UpdateToken and RuleVariables feed the update
                // request. A group that is DELETING is skipped without an OK or BAD log line.
                var groupState = await awsClient.DescribeRuleGroupAsync(new DescribeRuleGroupRequest
                {
                    RuleGroupName = ids_rule_config.AwsName,
                    Type = RuleGroupType.STATEFUL
                });

                if (groupState.RuleGroupResponse.RuleGroupStatus == ResourceStatus.DELETING)
                {
                    outputLogs.Add($"[+] Can't update rule {ids_rule_config.AwsName} with CI/CD as it is DELETING at the moment!");
                    continue;
                }

                // These are the rules currently in the target group and form the base of the merge
                // below.
                List<string>? outputRules =
                    await ServiceAwsNetworkFirewallProvider.GetStatefulRulesFromAwsRuleGroup(awsClient,
                        ids_rule_config.AwsName);

                var linkedFwRuleGroups = await _connectorsService.GetAwsConnectorIdsRuleLinks(
                    awsExport.Id, ruleFileId: ids_rule_config.Id);

                outputLogs.Add($"[+] Getting linked (internal or external) IDS Firewall rule group for {ids_rule_config.Name}...");

                // A linked group that is not DELETING gets its overlapping rules replaced in place
                // and is written back. A linked group that is DELETING is left untouched but sets
                // success for this file.
                foreach (var fwRuleLink in linkedFwRuleGroups)
                {
                    outputLogs.Add($"[+] Checking if Firewall rule group {fwRuleLink.AwsName} is DELETING...");

                    if ((await awsClient.DescribeRuleGroupAsync(new() { RuleGroupName = fwRuleLink.AwsName, Type = RuleGroupType.STATEFUL }))
                        .RuleGroupResponse.RuleGroupStatus != ResourceStatus.DELETING)
                    {
                        outputLogs.Add($"[+] Getting linked/internal Firewall rule group {fwRuleLink.AwsName} from AWS...");

                        var fwRuleGroupRules =
                            await ServiceAwsNetworkFirewallProvider.GetStatefulRulesFromAwsRuleGroup(awsClient, fwRuleLink.AwsName);

                        outputLogs.Add($"[+] Removing and replacing firewall rules that overlap with IDS rules...");

                        int overlap_count = 0;
                        
                        for (int i = 0; i < fwRuleGroupRules.Count; i++)
                        {
                            var fwRule = fwRuleGroupRules[i];
                            foreach (var ruleString in newRules)
                            {
                                // The match key is the text between the first and second ") (" of
                                // the new rule. A rule string without that separator throws, and
                                // the outer catch then skips the whole file. When several new
                                // rules match one firewall rule, the last one wins and each match
                                // is counted.
                                if (fwRule.Contains(ruleString.Split(") (")[1]))
                                {
                                    outputLogs.Add($"[+] Overlap #{overlap_count+1}");
                                    fwRuleGroupRules[i] = ruleString;
                                    overlap_count++;
                                }
                            }
                        }

                        outputLogs.Add($"[+] Rules overlapped: {overlap_count}");

                        // The write result is not used, so a failed write to a linked group does
                        // not change success.
                        var updateFwRuleGroup =
                            await ServiceAwsNetworkFirewallProvider.WriteStatefulRulesToAwsRuleGroup(awsClient,
                                fwRuleLink.AwsName, fwRuleGroupRules);

                    }
                    else
                    {
                        success = true;
                    }
                }

                // Collects the existing rules whose key is produced by none of the new rules. The
                // query is lazy and is only evaluated when the list is filtered two lines below.
                var filteredOutputRules =
                    outputRules?.Where(x =>
                        !newRules.Select(y => y.Split(") (")[1])
                            .Contains(x.Split(") (")[1])) ??
                    Enumerable.Empty<string>();

                outputRules.AddRange(newRules);
                // After the new rules are appended, removing the collected rules leaves only
                // existing rules whose key matches a new rule, plus all new rules. Rules for
                // indicators that are no longer associated therefore disappear from the group.
                outputRules = outputRules.Where(x => !filteredOutputRules.Contains(x)).ToList();
                // DistinctBy keys on the text after the first `") (` and keeps the first
                // occurrence. Existing rules come before the appended new ones, so when keys
                // collide the existing string is kept.
                outputRules = outputRules.DistinctBy(x => x.Split(@""") (")[1]).ToList();

                if (!permittedRulesVariable.IsNullOrEmpty())
                {
                    outputLogs.Add($"[+] Handling check of IOCs that, if indexed with id present in the HOME_NET variable of a ruleset, will not be applied!");

                    // HOME_NET is read from the connector's custom-variables rule group, not from
                    // the target group. The bracketed part of its first definition is split on
                    // commas into individual entries.
                    var homeNetVariableValues = RuleGroupHelper.GetStringAtRegexMatch("(?:\\[(.*)\\])",
                        (await awsClient.DescribeRuleGroupAsync(new()
                        {
                            Type = RuleGroupType.STATEFUL,
                            RuleGroupName = awsExport.GetCustomVariablesRuleGroupName()
                        })).RuleGroup.RuleVariables.IPSets["HOME_NET"].Definition[0]).Split(',');

                    outputLogs.Add($"[+] HOME_NET variables to check: {string.Join(", ", homeNetVariableValues)}");

                    for (var i = 0; i < outputRules.Count; i++)
                    {
                        var rule = outputRules[i];
                        // A destination such as "[a, b]" becomes "a,b" once brackets and spaces
                        // are removed.
                        var ip = rule.Split("destination:")[1].Split(";")[0].Replace("[", "").Replace("]", "").Replace(" ", "");
                        // A rule is dropped when its destination, or any comma-separated part of
                        // it, equals a HOME_NET entry, and its text contains "sid:" followed by
                        // the setting value. This is a substring test, so a value of 12 also
                        // matches sid:123.
                        if ((homeNetVariableValues.Any(x => x == ip) || homeNetVariableValues.Any(x => ip.Split(',').Contains(x)))
                            && rule.Contains($"sid:{permittedRulesVariable}"))
                        {
                            outputLogs.Add($"[+] Skipping to add IOC at AWS to avoid blocking rules to verified IPs...");
                            outputLogs.Add($"[+] IP: {ip}");
                            outputRules.RemoveAt(i);
                            // Stepping back keeps the index on the element that shifted into the
                            // removed slot.
                            i--;
                        }
                    }
                }

                outputLogs.Add($"[+] Properly updating rule {ids_rule_config.AwsName} with {outputRules.Count} rules.");

                UpdateRuleGroupRequest updateRuleGroupRequest;
                // From 5,000 rules upward, the rules are written through the provider helper. The
                // request built here is used only for the count logged after the branch.
                if (outputRules.Count >= 5_000)
                {
                    try
                    {
                        outputLogs.Add(String.Concat(Enumerable.Repeat("!", 41)));
                        outputLogs.Add(
                            $"[+] Ruleset {ids_rule_config.Name} contains more rules than allowed (> 5,000)");
                        outputLogs.Add("[+] RULESET WILL BE IN CATASTROPHE MODE! (might want to reset mid-last-month)");
                        outputLogs.Add("[+] Cleaning no longer present rules and updating...");
                        outputLogs.Add(String.Concat(Enumerable.Repeat("!", 41)));
                        updateRuleGroupRequest = new UpdateRuleGroupRequest
                        {
                            RuleGroupName = ids_rule_config.AwsName,
                            Type = RuleGroupType.STATEFUL,
                            UpdateToken = groupState.RuleGroupResponse.UpdateToken,
                            RuleGroup = new RuleGroup
                            {
                                RulesSource = new RulesSource
                                {
                                    RulesSourceList = null,
                                    StatefulRules = outputRules.Select(x =>
                                        ServiceAwsNetworkFirewallProvider.GetStatefulRuleFromSuricataString(x)).ToList(),
                                    RulesString = null
                                }
                            }
                        };

                        success = await ServiceAwsNetworkFirewallProvider.WriteStatefulRulesToAwsRuleGroup(awsClient,
                            ids_rule_config.AwsName, outputRules);
                    }
                    catch (Exception ex)
                    {
                        outputLogs.Add($"Ruleset '{ids_rule_config.AwsName}' building had an issue!");
                        Log.Error(ex, $"Ruleset '{ids_rule_config.AwsName}' building had an issue!");
                        continue;
                    }
                }
                else
                {
                    try
                    {
                        // Below the threshold, the request carries the group's existing
                        // EXTERNAL_NET and HOME_NET definitions when those IP sets exist, and null
                        // otherwise.
                        updateRuleGroupRequest = ServiceAwsNetworkFirewallProvider
                            .BuildStatefulRuleGroupUpdateRequestFromRuleStrings(
                                outputRules, ids_rule_config.AwsName, awsExport.Id,
                                groupState.RuleGroup.RuleVariables.IPSets.ContainsKey("EXTERNAL_NET")
                                    ? groupState.RuleGroup.RuleVariables.IPSets["EXTERNAL_NET"].Definition
                                    : null,
                                groupState.RuleGroup.RuleVariables.IPSets.ContainsKey("HOME_NET")
                                    ? groupState.RuleGroup.RuleVariables.IPSets["HOME_NET"].Definition
                                    : null);
                    }
                    catch (Exception ex)
                    {
                        outputLogs.Add($"Ruleset '{ids_rule_config.AwsName}' building had an issue!");
                        Log.Error(ex, $"Ruleset '{ids_rule_config.AwsName}' building had an issue!");
                        continue;
                    }
                }

                // The request is assigned on both branches, or the loop has already continued, so
                // it is always set here.
                outputLogs.Add(
                    $"[+] Updating with {updateRuleGroupRequest.RuleGroup.RulesSource.StatefulRules.Count} STATEFUL rules!");
                // Only the smaller path sends the request here; the large path has already written
                // its rules above.
                if (outputRules.Count < 5_000)
                {
                    var updatedRules =
                        await awsClient.UpdateRuleGroupAsync(updateRuleGroupRequest);
                    success = true;
                }
            }
            catch (Exception ex)
            {
                // An exception from any AWS call or rule parsing for this file is logged and skips
                // the file without an OK or BAD line.
                outputLogs.Add($"Ruleset '{indicators.Key}' building had an issue!");
                Log.Error(ex, $"Ruleset '{indicators.Key}' building had an issue!");
                continue;
            }

            // A file can end here with success still false, for example when all its linked groups
            // were written but the large-path write returned false.
            if (success)
            {
                exportedAny = true;
                outputLogs.Add(
                    $"[+] Successfully exported TYPE stateful rule file '{indicators.Key}' ({indicatorList.Count()} rules) to AWS (OK)!");
            }
            else
                outputLogs.Add($"[+] Unable to export TYPE stateful rule file '{indicators.Key}' ({indicatorList.Count()} rules) to AWS (BAD)!");
        }


        // All collected lines go out as one structured entry under the ExportLog property.
        Log.Information("{ExportLog}", string.Join(Environment.NewLine, outputLogs));
        // The flag reports whether any file succeeded, not whether all of them did.
        return ServiceResponse<bool>.ReturningResponse(exportedAny, true);
    }
}
