/*
 * Lists connector kinds; AWS, valued 1, is the only member.
 */
namespace BrameRix.Models
{
    public enum ConnectorType
    {
        AWS = 1        
    }
}
