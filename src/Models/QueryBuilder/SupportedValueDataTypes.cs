/*
 * Data types a query value can take; only the four generic types carry a QueryString name.
 */
using System.Text.Json.Serialization;

namespace BrameRix.Models.QueryBuilder
{
    public enum SupportedValueDataTypes
    {
        [QueryString("string")]
        String = 1,
        [QueryString("integer")]
        Integer = 2,
        [QueryString("two.integers")]
        TwoIntegers = 3,
        [QueryString("list.strings")]
        StringsArray = 4,
        /// <summary>
        /// Domain-specific arrays start at 100 for rules and 300 for indicators; NotSet is 9999.
        /// </summary>
        IdsRuleStatusesArray = 100,
        IdsRuleCategoriesArray = 101,
        IdsRuleAttributeArray = 102,
        IndicatorTypeArray = 300,
        IndicatorStatusArray = 301,
        NotSet = 9999
    }
}
