/*
 * Kinds of change recorded for a rule or its revisions, numbered one to five.
 */
namespace BrameRix.Models
{
    //Enum 1-3 are similar to RuleChangeAction class used in rule registry feed class.
    public enum RuleChangeType
    {
        NewRuleAdded = 1,
        NewRuleRevisionAdded = 2,
        OldRuleRevisionAdded = 3,
        RuleRevisionUpdated = 4,
        RuleRevisionDeleted = 5,
    }
}
