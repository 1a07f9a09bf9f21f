/*
 * An IDS rule as returned to clients: its source text and parsed signature fields, override
 * values, status, software, category, attributes, sources, deployment settings and timestamps.
 */
using System.Text.Json.Serialization;
using BrameRix.Models;

namespace BrameRix.Dtos.IDSRuleDtos
{
    public class IDSRuleOutputDto
    {
        public long Id { get; set; }
        public string SignatureSourceCode { get; set; }

        public string? SignatureAction { get; set; }
        public string? SignatureMessage { get; set; }
        public long SignatureId { get; set; }
        public long SignatureRev { get; set; }
        public string? SignatureClasstype { get; set; }
        public long? SignaturePriority { get; set; }
        public string? SignatureTarget { get; set; }

        /// <summary>
        /// Action, priority, target and threshold each have a nullable Override counterpart, so the
        /// parsed value and the overriding value are returned side by side.
        /// </summary>
        public SignatureThreshold? SignatureThreshold { get; set; }
        public string? SignatureActionOverride { get; set; }
        public long? SignaturePriorityOverride { get; set; }
        public string? SignatureTargetOverride { get; set; }
        public SignatureThreshold? SignatureThresholdOverride { get; set; }

        public SignatureStatus Status { get; set; }
        public ICollection<string> Software { get; set; }
        public CategoryOutputDto Category { get; set; }
        public ICollection<RuleAttributeOutputDto> RuleAttributes { get; set; }
        public ICollection<RuleSourceOutputDto> RuleSources { get; set; }

        public DeploymentMode DeploymentMode { get; set; }
        /// <summary>
        /// Nullable, so a rule can come back without a deployment template.
        /// </summary>
        public IdsRuleDeploymentTemplateOutputDto? DeploymentTemplate { get; set; }
        
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
    }
}
