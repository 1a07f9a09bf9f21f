/*
 * Kinds of rule change, numbered 1 to 5: additions, revision updates and revision deletions.
 */
namespace BrameRix.Models
{
    public enum RuleChangeType
    {
        NewRuleAdded = 1,
        NewRuleRevisionAdded = 2,
        OldRuleRevisionAdded = 3,
        RuleRevisionUpdated=4,
        RuleRevisionDeleted=5
    }
}
