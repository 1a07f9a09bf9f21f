/*
 * Join row giving one role to one user, keyed by the pair (UserId, RoleId).
 */
namespace BrameRix.Models.RBAC;

public class UserRole
{
    public long UserId { get; set; }
    public long RoleId { get; set; }

    // Navigation properties
    public User User { get; set; } = null!;
    public Role Role { get; set; } = null!;
}
