/*
 * Query for a page of IDS rules with search terms, category, status, tag and override filters, and
 * optional ordering.
 */
using BrameRix.Models;
using BrameRix.Security.Validation;
using System.ComponentModel.DataAnnotations;

namespace BrameRix.Dtos.IDSRuleDtos
{

    public class GetIDSRulesInputDto
    {
        /// <summary>
        /// Required rejects null collections but not empty ones.
        /// </summary>
        [Required]
        public ICollection<string> Search { get; set; }
        [Required]
        public int PageNumber { get; set; }
        [Required]
        [MaxValue(500)]
        public int PageSize { get; set; }
        [Required]
        public ICollection<CategoryOutputDto> CategoryFilter { get; set; }

        [Required]
        public ICollection<SignatureStatus> StatusFilter { get; set; }

        [Required]
        [HasNoNullValues]
        public ICollection<RuleTagDto> TagsFilter { get; set; }

        /// <summary>
        /// Defaults to an empty collection, so leaving it out of a request yields an empty list
        /// rather than null.
        /// </summary>
        public ICollection<OverridableRuleValue> OverriddenFilter { get; set; } = [];

        public string? OrderBy { get; set; }
        public bool DescendingOrder { get; set; }
    }
}
