/*
 * Join row granting one permission to one role, keyed by the pair (RoleId, PermissionId).
 */
namespace BrameRix.Models.RBAC;

public class RolePermission
{
    public long RoleId { get; set; }
    public long PermissionId { get; set; }

    // Navigation properties
    public Role Role { get; set; } = null!;
    public Permission Permission { get; set; } = null!;
}
