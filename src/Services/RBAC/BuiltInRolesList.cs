/*
 * Defines the four built-in access roles as fixed name and description pairs and gathers them into
 * one list.
 */
using System.Collections.Generic;

namespace BrameRix.Services.RBAC
{
    public class RoleInfo
    {
        public string Name { get; set; } = default!;
        public string Description { get; set; } = default!;
    }

    public static class BuiltInRolesList
    {
        public static readonly RoleInfo Admin = new() { Name = "Admin", Description = "Full administrative access to all features and functionalities." };
        public static readonly RoleInfo DetectionEngineer = new() { Name = "Detection Engineer", Description = "Manages detection related settings including Cluster Configurations, IDS Rules & IOCs." };
        public static readonly RoleInfo Analyst = new() { Name = "Analyst", Description = "Read-only access to Cluster Configurations, IDS Rules & IOCs." };
        public static readonly RoleInfo Auditor = new() { Name = "Auditor", Description = "Read-only access to all features and functionalities." };

        /// <summary>
        /// Holds the same instances as the individual fields, in the order Admin, Detection
        /// Engineer, Analyst, Auditor, so setting a property on one of those fields also changes
        /// its entry here.
        /// </summary>
        public static readonly IEnumerable<RoleInfo> AllBuiltInRolesList = [
           Admin,
           DetectionEngineer,
           Analyst,
           Auditor
        ];
    }
}
