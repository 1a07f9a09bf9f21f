/*
 * Checks AWS connector settings before they are used, by two separate paths. The first proves that
 * an access key pair can authenticate, then lists, creates, updates and deletes AWS Network
 * Firewall rule groups in every enabled region. The second rejects settings whose exports would
 * collide with another AWS connector on the same credential and region. The permission check runs
 * a fixed sequence of real API calls per region on a temporary pair of rule groups, and calls
 * DeleteTemporaryRuleGroupsAsync when a later step fails. Both checks answer with
 * ServiceResponse<bool>: BadRequest for rejected settings, BackendError for unexpected exceptions.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Amazon;
using Amazon.NetworkFirewall;
using Amazon.NetworkFirewall.Model;
using Amazon.SecurityToken;
using Amazon.SecurityToken.Model;
using BrameRix.Data;
using BrameRix.Dtos.ConnectorDtos;
using BrameRix.Dtos.SettingsDto;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Migrations.ApplicationDb;
using BrameRix.Models;
using BrameRix.Services.Interfaces;
using BrameRix.Utilities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.Tokens;
using static BrameRix.Dtos.ConnectorDtos.UpdateConnectorResquestDto;
using StatelessRule = Amazon.NetworkFirewall.Model.StatelessRule;
using Tag = Amazon.NetworkFirewall.Model.Tag;

namespace BrameRix.Services;

public partial class AWSConnectorService : IAWSConnectorService
{
    /// <summary>
    /// Proves the key pair can do what the connector needs by actually doing it. For each region in
    /// exportSettings.EnabledRegions it lists rule groups, creates a stateful and a stateless group
    /// under one temporary name, updates both and deletes both. The first failing call ends the
    /// whole check with BadRequest naming the action and region, so later regions are not tried. Ok
    /// with true therefore means every region passed all seven calls.
    /// </summary>
    private async Task<ServiceResponse<bool>> VerifyAwsCredentialPermissionsAsync(string awsAccessKeyId,
        string awsSecretAccessKey, AwsConnectorSettings exportSettings)
    {
        // This outer try only handles exceptions raised outside the per-call handlers below and
        // turns them into BackendError. Each API call has its own catch that maps a failure to
        // BadRequest.
        try
        {
            // Only the access key id is logged here and in the messages below; the secret key
            // never appears in them.
            _logger.LogDebug(
                "Running VerifyAwsCredentialAsync with awsAccessKeyId: {AwsAccessKeyId} on AWS Regions: {EnabledRegions}",
                awsAccessKeyId, String.Join(",", exportSettings.EnabledRegions));
            // Basic authentication is checked once, before any region. If it fails, no Network
            // Firewall call is made and its description is passed on in the response.
            var verifyResult = await VerifyAwsCredentialAsync(awsAccessKeyId, awsSecretAccessKey);
            if (!verifyResult.Success)
            {
                _logger.LogWarning(verifyResult.Description);
                return new ServiceResponse<bool>(false, ResponseStatus.BackendError, verifyResult.Description!);
            }

            // Regions are tested in the order stored in the settings. An empty list skips this
            // loop, so the method reports success after the basic credential check alone.
            foreach (var enabledRegion in exportSettings.EnabledRegions)
            {
                // The stored system name, for example "eu-west-1", is turned into the SDK endpoint
                // object the client needs. Its DisplayName is what appears in the logs and error
                // messages.
                var resolvedAwsRegion = RegionEndpoint.GetBySystemName(enabledRegion);
                _logger.LogDebug(
                    "Starting Tests of Credentials Permissions on Various AWS Services in AWS Regions: {RegionName}",
                    resolvedAwsRegion.DisplayName);

                _logger.LogDebug("Starting Tests of Permissions on AWS Network Firewall");
                // One client per region; the using block disposes it when that region's tests end
                // or when any step returns early.
                using (var awsNetworkFirewallClient =
                       new AmazonNetworkFirewallClient(awsAccessKeyId, awsSecretAccessKey, resolvedAwsRegion))
                {
                    // The "n" format gives 32 hex digits without hyphens and the first 8 are kept.
                    // The name is therefore the 29-character prefix plus 8 characters, 37 in all,
                    // such as the prefix followed by "3f9a1c0b". The stateful and stateless test
                    // groups share this name, and every later call tells them apart by Type.
                    var tmpRuleGroupName = "BrameRix-testing-permissions-" +
                                           Guid.NewGuid().ToString("n").Substring(0, 8);
                    // Filled from the create responses and passed to the update calls. Network
                    // Firewall rejects an update whose token does not match the group's current
                    // one, so the updates must run after the creates that produce these tokens.
                    var statefulRuleGroupUpdateToken = "";
                    var statelessRuleGroupUpdateToken = "";

                    _logger.LogDebug("Starting Test of ListRuleGroups permission.");
                    try
                    {
                        // Only success matters here: any exception is treated as a missing list
                        // permission.
                        var listResponse =
                            await awsNetworkFirewallClient.ListRuleGroupsAsync(new ListRuleGroupsRequest());
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex,
                            "Provided Credential with awsAccessKeyId: {AccessKeyId} does not have Permission to List Rule Group on AWS Network Firewall Service in AWS Region: {RegionName}, details: {ErrorMessage}",
                            awsAccessKeyId, resolvedAwsRegion.DisplayName, ex.Message);
                        // Nothing has been created yet, so this failure returns without cleanup.
                        return new ServiceResponse<bool>(false, ResponseStatus.BadRequest,
                            $"Provided Credential with awsAccessKeyId: {awsAccessKeyId} dose not have Permission to List Rule Group on AWS Network Firewall Service in AWS Region: {resolvedAwsRegion.DisplayName}, details: {ex.Message}");
                    }

                    _logger.LogDebug("Finished Testing ListRuleGroups permission.");

                    _logger.LogDebug("Starting Test of CreateRuleGroup permission on stateful rule groups.");
                    try
                    {
                        // Creates the stateful group from a single Suricata-format rule string
                        // with capacity 100. If this fails nothing exists yet, so again no cleanup
                        // is needed.
                        var response = await awsNetworkFirewallClient.CreateRuleGroupAsync(
                            new CreateRuleGroupRequest()
                            {
                                RuleGroupName = tmpRuleGroupName,
                                Description = "This Rule Group is automatically managed by BrameRix",
                                Capacity = 100,
                                Type = RuleGroupType.STATEFUL,
                                Tags = new List<Tag>()
                                {
                                    new Tag() { Key = "BrameRix", Value = "BrameRix" }
                                },
                                Rules = "alert http any any -> any any (http_response_line; content: \"403 Forbidden\"; sid:1;)"
                            });
                        // Kept for the stateful update step below.
                        statefulRuleGroupUpdateToken = response.UpdateToken;
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex,
                            "Provided Credential with awsAccessKeyId: {AccessKeyId} does not have Permission to Create Stateful Rule Group on AWS Network Firewall Service in AWS Region: {RegionName}, details: {ErrorMessage}",
                            awsAccessKeyId, resolvedAwsRegion.DisplayName, ex.Message);
                        return new ServiceResponse<bool>(false, ResponseStatus.BadRequest,
                            $"Provided Credential with awsAccessKeyId: {awsAccessKeyId} dose not have Permission to Create Stateful Rule Group on AWS Network Firewall Service in AWS Region: {resolvedAwsRegion.DisplayName}, details: {ex.Message}");
                    }

                    _logger.LogDebug("Finished Testing CreateRuleGroup permission on stateful rule groups.");

                    _logger.LogDebug("Starting Test of CreateRuleGroup permission on stateless rule groups.");
                    try
                    {
                        var response = await awsNetworkFirewallClient.CreateRuleGroupAsync(
                            new CreateRuleGroupRequest()
                            {
                                RuleGroupName = tmpRuleGroupName,
                                Description = "This Rule Group is automatically managed by BrameRix",
                                Capacity = 100,
                                Type = RuleGroupType.STATELESS,
                                Tags = new List<Tag>()
                                {
                                    new Tag() { Key = "BrameRix", Value = "BrameRix" }
                                },
                                RuleGroup = new RuleGroup()
                                {
                                    RulesSource = new RulesSource()
                                    {
                                        StatelessRulesAndCustomActions = new StatelessRulesAndCustomActions()
                                        {
                                            StatelessRules = new List<StatelessRule>()
                                            {
                                                new StatelessRule()
                                                {
                                                    Priority = 100,
                                                    RuleDefinition = new RuleDefinition()
                                                    {
                                                        Actions = new List<string>() { "aws:pass" },
                                                        MatchAttributes = new MatchAttributes()
                                                        {
                                                            Sources = new List<Address>()
                                                            {
                                                                new Address() { AddressDefinition = "10.0.0.1" },
                                                            },
                                                            Destinations = new List<Address>()
                                                            {
                                                                new Address() { AddressDefinition = "10.0.0.2" },
                                                            }
                                                        }
                                                    },
                                                },
                                            }
                                        }
                                    }
                                }
                            }
                        );
                        // Kept for the stateless update step below.
                        statelessRuleGroupUpdateToken = response.UpdateToken;
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex,
                            "Provided Credential with awsAccessKeyId: {AccessKeyId} does not have Permission to Create Stateless Rule Group on AWS Network Firewall Service in AWS Region: {RegionName}, details: {ErrorMessage}",
                            awsAccessKeyId, resolvedAwsRegion.DisplayName, ex.Message);
                        // The stateful group already exists at this point, so it is removed before
                        // returning. The helper also tries the stateless type and only logs when
                        // that delete fails.
                        await DeleteTemporaryRuleGroupsAsync(awsNetworkFirewallClient, tmpRuleGroupName);
                        return new ServiceResponse<bool>(false, ResponseStatus.BadRequest,
                            $"Provided Credential with awsAccessKeyId: {awsAccessKeyId} dose not have Permission to Create Stateless Rule Group on AWS Network Firewall Service in AWS Region: {resolvedAwsRegion.DisplayName}, details: {ex.Message}");
                    }


                    _logger.LogDebug("Finished Testing CreateRuleGroup permission on stateless rule groups.");

                    _logger.LogDebug("Starting Test of UpdateRuleGroup permission on stateful rule groups.");
                    try
                    {
                        // Uses the token from the stateful create. The rule text differs from the
                        // created one in its content match, so the call is a real change to the
                        // group.
                        var response = await awsNetworkFirewallClient.UpdateRuleGroupAsync(
                            new UpdateRuleGroupRequest()
                            {
                                RuleGroupName = tmpRuleGroupName,
                                UpdateToken = statefulRuleGroupUpdateToken,
                                Description = "This Rule Group is automatically managed by BrameRix",
                                Type = RuleGroupType.STATEFUL,
                                Rules = "alert http any any -> any any (http_response_line; content: \"404 Forbidden\"; sid:1;)"
                            });
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex,
                            "Provided Credential with awsAccessKeyId: {AccessKeyId} does not have Permission to Update Stateful Rule Group on AWS Network Firewall Service in AWS Region: {RegionName}, details: {ErrorMessage}",
                            awsAccessKeyId, resolvedAwsRegion.DisplayName, ex.Message);
                        // Both groups exist at this point, so both are removed before returning.
                        await DeleteTemporaryRuleGroupsAsync(awsNetworkFirewallClient, tmpRuleGroupName);
                        return new ServiceResponse<bool>(false, ResponseStatus.BadRequest,
                            $"Provided Credential with awsAccessKeyId: {awsAccessKeyId} dose not have Permission to Update Stateful Rule Group on AWS Network Firewall Service in AWS Region: {resolvedAwsRegion.DisplayName}, details: {ex.Message}");
                    }

                    _logger.LogDebug("Finished Testing UpdateRuleGroup permission on stateful rule groups.");

                    _logger.LogDebug("Starting Test of UpdateRuleGroup permission on stateless rule groups.");
                    try
                    {
                        var response = await awsNetworkFirewallClient.UpdateRuleGroupAsync(
                            new UpdateRuleGroupRequest()
                            {
                                RuleGroupName = tmpRuleGroupName,
                                UpdateToken = statelessRuleGroupUpdateToken,
                                Description = "This Rule Group is automatically managed by BrameRix",
                                Type = RuleGroupType.STATELESS,
                                RuleGroup = new RuleGroup()
                                {
                                    RulesSource = new RulesSource()
                                    {
                                        StatelessRulesAndCustomActions = new StatelessRulesAndCustomActions()
                                        {
                                            StatelessRules = new List<StatelessRule>()
                                            {
                                                new StatelessRule()
                                                {
                                                    Priority = 100,
                                                    RuleDefinition = new RuleDefinition()
                                                    {
                                                        Actions = new List<string>() { "aws:pass" },
                                                        MatchAttributes = new MatchAttributes()
                                                        {
                                                            Sources = new List<Address>()
                                                            {
                                                                new Address() { AddressDefinition = "10.0.0.4" },
                                                            },
                                                            Destinations = new List<Address>()
                                                            {
                                                                new Address() { AddressDefinition = "10.0.0.5" },
                                                            }
                                                        }
                                                    },
                                                },
                                            }
                                        }
                                    }
                                }
                            }
                        );
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex,
                            "Provided Credential with awsAccessKeyId: {AccessKeyId} does not have Permission to Update Stateless Rule Group on AWS Network Firewall Service in AWS Region: {RegionName}, details: {ErrorMessage}",
                            awsAccessKeyId, resolvedAwsRegion.DisplayName, ex.Message);
                        // Both groups may still exist here, so the same two-type cleanup runs.
                        await DeleteTemporaryRuleGroupsAsync(awsNetworkFirewallClient, tmpRuleGroupName);
                        return new ServiceResponse<bool>(false, ResponseStatus.BadRequest,
                            $"Provided Credential with awsAccessKeyId: {awsAccessKeyId} dose not have Permission to Update Stateless Rule Group on AWS Network Firewall Service in AWS Region: {resolvedAwsRegion.DisplayName}, details: {ex.Message}");
                    }

                    _logger.LogDebug("Finished Testing UpdateRuleGroup permission on stateless rule groups.");

                    _logger.LogDebug("Starting Test of DeleteRuleGroup permission on stateful rule groups.");
                    try
                    {
                        // Serves as the permission test and as the normal removal of the stateful
                        // test group. The request gives the type as well as the name because the
                        // stateless group has the same name.
                        var response = await awsNetworkFirewallClient.DeleteRuleGroupAsync(
                            new DeleteRuleGroupRequest()
                            {
                                RuleGroupName = tmpRuleGroupName,
                                Type = RuleGroupType.STATEFUL
                            });
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex,
                            "Provided Credential with awsAccessKeyId: {AccessKeyId} does not have Permission to Delete Stateful Rule Group on AWS Network Firewall Service in AWS Region: {RegionName}, details: {ErrorMessage}",
                            awsAccessKeyId, resolvedAwsRegion.DisplayName, ex.Message);
                        // Only the stateless group should remain here; the helper still tries both
                        // types and logs whichever delete fails.
                        await DeleteTemporaryRuleGroupsAsync(awsNetworkFirewallClient, tmpRuleGroupName);
                        return new ServiceResponse<bool>(false, ResponseStatus.BadRequest,
                            $"Provided Credential with awsAccessKeyId: {awsAccessKeyId} dose not have Permission to Delete Stateful Rule Group on AWS Network Firewall Service in AWS Region: {resolvedAwsRegion.DisplayName}, details: {ex.Message}");
                    }

                    _logger.LogDebug("Finished Testing DeleteRuleGroup permission on stateful rule groups.");

                    _logger.LogDebug("Starting Test of DeleteRuleGroup permission on Stateless rule groups.");
                    try
                    {
                        // Removes the last temporary group. Once this succeeds, nothing created by
                        // the test is left in this region.
                        var response = await awsNetworkFirewallClient.DeleteRuleGroupAsync(
                            new DeleteRuleGroupRequest()
                            {
                                RuleGroupName = tmpRuleGroupName,
                                Type = RuleGroupType.STATELESS
                            });
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex,
                            "Provided Credential with awsAccessKeyId: {AccessKeyId} does not have Permission to Delete Stateless Rule Group on AWS Network Firewall Service in AWS Region: {RegionName}, details: {ErrorMessage}",
                            awsAccessKeyId, resolvedAwsRegion.DisplayName, ex.Message);
                        return new ServiceResponse<bool>(false, ResponseStatus.BadRequest,
                            $"Provided Credential with awsAccessKeyId: {awsAccessKeyId} dose not have Permission to Delete Stateless Rule Group on AWS Network Firewall Service in AWS Region: {resolvedAwsRegion.DisplayName}, details: {ex.Message}");
                    }

                    _logger.LogDebug("Finished Testing DeleteRuleGroup permission on Stateless rule groups.");
                }

                _logger.LogDebug("Finished Testing Permissions on AWS Network Firewall.");

                _logger.LogDebug(
                    "Finished Testing Credentials Permissions on Various AWS Services in AWS Regions: {RegionName}",
                    resolvedAwsRegion.DisplayName);
            }

            // Reached only when every enabled region passed all seven calls; the response carries
            // true as its data.
            _logger.LogDebug("Exiting VerifyAwsCredentialAsync successfully");
            return new ServiceResponse<bool>(true, ResponseStatus.Ok, true);
        }
        catch (Exception ex)
        {
            // Logs the message at error level, and the full exception text with its stack trace at
            // debug level.
            _logger.LogError(ex, "Error in VerifyAwsCredentialAsync: {ErrorMessage}", ex.Message);
            _logger.LogDebug(ex.ToString());
            return new ServiceResponse<bool>(false, ResponseStatus.BackendError,
                "Unexpected error encountered while running VerifyAwsCredentialAsync, details: " + ex.Message);
        }
    }

    /// <summary>
    /// Best-effort removal of the temporary rule groups. It sends a delete for the stateful type
    /// and then the stateless type under the same name, logging rather than throwing any failure. A
    /// group that was never created or is already gone therefore costs only a warning. Because it
    /// catches every exception from the delete calls, callers can run it inside their own catch
    /// block and still return their own BadRequest response.
    /// </summary>
    private async Task DeleteTemporaryRuleGroupsAsync(AmazonNetworkFirewallClient client, string ruleGroupName)
    {
        // Both types are always attempted because the caller does not track which of the two
        // groups currently exists.
        foreach (var type in new[] { RuleGroupType.STATEFUL, RuleGroupType.STATELESS })
        {
            try
            {
                await client.DeleteRuleGroupAsync(new DeleteRuleGroupRequest()
                {
                    RuleGroupName = ruleGroupName,
                    Type = type
                });
            }
            catch (Exception deleteEx)
            {
                _logger.LogWarning(deleteEx, "Could not delete temporary Rule Group {RuleGroupName}, details: {ErrorMessage}",
                    ruleGroupName, deleteEx.Message);
            }
        }
    }

    /// <summary>
    /// Rejects settings that would make two AWS connectors export the same kind of data through the
    /// same stored credential to the same region. It loads every other AWS connector and reads its
    /// AwsConnectorSettings. The first connector that shares the credential id, at least one
    /// enabled region and any of the three export flags gets BadRequest with false; otherwise the
    /// result is Ok with true. Example: an existing connector on eu-west-1 and us-east-1 with IDS
    /// rules, checked against a new one on the same credential with us-east-1 and IDS rules, shares
    /// us-east-1 and is rejected. On a different credential it passes.
    /// </summary>
    private async Task<ServiceResponse<bool>> verifyExportSettingsAreNoneOverlapping(long exportId,
        long usedAwsCredentialsId, ICollection<string> enabledRegions, bool exportIDSRules, bool exportMaliciousDomains,
        bool exportMaliciousIPs)
    {
        try
        {
            _logger.LogDebug("Running areExportSettingsOverlapping");
            // exportId is left out so that checking an existing connector against the stored rows
            // never compares it with its own stored copy. AsNoTracking fits because the rows are
            // only read, and the credential is included because its Id is compared below.
            var existingAwsExportConfigs = await _dbcontext.Connectors.AsNoTracking()
                .Where(c => c.Type == ConnectorType.AWS)
                .Where(c => c.Id != exportId)
                .Include(c => c.ConnectorCredential)
                .ToListAsync();

            foreach (var awsConfig in existingAwsExportConfigs)
            {
                // Settings are stored serialized on the connector row and are turned back into the
                // typed object to read its regions and export flags.
                var existingAwsExportConfig = DeserializeConnectorSettings<AwsConnectorSettings>(awsConfig.Settings);
                // Intersect is deferred, so the shared regions are computed again each time Any or
                // Join reads them. An empty result means the two connectors never touch the same
                // region, so no flag can conflict.
                var commonRegions = existingAwsExportConfig.EnabledRegions.Intersect(enabledRegions);
                // A connector with no enabled regions never enters this loop, so it can never
                // conflict. Each check inside uses the whole shared-region set, not the current
                // loop region.
                foreach (var enabledRegion in existingAwsExportConfig.EnabledRegions)
                {
                    // The checks run in the order IDS rules, malicious domains, malicious IPs, so
                    // when several flags clash only the IDS rules conflict is reported. Each check
                    // needs the flag enabled in both connectors, the same credential id and at
                    // least one shared region.
                    if (existingAwsExportConfig.ExportIDSRules && exportIDSRules &&
                        awsConfig.ConnectorCredential.Id == usedAwsCredentialsId &&
                        commonRegions.Any())
                    {
                        _logger.LogWarning(
                            "Another export \"{ExportName}\" has \"Export IDS Rules\" enabled for region: {Regions}, please change settings to prevent IDS Rules from being exported to the same AWS Region twice.",
                            awsConfig.Name, String.Join(", ", commonRegions));
                        // This response carries false as data along with the message, whereas the
                        // BackendError response at the end carries only a message.
                        return new ServiceResponse<bool>(false, ResponseStatus.BadRequest,
                            $"Another export \"{awsConfig.Name}\" has \"Export IDS Rules\" enabled for region: {String.Join(", ", commonRegions)}, please change settings to prevent IDS Rules from being exported to the same AWS Region twice.",
                            false);
                    }

                    // Same test for the malicious-domain export.
                    if (existingAwsExportConfig.ExportMaliciousDomains && exportMaliciousDomains &&
                        awsConfig.ConnectorCredential.Id == usedAwsCredentialsId &&
                        commonRegions.Any())
                    {
                        _logger.LogWarning(
                            "Another export \"{ExportName}\" has \"Export Malicious Domains\" enabled for region: {Regions}, please change settings to prevent Malicious Domains from being exported to the same AWS Region twice.",
                            awsConfig.Name, String.Join(", ", commonRegions));
                        return new ServiceResponse<bool>(false, ResponseStatus.BadRequest,
                            $"Another export \"{awsConfig.Name}\" has \"Export Malicious Domains\" enabled for region: {String.Join(", ", commonRegions)}, please change settings to prevent Malicious Domains from being exported to the same AWS Region twice.",
                            false);
                    }

                    // Same test for the malicious-IP export.
                    if (existingAwsExportConfig.ExportMaliciousIPs && exportMaliciousIPs &&
                        awsConfig.ConnectorCredential.Id == usedAwsCredentialsId &&
                        commonRegions.Any())
                    {
                        _logger.LogWarning(
                            "Another export \"{ExportName}\" has \"Export Malicious IPs\" enabled for region: {Regions}, please change settings to prevent Malicious Domains from being exported to the same AWS Region twice.",
                            awsConfig.Name, String.Join(", ", commonRegions));
                        return new ServiceResponse<bool>(false, ResponseStatus.BadRequest,
                            $"Another export \"{awsConfig.Name}\" has \"Export Malicious IPs\" enabled for region: {String.Join(", ", commonRegions)}, please change settings to prevent Malicious Domains from being exported to the same AWS Region twice.",
                            false);
                    }
                }
            }

            _logger.LogDebug("Exiting areExportSettingsOverlapping.");
            // Reached only when no other AWS connector clashes, including when no other AWS
            // connectors exist at all.
            return new ServiceResponse<bool>(true, ResponseStatus.Ok, true);
        }
        catch (Exception ex)
        {
            // Any exception, for example from the database query, ends here and is reported as
            // BackendError rather than as a conflict.
            _logger.LogError(ex, "Unexpected error encountered while running checking if export settings are overlapping: {ErrorMessage}",
                ex.Message);
            _logger.LogDebug(ex.ToString());
            return new ServiceResponse<bool>(false, ResponseStatus.BackendError,
                "Unexpected error encountered while running checking if export settings are overlapping: " + ex.Message);
        }
    }
}
