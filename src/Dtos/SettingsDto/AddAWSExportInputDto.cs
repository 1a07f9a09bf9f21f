/*
 * Validates a request to create an AWS export through data annotations. It checks the name,
 * credential id, region list, capacity and rule options, and passes optional IDS rule variables to
 * a custom attribute.
 */
using BrameRix.Models;
using BrameRix.Security.Validation;
using System.ComponentModel.DataAnnotations;

namespace BrameRix.Dtos.SettingsDto;

public class AddAWSExportInputDto
{
    [Required]
    public string Name { get; set; } = null!;

    [Required]
    public int UsedAwsCredentialsId { get; set; }

    /// <summary>
    /// MinLength(1) counts collection items, so an empty region list fails.
    /// </summary>
    [Required]
    [MinLength(1)]
    [HasUniqueValues]
    [HasNoNullValues(ErrorMessage = "Selected AWS Regions list has null/empty item.")]
    public ICollection<string> SelectedAwsRegions { get; set; } = null!;

    /// <summary>
    /// A missing capacity binds as 0 and fails the 1 to 30,000 range.
    /// </summary>
    [Required]
    [Range(1, 30_000)]
    public int Capacity { get; set; }

    [Required]
    public AwsConnectorStatefulRuleOrder StatefulRuleOrder { get; set; }

    [Required]
    public bool ExportIDSRules { get; set; }

    [Required]
    public bool ExportMaliciousDomains { get; set; }

    [Required]
    public bool ExportMaliciousIPs { get; set; }

    [isValidAWSRuleVariableArray]
    public ICollection<AwsConnectorIdsRuleVariable>? RulesVariables { get; set; }
}
