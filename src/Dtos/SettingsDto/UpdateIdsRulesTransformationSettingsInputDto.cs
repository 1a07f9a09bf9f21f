/*
 * Carries the eleven IDS rule transformation switches as non-nullable bools, so any switch left
 * out of the request binds as false. AppSettingsOutputDto returns the same names as nullable
 * values.
 */
namespace BrameRix.Dtos.SettingsDto;

public class UpdateIdsRulesTransformationSettingsInputDto
{
    public bool TransformRuleAction { get; set; }
    public bool TransformPriorityKeyword { get; set; }
    public bool TransformThresholdKeyword { get; set; }
    public bool TransformTargetKeyword { get; set; }
    public bool UseHeuristicsToSetTargetKeyword { get; set; }
    public bool InjectUserAddedAttributesToRulesMetadataKeyword { get; set; }
    public bool InjectRuleIdToRulesMetadataKeyword { get; set; }
    public bool InjectRuleUrlToRulesMetadataKeyword { get; set; }
    public bool InjectCategoryToRulesMetadataKeyword { get; set; }
    public bool InjectExtractedReferencesToRulesMetadataKeyword { get; set; }
    public bool TransformExternalNetToAny { get; set; }
}
