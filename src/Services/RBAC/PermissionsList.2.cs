/*
 * Catalogs every permission as a string constant used as an authorization policy name, each paired
 * with a PermissionInfo field that gives its description and UI group. The lookup methods find the
 * PermissionInfo fields by reflection, so a permission is listed only if it has such a field.
 * GetDefaultRolePermissions builds the default grants for each role in BuiltInRolesList and gives
 * Admin everything found that way. Constants and info fields are declared separately, so adding a
 * permission means adding both.
 */
namespace BrameRix.Services.RBAC;

/// <summary>
/// Contains the actual permission strings used by [Authorize(Policy = Permissions.PolicyName)] attribute
/// </summary>
public static class PermissionsList
{
    // Cluster Permissions
    public const string ViewClusters = "Clusters.View";
    /// <summary>
    /// Values follow a Resource.Action pattern. The resource prefix does not always match the Group
    /// used further down: Rules.* sits in the "IDS Rules" group, for example.
    /// </summary>
    public const string CreateClusters = "Clusters.Create";
    public const string UpdateClustersSoftware = "Clusters.UpdateSoftware";
    public const string UpdateClustersConfig = "Clusters.UpdateConfig";
    public const string DeleteClusters = "Clusters.Delete";
    public const string ManageClusterServices = "Clusters.Services"; // Permission for start/stop/restart actions

    // Rules permissions
    public const string ViewRules = "Rules.View";
    public const string CreateRules = "Rules.Create";
    public const string UpdateRules = "Rules.Update";
    public const string DeleteRules = "Rules.Delete";

    // Indicators permissions
    public const string ViewIOCs = "IOCs.View";
    public const string CreateIOCs = "IOCs.Create";
    public const string UpdateIOCs = "IOCs.Update";
    public const string DeleteIOCs = "IOCs.Delete";

    // Feeds permissions
    public const string ViewFeeds = "Feeds.View";
    public const string CreateFeeds = "Feeds.Create";
    public const string UpdateFeeds = "Feeds.Update";
    public const string DeleteFeeds = "Feeds.Delete";

    // IDS Rules Transformation Settings Permissions
    public const string ViewIdsRulesTransformationSettings = "IdsRulesTransformationSettings.View";
    public const string UpdateIdsRulesTransformationSettings = "IdsRulesTransformationSettings.Update";

    // Indicators Alerting Settings Permissions
    public const string ViewIndicatorsAlertingSettings = "IndicatorsAlertingSettings.View";
    public const string UpdateIndicatorsAlertingSettings = "IndicatorsAlertingSettings.Update";

    // Exports Permissions
    public const string ViewExports = "Exports.View";
    public const string CreateExports = "Exports.Create";
    public const string UpdateExports = "Exports.Update";
    public const string DeleteExports = "Exports.Delete";

    // AWS Connector Permissions
    public const string ViewAWSConnector = "AWSConnector.View";
    public const string CreateAWSConnector = "AWSConnector.Create";
    public const string UpdateAWSConnector = "AWSConnector.Update";
    public const string DeleteAWSConnector = "AWSConnector.Delete";

    // Users Permissions
    public const string ViewUsers = "Users.View";
    public const string CreateUsers = "Users.Create";
    public const string UpdateUsers = "Users.Update";
    public const string DeleteUsers = "Users.Delete";

    // Roles Permissions
    public const string ViewRoles = "Roles.View";
    public const string CreateRoles = "Roles.Create";
    public const string UpdateRoles = "Roles.Update";
    public const string DeleteRoles = "Roles.Delete";

    // API Keys Permissions
    public const string ViewAPIKeys = "APIKeys.View";
    public const string CreateAPIKeys = "APIKeys.Create";
    public const string UpdateAPIKeys = "APIKeys.Update";
    public const string DeleteAPIKeys = "APIKeys.Delete";

    /// <summary>
    /// Scans the public fields of this class and keeps only those typed PermissionInfo. The 42
    /// string constants are skipped, and the Name of each of the 42 info fields is returned.
    /// GetFields does not promise declaration order, so callers should not rely on the sequence.
    /// </summary>
    public static IEnumerable<string?> GetAllPermissions()
    {
        // GetValue(null) works because the info fields are static, and the nullable cast only
        // matches the declared element type.
        return typeof(PermissionsList)
            .GetFields()
            .Where(f => f.FieldType == typeof(PermissionInfo))
            .Select(f => ((PermissionInfo?)f.GetValue(null))?.Name);
    }

    /// <summary>
    /// Uses the same reflection filter as GetAllPermissions but returns the PermissionInfo objects
    /// themselves. Every info field is initialized, so the null-forgiving step only narrows the
    /// type.
    /// </summary>
    public static IEnumerable<PermissionInfo> GetAllPermissionsInfo()
    {
        return typeof(PermissionsList)
            .GetFields()
            .Where(f => f.FieldType == typeof(PermissionInfo))
            .Select(f => (PermissionInfo?)f.GetValue(null))
            .Select(x => x!);
    }

    /// <summary>
    /// Group comparison is exact and case-sensitive, so "Rules" matches nothing while "IDS Rules"
    /// returns the four rules permissions, and an unknown group yields an empty sequence. The query
    /// is lazy and reruns the reflection each time it is enumerated.
    /// </summary>
    public static IEnumerable<PermissionInfo> GetPermissionsByGroup(string group)
    {
        var result = GetAllPermissionsInfo().Where(p => p.Group == group);
        return result;
    }

    /// <summary>
    /// Builds a new dictionary on every call, so a caller may change the arrays or entries without
    /// affecting later calls.
    /// </summary>
    public static Dictionary<string, string[]> GetDefaultRolePermissions()
    {
        // Keys are BuiltInRolesList names such as "Detection Engineer", and indexer assignment
        // replaces any earlier entry under the same key.
        var result = new Dictionary<string, string[]>();

        // Admin gets all permissions
        result[BuiltInRolesList.Admin.Name] = GetAllPermissions().ToArray()!;

        // Detection Engineer gets detection-related permissions (no user/role/key management)
        result[BuiltInRolesList.DetectionEngineer.Name] =
        [
            // View permissions for resources configured with Viewer Role ++
            // "Clusters" page
            ViewClusters,
            // IDS Rules page
            ViewRules,
            // Indicators page
            ViewIOCs,
            // Feeds page
            ViewFeeds,
            // "Out" page
            ViewIdsRulesTransformationSettings, // IDS Rules Transformation Settings
            ViewIndicatorsAlertingSettings, // Indicators Alerting Settings
            ViewExports, // Exports
            ViewAWSConnector, // AWS Connector

            // the rest
            ViewUsers, // user menu->my profile
            ViewRoles, // user menu->my profile
            ViewAPIKeys, // user menu->my profile

            // Manage specific Roles permissions
            // "Clusters" page
            UpdateClustersConfig,
            ManageClusterServices,
            // IDS Rules page
            CreateRules,
            UpdateRules,
            DeleteRules,
            // Indicators page
            CreateIOCs,
            UpdateIOCs,
            DeleteIOCs,
            // Feeds page
            CreateFeeds,
            UpdateFeeds,
            DeleteFeeds,
            // "Out" page
            UpdateIdsRulesTransformationSettings, // IDS Rules Transformation Settings
            UpdateIndicatorsAlertingSettings, // Indicators Alerting Settings
            CreateExports,
            UpdateExports,
            DeleteExports,
            CreateAWSConnector,
            UpdateAWSConnector,
            DeleteAWSConnector,

            // the rest
            CreateAPIKeys, // user menu->my profile
            UpdateAPIKeys, // user menu->my profile
            DeleteAPIKeys // user menu->my profile
        ];

        // Analyst gets detection assets view permissions but only update actions (no user/role/key management)
        result[BuiltInRolesList.Analyst.Name] =
        [
            // View permissions for resources configured with Viewer Role ++
            // "Clusters" page
            ViewClusters,
            // IDS Rules page
            ViewRules,
            // Indicators page
            ViewIOCs,
            // Feeds page
            ViewFeeds,
            // "Out" page
            ViewIdsRulesTransformationSettings, // IDS Rules Transformation Settings
            ViewIndicatorsAlertingSettings, // Indicators Alerting Settings
            ViewExports, // Exports
            ViewAWSConnector, // AWS Connector

            // the rest
            ViewUsers, // user menu->my profile
            ViewRoles, // user menu->my profile
            ViewAPIKeys, // user menu->my profile

            // Update permissions for resources configured with Editor Role ++
            // IDS Rules page
            UpdateRules,
            // Indicators page
            UpdateIOCs,
            // Feeds page
            UpdateFeeds
        ];

        // Auditor gets view permissions for detection assets only (no user/role/key management)
        result[BuiltInRolesList.Auditor.Name] =
        [
            // View permissions for resources configured with Viewer Role ++
            // "Clusters" page
            ViewClusters,
            // IDS Rules page
            ViewRules,
            // Indicators page
            ViewIOCs,
            // Feeds page
            ViewFeeds,
            // "Out" page
            ViewIdsRulesTransformationSettings, // IDS Rules Transformation Settings
            ViewIndicatorsAlertingSettings, // Indicators Alerting Settings
            ViewExports, // Exports
            ViewAWSConnector, // AWS Connector

            // the rest
            ViewUsers, // user menu->my profile
            ViewRoles, // user menu->my profile
            ViewAPIKeys, // user menu->my profile
        ];

        // The four lists nest inside one another. Auditor's 11 view permissions are the base, and
        // Analyst adds UpdateRules, UpdateIOCs and UpdateFeeds for 14. Detection Engineer adds 19
        // more change rights for 33, leaving out only cluster create, software update and delete
        // plus user and role changes. Admin holds all 42.
        return result;
    }

    /// <summary>
    /// Describes one permission for display. Name is the policy string, and Group is the heading it
    /// is listed under and the key GetPermissionsByGroup matches on. Being nested, its type is
    /// PermissionsList.PermissionInfo, which is the exact type the reflection filter looks for.
    /// </summary>
    public class PermissionInfo
    {
        public required string Name { get; set; }
        public required string Description { get; set; }
        public required string Group { get; set; }
    }

    #region Clusters

    /// <summary>
    /// Name reuses the constant instead of repeating the text, so the policy string and its catalog
    /// entry cannot drift apart. All six Clusters entries share the Group "Clusters".
    /// </summary>
    public static readonly PermissionInfo ViewClustersInfo = new()
    {
        Name = ViewClusters,
        Description = "View clusters, their configurations, hosts, and status",
        Group = "Clusters"
    };

    public static readonly PermissionInfo CreateClustersInfo = new()
    {
        Name = CreateClusters,
        Description = "Create new clusters and add new hosts to existing clusters",
        Group = "Clusters"
    };

    /// <summary>
    /// By default only Admin gets software updates, while the config update below also goes to
    /// Detection Engineer.
    /// </summary>
    public static readonly PermissionInfo UpdateClustersSoftwareInfo = new()
    {
        Name = UpdateClustersSoftware,
        Description = "Update cluster software",
        Group = "Clusters"
    };

    public static readonly PermissionInfo UpdateClustersConfigInfo = new()
    {
        Name = UpdateClustersConfig,
        Description = "Update cluster configurations",
        Group = "Clusters"
    };

    public static readonly PermissionInfo DeleteClustersInfo = new()
    {
        Name = DeleteClusters,
        Description = "Delete clusters and remove hosts from clusters",
        Group = "Clusters"
    };

    public static readonly PermissionInfo ManageClusterServicesInfo = new()
    {
        Name = ManageClusterServices,
        Description = "Start, stop, and restart cluster services",
        Group = "Clusters"
    };
    
    #endregion
    
    #region Rules
    
    /// <summary>
    /// Rules.* permissions are grouped as "IDS Rules", not "Rules", and that is the value
    /// GetPermissionsByGroup must be given.
    /// </summary>
    public static readonly PermissionInfo ViewRulesInfo = new()
    {
        Name = ViewRules,
        Description = "View IDS Rules",
        Group = "IDS Rules"
    };

    public static readonly PermissionInfo CreateRulesInfo = new()
    {
        Name = CreateRules,
        Description = "Add/Import new IDS Rules",
        Group = "IDS Rules"
    };

    public static readonly PermissionInfo UpdateRulesInfo = new()
    {
        Name = UpdateRules,
        Description = "Update IDS Rules",
        Group = "IDS Rules"
    };

    public static readonly PermissionInfo DeleteRulesInfo = new()
    {
        Name = DeleteRules,
        Description = "Delete IDS Rules",
        Group = "IDS Rules"
    };

    #endregion

    #region Indicators

    /// <summary>
    /// IOCs.* permissions are grouped under "Indicators".
    /// </summary>
    public static readonly PermissionInfo ViewIOCsInfo = new()
    {
        Name = ViewIOCs,
        Description = "View Indicators",
        Group = "Indicators"
    };

    public static readonly PermissionInfo CreateIOCsInfo = new()
    {
        Name = CreateIOCs,
        Description = "Add/Import new Indicators",
        Group = "Indicators"
    };

    public static readonly PermissionInfo UpdateIOCsInfo = new()
    {
        Name = UpdateIOCs,
        Description = "Update Indicators",
        Group = "Indicators"
    };

    public static readonly PermissionInfo DeleteIOCsInfo = new()
    {
        Name = DeleteIOCs,
        Description = "Delete Indicators",
        Group = "Indicators"
    };

    #endregion

    #region Feeds

    /// <summary>
    /// For feeds, Analyst may update but not create or delete, while Detection Engineer gets all
    /// four.
    /// </summary>
    public static readonly PermissionInfo ViewFeedsInfo = new()
    {
        Name = ViewFeeds,
        Description = "View feeds",
        Group = "Feeds"
    };

    public static readonly PermissionInfo CreateFeedsInfo = new()
    {
        Name = CreateFeeds,
        Description = "Create new Feeds",
        Group = "Feeds"
    };

    public static readonly PermissionInfo UpdateFeedsInfo = new()
    {
        Name = UpdateFeeds,
        Description = "Update Feeds Settings",
        Group = "Feeds"
    };

    public static readonly PermissionInfo DeleteFeedsInfo = new()
    {
        Name = DeleteFeeds,
        Description = "Delete Feeds",
        Group = "Feeds"
    };

    #endregion

    #region Rules Transformation Settings

    /// <summary>
    /// The group "Rules Transformation Settings" drops the Ids prefix the constant names carry.
    /// Only View and Update exist here, with no Create or Delete.
    /// </summary>
    public static readonly PermissionInfo ViewIdsRulesTransformationSettingsInfo = new()
    {
        Name = ViewIdsRulesTransformationSettings,
        Description = "View IDS Rules Transformation Settings",
        Group = "Rules Transformation Settings"
    };

    public static readonly PermissionInfo UpdateIdsRulesTransformationSettingsInfo = new()
    {
        Name = UpdateIdsRulesTransformationSettings,
        Description = "Update IDS Rules Transformation Settings",
        Group = "Rules Transformation Settings"
    };

    #endregion

    #region Indicators Alerting Settings

    /// <summary>
    /// Like the transformation settings, this group has just View and Update.
    /// </summary>
    public static readonly PermissionInfo ViewIndicatorsAlertingSettingsInfo = new()
    {
        Name = ViewIndicatorsAlertingSettings,
        Description = "View Indicators Alerting Settings",
        Group = "Indicators Alerting Settings"
    };

    public static readonly PermissionInfo UpdateIndicatorsAlertingSettingsInfo = new()
    {
        Name = UpdateIndicatorsAlertingSettings,
        Description = "Update Indicators Alerting Settings",
        Group = "Indicators Alerting Settings"
    };

    #endregion

    #region Exports

    /// <summary>
    /// Detection Engineer gets all four export permissions by default, while Analyst and Auditor
    /// only view.
    /// </summary>
    public static readonly PermissionInfo ViewExportsInfo = new()
    {
        Name = ViewExports,
        Description = "View IDS Rules & Indicators Exports",
        Group = "Exports"
    };

    public static readonly PermissionInfo CreateExportsInfo = new()
    {
        Name = CreateExports,
        Description = "Add new IDS Rules & Indicators Exports",
        Group = "Exports"
    };

    public static readonly PermissionInfo UpdateExportsInfo = new()
    {
        Name = UpdateExports,
        Description = "Update IDS Rules & Indicators Exports",
        Group = "Exports"
    };

    public static readonly PermissionInfo DeleteExportsInfo = new()
    {
        Name = DeleteExports,
        Description = "Delete IDS Rules & Indicators Exports",
        Group = "Exports"
    };

    #endregion

    #region AWS Connector

    /// <summary>
    /// The group "AWS Connector" has a space, unlike the "AWSConnector." prefix in the policy
    /// strings.
    /// </summary>
    public static readonly PermissionInfo ViewAWSConnectorInfo = new()
    {
        Name = ViewAWSConnector,
        Description = "View AWS Connector settings",
        Group = "AWS Connector"
    };

    public static readonly PermissionInfo CreateAWSConnectorInfo = new()
    {
        Name = CreateAWSConnector,
        Description = "Add new AWS Connector",
        Group = "AWS Connector"
    };

    public static readonly PermissionInfo UpdateAWSConnectorInfo = new()
    {
        Name = UpdateAWSConnector,
        Description = "Update AWS Connector settings",
        Group = "AWS Connector"
    };

    public static readonly PermissionInfo DeleteAWSConnectorInfo = new()
    {
        Name = DeleteAWSConnector,
        Description = "Delete an AWS Connector",
        Group = "AWS Connector"
    };

    #endregion

    #region Users

    /// <summary>
    /// Beyond View, user permissions are granted by default only to Admin.
    /// </summary>
    public static readonly PermissionInfo ViewUsersInfo = new()
    {
        Name = ViewUsers,
        Description = "View Users",
        Group = "Users"
    };

    public static readonly PermissionInfo CreateUsersInfo = new()
    {
        Name = CreateUsers,
        Description = "Add new Users",
        Group = "Users"
    };

    public static readonly PermissionInfo UpdateUsersInfo = new()
    {
        Name = UpdateUsers,
        Description = "Update Users settings",
        Group = "Users"
    };

    public static readonly PermissionInfo DeleteUsersInfo = new()
    {
        Name = DeleteUsers,
        Description = "Delete users",
        Group = "Users"
    };

    #endregion

    #region Roles

    /// <summary>
    /// As with users, Create, Update and Delete Roles are among the Admin-only defaults.
    /// </summary>
    public static readonly PermissionInfo ViewRolesInfo = new()
    {
        Name = ViewRoles,
        Description = "View Roles",
        Group = "Roles"
    };

    public static readonly PermissionInfo CreateRolesInfo = new()
    {
        Name = CreateRoles,
        Description = "Add new Roles",
        Group = "Roles"
    };

    public static readonly PermissionInfo UpdateRolesInfo = new()
    {
        Name = UpdateRoles,
        Description = "Update Roles",
        Group = "Roles"
    };

    public static readonly PermissionInfo DeleteRolesInfo = new()
    {
        Name = DeleteRoles,
        Description = "Delete Roles",
        Group = "Roles"
    };

    #endregion

    #region APIkeys

    /// <summary>
    /// The group "API Keys" has a space while the policy prefix is "APIKeys.". View goes to every
    /// built-in role, and Create, Update and Delete go to Admin and Detection Engineer.
    /// </summary>
    public static readonly PermissionInfo ViewAPIKeysInfo = new()
    {
        Name = ViewAPIKeys,
        Description = "View API keys",
        Group = "API Keys"
    };

    public static readonly PermissionInfo CreateAPIKeysInfo = new()
    {
        Name = CreateAPIKeys,
        Description = "Add new API keys",
        Group = "API Keys"
    };

    public static readonly PermissionInfo UpdateAPIKeysInfo = new()
    {
        Name = UpdateAPIKeys,
        Description = "Update API keys",
        Group = "API Keys"
    };

    /// <summary>
    /// Last of the 42 info fields. A permission declared only as a constant, without a field like
    /// this, would be missing from GetAllPermissions and so from Admin's default grants.
    /// </summary>
    public static readonly PermissionInfo DeleteAPIKeysInfo = new()
    {
        Name = DeleteAPIKeys,
        Description = "Delete API keys",
        Group = "API Keys"
    };

    #endregion
}
