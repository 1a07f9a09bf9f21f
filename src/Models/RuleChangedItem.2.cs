/*
 * Names the changed part of a rule; 0 means a rule or revision was added or deleted, and 1 to 10
 * name specific parts.
 */
namespace BrameRix.Models
{
    public enum RuleChangedItem
    {
        RuleOrRevisionAddedOrDeleted = 0,
        SourceCode = 1,
        ActionOverrideSettings = 2,
        PriorityOverrideSettings = 3,
        TargetOverrideSettings = 4,
        ThresholdOverrideSettings = 5,
        Status = 6,
        Category = 7,
        Tags = 8,
        DeploymentSettings = 9,
        RuleSources =10
    }
}
