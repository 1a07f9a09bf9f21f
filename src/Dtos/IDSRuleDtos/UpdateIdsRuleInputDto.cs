/*
 * Binds the body of an IDS rule update. The signature source code and the deployment mode must be
 * present. The action, priority, target and threshold overrides are optional, and the
 * data-annotation attributes check their values.
 */
using System.ComponentModel.DataAnnotations;
using BrameRix.Models;
using BrameRix.Security.Validation;

namespace BrameRix.Dtos.IDSRuleDtos;

public class UpdateIDSRuleInputDto
{
    [Required]
    public string SignatureSourceCode { get; set; } = null!;

    /// <summary>
    /// The pattern must match the whole value and is case-sensitive, so "Alert" is rejected. Null
    /// or empty passes, because RegularExpression skips those values.
    /// </summary>
    [RegularExpression("^(pass|drop|alert|reject|rejectsrc|rejectdst|rejectboth)$", ErrorMessage = "Action can only be one of the following values: pass,drop,alert,reject,rejectsrc,rejectdst,rejectboth")]
    public string? SignatureActionOverride { get; set; }

    /// <summary>
    /// Null skips the range check. A value such as 0 or 256 fails, with the message rendered as
    /// "between 1 and 255".
    /// </summary>
    [Range(1, 255, ErrorMessage = "Value of Priority must be between {1} and {2}")]
    public long? SignaturePriorityOverride { get; set; }

    /// <summary>
    /// The match is whole-value and case-sensitive here too, so "SRC_IP" fails while null passes.
    /// </summary>
    [RegularExpression("^(src_ip|dest_ip)$", ErrorMessage = "Target can only be one of the following values: src_ip, dest_ip")]
    public string? SignatureTargetOverride { get; set; }
    public SignatureThresholdInputDto? SignatureThresholdOverride { get; set; }
    public SignatureStatus Status { get; set; }
    public CategoryReferenceInputDto? Category { get; set; }
    public ICollection<RuleAttribute>? RuleAttributes { get; set; }

    [RequiredEnumField]
    public DeploymentMode DeploymentMode { get; set; }
    public IdsRuleDeploymentTemplateInputDto? DeploymentTemplate { get; set; }
}
