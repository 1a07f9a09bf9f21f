/*
 * Lists the AWS regions known to the SDK and rewrites the variables of a Network Firewall rule
 * group from a caller-supplied list. ProcessRuleGroup first describes the rule group to get its
 * current definition and update token. It then swaps in IP-set and port-set variables built by the
 * two private parsers and sends the whole definition back in one update call. Both parsers read
 * the same input list, and each keeps only entries of its own type.
 */
using Amazon;
using Amazon.NetworkFirewall;
using Amazon.NetworkFirewall.Model;
using Amazon.SecurityToken;
using Amazon.SecurityToken.Model;
using BrameRix.Dtos.SettingsDto;
using BrameRix.Enums;
using BrameRix.Helpers;
using BrameRix.Infrastructure.DataAccess.Interfaces;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using BrameRix.Services.Interfaces;
using Microsoft.Extensions.Options;

namespace BrameRix.Services
{
    public partial class AWSConnectorService : IAWSConnectorService
    {
        /// <summary>
        /// The describe call must come first, because the update sends back the full rule group
        /// with the UpdateToken it returned, and Network Firewall rejects an update whose token is
        /// stale. Errors from either AWS call are not caught here and reach the caller; a rule
        /// variable that cannot be parsed fails the call before the update.
        /// </summary>
        public async Task<ServiceResponse<bool>> ProcessRuleGroup(AwsConnectorRuleGroupUpdateDto ruleGroupToUpdate)
        {
            _logger.LogDebug("Running ProcessRuleGroup");

            _logger.LogDebug("Generating Reference Document");

            var networkFirewallApiResponse = await _networkFirewallApi.DescribeRuleGroupAsync(new DescribeRuleGroupRequest()
            {
                RuleGroupArn = ruleGroupToUpdate.ARN
            });

            _logger.LogDebug("{RuleGroup}", networkFirewallApiResponse.RuleGroup);

            var ipSets = await GetIPSetsRuleVariables(ruleGroupToUpdate.RulesVariables);
            var portSets = await GetPortSetsRuleVariables(ruleGroupToUpdate.RulesVariables);
            if (ipSets == null || portSets == null)
                return new ServiceResponse<bool>(false, ResponseStatus.BackendError, "Unexpected error encountered while parsing rule variables.");

            // The whole Variables object is replaced, so variables on the group that are not in
            // the DTO are removed.
            networkFirewallApiResponse.RuleGroup.Variables = new()
            {
                IPSets = ipSets,
                PortSets = portSets,
            };

            var updateRuleGroupRequest = new UpdateRuleGroupRequest
            {
                RuleGroup = networkFirewallApiResponse.RuleGroup,
                UpdateToken = networkFirewallApiResponse.UpdateToken,
                RuleGroupArn = networkFirewallApiResponse.RuleGroup.RuleGroupArn,
                Description = ruleGroupToUpdate.Description,
                Type = networkFirewallApiResponse.RuleGroupResponse.Type,
                Capacity = networkFirewallApiResponse.RuleGroup.Capacity,
            };

            await _networkFirewallApi.UpdateRuleGroupAsync(updateRuleGroupRequest);

            _logger.LogDebug("Exiting ProcessRuleGroup");
            return new ServiceResponse<bool>(true, ResponseStatus.Ok, true);
        }

        public async Task<ServiceResponse<ICollection<AWSRegionOutputDto>>> GetAWSRegionsAsync()
        {
            try
            {
                _logger.LogDebug("Running GetAWSRegionsAsync");

                // The region list ships with the SDK, so no AWS request is made.
                var regions = RegionEndpoint.EnumerableAllRegions.ToList();

                _logger.LogDebug("Exiting GetAWSRegionsAsync successfully");
                // FullName joins both names, so us-east-1 becomes "US East (N. Virginia) -
                // us-east-1".
                return new ServiceResponse<ICollection<AWSRegionOutputDto>>(true, ResponseStatus.Ok, regions.Select(r => new AWSRegionOutputDto()
                {
                    DisplayName = r.DisplayName,
                    SystemName = r.SystemName,
                    FullName = r.DisplayName + " - " + r.SystemName
                }).ToList());
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in GetAWSRegionsAsync: {Message}", ex.Message);
                _logger.LogDebug(ex.ToString());
                return new ServiceResponse<ICollection<AWSRegionOutputDto>>(false, ResponseStatus.BackendError, "Unexpected error encountered while running retrieving available AWS Regions.");
            }
        }

        private async Task<Dictionary<string, IPSet>?> GetIPSetsRuleVariables(ICollection<AwsConnectorIdsRuleVariable> rulesVariables)
        {
            try
            {
                var parsedObj = new Dictionary<string, IPSet>();

                if (rulesVariables == null)
                    return parsedObj;

                var ipSets = rulesVariables.Where(v => v.Type == AwsConnectorIdsRuleVariableType.IP_SET).ToList();

                foreach (var ipSet in ipSets)
                {
                    var parsedIpSetName = ipSet.Name;
                    var parsedIpSetDefinitions = ipSet.Value.Split(",").Select(v => v.Trim()).ToList();

                    parsedObj.Add(parsedIpSetName, new IPSet()
                    {
                        Definition = parsedIpSetDefinitions
                    });
                }

                return parsedObj;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in GetIPSetsRuleVariables, {ErrorMessage}", ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Parses PORT entries the same way as the IP-set version, so "80, 443" gives the
        /// definitions 80 and 443; null input and errors behave the same way.
        /// </summary>
        private async Task<Dictionary<string, PortSet>?> GetPortSetsRuleVariables(ICollection<AwsConnectorIdsRuleVariable> rulesVariables)
        {
            try
            {
                var parsedObj = new Dictionary<string, PortSet>();

                if (rulesVariables == null)
                    return parsedObj;

                var portSets = rulesVariables.Where(v => v.Type == AwsConnectorIdsRuleVariableType.PORT).ToList();

                foreach (var portSet in portSets)
                {
                    var parsedPortSetName = portSet.Name;
                    var parsedPortSetDefinitions = portSet.Value.Split(",").Select(v => v.Trim()).ToList();

                    parsedObj.Add(parsedPortSetName, new PortSet()
                    {
                        Definition = parsedPortSetDefinitions
                    });
                }

                return parsedObj;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in GetPortSetsRuleVariables, {ErrorMessage}", ex.Message);
                return null;
            }
        }
    }
}
