/*
 * Sets or clears the threshold override of the selected rules. Exactly one of RuleThreshold and
 * ResetToDefault must be given; the service checks this and validates the threshold itself.
 */
namespace BrameRix.Dtos.IDSRuleDtos;

public class ChangeIdsRulesThresholdInputDto
{
    public SignatureThresholdInputDto? RuleThreshold { get; set; }

    public bool ResetToDefault { get; set; }

    public ICollection<IDSRuleInputDto>? Rules { get; set; }

    public bool ApplyActionOnAllSearchResults { get; set; }

    public GetIDSRulesInputDto? SearchParameters { get; set; }
}
