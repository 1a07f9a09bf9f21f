/*
 * Indicator attribute types; String is the zero default and Unknown sits at 999.
 */
namespace BrameRix.Models
{
    public enum IndicatorAttributeType
    {
        String = 0,
        URL = 1,
        Date = 2,
        Unknown = 999
    }
}
