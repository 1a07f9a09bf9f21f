/*
 * Selects IDS rules for an action either by an explicit list or by all results of a search.
 */
using System.Text.Json.Serialization;

namespace BrameRix.Dtos.IDSRuleDtos
{

    public class IDSRulesActionInputDto
    {
        public ICollection<IDSRuleInputDto>? Rules { get; set; }

        public bool ApplyActionOnAllSearchResults { get; set; }

        public GetIDSRulesInputDto? SearchParameters { get; set; }
    }

}
