/*
 * Checks that a pair of AWS access keys may manage Network Firewall rule groups, and that a new or
 * edited AWS export does not clash with other AWS exports. The permission check first passes the
 * keys to VerifyAwsCredentialAsync. It then goes through each enabled region, listing rule groups
 * and creating, updating and deleting one stateful and one stateless temporary group, and it stops
 * at the first call that throws. The overlap check reads every other AWS connector from the
 * database and refuses settings that would send the same kind of data to a shared region with the
 * same credential. Both methods report failures through a ServiceResponse<bool> rather than by
 * throwing.
 */
using Amazon;
using Amazon.NetworkFirewall;
using Amazon.NetworkFirewall.Model;
using CsvHelper;
using BrameRix.Dtos.SettingsDto;
using BrameRix.Data;
using BrameRix.Dtos;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using BrameRix.Services.Interfaces;
using ICSharpCode.SharpZipLib.Tar;
using Microsoft.EntityFrameworkCore;
using MySqlConnector;
using Serilog.Core;
using Microsoft.IdentityModel.Tokens;
using System.Linq;
using Microsoft.Extensions.Options;
using System.Collections;
using Microsoft.AspNetCore.Mvc;
using System.Text.Json;
using System.Net.Http;
using System.Text.Unicode;
using Newtonsoft.Json;
using System.Net.Http.Headers;

namespace BrameRix.Services;

public partial class AWSConnectorService : IAWSConnectorService
{
    /// <summary>
    /// Regions are handled in the order EnabledRegions gives them, and the six Network Firewall
    /// calls run in a fixed order because each later call needs what an earlier one left: an update
    /// needs the token returned by its create, and a delete needs the group to exist. A refused
    /// call returns BadRequest at once with the key id, the region display name and the AWS
    /// message, so later steps and later regions are not tried. Success means every call passed in
    /// every region, and an empty region list passes once the base credential check succeeds.
    /// </summary>
    private async Task<ServiceResponse<bool>> VerifyAwsCredentialPermissionsAsync(string awsAccessKeyId, string awsSecretAccessKey, AwsConnectorSettings exportSettings)
    {
        try
        {
            _logger.LogDebug("Running VerifyAwsCredentialAsync with awsAccessKeyId: {AwsAccessKeyId} on AWS Regions: {EnabledRegions}", awsAccessKeyId, string.Join(",", exportSettings.EnabledRegions));
            // The base check runs once, before any region is touched. If it fails, its
            // ErrorSummary is passed on as a BackendError.
            var verifyAwsCredentialResult = await VerifyAwsCredentialAsync(awsAccessKeyId: awsAccessKeyId, awsSecretAccessKey: awsSecretAccessKey);

            if (!verifyAwsCredentialResult.Success)
            {
                _logger.LogWarning("{ErrorSummary}", 
                    verifyAwsCredentialResult.ErrorSummary);
                return new ServiceResponse<bool>(false, ResponseStatus.BackendError, verifyAwsCredentialResult.ErrorSummary);
            }

            // Each region gets its own client and its own random group name, so a run over three
            // regions makes three separate sets of temporary groups.
            foreach (var regionName in exportSettings.EnabledRegions)
            {
                // Region names are system names such as "eu-west-1". The display name is used only
                // in log lines and messages.
                var resolvedAwsRegion = RegionEndpoint.GetBySystemName(regionName);
                _logger.LogDebug("Starting Tests of Credentials Permissions on Various AWS Services in AWS Regions: {RegionName}", resolvedAwsRegion.DisplayName);

                _logger.LogDebug("Starting Tests of Permissions on AWS Network Firewall");
                // The client is bound to this region and to the keys passed in. The using block
                // disposes it before the next region, and also when a return leaves the block
                // early.
                using (AmazonNetworkFirewallClient awsNetworkFirewallClient = new AmazonNetworkFirewallClient(awsAccessKeyId, awsSecretAccessKey, resolvedAwsRegion))
                {
                    // The "n" format writes the Guid as 32 hex digits without hyphens, and the
                    // first 8 are kept, giving a name like
                    // "BrameRix-testing-permissions-3f9a0c1e". The same name is used for both the
                    // stateful and the stateless group; the Type on each request tells them apart.
                    string tmpRuleGroupName = "BrameRix-testing-permissions-" + Guid.NewGuid().ToString("n").Substring(0, 8);
                    // These are filled from the create responses and sent back on the matching
                    // update, because Network Firewall uses the token to refuse an update made
                    // against an out-of-date copy of the group.
                    string statefulRuleGroupUpdateToken = "";
                    string statelessRuleGroupUpdateToken = "";

                    #region Test ListRuleGroups
                    _logger.LogDebug("Starting Test of ListRuleGroups permission.");
                    try
                    {
                        // The response is never read: only whether the call throws matters, since
                        // the SDK reports a refused permission as an exception.
                        var listResponse = await awsNetworkFirewallClient.ListRuleGroupsAsync(new ListRuleGroupsRequest());
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(
                            ex,
                            "Provided Credential with awsAccessKeyId: {AccessKeyId} does not have Permission to List Rule Group on AWS Network Firewall Service in AWS Region: {RegionName}, details: {ErrorMessage}",
                            awsAccessKeyId,
                            resolvedAwsRegion.DisplayName,
                            ex.Message);
                        return new ServiceResponse<bool>(false, ResponseStatus.BadRequest,
                            $"Provided Credential with awsAccessKeyId: {awsAccessKeyId} dose not have Permission to List Rule Group on AWS Network Firewall Service in AWS Region: {resolvedAwsRegion.DisplayName}, details: {ex.Message}");
                    }
                    _logger.LogDebug("Finished Testing ListRuleGroups permission.");
                    #endregion

                    #region Test CreateRuleGroup
                    _logger.LogDebug("Starting Test of CreateRuleGroup permission on stateful rule groups.");
                    try
                    {
                        // Creates the stateful group from a single Suricata-format rule string,
                        // with capacity 100 and a BrameRix tag. The capacity is set only here; the
                        // update below does not change it.
                        var createTestRuleGroupResponse = await awsNetworkFirewallClient.CreateRuleGroupAsync(new CreateRuleGroupRequest()
                        {
                            RuleGroupName = tmpRuleGroupName,
                            Description = $"This Rule Group is automatically managed by BrameRix",
                            Capacity = 100,
                            Type = Amazon.NetworkFirewall.RuleGroupType.STATEFUL,
                            Tags = [
                                new Tag()
                                {
                                    // Both temporary groups carry this same tag key and value.
                                    Key = "BrameRix",
                                    Value = "BrameRix"
                                }
                            ],
                            Rules = $"alert http any any -> any any (http_response_line; content: \"403 Forbidden\"; sid:1;)"
                        });
                        // The token is kept so the stateful update below can present it.
                        statefulRuleGroupUpdateToken = createTestRuleGroupResponse.UpdateToken;
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(
                            ex,
                            "Provided Credential with awsAccessKeyId: {AccessKeyId} does not have Permission to Create Stateful Rule Group on AWS Network Firewall Service in AWS Region: {RegionName}, details: {ErrorMessage}",
                            awsAccessKeyId,
                            resolvedAwsRegion.DisplayName,
                            ex.Message);
                        return new ServiceResponse<bool>(false, ResponseStatus.BadRequest,
                            $"Provided Credential with awsAccessKeyId: {awsAccessKeyId} dose not have Permission to Create Stateful Rule Group on AWS Network Firewall Service in AWS Region: {resolvedAwsRegion.DisplayName}, details: {ex.Message}");
                    }
                    _logger.LogDebug("Finished Testing CreateRuleGroup permission on stateful rule groups.");
                    _logger.LogDebug("Starting Test of CreateRuleGroup permission on stateless rule groups.");
                    try
                    {
                        var createTestRuleGroupResponse = await awsNetworkFirewallClient.CreateRuleGroupAsync(new CreateRuleGroupRequest()
                        {
                            RuleGroupName = tmpRuleGroupName,
                            Description = $"This Rule Group is automatically managed by BrameRix",
                            Capacity = 100,
                            Type = Amazon.NetworkFirewall.RuleGroupType.STATELESS,
                            Tags = [
                                new Tag()
                                {
                                    Key = "BrameRix",
                                    Value = "BrameRix"
                                }
                            ],
                            RuleGroup = new RuleGroup()
                            {
                                RulesSource = new RulesSource()
                                {
                                    StatelessRulesAndCustomActions = new StatelessRulesAndCustomActions()
                                    {
                                        StatelessRules =
                                        [
                                            new StatelessRule()
                                            {
                                                Priority = 100,
                                                RuleDefinition = new RuleDefinition()
                                                {
                                                    Actions = ["aws:pass"],
                                                    MatchAttributes = new MatchAttributes()
                                                    {
                                                        Sources =
                                                        [
                                                            new Address()
                                                            {
                                                                AddressDefinition = "10.0.0.1"
                                                            }
                                                        ],
                                                        Destinations =
                                                        [
                                                            new Address()
                                                            {
                                                                AddressDefinition = "10.0.0.2"
                                                            }
                                                        ]
                                                    }
                                                }
                                            }
                                        ],
                                    }
                                }
                            }
                        });
                        // This token is kept for the stateless update, since the stateful token
                        // belongs to the other group.
                        statelessRuleGroupUpdateToken = createTestRuleGroupResponse.UpdateToken;
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(
                            ex,
                            "Provided Credential with awsAccessKeyId: {AccessKeyId} does not have Permission to Create Stateless Rule Group on AWS Network Firewall Service in AWS Region: {RegionName}, details: {ErrorMessage}",
                            awsAccessKeyId,
                            resolvedAwsRegion.DisplayName,
                            ex.Message);
                        await TryDeleteTemporaryRuleGroupAsync(awsNetworkFirewallClient, tmpRuleGroupName, Amazon.NetworkFirewall.RuleGroupType.STATEFUL);
                        return new ServiceResponse<bool>(false, ResponseStatus.BadRequest,
                            $"Provided Credential with awsAccessKeyId: {awsAccessKeyId} dose not have Permission to Create Stateless Rule Group on AWS Network Firewall Service in AWS Region: {resolvedAwsRegion.DisplayName}, details: {ex.Message}");
                    }
                    _logger.LogDebug("Finished Testing CreateRuleGroup permission on stateless rule groups.");
                    #endregion

                    #region Test UpdateRuleGroup
                    _logger.LogDebug("Starting Test of UpdateRuleGroup permission on stateful rule groups.");
                    try
                    {
                        // Sends a rules string that differs from the created one only in its
                        // content value. The call depends on the create above having succeeded,
                        // because it needs that create's token.
                        var updateTestRuleGroupResponse = await awsNetworkFirewallClient.UpdateRuleGroupAsync(new UpdateRuleGroupRequest()
                        {
                            RuleGroupName = tmpRuleGroupName,
                            UpdateToken = statefulRuleGroupUpdateToken,
                            Description = $"This Rule Group is automatically managed by BrameRix",
                            Type = Amazon.NetworkFirewall.RuleGroupType.STATEFUL,
                            Rules = $"alert http any any -> any any (http_response_line; content: \"404 Forbidden\"; sid:1;)"
                        });
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(
                            ex,
                            "Provided Credential with awsAccessKeyId: {AccessKeyId} does not have Permission to Update Stateful Rule Group on AWS Network Firewall Service in AWS Region: {RegionName}, details: {ErrorMessage}",
                            awsAccessKeyId,
                            resolvedAwsRegion.DisplayName,
                            ex.Message);
                        await TryDeleteTemporaryRuleGroupAsync(awsNetworkFirewallClient, tmpRuleGroupName, Amazon.NetworkFirewall.RuleGroupType.STATEFUL);
                        await TryDeleteTemporaryRuleGroupAsync(awsNetworkFirewallClient, tmpRuleGroupName, Amazon.NetworkFirewall.RuleGroupType.STATELESS);
                        return new ServiceResponse<bool>(false, ResponseStatus.BadRequest,
                            $"Provided Credential with awsAccessKeyId: {awsAccessKeyId} dose not have Permission to Update Stateful Rule Group on AWS Network Firewall Service in AWS Region: {resolvedAwsRegion.DisplayName}, details: {ex.Message}");
                    }
                    _logger.LogDebug("Finished Testing UpdateRuleGroup permission on stateful rule groups.");
                    _logger.LogDebug("Starting Test of UpdateRuleGroup permission on stateless rule groups.");
                    try
                    {
                        var updateTestRuleGroupResponse = await awsNetworkFirewallClient.UpdateRuleGroupAsync(new UpdateRuleGroupRequest()
                        {
                            RuleGroupName = tmpRuleGroupName,
                            UpdateToken = statelessRuleGroupUpdateToken,
                            Description = $"This Rule Group is automatically managed by BrameRix",
                            Type = Amazon.NetworkFirewall.RuleGroupType.STATELESS,
                            RuleGroup = new RuleGroup()
                            {
                                RulesSource = new RulesSource()
                                {
                                    StatelessRulesAndCustomActions = new StatelessRulesAndCustomActions()
                                    {
                                        StatelessRules =
                                        [
                                            new StatelessRule()
                                            {
                                                Priority = 100,
                                                RuleDefinition = new RuleDefinition()
                                                {
                                                    Actions = ["aws:pass"],
                                                    MatchAttributes = new MatchAttributes()
                                                    {
                                                        Sources =
                                                        [
                                                            new Address()
                                                            {
                                                                AddressDefinition = "10.0.0.4"
                                                            }
                                                        ],
                                                        Destinations =
                                                        [
                                                            new Address()
                                                            {
                                                                AddressDefinition = "10.0.0.5"
                                                            }
                                                        ]
                                                    }
                                                }
                                            }
                                        ],
                                    }
                                }
                            }
                        });
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(
                            ex,
                            "Provided Credential with awsAccessKeyId: {AccessKeyId} does not have Permission to Update Stateless Rule Group on AWS Network Firewall Service in AWS Region: {RegionName}, details: {ErrorMessage}",
                            awsAccessKeyId,
                            resolvedAwsRegion.DisplayName,
                            ex.Message);
                        await TryDeleteTemporaryRuleGroupAsync(awsNetworkFirewallClient, tmpRuleGroupName, Amazon.NetworkFirewall.RuleGroupType.STATEFUL);
                        await TryDeleteTemporaryRuleGroupAsync(awsNetworkFirewallClient, tmpRuleGroupName, Amazon.NetworkFirewall.RuleGroupType.STATELESS);
                        return new ServiceResponse<bool>(false, ResponseStatus.BadRequest,
                            $"Provided Credential with awsAccessKeyId: {awsAccessKeyId} dose not have Permission to Update Stateless Rule Group on AWS Network Firewall Service in AWS Region: {resolvedAwsRegion.DisplayName}, details: {ex.Message}");
                    }
                    _logger.LogDebug("Finished Testing UpdateRuleGroup permission on stateless rule groups.");
                    #endregion

                    #region Test DeleteRuleGroup
                    _logger.LogDebug("Starting Test of DeleteRuleGroup permission on stateful rule groups.");
                    try
                    {
                        // Deletes by name plus Type, so only the stateful group is targeted and
                        // the stateless group with the same name is left for the next call.
                        var deleteTestRuleGroupResponse = await awsNetworkFirewallClient.DeleteRuleGroupAsync(new DeleteRuleGroupRequest()
                        {
                            RuleGroupName = tmpRuleGroupName,
                            Type = Amazon.NetworkFirewall.RuleGroupType.STATEFUL
                        });
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(
                            ex,
                            "Provided Credential with awsAccessKeyId: {AccessKeyId} does not have Permission to Delete Stateful Rule Group on AWS Network Firewall Service in AWS Region: {RegionName}, details: {ErrorMessage}",
                            awsAccessKeyId,
                            resolvedAwsRegion.DisplayName,
                            ex.Message);
                        await TryDeleteTemporaryRuleGroupAsync(awsNetworkFirewallClient, tmpRuleGroupName, Amazon.NetworkFirewall.RuleGroupType.STATELESS);
                        return new ServiceResponse<bool>(false, ResponseStatus.BadRequest,
                            $"Provided Credential with awsAccessKeyId: {awsAccessKeyId} dose not have Permission to Delete Stateful Rule Group on AWS Network Firewall Service in AWS Region: {resolvedAwsRegion.DisplayName}, details: {ex.Message}");
                    }
                    _logger.LogDebug("Finished Testing DeleteRuleGroup permission on stateful rule groups.");
                    _logger.LogDebug("Starting Test of DeleteRuleGroup permission on Stateless rule groups.");
                    try
                    {
                        // Once this call succeeds, a delete has been accepted for both temporary
                        // groups made in this region.
                        var deleteTestRuleGroupResponse = await awsNetworkFirewallClient.DeleteRuleGroupAsync(new DeleteRuleGroupRequest()
                        {
                            RuleGroupName = tmpRuleGroupName,
                            Type = Amazon.NetworkFirewall.RuleGroupType.STATELESS
                        });
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(
                            ex,
                            "Provided Credential with awsAccessKeyId: {AccessKeyId} does not have Permission to Delete Stateless Rule Group on AWS Network Firewall Service in AWS Region: {RegionName}, details: {ErrorMessage}",
                            awsAccessKeyId,
                            resolvedAwsRegion.DisplayName,
                            ex.Message);
                        return new ServiceResponse<bool>(false, ResponseStatus.BadRequest,
                            $"Provided Credential with awsAccessKeyId: {awsAccessKeyId} dose not have Permission to Delete Stateless Rule Group on AWS Network Firewall Service in AWS Region: {resolvedAwsRegion.DisplayName}, details: {ex.Message}");
                    }
                    _logger.LogDebug("Finished Testing DeleteRuleGroup permission on Stateless rule groups.");
                    #endregion
                }
                _logger.LogDebug("Finished Testing Permissions on AWS Network Firewall.");

                _logger.LogDebug("Finished Testing Credentials Permissions on Various AWS Services in AWS Regions: {RegionName}", resolvedAwsRegion.DisplayName);
            }
            // This point is reached only when every region passed all six calls.
            _logger.LogDebug("Exiting VerifyAwsCredentialAsync successfully");
            return new ServiceResponse<bool>(true, ResponseStatus.Ok, true);
        }
        catch (Exception ex)
        {
            // Catches what the per-call handlers do not, such as an exception thrown by the base
            // check or by the region lookup, and turns it into a BackendError. The full exception
            // text is logged at debug level only.
            _logger.LogError(ex, "Error in VerifyAwsCredentialAsync: {ErrorMessage}", ex.Message);
            _logger.LogDebug("{ExceptionObject}", ex.ToString());
            return new ServiceResponse<bool>(false, ResponseStatus.BackendError, "Unexpected error encountered while running VerifyAwsCredentialAsync, details: " + ex.Message);
        }
    }

    /// <summary>
    /// Removes a temporary rule group, logging rather than throwing when the removal fails.
    /// </summary>
    private async Task TryDeleteTemporaryRuleGroupAsync(AmazonNetworkFirewallClient client, string ruleGroupName, Amazon.NetworkFirewall.RuleGroupType type)
    {
        try
        {
            await client.DeleteRuleGroupAsync(new DeleteRuleGroupRequest() { RuleGroupName = ruleGroupName, Type = type });
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not remove temporary Rule Group {RuleGroupName} of type {RuleGroupType}: {ErrorMessage}", ruleGroupName, type, ex.Message);
        }
    }

    /// <summary>
    /// Returns true with Ok when no other AWS connector clashes, and false with BadRequest naming
    /// the first clashing export and the shared regions. A clash needs all three of: the same
    /// credential id, at least one shared region, and the same data kind enabled on both sides. For
    /// example, two exports with the same credential and region pass when one sends only IDS rules
    /// and the other only IPs.
    /// </summary>
    private async Task<ServiceResponse<bool>> verifyExportSettingsAreNoneOverlapping(long exportId, long usedAwsCredentialsId, ICollection<string> enabledRegions, bool exportIDSRules, bool exportMaliciousDomains, bool exportMaliciousIPs)
    {
        try
        {
            _logger.LogDebug("Running areExportSettingsOverlapping");
            // AsNoTracking is used because the rows are only read. Leaving out exportId stops an
            // export that is being edited from clashing with its own stored row. The credential is
            // included because the checks compare connector.ConnectorCredential.Id; if that
            // navigation is null, the access throws and the outer catch returns a BackendError.
            var connectors = await _dbcontext.Connectors
                .AsNoTracking()
                .Where(c => c.Type == ConnectorType.AWS)
                .Where(c => c.Id != exportId)
                .Include(c => c.ConnectorCredential)
                .ToListAsync();

            foreach (var connector in connectors)
            {
                // Each connector stores its settings as JSON, and they are turned back into
                // AwsConnectorSettings row by row.
                var settings = DeserializeConnectorSettings<AwsConnectorSettings>(connector.Settings);
                // Intersect is lazy and compares strings case-sensitively, keeping each shared
                // region once. For example, stored {"us-east-1","eu-west-1"} and requested
                // {"eu-west-1","ap-south-1"} give "eu-west-1", and both Any() and the messages
                // evaluate the intersection again each time they use it.
                var overlappedRegions = settings.EnabledRegions.Intersect(enabledRegions);
                // None of the conditions below read region, so every pass tests the same thing and
                // any clash returns on the first pass. A connector with no enabled regions is
                // never tested, which agrees with its overlappedRegions being empty.
                foreach (var region in settings.EnabledRegions)
                {
                    // IDS rules are tested first, then domains, then IPs. When several kinds clash
                    // with the same connector, the returned message therefore names only the first
                    // one found.
                    if (settings.ExportIDSRules && exportIDSRules && connector.ConnectorCredential.Id == usedAwsCredentialsId && overlappedRegions.Any())
                    {
                        _logger.LogWarning("Another export \"{ExportName}\" has \"Export IDS Rules\" enabled for region: {Regions}, please change settings to prevent IDS Rules from being exported to the same AWS Region twice.", 
                            connector.Name, string.Join(", ", overlappedRegions));
                        return new ServiceResponse<bool>(false, ResponseStatus.BadRequest, 
                            $"Another export \"{connector.Name}\" has \"Export IDS Rules\" enabled for region: {string.Join(", ", overlappedRegions)}, please change settings to prevent IDS Rules from being exported to the same AWS Region twice.", data: false);
                    }
                    // This is the same test as above, applied to malicious domains.
                    if (settings.ExportMaliciousDomains && exportMaliciousDomains && connector.ConnectorCredential.Id == usedAwsCredentialsId && overlappedRegions.Any())
                    {
                        _logger.LogWarning("Another export \"{ExportName}\" has \"Export Malicious Domains\" enabled for region: {Regions}, please change settings to prevent Malicious Domains from being exported to the same AWS Region twice.", 
                            connector.Name, string.Join(", ", overlappedRegions));
                        return new ServiceResponse<bool>(false, ResponseStatus.BadRequest, 
                            $"Another export \"{connector.Name}\" has \"Export Malicious Domains\" enabled for region: {string.Join(", ", overlappedRegions)}, please change settings to prevent Malicious Domains from being exported to the same AWS Region twice.", data: false);
                    }
                    // This is the same test, applied to malicious IPs. As in the other branches,
                    // outputData is false, matching the failed Success flag.
                    if (settings.ExportMaliciousIPs && exportMaliciousIPs && connector.ConnectorCredential.Id == usedAwsCredentialsId && overlappedRegions.Any())
                    {
                        _logger.LogWarning("Another export \"{ExportName}\" has \"Export Malicious IPs\" enabled for region: {Regions}, please change settings to prevent Malicious Domains from being exported to the same AWS Region twice.", 
                            connector.Name, string.Join(", ", overlappedRegions));
                        return new ServiceResponse<bool>(false, ResponseStatus.BadRequest, 
                            $"Another export \"{connector.Name}\" has \"Export Malicious IPs\" enabled for region: {string.Join(", ", overlappedRegions)}, please change settings to prevent Malicious Domains from being exported to the same AWS Region twice.", data: false);
                    }
                }
            }
            _logger.LogDebug("Exiting areExportSettingsOverlapping.");
            // No connector clashed, and this includes the case where there are no other AWS
            // connectors at all.
            return new ServiceResponse<bool>(true, ResponseStatus.Ok, true);
        }
        catch (Exception ex)
        {
            // Database and deserialization errors land here and are reported as BackendError
            // rather than BadRequest, so a caller can tell a check that could not run from a clash
            // that was found by looking at the status.
            _logger.LogError(ex, "Unexpected error encountered while running checking if export settings are overlapping: {ErrorMessage}", ex.Message);
            _logger.LogDebug("{ExceptionObject}", ex.ToString());
            return new ServiceResponse<bool>(false, ResponseStatus.BackendError, "Unexpected error encountered while running checking if export settings are overlapping: " + ex.Message);
        }
    }
}
