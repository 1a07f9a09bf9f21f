/*
 * Request bodies for bulk changes to IDS rules: action, category or deployment settings. Each one
 * names its targets either as an explicit Rules list or, with ApplyActionOnAllSearchResults set,
 * as every rule matched by SearchParameters.
 */
using System.ComponentModel.DataAnnotations;
using BrameRix.Models;
using BrameRix.Security.Validation;

namespace BrameRix.Dtos.IDSRuleDtos;

public class ChangeIDSRulesActionInputDto
{
    /// <summary>
    /// Anchored alternation: the whole value must be exactly one listed word, compared
    /// case-sensitively, so "Drop" or "drop " fails; null skips the check.
    /// </summary>
    [RegularExpression("^(ResetToDefault|pass|drop|alert|reject|rejectsrc|rejectdst|rejectboth)$", ErrorMessage =
        "Action can only be one of the following values: ResetToDefault|pass,drop,alert,reject,rejectsrc,rejectdst,rejectboth")]
    public string? RuleAction { get; set; }

    public bool ResetToDefault { get; set; }

    public ICollection<IDSRuleInputDto>? Rules { get; set; }

    /// <summary>
    /// Together with SearchParameters, this selects every search match as the target set instead of
    /// the Rules list.
    /// </summary>
    public bool ApplyActionOnAllSearchResults { get; set; }

    public GetIDSRulesInputDto? SearchParameters { get; set; } = null!;
}

public class ChangeIDSRulesCategoryInputDto
{
    public long CategoryId { get; set; }

    public ICollection<IDSRuleInputDto>? Rules { get; set; }

    public bool ApplyActionOnAllSearchResults { get; set; }

    public GetIDSRulesInputDto? SearchParameters { get; set; } = null!;
}

public class ChangeIdsRulesDeploymentSettingsInputDto
{
    [RequiredEnumField]
    public DeploymentMode DeploymentMode { get; set; }

    /// <summary>
    /// Optional template sent alongside the chosen deployment mode.
    /// </summary>
    public IdsRuleDeploymentTemplateInputDto? DeploymentTemplate { get; set; }

    public ICollection<IDSRuleInputDto>? Rules { get; set; }

    public bool ApplyActionOnAllSearchResults { get; set; }

    public GetIDSRulesInputDto? SearchParameters { get; set; } = null!;
}

public class ClusterInputDto
{
    public long Id { get; set; }
}
