/*
 * Comparison operators a query builder rule can use, numbered 1 to 20. Some carry a QueryString
 * token such as "gt|" or "%", while the negated, range and emptiness operators carry none.
 */
namespace BrameRix.Models.QueryBuilder
{
    public enum QueryBuilderRuleOperator
    {
        /// <summary>
        /// Tokens differ in shape: some are bare symbols, others are a word followed by a pipe.
        /// </summary>
        [QueryString("=")]
        Equal = 1,
        [QueryString("<>")]
        NotEqual = 2,
        [QueryString("gt|")]
        GreaterThan = 3,
        [QueryString("gte|")]
        GreaterThanOrEqual = 4,
        [QueryString("lt|")]
        LessThan = 5,
        [QueryString("lte|")]
        LessThanOrEqual = 6,
        [QueryString("in|")]
        In = 7,
        [QueryString("nin|")]
        NotIn = 8,
        /// <summary>
        /// <!-- Min|Max -->
        /// </summary>
        Between = 9,
        NotBetween = 10,
        [QueryString("bw|")]
        BeginsWith = 11,
        NotBeginsWith = 12,
        [QueryString("%")]
        Contains = 13,
        NotContains = 14,
        [QueryString("ew|")]
        EndsWith = 15,
        NotEndsWith = 16,
        IsEmpty = 17,
        IsNotEmpty = 18,
        IsNull = 19,
        IsNotNull = 20,
    };
}
