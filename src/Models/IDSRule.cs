/*
 * Stores a signature rule's source text and its signature fields, a parallel set of override
 * fields, and links to category, attributes, sources and an optional deployment template.
 */
using System.Collections;
using System.ComponentModel.DataAnnotations;
using Microsoft.IdentityModel.Tokens;

namespace BrameRix.Models;

public class IDSRule
{
    public long Id { get; set; }
    public string? SignatureSourceCode { get; set; }
    public string? SignatureAction { get; set; }             // alert or drop
    public string? SignatureMessage { get; set; }
    public long SignatureId { get; set; }
    public long SignatureRev { get; set; }
    public string? SignatureClasstype { get; set; }
    public long? SignaturePriority { get; set; }
    public string? SignatureTarget { get; set; }            // src_ip/dest_ip/...
    /// <summary>
    /// Use SignatureThreshold.KeywordComparer rather than reference equality to tell whether two
    /// thresholds match.
    /// </summary>
    public SignatureThreshold? SignatureThreshold { get; set; }
    /// <summary>
    /// Each override field stands beside its base field and leaves the base value in place, so both
    /// can be read independently.
    /// </summary>
    public string? SignatureActionOverride { get; set; }             // alert or drop
    public long? SignaturePriorityOverride { get; set; }
    public string? SignatureTargetOverride { get; set; }            // src_ip/dest_ip/...
    public SignatureThreshold? SignatureThresholdOverride { get; set; }
    public SignatureStatus Status { get; set; }
    public ICollection<string>? Software { get; set; }
    public Category? Category { get; set; }
    /// <summary>
    /// Nullable foreign key, so a rule may exist without any category.
    /// </summary>
    public long? CategoryId { get; set; }
    public ICollection<RuleAttribute>? RuleAttributes { get; set; }
    public ICollection<RuleSource>? RuleSources { get; set; }
    public DeploymentMode DeploymentMode { get; set; }
    /// <summary>
    /// Nullable, so a rule can have a DeploymentMode while having no template assigned.
    /// </summary>
    public long? DeploymentTemplateId { get; set; }
    public IdsRuleDeploymentTemplate? DeploymentTemplate { get; set; }

    [DataType(DataType.DateTime)]
    public DateTime CreatedAt { get; set; }

    [DataType(DataType.DateTime)]
    public DateTime UpdatedAt { get; set; }

    /// <summary>
    /// The 255-character ceiling of the override columns; BrameRixContext applies it to them.
    /// </summary>
    public const int OverrideMaxLength = 255;
}
