/*
 * One page of IDS rules returned with the query parameters echoed back, a count for the search and
 * one for all rules, and lists of categories, tags and clusters.
 */
using BrameRix.Models;

namespace BrameRix.Dtos.IDSRuleDtos
{

    public class GetIDSRulesOutputDto
    {
        public ICollection<IDSRuleOutputDto> IDSRules { get; set; }
        public ICollection<string> Search { get; set; }
        public int PageNumber { get; set; }
        public int PageSize { get; set; }
        public string? OrderBy { get; set; }
        public bool DescendingOrder { get; set; }

        public int SearchResultIDSRulesCount { get; set; }
        public int TotalIDSRulesCount { get; set; }

        public ICollection<CategoryOutputDto> Categories { get; set; }
        public ICollection<RuleTagDto> Tags { get; set; }
        public ICollection<Cluster> Clusters { get; set; }

    }
}
