/*
 * Value types a configuration attribute can hold: string, boolean, integer or float.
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
