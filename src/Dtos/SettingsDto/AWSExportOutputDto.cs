/*
 * Describes a saved AWS export for JSON output. It nests the credential in use as an
 * AWSCredentialOutputDto, which has no secret field, and lists its regions as AWSRegionOutputDto
 * items. The other fields echo the options that AddAWSExportInputDto accepts.
 */
using BrameRix.Models;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace BrameRix.Dtos.SettingsDto;

public class AWSExportOutputDto
{
    [JsonPropertyName("id")]
    public long Id { get; set; }

    [JsonPropertyName("name")]
    public string Name { get; set; } = null!;

    [JsonPropertyName("usedAwsCredentials")]
    public AWSCredentialOutputDto UsedAwsCredentials { get; set; } = null!;

    /// <summary>
    /// Regions come back as objects with three name forms. AddAWSExportInputDto takes them as plain
    /// strings.
    /// </summary>
    [JsonPropertyName("selectedAwsRegions")]
    public ICollection<AWSRegionOutputDto> SelectedAwsRegions { get; set; } = null!;

    [JsonPropertyName("capacity")]
    public int Capacity { get; set; }

    [JsonPropertyName("statefulRuleOrder")]
    public AwsConnectorStatefulRuleOrder StatefulRuleOrder { get; set; }

    [JsonPropertyName("exportIDSRules")]
    public bool ExportIDSRules { get; set; }

    [JsonPropertyName("exportMaliciousDomains")]
    public bool ExportMaliciousDomains { get; set; }

    [JsonPropertyName("exportMaliciousIPs")]
    public bool ExportMaliciousIPs { get; set; }

    [JsonPropertyName("rulesVariables")]
    public ICollection<AwsConnectorIdsRuleVariable> RulesVariables { get; set; } = null!;
}
