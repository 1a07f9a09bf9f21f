/*
 * Group joining conditions AND and OR, numbered from one.
 */
namespace BrameRix.Models.QueryBuilder
{
    /// <summary>
    /// Query builder should always send the condition in uppercase.
    /// </summary>
    public enum QueryBuilderRulesGroupCondition
    {
        AND = 1,
        OR = 2,
    };
}
