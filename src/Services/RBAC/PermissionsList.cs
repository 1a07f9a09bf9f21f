/*
 * Declares every permission name as a "Group.Action" string constant and pairs each with a static
 * PermissionInfo that holds a display description and a group label. It also builds the default
 * permission sets of the built-in roles. The helper methods find permissions by reflection: they
 * scan the class's public fields of type PermissionInfo. A permission therefore shows up in
 * listings, group queries and the Admin default only when it has such a field, and a string
 * constant alone is never enumerated. Every caller gets the same shared PermissionInfo instances.
 */
using System.Reflection;

namespace BrameRix.Services.RBAC
{
    /// <summary>
    /// The string constants are the identifiers other code refers to, while the PermissionInfo
    /// fields are the only members the enumeration methods see, so the two must be kept in step by
    /// hand.
    /// </summary>
    public static class PermissionsList
    {
        /// <summary>
        /// Because these are const, their values are copied into every referencing assembly at
        /// compile time, so changing a string means rebuilding those callers too. The part before
        /// the dot is not tied to any Group label; for example, "IOCs" belongs to the group
        /// "Indicators".
        /// </summary>
        public const string ViewClusters = "Clusters.View";
        public const string CreateClusters = "Clusters.Create";
        public const string UpdateClustersSoftware = "Clusters.UpdateSoftware";
        public const string UpdateClustersConfig = "Clusters.UpdateConfig";
        public const string DeleteClusters = "Clusters.Delete";
        /// <summary>
        /// This one breaks the Verb-plus-resource pattern of its neighbours: the suffix "Services"
        /// names no action, and one permission covers starting, stopping and restarting.
        /// </summary>
        public const string ManageClusterServices = "Clusters.Services";
        /// <summary>
        /// Rule rights differ by role: Analyst may update rules but neither create nor delete them,
        /// while DetectionEngineer holds all four.
        /// </summary>
        public const string ViewRules = "Rules.View";
        public const string CreateRules = "Rules.Create";
        public const string UpdateRules = "Rules.Update";
        public const string DeleteRules = "Rules.Delete";
        public const string ViewIOCs = "IOCs.View";
        public const string CreateIOCs = "IOCs.Create";
        public const string UpdateIOCs = "IOCs.Update";
        public const string DeleteIOCs = "IOCs.Delete";
        public const string ViewFeeds = "Feeds.View";
        public const string CreateFeeds = "Feeds.Create";
        public const string UpdateFeeds = "Feeds.Update";
        public const string DeleteFeeds = "Feeds.Delete";
        /// <summary>
        /// Settings permissions come only in View/Update pairs, with no Create or Delete, for each
        /// of the five settings areas.
        /// </summary>
        public const string ViewIdsRulesTransformationSettings = "IdsRulesTransformationSettings.View";
        public const string UpdateIdsRulesTransformationSettings = "IdsRulesTransformationSettings.Update";
        public const string ViewIdsRulesManagementSettings = "IdsRulesManagementSettings.View";
        public const string UpdateIdsRulesManagementSettings = "IdsRulesManagementSettings.Update";
        public const string ViewIndicatorsAlertingSettings = "IndicatorsAlertingSettings.View";
        public const string UpdateIndicatorsAlertingSettings = "IndicatorsAlertingSettings.Update";
        /// <summary>
        /// Every built-in role can view advanced and telemetry settings, but by default only Admin
        /// can update them, because no other role lists the Update constants.
        /// </summary>
        public const string ViewAdvancedSettings = "AdvancedSettings.View";
        public const string UpdateAdvancedSettings = "AdvancedSettings.Update";
        public const string ViewTelemetrySettings = "TelemetrySettings.View";
        public const string UpdateTelemetrySettings = "TelemetrySettings.Update";
        public const string ViewExports = "Exports.View";
        public const string CreateExports = "Exports.Create";
        public const string UpdateExports = "Exports.Update";
        public const string DeleteExports = "Exports.Delete";
        public const string ViewAWSConnector = "AWSConnector.View";
        public const string CreateAWSConnector = "AWSConnector.Create";
        public const string UpdateAWSConnector = "AWSConnector.Update";
        public const string DeleteAWSConnector = "AWSConnector.Delete";
        /// <summary>
        /// By default only Admin gets the Users and Roles write permissions, through the reflection
        /// scan; none of the other built-in roles lists them.
        /// </summary>
        public const string ViewUsers = "Users.View";
        public const string CreateUsers = "Users.Create";
        public const string UpdateUsers = "Users.Update";
        public const string DeleteUsers = "Users.Delete";
        public const string ViewRoles = "Roles.View";
        public const string CreateRoles = "Roles.Create";
        public const string UpdateRoles = "Roles.Update";
        public const string DeleteRoles = "Roles.Delete";
        /// <summary>
        /// Unlike the user and role rights, all four API key permissions are in DetectionEngineer's
        /// default set.
        /// </summary>
        public const string ViewAPIKeys = "APIKeys.View";
        public const string CreateAPIKeys = "APIKeys.Create";
        public const string UpdateAPIKeys = "APIKeys.Update";
        public const string DeleteAPIKeys = "APIKeys.Delete";


        // License permissions
        public const string UpdateLicense = "License.Update";

        // Permission information
        public class PermissionInfo
        {
            /// <summary>
            /// Name holds one of the constants above and is what GetAllPermissions yields. The
            /// properties are settable, so a caller that changes one alters the shared static
            /// instance for every later caller.
            /// </summary>
            public string Name { get; set; }
            /// <summary>
            /// This is free text for display; no method here reads it.
            /// </summary>
            public string Description { get; set; }
            /// <summary>
            /// GetPermissionsByGroup matches this with an exact, case-sensitive comparison, so
            /// "Clusters" finds the six cluster entries and "clusters" finds none.
            /// </summary>
            public string Group { get; set; }
        }

        // Static permission information
        public static readonly PermissionInfo ViewClustersInfo = new PermissionInfo 
        { 
            Name = ViewClusters, 
            Description = "View clusters, their configurations, hosts, and status",
            Group = "Clusters"
        };
        
        /// <summary>
        /// Static readonly fields initialise in the order written, and each Name reads a
        /// compile-time constant, so declaration order does not affect the values. Each new
        /// permission needs one field of type PermissionInfo to be enumerated at all.
        /// </summary>
        public static readonly PermissionInfo CreateClustersInfo = new PermissionInfo 
        { 
            Name = CreateClusters, 
            Description = "Create new clusters and add new hosts to existing clusters",
            Group = "Clusters"
        };
        
        public static readonly PermissionInfo UpdateClustersSoftwareInfo = new PermissionInfo 
        { 
            Name = UpdateClustersSoftware, 
            Description = "Update cluster software",
            Group = "Clusters"
        };
        
        public static readonly PermissionInfo UpdateClustersConfigInfo = new PermissionInfo 
        { 
            Name = UpdateClustersConfig, 
            Description = "Update cluster configurations",
            Group = "Clusters"
        };

        public static readonly PermissionInfo DeleteClustersInfo = new PermissionInfo
        {
            Name = DeleteClusters,
            Description = "Delete clusters and remove hosts from clusters",
            Group = "Clusters"
        };

        public static readonly PermissionInfo ManageClusterServicesInfo = new PermissionInfo
        {
            Name = ManageClusterServices,
            Description = "Start, stop, and restart cluster services",
            Group = "Clusters"
        };

        /// <summary>
        /// The group label is "IDS Rules", not the "Rules" prefix of the constant, and
        /// GetPermissionsByGroup must be called with this label.
        /// </summary>
        public static readonly PermissionInfo ViewRulesInfo = new PermissionInfo 
        { 
            Name = ViewRules, 
            Description = "View IDS Rules",
            Group = "IDS Rules"
        };
        
        public static readonly PermissionInfo CreateRulesInfo = new PermissionInfo 
        { 
            Name = CreateRules, 
            Description = "Add/Import new IDS Rules",
            Group = "IDS Rules"
        };
        
        public static readonly PermissionInfo UpdateRulesInfo = new PermissionInfo 
        { 
            Name = UpdateRules, 
            Description = "Update IDS Rules",
            Group = "IDS Rules"
        };
        
        public static readonly PermissionInfo DeleteRulesInfo = new PermissionInfo 
        { 
            Name = DeleteRules, 
            Description = "Delete IDS Rules",
            Group = "IDS Rules"
        };

        /// <summary>
        /// Indicator permissions use the "IOCs" prefix in their names but the "Indicators" group
        /// label.
        /// </summary>
        public static readonly PermissionInfo ViewIOCsInfo = new PermissionInfo 
        { 
            Name = ViewIOCs, 
            Description = "View Indicators",
            Group = "Indicators"
        };
        
        public static readonly PermissionInfo CreateIOCsInfo = new PermissionInfo 
        { 
            Name = CreateIOCs, 
            Description = "Add/Import new Indicators",
            Group = "Indicators"
        };
        
        public static readonly PermissionInfo UpdateIOCsInfo = new PermissionInfo 
        { 
            Name = UpdateIOCs, 
            Description = "Update Indicators",
            Group = "Indicators"
        };
        
        public static readonly PermissionInfo DeleteIOCsInfo = new PermissionInfo
        {
            Name = DeleteIOCs,
            Description = "Delete Indicators",
            Group = "Indicators"
        };

        public static readonly PermissionInfo ViewFeedsInfo = new PermissionInfo 
        { 
            Name = ViewFeeds, 
            Description = "View feeds",
            Group = "Feeds"
        };
        
        public static readonly PermissionInfo CreateFeedsInfo = new PermissionInfo 
        { 
            Name = CreateFeeds, 
            Description = "Create new Feeds",
            Group = "Feeds"
        };
        
        public static readonly PermissionInfo UpdateFeedsInfo = new PermissionInfo 
        { 
            Name = UpdateFeeds, 
            Description = "Update Feeds Settings",
            Group = "Feeds"
        };
        
        public static readonly PermissionInfo DeleteFeedsInfo = new PermissionInfo 
        { 
            Name = DeleteFeeds, 
            Description = "Delete Feeds",
            Group = "Feeds"
        };

        /// <summary>
        /// Each settings area forms its own two-entry group. The transformation and management
        /// group labels leave out the "Ids"/"IDS" wording of their constants and descriptions.
        /// </summary>
        public static readonly PermissionInfo ViewIdsRulesTransformationSettingsInfo = new PermissionInfo 
        { 
            Name = ViewIdsRulesTransformationSettings, 
            Description = "View IDS Rules Transformation Settings",
            Group = "Rules Transformation Settings"
        };
        
        public static readonly PermissionInfo UpdateIdsRulesTransformationSettingsInfo = new PermissionInfo 
        { 
            Name = UpdateIdsRulesTransformationSettings, 
            Description = "Update IDS Rules Transformation Settings",
            Group = "Rules Transformation Settings"
        };
        
        public static readonly PermissionInfo ViewIdsRulesManagementSettingsInfo = new PermissionInfo 
        { 
            Name = ViewIdsRulesManagementSettings, 
            Description = "View IDS Rules Management Settings",
            Group = "Rules Management Settings"
        };
        
        public static readonly PermissionInfo UpdateIdsRulesManagementSettingsInfo = new PermissionInfo 
        { 
            Name = UpdateIdsRulesManagementSettings, 
            Description = "Update IDS Rules Management Settings",
            Group = "Rules Management Settings"
        };

        public static readonly PermissionInfo ViewIndicatorsAlertingSettingsInfo = new PermissionInfo 
        { 
            Name = ViewIndicatorsAlertingSettings, 
            Description = "View Indicators Alerting Settings",
            Group = "Indicators Alerting Settings"
        };
        
        public static readonly PermissionInfo UpdateIndicatorsAlertingSettingsInfo = new PermissionInfo 
        { 
            Name = UpdateIndicatorsAlertingSettings, 
            Description = "Update Indicators Alerting Settings",
            Group = "Indicators Alerting Settings"
        };

        public static readonly PermissionInfo ViewAdvancedSettingsInfo = new PermissionInfo 
        { 
            Name = ViewAdvancedSettings, 
            Description = "View Advanced Settings",
            Group = "Advanced Settings"
        };
        
        public static readonly PermissionInfo UpdateAdvancedSettingsInfo = new PermissionInfo 
        { 
            Name = UpdateAdvancedSettings, 
            Description = "Update Advanced Settings",
            Group = "Advanced Settings"
        };

        public static readonly PermissionInfo ViewTelemetrySettingsInfo = new PermissionInfo 
        { 
            Name = ViewTelemetrySettings, 
            Description = "View Update Check & Usage Reporting Settings",
            Group = "Telemetry Settings"
        };
        
        public static readonly PermissionInfo UpdateTelemetrySettingsInfo = new PermissionInfo 
        { 
            Name = UpdateTelemetrySettings, 
            Description = "Update Update Check & Usage Reporting Settings",
            Group = "Telemetry Settings"
        };

        /// <summary>
        /// One set of export rights covers both IDS rules and indicators; there is no separate
        /// export right for each kind of content.
        /// </summary>
        public static readonly PermissionInfo ViewExportsInfo = new PermissionInfo 
        { 
            Name = ViewExports, 
            Description = "View IDS Rules & Indicators Exports",
            Group = "Exports"
        };
        
        public static readonly PermissionInfo CreateExportsInfo = new PermissionInfo 
        { 
            Name = CreateExports, 
            Description = "Add new IDS Rules & Indicators Exports",
            Group = "Exports"
        };
        
        public static readonly PermissionInfo UpdateExportsInfo = new PermissionInfo 
        { 
            Name = UpdateExports, 
            Description = "Update IDS Rules & Indicators Exports",
            Group = "Exports"
        };
        
        public static readonly PermissionInfo DeleteExportsInfo = new PermissionInfo 
        { 
            Name = DeleteExports, 
            Description = "Delete IDS Rules & Indicators Exports",
            Group = "Exports"
        };

        /// <summary>
        /// DetectionEngineer gets all four AWS Connector rights by default, while Analyst and
        /// Auditor get only View.
        /// </summary>
        public static readonly PermissionInfo ViewAWSConnectorInfo = new PermissionInfo 
        { 
            Name = ViewAWSConnector, 
            Description = "View AWS Connector settings",
            Group = "AWS Connector"
        };
        
        public static readonly PermissionInfo CreateAWSConnectorInfo = new PermissionInfo 
        { 
            Name = CreateAWSConnector, 
            Description = "Add new AWS Connector",
            Group = "AWS Connector"
        };
        
        public static readonly PermissionInfo UpdateAWSConnectorInfo = new PermissionInfo 
        { 
            Name = UpdateAWSConnector, 
            Description = "Update AWS Connector settings",
            Group = "AWS Connector"
        };
        
        public static readonly PermissionInfo DeleteAWSConnectorInfo = new PermissionInfo 
        { 
            Name = DeleteAWSConnector, 
            Description = "Delete an AWS Connector",
            Group = "AWS Connector"
        };

        public static readonly PermissionInfo ViewUsersInfo = new PermissionInfo 
        { 
            Name = ViewUsers, 
            Description = "View Users",
            Group = "Users"
        };
        
        public static readonly PermissionInfo CreateUsersInfo = new PermissionInfo 
        { 
            Name = CreateUsers, 
            Description = "Add new Users",
            Group = "Users"
        };
        
        public static readonly PermissionInfo UpdateUsersInfo = new PermissionInfo 
        { 
            Name = UpdateUsers, 
            Description = "Update Users settings",
            Group = "Users"
        };
        
        public static readonly PermissionInfo DeleteUsersInfo = new PermissionInfo 
        { 
            Name = DeleteUsers, 
            Description = "Delete users",
            Group = "Users"
        };

        public static readonly PermissionInfo ViewRolesInfo = new PermissionInfo 
        { 
            Name = ViewRoles, 
            Description = "View Roles",
            Group = "Roles"
        };
        
        public static readonly PermissionInfo CreateRolesInfo = new PermissionInfo 
        { 
            Name = CreateRoles, 
            Description = "Add new Roles",
            Group = "Roles"
        };
        
        public static readonly PermissionInfo UpdateRolesInfo = new PermissionInfo 
        { 
            Name = UpdateRoles, 
            Description = "Update Roles",
            Group = "Roles"
        };
        
        public static readonly PermissionInfo DeleteRolesInfo = new PermissionInfo 
        { 
            Name = DeleteRoles, 
            Description = "Delete Roles",
            Group = "Roles"
        };

        public static readonly PermissionInfo ViewAPIKeysInfo = new PermissionInfo 
        { 
            Name = ViewAPIKeys, 
            Description = "View API keys",
            Group = "API Keys"
        };
        
        public static readonly PermissionInfo CreateAPIKeysInfo = new PermissionInfo 
        { 
            Name = CreateAPIKeys, 
            Description = "Add new API keys",
            Group = "API Keys"
        };
        
        public static readonly PermissionInfo UpdateAPIKeysInfo = new PermissionInfo 
        { 
            Name = UpdateAPIKeys, 
            Description = "Update API keys",
            Group = "API Keys"
        };
        
        public static readonly PermissionInfo DeleteAPIKeysInfo = new PermissionInfo 
        { 
            Name = DeleteAPIKeys, 
            Description = "Delete API keys",
            Group = "API Keys"
        };

        /// <summary>
        /// License is a one-entry group with no View right. UpdateLicense reaches Admin only
        /// through the reflection scan and appears in no other role's list.
        /// </summary>
        public static readonly PermissionInfo UpdateLicenseInfo = new PermissionInfo
        {
            Name = UpdateLicense,
            Description = "Update the BrameRix license key",
            Group = "License"
        };


        /// <summary>
        /// Returns the names in whatever order reflection yields the fields, which callers should
        /// not treat as meaningful. The type filter skips the const string fields, and a
        /// PermissionInfo field left null would yield a null name through the ?. operator. The
        /// sequence is lazy, so the reflection scan runs again each time it is enumerated.
        /// </summary>
        public static IEnumerable<string> GetAllPermissions()
        {
            return typeof(PermissionsList)
                .GetFields()
                .Where(f => f.FieldType == typeof(PermissionInfo))
                .Select(f => ((PermissionInfo)f.GetValue(null))?.Name);           
        }

        /// <summary>
        /// Runs the same scan as GetAllPermissions but yields the PermissionInfo objects
        /// themselves, so the two sequences line up one for one. The objects are the shared static
        /// instances held in the fields.
        /// </summary>
        public static IEnumerable<PermissionInfo> GetAllPermissionsInfo()
        {
            return typeof(PermissionsList)
                .GetFields()
                .Where(f => f.FieldType == typeof(PermissionInfo))
                .Select(f => (PermissionInfo)f.GetValue(null));
        }
        
        /// <summary>
        /// Filters the full scan by exact Group text; an unknown or null group gives an empty
        /// sequence rather than an error.
        /// </summary>
        public static IEnumerable<PermissionInfo> GetPermissionsByGroup(string group)
        {
            return GetAllPermissionsInfo().Where(p => p.Group == group);
        }

        /// <summary>
        /// Builds a new dictionary on every call, keyed by the built-in role names. The
        /// index-initialiser syntax assigns through the indexer, so if two roles shared a name the
        /// later entry would silently replace the earlier one.
        /// </summary>
        public static Dictionary<string, string[]> GetDefaultRolePermissions()
        {
            // Admin's array is the full scan, the 49 PermissionInfo fields above, so it grows by
            // itself when a field is added; the other arrays are fixed lists edited by hand.
            // DetectionEngineer has the 14 view rights plus 23 edit rights, 37 in all. It cannot
            // create or delete clusters, update cluster software, change users or roles, or update
            // the license. Analyst has the 14 view rights plus UpdateRules, UpdateIOCs and
            // UpdateFeeds, 17 in all. Auditor has the 14 view rights only.
            return new Dictionary<string, string[]>
            {
               [BuiltInRolesList.Admin.Name] = GetAllPermissions().ToArray(),
               [BuiltInRolesList.DetectionEngineer.Name] = [
                   // View permissions
                   ViewClusters, ViewRules, ViewIOCs, ViewFeeds,
                   ViewIdsRulesTransformationSettings, ViewIdsRulesManagementSettings, ViewIndicatorsAlertingSettings,
                   ViewAdvancedSettings, ViewTelemetrySettings, ViewExports, ViewAWSConnector, ViewUsers, 
                   ViewRoles, ViewAPIKeys,
                   
                   // Edit permissions
                   UpdateClustersConfig, ManageClusterServices,
                   CreateRules, UpdateRules, DeleteRules,
                   CreateIOCs, UpdateIOCs, DeleteIOCs,
                   CreateFeeds, UpdateFeeds, DeleteFeeds,
                   UpdateIdsRulesTransformationSettings, UpdateIdsRulesManagementSettings, UpdateIndicatorsAlertingSettings,
                   CreateExports, UpdateExports, DeleteExports,
                   CreateAWSConnector, UpdateAWSConnector, DeleteAWSConnector,
                   CreateAPIKeys, UpdateAPIKeys, DeleteAPIKeys
               ],
               [BuiltInRolesList.Analyst.Name] = [
                   // View permissions
                   ViewClusters, ViewRules, ViewIOCs, ViewFeeds, 
                   ViewIdsRulesTransformationSettings, ViewIdsRulesManagementSettings, ViewIndicatorsAlertingSettings,
                   ViewAdvancedSettings, ViewTelemetrySettings, ViewExports, ViewAWSConnector, ViewUsers, 
                   ViewRoles, ViewAPIKeys,
                   
                   // Limited edit - manage rules, indicators, and feeds
                   UpdateRules, UpdateIOCs, UpdateFeeds
               ],
               [BuiltInRolesList.Auditor.Name] = [
                   // View permissions only
                   ViewClusters, ViewRules, ViewIOCs, ViewFeeds,
                   ViewIdsRulesTransformationSettings, ViewIdsRulesManagementSettings, ViewIndicatorsAlertingSettings, 
                   ViewAdvancedSettings, ViewTelemetrySettings, ViewExports, ViewAWSConnector, ViewUsers, ViewRoles, ViewAPIKeys
               ]
            };
        }
    }
}
