/*
 * Moves the selected rules, or all search results, to the category with CategoryId.
 */
namespace BrameRix.Dtos.IDSRuleDtos;

public class MoveIDSRulesToCategoryInputDto
{
    public long CategoryId { get; set; }

    public ICollection<IDSRuleInputDto>? Rules { get; set; }

    public bool ApplyActionOnAllSearchResults { get; set; }

    public GetIDSRulesInputDto? SearchParameters { get; set; }
}
