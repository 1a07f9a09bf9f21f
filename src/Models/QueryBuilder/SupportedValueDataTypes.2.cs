/*
 * Query value data types grouped by range: generic 1 to 4, IDS rule arrays from 100, indicator
 * arrays from 300.
 */
namespace BrameRix.Models.QueryBuilder
{
    public enum SupportedValueDataTypes
    {
        String = 1,
        Integer = 2,
        TwoIntegers = 3,
        StringsArray = 4,
        IdsRuleStatusesArray = 100,
        IdsRuleCategoriesArray = 101,
        IdsRuleAttributeArray=102,
        IndicatorTypeArray = 300,
        IndicatorStatusArray = 301,
        NotSet=9999
    }
}
