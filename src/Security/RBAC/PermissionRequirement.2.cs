/*
 * Carries the permission name that a policy demands, set once at construction and read-only
 * afterwards.
 */
using Microsoft.AspNetCore.Authorization;

namespace BrameRix.Security.RBAC
{
    public class PermissionRequirement : IAuthorizationRequirement
    {
        public string Permission { get; }

        public PermissionRequirement(string permission)
        {
            Permission = permission;
        }
    }
}
