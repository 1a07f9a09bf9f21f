using System.ComponentModel.DataAnnotations;

namespace BrameRix.Models
{
    public class IDSRule
    {
        public long Id { get; set; }

        public string? SignatureSourceCode { get; set; }
        public string? SignatureAction { get; set; }
        public string? SignatureMessage { get; set; }
        public long SignatureId { get; set; }
        public long SignatureRev { get; set; }
        public string? SignatureClasstype { get; set; }
        public long? SignaturePriority { get; set; }
        public string? SignatureTarget { get; set; }
        public SignatureThreshold? SignatureThreshold { get; set; }
        public SignatureStatus Status { get; set; }
        public ICollection<string>? Software { get; set; }

        // Either Category or CategoryId (foreign) must be configured.
        public Category? Category { get; set; }
        public long? CategoryId { get; set; }

        public ICollection<RuleAttribute>? RuleAttributes { get; set; }
        public ICollection<RuleSource>? RuleSources { get; set; }

        public DeploymentMode DeploymentMode { get; set; }

        /// <summary>
        /// If <see cref="DeploymentMode"/> is <see cref="DeploymentMode.FromTemplate"/>, then this property must point to a valid deployment template instance.
        /// If <see cref="DeploymentMode"/> is <see cref="DeploymentMode.Manual"/>, this property must be <c>null</c>.
        /// </summary>
        public long? DeploymentTemplateId { get; set; }

        /// <summary>
        /// If <see cref="DeploymentMode"/> is <see cref="DeploymentMode.FromTemplate"/>, then this property must point to a valid deployment template instance.
        /// If <see cref="DeploymentMode"/> is <see cref="DeploymentMode.Manual"/>, this property must be <c>null</c>.
        /// </summary>
        public IdsRuleDeploymentTemplate? DeploymentTemplate { get; set; }

        [DataType(DataType.DateTime)]
        public DateTime CreatedAt { get; set; }
        [DataType(DataType.DateTime)]
        public DateTime UpdatedAt { get; set; }
    }
}
