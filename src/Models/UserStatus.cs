/*
 * User account enabled or disabled; zero matches neither.
 */
namespace BrameRix.Models
{
    public enum UserStatus
    {
        Enabled = 1,
        Disabled = 2,
    }
}
