/*
 * Defines the four built-in roles as shared RoleInfo instances, each with a display name and
 * description, plus a list holding them in a fixed order. The Name values are the keys
 * PermissionsList.GetDefaultRolePermissions uses to give each role its default permissions.
 */
namespace BrameRix.Services.RBAC
{
    public class RoleInfo
    {
        public required string Name { get; set; }
        public required string Description { get; set; }
    }

    /// <summary>
    /// Contains the predefined Roles and their description.
    /// </summary>
    public static class BuiltInRolesList
    {
        public static readonly RoleInfo Admin = new()
        {
            Name = "Admin",
            Description = "Full administrative access to all features and functionalities."
        };

        public static readonly RoleInfo DetectionEngineer = new()
        {
            Name = "Detection Engineer",
            Description = "Manages detection related settings including Cluster Configurations, IDS Rules & IOCs."
        };

        public static readonly RoleInfo Analyst = new()
        {
            Name = "Analyst",
            Description = "Read-only access to Cluster Configurations, IDS Rules & IOCs."
        };

        public static readonly RoleInfo Auditor = new()
        {
            Name = "Auditor",
            Description = "Read-only access to all features and functionalities."
        };

        /// <summary>
        /// Declared after the four role fields because static fields initialize in textual order,
        /// so the fields are already set when this list reads them. A new built-in role must be
        /// added both as a field and here.
        /// </summary>
        public static readonly IEnumerable<RoleInfo> AllBuiltInRolesList =
        [
            Admin,
            DetectionEngineer,
            Analyst,
            Auditor,
        ];
    }
}
