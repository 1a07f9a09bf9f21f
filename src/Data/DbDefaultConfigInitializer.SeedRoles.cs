/*
 * Seeds the built-in roles with their default permissions: a missing role is created, and an
 * existing one gets its description and permission set brought in line with the lists.
 */
using BrameRix.Models.RBAC;
using BrameRix.Services.Interfaces;
using BrameRix.Services.RBAC;
using Microsoft.EntityFrameworkCore;

namespace BrameRix.Data
{
    public static partial class DbDefaultConfigInitializer
    {
        /// <summary>
        /// Brings the built-in roles stored in the database in line with the default role
        /// permission lists. Each role name in the defaults is looked up in the built-in role list
        /// for its description, then either created with its permissions or, if it already exists,
        /// given the current description and exactly the default permission set. Every change is
        /// only tracked on the context during the loop and written by the single SaveChanges at the
        /// end, so any exception before it leaves this call's changes unsaved. Roles stored in the
        /// database but absent from the defaults are not touched.
        /// </summary>
        public static void SeedRoles(
            BrameRixContext dbcontext,
            IDateTimeProvider dateTimeProvider,
            ILogger logger
        )
        {
            try
            {
                logger.LogDebug("Starting seeding RBAC roles");
                // Keys are role names and values are their permission names; each key is handled
                // once, and the loop goes through the defaults rather than through the roles
                // already stored.
                var rolesPermissions = PermissionsList.GetDefaultRolePermissions();
                var roleInfos = BuiltInRolesList.AllBuiltInRolesList;

                foreach (var roleAndPermissions in rolesPermissions)
                {
                    var roleName = roleAndPermissions.Key;
                    var permissions = roleAndPermissions.Value;

                    // Get role info for description
                    var roleInfo = roleInfos.FirstOrDefault(r => r.Name == roleName);
                    // A role with defaults but no entry in the built-in role list is skipped with
                    // a warning, so it is neither created nor updated, and seeding goes on with
                    // the next role.
                    if (roleInfo is null)
                    {
                        logger.LogWarning("No role information found for role: {RoleName}", roleName);
                        continue;
                    }

                    // Check if role already exists
                    var role = dbcontext.Roles
                        .Include(r => r.RolePermissions)!
                        .ThenInclude(rp => rp.Permission)
                        .FirstOrDefault(r => r.Name == roleName);
                    // The lookup above includes RolePermissions with their Permission, so the
                    // existing branch can compare permission names without further queries.
                    if (role is null)
                    {
                        logger.LogDebug("Creating new role: {RoleName}", roleName);
                        // Create new role
                        role = new BrameRix.Models.RBAC.Role
                        {
                            Name = roleName,
                            Description = roleInfo.Description,
                            IsBuiltIn = true,
                        };

                        // Add permissions to role
                        var permissionsToAdd = dbcontext.Permissions
                            .Where(p => permissions.Contains(p.Name))
                            .ToList();
                        // Only permission names that have a row in Permissions are attached, so
                        // the logged count is of rows found and can be lower than the number of
                        // default names.
                        logger.LogDebug("Adding {PermissionCount} permissions to role {RoleName}, Permissions added: {AddedPermissions}",
                            permissionsToAdd.Count, roleName, string.Join(", ", permissionsToAdd.Select(p => p.Name)));

                        foreach (var permission in permissionsToAdd)
                        {
                            var rolePermission = new RolePermission
                            {
                                Role = role,
                                Permission = permission,
                            };
                            // A new role's collection can start null, so it is created before the
                            // first permission is added.
                            if (role.RolePermissions is null)
                            {
                                role.RolePermissions = new List<RolePermission>();
                            }
                            role.RolePermissions.Add(rolePermission);
                        }

                        // Adding the role also tracks the new RolePermission entries reachable
                        // from it.
                        dbcontext.Roles.Add(role);
                    }
                    else
                    {
                        logger.LogDebug("Updating existing role: {RoleName}", roleName);

                        // Update description if changed
                        if (role.Description != roleInfo.Description)
                        {
                            logger.LogDebug("Updating description for role {RoleName}", roleName);
                            role.Description = roleInfo.Description;
                            dbcontext.Entry(role).Property(r => r.Description).IsModified = true;
                        }

                        // Get current permissions for the role
                        var currentPermissions = role.RolePermissions.Select(rp => rp.Permission.Name).ToList();

                        // Handle permissions
                        var newPermissions = permissions.Except(currentPermissions).ToList();
                        // Except compares names as sets. With defaults {A, B, C} and current {A,
                        // D}, B and C are added here and D is removed below, while A is left as it
                        // is.
                        if (newPermissions.Any())
                        {
                            // The count logged here is of names, so a name with no row in
                            // Permissions is still counted even though nothing is attached for it.
                            logger.LogDebug("Adding {Count} new permissions to role {RoleName}, Permissions added: {AddedPermissions}",
                                newPermissions.Count, roleName, string.Join(", ", newPermissions));

                            var permissionsToAdd = dbcontext.Permissions
                                .Where(p => newPermissions.Contains(p.Name))
                                .ToList();
                            foreach (var permission in permissionsToAdd)
                            {
                                var rolePermission = new RolePermission
                                {
                                    Role = role,
                                    Permission = permission,
                                };
                                role.RolePermissions.Add(rolePermission);
                            }
                            dbcontext.Entry(role).State = EntityState.Modified;
                        }

                        // Remove permissions that are no longer assigned
                        var permissionsToRemove = currentPermissions.Except(permissions).ToList();
                        if (permissionsToRemove.Any())
                        {
                            logger.LogDebug("Removing {Count} permissions from role {RoleName}, Removed Permissions: {RemovedPermissions}",
                                permissionsToRemove.Count, roleName, string.Join(", ", permissionsToRemove));

                            // Only entries whose permission name is no longer among the defaults
                            // are taken out of the loaded collection.
                            var rolePermissionsToRemove = role.RolePermissions
                                .Where(rp => permissionsToRemove.Contains(rp.Permission.Name))
                                .ToList();
                            foreach (var rolePermission in rolePermissionsToRemove)
                            {
                                role.RolePermissions.Remove(rolePermission);
                            }
                            dbcontext.Entry(role).State = EntityState.Modified;
                        }
                    }
                }

                logger.LogDebug("Saving role changes to database");
                // One call saves the changes for all roles together.
                dbcontext.SaveChanges();
            }
            catch (Exception ex)
            {
                // The error is logged and then rethrown, so the caller still sees the failure.
                logger.LogError(ex, "Error seeding RBAC roles");
                throw;
            }
        }
    }
}
