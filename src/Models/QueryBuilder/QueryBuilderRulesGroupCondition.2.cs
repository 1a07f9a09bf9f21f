/*
 * Condition joining the rules of a query builder group: AND (1) or OR (2).
 */
namespace BrameRix.Models.QueryBuilder
{
    public enum QueryBuilderRulesGroupCondition
    {
        AND = 1,
        OR = 2
    }
}
