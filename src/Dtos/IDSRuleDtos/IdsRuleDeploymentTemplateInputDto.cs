/*
 * Refers to an IDS rule deployment template by id.
 */
using System.ComponentModel.DataAnnotations;

namespace BrameRix.Dtos.IDSRuleDtos
{
    public class IdsRuleDeploymentTemplateInputDto
    {
        [Required]
        public long Id { get; set; }
    }
}
