/*
 * Indicator attribute value types; String is zero, so an unset value reads as String, while
 * Unknown sits far off at 999.
 */
namespace BrameRix.Models
{
    public enum IndicatorAttributeType{
        //the value of this enum shoud be matched with the enums defined in /python/mitm_feed_enrichment/ioc_format.py
        String = 0,
        URL = 1,
        Date = 2,

        //Unknown type is used to indicate that we don't have control over the type of the attribute.
        Unknown = 999
    }
}
