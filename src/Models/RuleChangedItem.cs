/*
 * Rule aspects a change can touch, numbered zero through ten.
 */
namespace BrameRix.Models
{
    /// <summary>
    /// Used for storing the items changed in the rules as a feed updating.
    /// </summary>
    public enum RuleChangedItem
    {
        /// <summary>
        /// Zero is the default, so an unset item reads as an add or a delete.
        /// </summary>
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
        RuleSources = 10,
    }
}
