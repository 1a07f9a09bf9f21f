/*
 * Multipart form for importing IDS rules from uploaded files: size and extension limits on the
 * files, the statuses to give new rules and revisions, whether to import older revisions, an
 * optional source name and the deployment settings.
 */
using BrameRix.Models;
using Microsoft.AspNetCore.Http;
using System.ComponentModel.DataAnnotations;
using BrameRix.Security.Validation;

namespace BrameRix.Dtos.IDSRuleDtos
{
    public class ImportRulesFromFileInputDto
    {
        [Required]
        [MaxFileSize(52428800)]
        [AllowedExtensions(new string[] { ".txt", ".text", ".rule", ".rules", ".zip", ".tar", ".tar.gz", ".tgz" })]
        public ICollection<IFormFile> Files { get; set; }

        /// <summary>
        /// The pattern must match the whole value, so only the listed words pass, and the error
        /// message names them.
        /// </summary>
        [Required]
        [RegularExpression("^Enabled|Review$", ErrorMessage = "Unsupported value for StatusForNewRule, possible values: Enabled, Review")]
        public string StatusForNewRule { get; set; }

        /// <summary>
        /// Accepts KeepCurrentStatus in addition to Enabled and Review.
        /// </summary>
        [Required]
        [RegularExpression("^Enabled|Review|KeepCurrentStatus$", ErrorMessage = "Unsupported value for StatusForNewRuleRev, possible values: Enabled,Review,KeepCurrentStatus")]
        public string StatusForNewRuleRev { get; set; }

        [Required]
        [RegularExpression("^Expired|Enabled$", ErrorMessage = "Unsupported value for StatusForCurrentRuleRev  , possible values: Expired,Enabled")]
        public string StatusForCurrentRuleRev { get; set; }

        [Required]
        public bool ImportOldRuleRev { get; set; }

        public string? SourceName { get; set; }

        [RequiredEnumField]
        public DeploymentMode DeploymentMode { get; set; }
        public IdsRuleDeploymentTemplateInputDto? DeploymentTemplate { get; set; }
    }
}
