/*
 * Sets or clears the target override of the selected rules. Exactly one of RuleTarget and
 * ResetToDefault must be given; the service checks this and the accepted target values.
 */
namespace BrameRix.Dtos.IDSRuleDtos;

public class ChangeIdsRulesTargetInputDto
{
    public string? RuleTarget { get; set; }

    public bool ResetToDefault { get; set; }

    public ICollection<IDSRuleInputDto>? Rules { get; set; }

    public bool ApplyActionOnAllSearchResults { get; set; }

    public GetIDSRulesInputDto? SearchParameters { get; set; }
}
