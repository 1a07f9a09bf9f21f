/*
 * Holds one permission name, fixed at construction, which PermissionAuthorizationHandler checks
 * for the current user.
 */
using Microsoft.AspNetCore.Authorization;

namespace BrameRix.Security.RBAC;

public class PermissionRequirement : IAuthorizationRequirement
{
    public string Permission { get; }

    public PermissionRequirement(string permission)
    {
        Permission = permission;
    }
}
