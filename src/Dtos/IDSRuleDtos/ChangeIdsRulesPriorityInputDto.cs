/*
 * Sets or clears the priority override of the selected rules. Exactly one of RulePriority and
 * ResetToDefault must be given; the service checks this and the 1 to 255 range.
 */
namespace BrameRix.Dtos.IDSRuleDtos;

public class ChangeIdsRulesPriorityInputDto
{
    public long? RulePriority { get; set; }

    public bool ResetToDefault { get; set; }

    public ICollection<IDSRuleInputDto>? Rules { get; set; }

    public bool ApplyActionOnAllSearchResults { get; set; }

    public GetIDSRulesInputDto? SearchParameters { get; set; }
}
