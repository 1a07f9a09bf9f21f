/*
 * Categories of rule attributes, numbered 1 to 6, with UserAdded last.
 */
namespace BrameRix.Models
{
    public enum RuleAttributeType
    {        
        RuleAction=1,
        RuleProtocol=2,
        RuleClassType=3,
        RuleRefrence=4,
        RuleMetadata=5,        
        UserAdded=6
    }
}
