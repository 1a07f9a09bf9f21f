/*
 * Exports indicators from a connector's first export feed into an AWS Network Firewall stateful
 * rule group. It loads and filters the indicators through the S3 connector service. It then looks
 * up the rule group named in the settings and passes the result, or null if the group is missing,
 * to the firewall connector service to create or update it. If that update fails with an invalid
 * update token, the lookup and update are repeated until they succeed or fail otherwise, unless
 * hardFail asks for an immediate failure.
 */
using Amazon.NetworkFirewall;
using Amazon.NetworkFirewall.Model;
using BrameRix.Models;
using BrameRix.Services.Interfaces;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using static BrameRix.Infrastructure.ResponseHandler;

namespace BrameRix.Services;

public class AWSConnectorService(IAWSFirewallConnectorService awsFirewallConnectorService, IAWSS3ConnectorService awsS3ConnectorService, ILogger<AWSConnectorService> logger) : IAWSConnectorService
{
    private readonly IAWSFirewallConnectorService _awsFirewallConnectorService = awsFirewallConnectorService;
    private readonly IAWSS3ConnectorService _awsS3ConnectorService = awsS3ConnectorService;
    private readonly ILogger _logger = logger;

    /// <summary>
    /// Returns Data true only after a confirmed update; exceptions from client creation, the first
    /// lookup or the first update call are not caught here and reach the caller.
    /// </summary>
    public async Task<ServiceResponse<bool>> ExecuteAwsConnector(Connector awsExport, Amazon.RegionEndpoint region, AwsConnectorSettings exportSettings, bool hardFail)
    {
        AmazonNetworkFirewallClient client = _awsFirewallConnectorService.CreateFirewallClient(region);

        List<Indicator> indicators;
        try
        {
            // Only ExportFeeds[0] is read; an empty ExportFeeds list throws here and is turned
            // into the failure response below.
            indicators = await _awsS3ConnectorService.GetMergedIndicatorFeed(awsExport.ExportFeeds[0].ExportFeed, awsExport.Id, awsExport.ExportFeeds[0].Filter);
            if(indicators.Count == 0)
            {
                // Success true with Data false marks a skipped export rather than an error, so
                // callers can tell "nothing to send" from a failed upload.
                return new ServiceResponse<bool>()
                {
                    Data = false,
                    Success = true,
                    Message = "No indicators found for export feed. Skipping upload."
                };
            }
        }
        catch(Exception ex)
        {
            return new ServiceResponse<bool>()
            {
                Success = false,
                Message = $"Failed to retrieve indicators for export feed. Error: {ex.Message}"
            };
        }

        string feedName = exportSettings.FirewallPolicyRuleGroupName;

        DescribeRuleGroupResponse ruleGroupResponse = null;
        try
        {
            // A not-found error becomes a null response, which the update call receives when the
            // group must be created; any other describe error propagates.
            ruleGroupResponse = await client.DescribeRuleGroupAsync(new DescribeRuleGroupRequest
            {
                RuleGroupName = feedName,
                Type = RuleGroupType.STATEFUL
            });
        }
        catch (ResourceNotFoundException)
        {
            ruleGroupResponse = null;
        }

        var response = await _awsFirewallConnectorService.UpdateOrCreateRuleGroup(feedName, client, ruleGroupResponse, indicators, exportSettings);

        try
        {
            // The loop has no attempt limit or delay; it exits only on success, on a non-token
            // error, on a token error with hardFail, or on an exception.
            while (true)
            {
                if (response.Data)
                {
                    _logger.LogInformation("Rule group {feedName} updated successfully.", feedName);
                    return new ServiceResponse<bool>() { Data = true, Success = true };
                }
                else if (response.Message == "Update token is invalid")
                {
                    // The retry rests on an exact match with the message text "Update token is
                    // invalid"; any other wording takes the failure branch.
                    if (hardFail)
                    {
                        _logger.LogError("Rule group {feedName} update failed due to invalid update token.", feedName);
                        return new ServiceResponse<bool>() { Data = false, Success = false, Message = "Update token is invalid" };
                    }
                    else
                        _logger.LogInformation("Rule group {feedName} update failed due to invalid update token. Retrying...", feedName);
                }
                else
                {
                    _logger.LogError("Rule group {feedName} update failed. Error message: {ErrorMessage}", feedName, response.Message);
                    return new ServiceResponse<bool>() { Data = false, Success = false, Message = response.Message };
                }

                // The group is described again so the retried update works from its current state,
                // including a new update token.
                ruleGroupResponse = await client.DescribeRuleGroupAsync(new DescribeRuleGroupRequest
                {
                    RuleGroupName = feedName,
                    Type = RuleGroupType.STATEFUL
                });

                response = await _awsFirewallConnectorService.UpdateOrCreateRuleGroup(feedName, client, ruleGroupResponse, indicators, exportSettings);
            }
        }
        catch(Exception ex)
        {
            // Catches exceptions from the retried lookups and updates and keeps the exception on
            // the response.
            return new ServiceResponse<bool>()
            {
                Success = false,
                Message = $"Failed to update or create rule group {feedName}. Error: {ex.Message}",
                Exception = ex
            };
        }
    }
}
