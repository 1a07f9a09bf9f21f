/*
 * Request body for updating an IDS rule, shaped like the create request but with a required action
 * and a 1 to 255 range on priority.
 */
using BrameRix.Models;
using System.ComponentModel.DataAnnotations;
using BrameRix.Security.Validation;

namespace BrameRix.Dtos.IDSRuleDtos
{
    public class UpdateIDSRuleInputDto
    {
        [Required]
        public string SignatureSourceCode { get; set; }

        /// <summary>
        /// Required rejects a null action despite the nullable type, and the pattern then allows
        /// only the listed actions.
        /// </summary>
        [Required]
        [RegularExpression("^(pass|drop|alert|reject|rejectsrc|rejectdst|rejectboth)$", ErrorMessage = "Action can only be one of the following values: pass,drop,alert,reject,rejectsrc,rejectdst,rejectboth")]
        public string? SignatureAction { get; set; }

        /// <summary>
        /// Null passes the range check; otherwise values below 1 or above 255 fail, with {1} and
        /// {2} filled in as 1 and 255.
        /// </summary>
        [Range(1, 255, ErrorMessage = "Value of Priority must be between {1} and {2}")]
        public long? SignaturePriority { get; set; }

        [RegularExpression("^(src_ip|dest_ip)$", ErrorMessage = "Target can only be one of the following values: src_ip, dest_ip")]
        public string? SignatureTarget { get; set; }

        public SignatureThreshold? SignatureThreshold { get; set; }

        public SignatureStatus Status { get; set; }

        public Category? Category { get; set; }

        public ICollection<RuleAttribute>? RuleAttributes { get; set; }

        [RequiredEnumField]
        public DeploymentMode DeploymentMode { get; set; }

        public IdsRuleDeploymentTemplateInputDto? DeploymentTemplate { get; set; }
    }
}
