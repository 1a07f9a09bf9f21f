/*
 * Settings of an AWS Network Firewall export, kept as JSON text in Connector.Settings: the regions
 * to export to, the rule group capacity and rule order, what to export, and the rule variables
 * (such as HOME_NET) to define in the rule group.
 */
using System.Text.Json;
using Amazon;
using BrameRix.Dtos.SettingsDto;

namespace BrameRix.Models;

public class AwsConnectorSettings
{
    /// <summary>
    /// AWS region system names, such as us-east-1.
    /// </summary>
    public ICollection<string> EnabledRegions { get; set; } = [];

    public int Capacity { get; set; }

    public AwsConnectorStatefulRuleOrder StatefulRuleOrder { get; set; }

    public bool ExportIDSRules { get; set; }

    public bool ExportMaliciousDomains { get; set; }

    public bool ExportMaliciousIPs { get; set; }

    public ICollection<AwsConnectorIdsRuleVariable>? RulesVariables { get; set; }

    /// <summary>
    /// The enabled regions with their display names, in stored order.
    /// </summary>
    public ICollection<AWSRegionOutputDto> GetEnabledRegions()
    {
        return EnabledRegions.Select(systemName =>
        {
            var region = RegionEndpoint.GetBySystemName(systemName);
            return new AWSRegionOutputDto
            {
                SystemName = region.SystemName,
                DisplayName = region.DisplayName,
                FullName = $"{region.DisplayName} - {region.SystemName}"
            };
        }).ToList();
    }

    /// <summary>
    /// The settings as JSON text, the form stored in Connector.Settings.
    /// </summary>
    public override string ToString()
    {
        return JsonSerializer.Serialize(this);
    }
}
