/*
 * Comparison operators for query builder rules, numbered 1 to 20; apart from the ordering
 * operators 3 to 6, each even value negates the odd one before it, such as Contains 13 and
 * NotContains 14.
 */
namespace BrameRix.Models.QueryBuilder
{
    public enum QueryBuilderRuleOperator
    {
        Equal = 1,
        NotEqual = 2,
        GreaterThan = 3,
        GreaterThanOrEqual = 4,
        LessThan = 5,
        LessThanOrEqual = 6,
        In = 7,
        NotIn = 8,
        Between = 9,
        NotBetween = 10,
        BeginsWith = 11,
        NotBeginsWith = 12,
        Contains = 13,
        NotContains = 14,
        EndsWith = 15,
        NotEndsWith = 16,
        IsEmpty = 17,
        IsNotEmpty = 18,
        IsNull = 19,
        IsNotNull = 20
    }
}
