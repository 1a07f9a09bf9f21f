/*
 * User account state: Enabled is 1 and Disabled is 2.
 */
namespace BrameRix.Models
{
    public enum UserStatus
    {
        Enabled = 1,
        Disabled = 2        
    }
}
