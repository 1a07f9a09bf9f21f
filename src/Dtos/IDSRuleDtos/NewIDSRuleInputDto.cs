/*
 * Request body for creating an IDS rule from its source text, with optional action, priority,
 * target, threshold, category, attributes and source name, a required status and deployment
 * settings.
 */
using BrameRix.Models;
using System.ComponentModel.DataAnnotations;
using BrameRix.Security.Validation;

namespace BrameRix.Dtos.IDSRuleDtos
{
    public class NewIDSRuleInputDto
    {
        [Required]
        public string SignatureSourceCode { get; set; }

        /// <summary>
        /// Accepts exactly one of the listed actions; a null action is not checked by the pattern.
        /// </summary>
        [RegularExpression("^(pass|drop|alert|reject|rejectsrc|rejectdst|rejectboth)$", ErrorMessage = "Action can only be one of the following values: pass,drop,alert,reject,rejectsrc,rejectdst,rejectboth")]
        public string? SignatureAction { get; set; }

        public long? SignaturePriority { get; set; }

        /// <summary>
        /// Only "src_ip" or "dest_ip" pass; a null target skips the check.
        /// </summary>
        [RegularExpression("^(src_ip|dest_ip)$", ErrorMessage = "Target can only be one of the following values: src_ip, dest_ip")]
        public string? SignatureTarget { get; set; }

        public SignatureThreshold? SignatureThreshold { get; set; }

        [Required]
        public SignatureStatus Status { get; set; }

        public Category? Category { get; set; }
        public ICollection<RuleAttribute>? RuleAttributes { get; set; }

        public string? SourceName { get; set; }

        [RequiredEnumField]
        public DeploymentMode DeploymentMode { get; set; }
        public IdsRuleDeploymentTemplateInputDto? DeploymentTemplate { get; set; }
    }
}
