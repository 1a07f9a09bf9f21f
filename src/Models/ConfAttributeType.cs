/*
 * Value types a configuration attribute can hold, numbered from one.
 */
namespace BrameRix.Models
{
    public enum ConfAttributeType
    {
        String = 1,
        Boolean = 2,
        Integer = 3,
        Float = 4
    }
}
