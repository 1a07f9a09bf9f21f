/*
 * Seeds and reconciles default data in the database at startup: configuration profiles with their
 * attributes, threat feeds, application settings, RBAC permissions and roles, and an admin role
 * for users who have none. InitializeAsync is the entry point and runs the other public methods in
 * a fixed order on one shared context. Each step looks up existing rows by a natural key (profile
 * name, version and target software; attribute key; feed CodeName; setting group and name;
 * permission or role name) and inserts only what is missing, so repeated runs keep earlier data.
 * Stored rows change only in narrow ways: attribute ordering and display options, backfilled feed
 * fields, setting groups, and permission and role descriptions and links. Each seeding step ends
 * with its own save, and later steps read what earlier ones stored.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BrameRix.Helpers;
using BrameRix.Models;
using BrameRix.Models.RBAC;
using BrameRix.Services.Interfaces;
using BrameRix.Services.RBAC;

namespace BrameRix.Data;

/// <summary>
/// Holds only static members and keeps no state of its own. All shared state travels through the
/// BrameRixContext argument, whose change tracker carries tracked entities from one step to the
/// next; SeedRoles depends on that carry-over from SeedPermissions.
/// </summary>
public static class DbDefaultConfigInitializer
{
    /// <summary>
    /// Runs every seeding step in sequence against one context. The profile, feed, settings,
    /// permission and role steps rethrow their failures, so an exception in any of them ends
    /// initialization and skips every later step. Only the admin-role assignment and the closing
    /// save catch their own errors and just log them, so startup continues past those.
    /// SeedPermissions must run before SeedRoles, because roles are linked to permissions fetched
    /// by name from the database. Roles must exist before the admin role is looked up for users.
    /// </summary>
    public static async Task InitializeAsync(
        BrameRixContext dbcontext,
        AppConfig appConfig,
        IDateTimeProvider dateTimeProvider,
        ILogger logger
    )
    {
        logger.LogDebug("Starting Database Initialization.");
        // Context and configuration are both required: every step reads or writes through
        // dbcontext, and the profile steps resolve template paths from appConfig. A null value
        // stops initialization with an InvalidOperationException before any data is read or
        // written. dateTimeProvider is not checked here; the feed step is the one that reads it.
        if (dbcontext is null)
        {
            throw new InvalidOperationException("Exiting Database Initialization since dbcontext is null, , please report this error to support@vendor.example.");
        }
        if (appConfig is null)
        {
            throw new InvalidOperationException("Exiting Database Initialization since appConfig is null, , please report this error to support@vendor.example.");
        }

        // Profiles are seeded first and each call is awaited before the next one starts. An EF
        // Core context does not support overlapping operations, so the steps must never run
        // concurrently on the shared dbcontext.
        logger.LogDebug("Adding Suricata Profile: IDS.");
        await AddSuricataIDSModeProfile_v3_0_0_Async(dbcontext, appConfig, logger);

        logger.LogDebug("Adding Suricata Profile: IDS + NSM.");
        // Seeds a second profile for the same target software under a different Name. Because
        // stored attributes are tied to their own profile row, both profiles can hold attributes
        // with identical keys.
        await AddSuricataIDSandNSMModeProfile_v3_0_0_Async(dbcontext, appConfig, logger);

        logger.LogDebug("Adding Filebeat Profile: Send events to ElasticSearch.");
        // The two log-shipping profiles share a target software and several attribute keys, such
        // as the hosts list and the TLS switch. As with the two profiles above, their rows stay
        // apart because each attribute belongs to its own profile.
        await AddFilebeatElasticSearchProfile_v3_0_0_Async(dbcontext, appConfig, logger);

        logger.LogDebug("Adding Filebeat Profile: Send events to Logstash.");
        await AddFilebeatLogstashProfile_v3_0_0_Async(dbcontext, appConfig, logger);

        logger.LogDebug("Adding default IDS Rules/IOC feeds.");
        // From here on the steps are synchronous and block on their database calls. They run only
        // after all four profiles have been saved, since any profile failure has already thrown
        // out of this method.
        AddDefaultFeeds(dbcontext, appConfig, dateTimeProvider, logger);

        logger.LogDebug("Adding default BrameRix Settings.");
        AddDefaultSettings(dbcontext, appConfig, logger);

        logger.LogDebug("Adding RBAC Permissions.");
        // Permissions are saved here before roles are seeded. SeedRoles fetches permission
        // entities from the database by name and would link nothing for a name that is not yet
        // stored.
        SeedPermissions(dbcontext, logger);

        logger.LogDebug("Adding RBAC Roles.");
        // Also relies on this context still tracking the Permission entities that SeedPermissions
        // loaded. The role's links are read through their Permission navigation, which EF Core
        // fills in only for permissions it already tracks.
        SeedRoles(dbcontext, logger);

        logger.LogDebug("Adding default admin role to users that dose not have any associated roles.");
        // Runs after SeedRoles so that the admin role can be found. Example: three users and an
        // empty user-role table give all three users the admin role. If even one user-role row
        // exists, users without roles are left as they are, and the else branch logs its message
        // in that case too. Any exception in this block is logged and swallowed.
        try
        {
            // Get all users that don't have any roles assigned
            var usersWithoutRoles = await dbcontext.Users
                .Include(u => u.UserRoles)
                .Where(u => !u.UserRoles.Any())
                .ToListAsync();

            // Only assign the default admin role when no user has any role yet (databases created before RBAC)
            if (usersWithoutRoles.Any() && !await dbcontext.UserRoles.AnyAsync())
            {
                // Find the admin role
                var adminRole = await dbcontext.Roles
                    .Where(r => r.Name == BuiltInRolesList.Admin.Name)
                    .FirstOrDefaultAsync();

                // The role is found by BuiltInRolesList.Admin.Name, the same list SeedRoles takes
                // descriptions from. If that role was skipped during seeding, no user is changed
                // and only a warning is logged.
                if (adminRole != null)
                {
                    logger.LogDebug("Found {Count} users without any roles, adding admin role to them.", usersWithoutRoles.Count);

                    // Each link is built from the User and Role navigation properties rather than
                    // from ids, so EF Core fills in both foreign keys when it saves.
                    foreach (var user in usersWithoutRoles)
                    {
                        var userRole = new UserRole
                        {
                            User = user,
                            Role = adminRole
                        };
                        
                        await dbcontext.UserRoles.AddAsync(userRole);
                        logger.LogDebug("Added admin role to user: {UserName}", user.UserName);
                    }

                    logger.LogDebug("Saving changes to database.");
                    // One save commits all the new user-role rows together. If it throws, the
                    // catch below logs the error; the added rows remain tracked by the context, so
                    // the closing save further down tries to write them again.
                    await dbcontext.SaveChangesAsync();
                }
                else
                {
                    logger.LogWarning("Could not find admin role in database.");
                }
            }
            else
            {
                logger.LogDebug("No users found without roles.");
            }
        }
        catch (Exception ex)
        {
            // The error is logged at error level with its message and again as the full exception
            // text at debug level. It is not rethrown, so the closing save still runs.
            logger.LogError(ex, "Error while adding default admin role to users without roles: {Message}", ex.Message);
            logger.LogDebug(ex.ToString());
        }

        // Each earlier step ends with its own save, so this save commits only what is still
        // tracked as changed at this point. A failure here is logged and not rethrown, so
        // InitializeAsync completes without an exception.
        try
        {
            logger.LogDebug("Saving all remaining changes to database.");
            await dbcontext.SaveChangesAsync();
            logger.LogDebug("Saved all remaining changes to database.");
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error while initializing database (Saving changes to database): {Message}", ex.Message);
            logger.LogDebug(ex.ToString());
        }
    }

    /// <summary>
    /// Reads a template file as text from a path relative to the parent directory of
    /// AdvancedSettings.AnsiblePlaybooksPath. Example: with the playbooks path "/opt/app/playbooks"
    /// and templateFilePath "files/X/a.j2", the base is "/opt/app" and the file read on Linux is
    /// "/opt/app/files/X/a.j2". Any failure of File.ReadAllText, such as a missing file or a
    /// missing directory, propagates to the calling profile method, which logs it and rethrows.
    /// </summary>
    public static string GetTemplateFileContent(string templateFilePath, AppConfig appConfig)
    {
        // Path.GetDirectoryName drops the last path segment, or only a trailing separator:
        // "/opt/app/playbooks/" yields "/opt/app/playbooks", not "/opt/app". When it returns null,
        // the concatenation below treats null as an empty string and the path then starts with a
        // separator.
        var baseDirectory = Path.GetDirectoryName(appConfig.AdvancedSettings.AnsiblePlaybooksPath);
        // Joined by plain concatenation rather than Path.Combine, so a templateFilePath that
        // starts with a separator is still appended to the base directory instead of replacing it.
        // A doubled separator is then left in the path.
        var filePath = baseDirectory + Path.DirectorySeparatorChar + templateFilePath;

        // Normalize the path to ensure it uses the correct separators with .NET Core
        filePath = filePath.Replace('/', Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar);

        // The path above has had both '/' and '\' turned into the platform separator, so the same
        // relative paths work on Windows and Linux. File.ReadAllText decodes as UTF-8 unless a
        // byte order mark says otherwise, and loads the whole file into one string.
        string fileContent = File.ReadAllText(filePath);

        return fileContent;
    }

    /// <summary>
    /// Builds the default "IDS" profile at version 3.0.0 and its attribute set, then hands both to
    /// AddConfigurationProfileAsync. Every template value is read from disk while the array is
    /// built, before the database is checked, so a missing template file fails this method even
    /// when the profile and its attributes are already stored. Compared with the IDS + NSM profile,
    /// only alert, payload, printable payload and stats event logging start as "yes"; every other
    /// event type starts as "no".
    /// </summary>
    public static async Task AddSuricataIDSModeProfile_v3_0_0_Async(
        BrameRixContext dbcontext,
        AppConfig appConfig,
        ILogger logger
    )
    {
        // Name, Version and TargetSoftware together identify the profile.
        // AddConfigurationProfileAsync reuses a stored row with all three equal and never rewrites
        // its Description, so editing the description here does not change stored profiles. A new
        // Version string creates a separate profile beside the old one.
        var confProfile = new ConfigurationProfile
        {
            Name = "IDS",
            Version = "3.0.0",
            TargetSoftware = "Suricata",
            Description = "This Profile configures Suricata to run in IDS mode."
        };

        // Any failure while reading templates, building attributes or storing them is logged here
        // with the profile's identity and rethrown. The rethrow ends InitializeAsync, so no later
        // profile, feed, setting or RBAC step runs.
        try
        {
            // Every attribute takes its TargetSoftware from the profile.
            // AddConfigurationProfileAsync matches stored attributes on TargetSoftware as well as
            // Key, so an attribute with a different value would never be found and would be
            // inserted again on each run.
            var targetSoftware = confProfile.TargetSoftware;

            // Each Key must appear only once in this array, or AddConfigurationProfileAsync throws
            // before storing any attribute. Section order, sub-section order, Order and
            // DisplayOptions are written onto stored rows on every run, while Value, DisplayName,
            // Type and the section names are stored only when an attribute is first added. Order
            // numbers need not be consecutive; for example the address groups use 0 to 5 and then
            // 8.
            var confAttributes = new ConfAttribute[]
            {
                // Templates - Advanced section, order 99
                new ConfAttribute
                {
                    // IsDefault marks these rows as seeded: the lookup that decides whether an
                    // attribute is missing considers only rows with IsDefault set. IsTemplate
                    // marks attributes whose Value is a whole file's text. Boolean attributes
                    // below store "yes" or "no" rather than "true" or "false", and integer
                    // attributes keep numbers as strings with their limits in DisplayOptions, for
                    // example minValue "0" and maxValue "2147483647" from int.MaxValue for the
                    // retention days, and 1 to 99 for the disk threshold.
                    IsDefault = true,
                    TargetSoftware = targetSoftware,
                    ConfigurationSection = "Advanced",
                    ConfigurationSectionOrder = 99,
                    ConfigurationSubSection = "Suricata Configuration Files Templates",
                    ConfigurationSubSectionOrder = 10,
                    DisplayName = "suricata.yaml",
                    DisplayOptions = new Dictionary<string, string>()
                    {
                        { "componentName", "textarea" },
                        { "description", "Main Suricata configuration file template defining engine settings, logging, and detection parameters." },
                    },
                    Type = ConfAttributeType.String,
                    Order = 1,
                    Key = "Suricata_suricata_yaml_template",
                    Value = GetTemplateFileContent("files/Suricata/configuration_profiles_templates/suricata_ids_mode_profile/3.0.0/suricata.yaml.j2", appConfig),
                    IsTemplate = true
                },
                new ConfAttribute
                {
                    IsDefault = true,
                    TargetSoftware = targetSoftware,
                    ConfigurationSection = "Advanced",
                    ConfigurationSectionOrder = 99,
                    ConfigurationSubSection = "Suricata Configuration Files Templates",
                    ConfigurationSubSectionOrder = 30,
                    DisplayName = "instance-config.yaml",
                    DisplayOptions = new Dictionary<string, string>()
                    {
                        { "componentName", "textarea" },
                        { "description", "Per-instance configuration template for host-specific Suricata settings and parameters." },
                    },
                    Type = ConfAttributeType.String,
                    Order = 1,
                    Key = "Suricata_instance_config_yaml_template",
                    Value = GetTemplateFileContent("files/Suricata/configuration_profiles_templates/suricata_ids_mode_profile/3.0.0/instance-config.yaml.j2", appConfig),
                    IsTemplate = true
                },
                new ConfAttribute
                {
                    IsDefault = true,
                    TargetSoftware = targetSoftware,
                    ConfigurationSection = "Advanced",
                    ConfigurationSectionOrder = 99,
                    ConfigurationSubSection = "Suricata Configuration Files Templates",
                    ConfigurationSubSectionOrder = 40,
                    DisplayName = "custom-config.yaml",
                    DisplayOptions = new Dictionary<string, string>()
                    {
                        { "componentName", "textarea" },
                        { "description", "Configuration template for user-specific settings and customizations, place your custom configurations here for easier configuration profile upgrades." },
                    },
                    Type = ConfAttributeType.String,
                    Order = 1,
                    Key = "Suricata_custom_config_yaml_template",
                    Value = GetTemplateFileContent("files/Suricata/configuration_profiles_templates/suricata_ids_mode_profile/3.0.0/custom-config.yaml.j2", appConfig),
                    IsTemplate = true
                },
                new ConfAttribute
                {
                    IsDefault = true,
                    TargetSoftware = targetSoftware,
                    ConfigurationSection = "Advanced",
                    ConfigurationSectionOrder = 99,
                    ConfigurationSubSection = "Suricata Configuration Files Templates",
                    ConfigurationSubSectionOrder = 50,
                    DisplayName = "threshold.config",
                    DisplayOptions = new Dictionary<string, string>()
                    {
                        { "componentName", "textarea" },
                        { "description", "Threshold configuration template to control alert frequency and suppress repeated events." },
                    },
                    Type = ConfAttributeType.String,
                    Order = 2,
                    Key = "Suricata_suricata_threshold_config_template",
                    Value = GetTemplateFileContent("files/Suricata/configuration_profiles_templates/suricata_ids_mode_profile/3.0.0/threshold.config.j2", appConfig),
                    IsTemplate = true
                },
                new ConfAttribute
                {
                    IsDefault = true,
                    TargetSoftware = targetSoftware,
                    ConfigurationSection = "Advanced",
                    ConfigurationSectionOrder = 99,
                    ConfigurationSubSection = "Suricata Configuration Files Templates",
                    ConfigurationSubSectionOrder = 60,
                    DisplayName = "classification.config",
                    DisplayOptions = new Dictionary<string, string>()
                    {
                        { "componentName", "textarea" },
                        { "description", "Classification definitions template for categorizing security events and threats." },
                    },
                    Type = ConfAttributeType.String,
                    Order = 3,
                    Key = "Suricata_suricata_classification_config_template",
                    Value = GetTemplateFileContent("files/Suricata/configuration_profiles_templates/suricata_ids_mode_profile/3.0.0/classification.config.j2", appConfig),
                    IsTemplate = true
                },
                new ConfAttribute
                {
                    IsDefault = true,
                    TargetSoftware = targetSoftware,
                    ConfigurationSection = "Advanced",
                    ConfigurationSectionOrder = 99,
                    ConfigurationSubSection = "Suricata Configuration Files Templates",
                    ConfigurationSubSectionOrder = 70,
                    DisplayName = "reference.config",
                    DisplayOptions = new Dictionary<string, string>()
                    {
                        { "componentName", "textarea" },
                        { "description", "Reference configuration template defining external threat intelligence and vulnerability sources." },
                    },
                    Type = ConfAttributeType.String,
                    Order = 4,
                    Key = "Suricata_suricata_reference_config_template",
                    Value = GetTemplateFileContent("files/Suricata/configuration_profiles_templates/suricata_ids_mode_profile/3.0.0/reference.config.j2", appConfig),
                    IsTemplate = true
                },
                new ConfAttribute
                {
                    IsDefault = true,
                    TargetSoftware = targetSoftware,
                    ConfigurationSection = "Advanced",
                    ConfigurationSectionOrder = 99,
                    ConfigurationSubSection = "Suricata Service File Template",
                    ConfigurationSubSectionOrder = 80,
                    DisplayName = "suricata service file",
                    DisplayOptions = new Dictionary<string, string>()
                    {
                        { "componentName", "textarea" },
                        { "description", "Systemd service file template for managing Suricata daemon startup and runtime options." },
                    },
                    Type = ConfAttributeType.String,
                    Order = 5,
                    Key = "Suricata_suricata_service_file_template",
                    Value = GetTemplateFileContent("files/Suricata/configuration_profiles_templates/suricata_ids_mode_profile/3.0.0/suricata.service.j2", appConfig),
                    IsTemplate = true
                },

                new ConfAttribute
                {
                    IsDefault = true,
                    TargetSoftware = targetSoftware,

                    // Network section, order 1.1
                    ConfigurationSection = "Network",
                    ConfigurationSectionOrder = 1,

                    // Sub Section : Address Groups - Order 1.1.0
                    ConfigurationSubSection = "Address Groups",
                    ConfigurationSubSectionOrder = 0,

                    // Setting : Monitored Network Ranges - Order 1.1.0.1
                    DisplayName = "Home Network Ranges",
                    DisplayOptions = new Dictionary<string, string>(),
                    Type = ConfAttributeType.String,
                    Order = 0,
                    Key = "Suricata_HOME_NET",
                    Value = "[10.0.0.0/8,172.16.0.0/12,192.168.0.0/16]",
                },
                new ConfAttribute
                {
                    IsDefault = true,
                    TargetSoftware = targetSoftware,

                    // Network section, order 1.1
                    ConfigurationSection = "Network",
                    ConfigurationSectionOrder = 1,

                    // Sub Section : Address Groups - Order 1.1.0
                    ConfigurationSubSection = "Address Groups",
                    ConfigurationSubSectionOrder = 0,

                    DisplayName = "External Network Ranges",
                    DisplayOptions = new Dictionary<string, string>(),
                    Type = ConfAttributeType.String,
                    Order = 1,
                    Key = "Suricata_EXTERNAL_NET",
                    Value = "!$HOME_NET",
                },
                new ConfAttribute
                {
                    IsDefault = true,
                    TargetSoftware = targetSoftware,

                    // Network section, order 1.1
                    ConfigurationSection = "Network",
                    ConfigurationSectionOrder = 1,

                    // Sub Section : Address Groups - Order 1.1.0
                    ConfigurationSubSection = "Address Groups",
                    ConfigurationSubSectionOrder = 0,

                    DisplayName = "Web Servers Ranges",
                    DisplayOptions = new Dictionary<string, string>(),
                    Type = ConfAttributeType.String,
                    Order = 2,
                    Key = "Suricata_HTTP_SERVERS",
                    Value = "$HOME_NET",
                },
                new ConfAttribute
                {
                    IsDefault = true,
                    TargetSoftware = targetSoftware,

                    // Network section, order 1.1
                    ConfigurationSection = "Network",
                    ConfigurationSectionOrder = 1,

                    // Sub Section : Address Groups - Order 1.1.0
                    ConfigurationSubSection = "Address Groups",
                    ConfigurationSubSectionOrder = 0,

                    DisplayName = "Mail Servers Ranges",
                    DisplayOptions = new Dictionary<string, string>(),
                    Type = ConfAttributeType.String,
                    Order = 3,
                    Key = "Suricata_SMTP_SERVERS",
                    Value = "$HOME_NET",
                },
                new ConfAttribute
                {
                    IsDefault = true,
                    TargetSoftware = targetSoftware,

                    // Network section, order 1.1
                    ConfigurationSection = "Network",
                    ConfigurationSectionOrder = 1,

                    // Sub Section : Address Groups - Order 1.1.0
                    ConfigurationSubSection = "Address Groups",
                    ConfigurationSubSectionOrder = 0,

                    DisplayName = "Database Servers Ranges",
                    DisplayOptions = new Dictionary<string, string>(),
                    Type = ConfAttributeType.String,
                    Order = 4,
                    Key = "Suricata_SQL_SERVERS",
                    Value = "$HOME_NET",
                },
                new ConfAttribute
                {
                    IsDefault = true,
                    TargetSoftware = targetSoftware,

                    // Network section, order 1.1
                    ConfigurationSection = "Network",
                    ConfigurationSectionOrder = 1,

                    // Sub Section : Address Groups - Order 1.1.0
                    ConfigurationSubSection = "Address Groups",
                    ConfigurationSubSectionOrder = 0,

                    DisplayName = "DNS Servers Ranges",
                    DisplayOptions = new Dictionary<string, string>(),
                    Type = ConfAttributeType.String,
                    Order = 5,
                    Key = "Suricata_DNS_SERVERS",
                    Value = "$HOME_NET",
                },
                new ConfAttribute
                {
                    IsDefault = true,
                    TargetSoftware = targetSoftware,

                    // Network section, order 1.1
                    ConfigurationSection = "Network",
                    ConfigurationSectionOrder = 1,

                    // Sub Section : Address Groups - Order 1.1.0
                    ConfigurationSubSection = "Address Groups",
                    ConfigurationSubSectionOrder = 0,

                    DisplayName = "Domain Controllers Ranges",
                    DisplayOptions = new Dictionary<string, string>(),
                    Type = ConfAttributeType.String,
                    Order = 8,
                    Key = "Suricata_DC_SERVERS",
                    Value = "$HOME_NET",
                },

                new ConfAttribute
                {
                    IsDefault = true,
                    TargetSoftware = targetSoftware,

                    // Network section, order 1.1
                    ConfigurationSection = "Network",
                    ConfigurationSectionOrder = 1,

                    // Sub Section : Port Groups - Order 1.1.1
                    ConfigurationSubSection = "Port Groups",
                    ConfigurationSubSectionOrder = 1,

                    DisplayName = "HTTP Ports",
                    DisplayOptions = new Dictionary<string, string>(),
                    Type = ConfAttributeType.String,
                    Order = 0,
                    Key = "Suricata_HTTP_PORTS",
                    Value = "80",
                },
                new ConfAttribute
                {
                    IsDefault = true,
                    TargetSoftware = targetSoftware,

                    // Network section, order 1.1
                    ConfigurationSection = "Network",
                    ConfigurationSectionOrder = 1,

                    // Sub Section : Port Groups - Order 1.1.1
                    ConfigurationSubSection = "Port Groups",
                    ConfigurationSubSectionOrder = 1,

                    DisplayName = "Oracle Database Ports",
                    DisplayOptions = new Dictionary<string, string>(),
                    Type = ConfAttributeType.String,
                    Order = 2,
                    Key = "Suricata_ORACLE_PORTS",
                    Value = "1521",
                },
                new ConfAttribute
                {
                    IsDefault = true,
                    TargetSoftware = targetSoftware,

                    // Network section, order 1.1
                    ConfigurationSection = "Network",
                    ConfigurationSectionOrder = 1,

                    // Sub Section : Port Groups - Order 1.1.1
                    ConfigurationSubSection = "Port Groups",
                    ConfigurationSubSectionOrder = 1,

                    DisplayName = "SSH Ports",
                    DisplayOptions = new Dictionary<string, string>(),
                    Type = ConfAttributeType.String,
                    Order = 3,
                    Key = "Suricata_SSH_PORTS",
                    Value = "22",
                },

                new ConfAttribute
                {
                    IsDefault = true,
                    TargetSoftware = targetSoftware,

                    // Output section, order 1.2
                    ConfigurationSection = "Output",
                    ConfigurationSectionOrder = 2,

                    // Sub Section : Configure what Event Types to log - Order 1.2.2
                    ConfigurationSubSection = "EVE Json log (Enabled Content)",
                    ConfigurationSubSectionOrder = 2,

                    // Alert Event Type - Order 1.2.2.1
                    DisplayName = "Enable Alert logs",
                    DisplayOptions = new Dictionary<string, string>(),
                    Type = ConfAttributeType.Boolean,
                    Order = 10,
                    Key = "Suricata_outputs_evelog_types_alert_enabled",
                    Value = "yes"
                },
                new ConfAttribute
                {
                    IsDefault = true,
                    TargetSoftware = targetSoftware,

                    // Output section, order 1.2
                    ConfigurationSection = "Output",
                    ConfigurationSectionOrder = 2,

                    // Sub Section : Configure what Event Types to log - Order 1.2.2
                    ConfigurationSubSection = "EVE Json log (Enabled Content)",
                    ConfigurationSubSectionOrder = 2,

                    // Alert Event Type - Order 1.2.2.1
                    DisplayName = "Include Base64-encoded payload in alert",
                    DisplayOptions = new Dictionary<string, string>(),
                    Type = ConfAttributeType.Boolean,
                    Order = 20,
                    Key = "Suricata_outputs_evelog_types_alert_payload",
                    Value = "yes"
                },
                new ConfAttribute
                {
                    IsDefault = true,
                    TargetSoftware = targetSoftware,

                    // Output section, order 1.2
                    ConfigurationSection = "Output",
                    ConfigurationSectionOrder = 2,

                    // Sub Section : Configure what Event Types to log - Order 1.2.2
                    ConfigurationSubSection = "EVE Json log (Enabled Content)",
                    ConfigurationSubSectionOrder = 2,

                    // Alert Event Type - Order 1.2.2.1
                    DisplayName = "Include payload in printable (lossy) format",
                    DisplayOptions = new Dictionary<string, string>(),
                    Type = ConfAttributeType.Boolean,
                    Order = 30,
                    Key = "Suricata_outputs_evelog_types_alert_payloadprintable",
                    Value = "yes"
                },

                // Stats Event Type - Order 1.2.2.2
                new ConfAttribute
                {
                    IsDefault = true,
                    TargetSoftware = targetSoftware,

                    // Output section, order 1.2
                    ConfigurationSection = "Output",
                    ConfigurationSectionOrder = 2,

                    // Sub Section : Configure what Event Types to log - Order 1.2.2
                    ConfigurationSubSection = "EVE Json log (Enabled Content)",
                    ConfigurationSubSectionOrder = 2,

                    DisplayName = "Enable Stats logs",
                    DisplayOptions = new Dictionary<string, string>(),
                    Type = ConfAttributeType.Boolean,
                    Order = 40,
                    Key = "Suricata_outputs_evelog_types_stats_enabled",
                    Value = "yes"
                },

                // DNS Event Type - Order 1.2.2.3
                new ConfAttribute
                {
                    IsDefault = true,
                    TargetSoftware = targetSoftware,

                    // Output section, order 1.2
                    ConfigurationSection = "Output",
                    ConfigurationSectionOrder = 2,

                    // Sub Section : Configure what Event Types to log - Order 1.2.2
                    ConfigurationSubSection = "EVE Json log (Enabled Content)",
                    ConfigurationSubSectionOrder = 2,

                    DisplayName = "Enable DNS logs",
                    DisplayOptions = new Dictionary<string, string>(),
                    Type = ConfAttributeType.Boolean,
                    Order = 50,
                    Key = "Suricata_outputs_evelog_types_dns_enabled",
                    Value = "no"
                },

                // HTTP Event Type - Order 1.2.2.4
                new ConfAttribute
                {
                    IsDefault = true,
                    TargetSoftware = targetSoftware,

                    // Output section, order 1.2
                    ConfigurationSection = "Output",
                    ConfigurationSectionOrder = 2,

                    // Sub Section : Configure what Event Types to log - Order 1.2.2
                    ConfigurationSubSection = "EVE Json log (Enabled Content)",
                    ConfigurationSubSectionOrder = 2,

                    DisplayName = "Enable HTTP logs",
                    DisplayOptions = new Dictionary<string, string>(),
                    Type = ConfAttributeType.Boolean,
                    Order = 60,
                    Key = "Suricata_outputs_evelog_types_http_enabled",
                    Value = "no"
                },

                // HTTP2 Event Type - Order 1.2.2.5
                new ConfAttribute
                {
                    IsDefault = true,
                    TargetSoftware = targetSoftware,

                    // Output section, order 1.2
                    ConfigurationSection = "Output",
                    ConfigurationSectionOrder = 2,

                    // Sub Section : Configure what Event Types to log - Order 1.2.2
                    ConfigurationSubSection = "EVE Json log (Enabled Content)",
                    ConfigurationSubSectionOrder = 2,

                    DisplayName = "Enable HTTP2 logs",
                    DisplayOptions = new Dictionary<string, string>(),
                    Type = ConfAttributeType.Boolean,
                    Order = 70,
                    Key = "Suricata_outputs_evelog_types_http2_enabled",
                    Value = "no"
                },

                // TLS Event Type - Order 1.2.2.6
                new ConfAttribute
                {
                    IsDefault = true,
                    TargetSoftware = targetSoftware,

                    // Output section, order 1.2
                    ConfigurationSection = "Output",
                    ConfigurationSectionOrder = 2,

                    // Sub Section : Configure what Event Types to log - Order 1.2.2
                    ConfigurationSubSection = "EVE Json log (Enabled Content)",
                    ConfigurationSubSectionOrder = 2,

                    DisplayName = "Enable TLS logs",
                    DisplayOptions = new Dictionary<string, string>(),
                    Type = ConfAttributeType.Boolean,
                    Order = 80,
                    Key = "Suricata_outputs_evelog_types_tls_enabled",
                    Value = "no"
                },

                // QUIC Event Type - Order 1.2.2.7
                new ConfAttribute
                {
                    IsDefault = true,
                    TargetSoftware = targetSoftware,

                    // Output section, order 1.2
                    ConfigurationSection = "Output",
                    ConfigurationSectionOrder = 2,

                    // Sub Section : Configure what Event Types to log - Order 1.2.2
                    ConfigurationSubSection = "EVE Json log (Enabled Content)",
                    ConfigurationSubSectionOrder = 2,

                    DisplayName = "Enable QUIC logs",
                    DisplayOptions = new Dictionary<string, string>(),
                    Type = ConfAttributeType.Boolean,
                    Order = 85,
                    Key = "Suricata_outputs_evelog_types_quic_enabled",
                    Value = "no"
                },

                // SMTP Event Type - Order 1.2.2.8
                new ConfAttribute
                {
                    IsDefault = true,
                    TargetSoftware = targetSoftware,

                    // Output section, order 1.2
                    ConfigurationSection = "Output",
                    ConfigurationSectionOrder = 2,

                    // Sub Section : Configure what Event Types to log - Order 1.2.2
                    ConfigurationSubSection = "EVE Json log (Enabled Content)",
                    ConfigurationSubSectionOrder = 2,

                    DisplayName = "Enable SMTP logs",
                    DisplayOptions = new Dictionary<string, string>(),
                    Type = ConfAttributeType.Boolean,
                    Order = 90,
                    Key = "Suricata_outputs_evelog_types_smtp_enabled",
                    Value = "no"
                },

                // DHCP Event Type - Order 1.2.2.9
                new ConfAttribute
                {
                    IsDefault = true,
                    TargetSoftware = targetSoftware,

                    // Output section, order 1.2
                    ConfigurationSection = "Output",
                    ConfigurationSectionOrder = 2,

                    // Sub Section : Configure what Event Types to log - Order 1.2.2
                    ConfigurationSubSection = "EVE Json log (Enabled Content)",
                    ConfigurationSubSectionOrder = 2,

                    DisplayName = "Enable DHCP logs",
                    DisplayOptions = new Dictionary<string, string>(),
                    Type = ConfAttributeType.Boolean,
                    Order = 100,
                    Key = "Suricata_outputs_evelog_types_dhcp_enabled",
                    Value = "no"
                },

                // FTP Event Type - Order 1.2.2.10
                new ConfAttribute
                {
                    IsDefault = true,
                    TargetSoftware = targetSoftware,

                    // Output section, order 1.2
                    ConfigurationSection = "Output",
                    ConfigurationSectionOrder = 2,

                    // Sub Section : Configure what Event Types to log - Order 1.2.2
                    ConfigurationSubSection = "EVE Json log (Enabled Content)",
                    ConfigurationSubSectionOrder = 2,

                    DisplayName = "Enable FTP logs",
                    DisplayOptions = new Dictionary<string, string>(),
                    Type = ConfAttributeType.Boolean,
                    Order = 110,
                    Key = "Suricata_outputs_evelog_types_ftp_enabled",
                    Value = "no"
                },

                // RDP Event Type - Order 1.2.2.11
                new ConfAttribute
                {
                    IsDefault = true,
                    TargetSoftware = targetSoftware,

                    // Output section, order 1.2
                    ConfigurationSection = "Output",
                    ConfigurationSectionOrder = 2,

                    // Sub Section : Configure what Event Types to log - Order 1.2.2
                    ConfigurationSubSection = "EVE Json log (Enabled Content)",
                    ConfigurationSubSectionOrder = 2,

                    DisplayName = "Enable RDP logs",
                    DisplayOptions = new Dictionary<string, string>(),
                    Type = ConfAttributeType.Boolean,
                    Order = 120,
                    Key = "Suricata_outputs_evelog_types_rdp_enabled",
                    Value = "no"
                },

                // NFS Event Type - Order 1.2.2.12
                new ConfAttribute
                {
                    IsDefault = true,
                    TargetSoftware = targetSoftware,

                    // Output section, order 1.2
                    ConfigurationSection = "Output",
                    ConfigurationSectionOrder = 2,

                    // Sub Section : Configure what Event Types to log - Order 1.2.2
                    ConfigurationSubSection = "EVE Json log (Enabled Content)",
                    ConfigurationSubSectionOrder = 2,

                    DisplayName = "Enable NFS logs",
                    DisplayOptions = new Dictionary<string, string>(),
                    Type = ConfAttributeType.Boolean,
                    Order = 130,
                    Key = "Suricata_outputs_evelog_types_nfs_enabled",
                    Value = "no"
                },

                // SMB Event Type - Order 1.2.2.13
                new ConfAttribute
                {
                    IsDefault = true,
                    TargetSoftware = targetSoftware,

                    // Output section, order 1.2
                    ConfigurationSection = "Output",
                    ConfigurationSectionOrder = 2,

                    // Sub Section : Configure what Event Types to log - Order 1.2.2
                    ConfigurationSubSection = "EVE Json log (Enabled Content)",
                    ConfigurationSubSectionOrder = 2,

                    DisplayName = "Enable SMB logs",
                    DisplayOptions = new Dictionary<string, string>(),
                    Type = ConfAttributeType.Boolean,
                    Order = 140,
                    Key = "Suricata_outputs_evelog_types_smb_enabled",
                    Value = "no"
                },

                // Kerberos krb5 Event Type - Order 1.2.2.14
                new ConfAttribute
                {
                    IsDefault = true,
                    TargetSoftware = targetSoftware,

                    // Output section, order 1.2
                    ConfigurationSection = "Output",
                    ConfigurationSectionOrder = 2,

                    // Sub Section : Configure what Event Types to log - Order 1.2.2
                    ConfigurationSubSection = "EVE Json log (Enabled Content)",
                    ConfigurationSubSectionOrder = 2,

                    DisplayName = "Enable krb5 logs",
                    DisplayOptions = new Dictionary<string, string>(),
                    Type = ConfAttributeType.Boolean,
                    Order = 150,
                    Key = "Suricata_outputs_evelog_types_krb5_enabled",
                    Value = "no"
                },

                // Bittorrent-dht Event Type - Order 1.2.2.15
                new ConfAttribute
                {
                    IsDefault = true,
                    TargetSoftware = targetSoftware,

                    // Output section, order 1.2
                    ConfigurationSection = "Output",
                    ConfigurationSectionOrder = 2,

                    // Sub Section : Configure what Event Types to log - Order 1.2.2
                    ConfigurationSubSection = "EVE Json log (Enabled Content)",
                    ConfigurationSubSectionOrder = 2,

                    DisplayName = "Enable BitTorrent DHT logs",
                    DisplayOptions = new Dictionary<string, string>(),
                    Type = ConfAttributeType.Boolean,
                    Order = 155,
                    Key = "Suricata_outputs_evelog_types_bittorrentdht_enabled",
                    Value = "no"
                },

                // SNMP Event Type - Order 1.2.2.16
                new ConfAttribute
                {
                    IsDefault = true,
                    TargetSoftware = targetSoftware,

                    // Output section, order 1.2
                    ConfigurationSection = "Output",
                    ConfigurationSectionOrder = 2,

                    // Sub Section : Configure what Event Types to log - Order 1.2.2
                    ConfigurationSubSection = "EVE Json log (Enabled Content)",
                    ConfigurationSubSectionOrder = 2,

                    DisplayName = "Enable SNMP logs",
                    DisplayOptions = new Dictionary<string, string>(),
                    Type = ConfAttributeType.Boolean,
                    Order = 160,
                    Key = "Suricata_outputs_evelog_types_snmp_enabled",
                    Value = "no"
                },

                // SSH Event Type - Order 1.2.2.17
                new ConfAttribute
                {
                    IsDefault = true,
                    TargetSoftware = targetSoftware,

                    // Output section, order 1.2
                    ConfigurationSection = "Output",
                    ConfigurationSectionOrder = 2,

                    // Sub Section : Configure what Event Types to log - Order 1.2.2
                    ConfigurationSubSection = "EVE Json log (Enabled Content)",
                    ConfigurationSubSectionOrder = 2,

                    DisplayName = "Enable SSH logs",
                    DisplayOptions = new Dictionary<string, string>(),
                    Type = ConfAttributeType.Boolean,
                    Order = 170,
                    Key = "Suricata_outputs_evelog_types_ssh_enabled",
                    Value = "no"
                },

                // IKE Event Type - Order 1.2.2.18
                new ConfAttribute
                {
                    IsDefault = true,
                    TargetSoftware = targetSoftware,

                    // Output section, order 1.2
                    ConfigurationSection = "Output",
                    ConfigurationSectionOrder = 2,

                    // Sub Section : Configure what Event Types to log - Order 1.2.2
                    ConfigurationSubSection = "EVE Json log (Enabled Content)",
                    ConfigurationSubSectionOrder = 2,

                    DisplayName = "Enable IKE logs",
                    DisplayOptions = new Dictionary<string, string>(),
                    Type = ConfAttributeType.Boolean,
                    Order = 180,
                    Key = "Suricata_outputs_evelog_types_ike_enabled",
                    Value = "no"
                },

                // Anomaly Event Type - Order 1.2.2.19
                new ConfAttribute
                {
                    IsDefault = true,
                    TargetSoftware = targetSoftware,

                    // Output section, order 1.2
                    ConfigurationSection = "Output",
                    ConfigurationSectionOrder = 2,

                    // Sub Section : Configure what Event Types to log - Order 1.2.2
                    ConfigurationSubSection = "EVE Json log (Enabled Content)",
                    ConfigurationSubSectionOrder = 2,

                    DisplayName = "Enable Anomaly logs",
                    DisplayOptions = new Dictionary<string, string>(),
                    Type = ConfAttributeType.Boolean,
                    Order = 190,
                    Key = "Suricata_outputs_evelog_types_anomaly_enabled",
                    Value = "no"
                },

                // Files Event Type - Order 1.2.2.20
                new ConfAttribute
                {
                    IsDefault = true,
                    TargetSoftware = targetSoftware,

                    // Output section, order 1.2
                    ConfigurationSection = "Output",
                    ConfigurationSectionOrder = 2,

                    // Sub Section : Configure what Event Types to log - Order 1.2.2
                    ConfigurationSubSection = "EVE Json log (Enabled Content)",
                    ConfigurationSubSectionOrder = 2,

                    DisplayName = "Enable Files logs",
                    DisplayOptions = new Dictionary<string, string>(),
                    Type = ConfAttributeType.Boolean,
                    Order = 200,
                    Key = "Suricata_outputs_evelog_types_files_enabled",
                    Value = "no"
                },

                // DNP3 Event Type - Order 1.2.2.21
                new ConfAttribute
                {
                    IsDefault = true,
                    TargetSoftware = targetSoftware,

                    // Output section, order 1.2
                    ConfigurationSection = "Output",
                    ConfigurationSectionOrder = 2,

                    // Sub Section : Configure what Event Types to log - Order 1.2.2
                    ConfigurationSubSection = "EVE Json log (Enabled Content)",
                    ConfigurationSubSectionOrder = 2,

                    DisplayName = "Enable DNP3 logs",
                    DisplayOptions = new Dictionary<string, string>(),
                    Type = ConfAttributeType.Boolean,
                    Order = 210,
                    Key = "Suricata_outputs_evelog_types_dnp3_enabled",
                    Value = "no"
                },

                // TFTP Event Type - Order 1.2.2.22
                new ConfAttribute
                {
                    IsDefault = true,
                    TargetSoftware = targetSoftware,

                    // Output section, order 1.2
                    ConfigurationSection = "Output",
                    ConfigurationSectionOrder = 2,

                    // Sub Section : Configure what Event Types to log - Order 1.2.2
                    ConfigurationSubSection = "EVE Json log (Enabled Content)",
                    ConfigurationSubSectionOrder = 2,

                    DisplayName = "Enable TFTP logs",
                    DisplayOptions = new Dictionary<string, string>(),
                    Type = ConfAttributeType.Boolean,
                    Order = 220,
                    Key = "Suricata_outputs_evelog_types_tftp_enabled",
                    Value = "no"
                },

                // DCERPC Event Type - Order 1.2.2.23
                new ConfAttribute
                {
                    IsDefault = true,
                    TargetSoftware = targetSoftware,

                    // Output section, order 1.2
                    ConfigurationSection = "Output",
                    ConfigurationSectionOrder = 2,

                    // Sub Section : Configure what Event Types to log - Order 1.2.2
                    ConfigurationSubSection = "EVE Json log (Enabled Content)",
                    ConfigurationSubSectionOrder = 2,

                    DisplayName = "Enable DCERPC logs",
                    DisplayOptions = new Dictionary<string, string>(),
                    Type = ConfAttributeType.Boolean,
                    Order = 230,
                    Key = "Suricata_outputs_evelog_types_dcerpc_enabled",
                    Value = "no"
                },

                // RFB Event Type - Order 1.2.2.24
                new ConfAttribute
                {
                    IsDefault = true,
                    TargetSoftware = targetSoftware,

                    // Output section, order 1.2
                    ConfigurationSection = "Output",
                    ConfigurationSectionOrder = 2,

                    // Sub Section : Configure what Event Types to log - Order 1.2.2
                    ConfigurationSubSection = "EVE Json log (Enabled Content)",
                    ConfigurationSubSectionOrder = 2,

                    DisplayName = "Enable RFB logs",
                    DisplayOptions = new Dictionary<string, string>(),
                    Type = ConfAttributeType.Boolean,
                    Order = 240,
                    Key = "Suricata_outputs_evelog_types_rfb_enabled",
                    Value = "no"
                },

                // SIP Event Type - Order 1.2.2.25
                new ConfAttribute
                {
                    IsDefault = true,
                    TargetSoftware = targetSoftware,

                    // Output section, order 1.2
                    ConfigurationSection = "Output",
                    ConfigurationSectionOrder = 2,

                    // Sub Section : Configure what Event Types to log - Order 1.2.2
                    ConfigurationSubSection = "EVE Json log (Enabled Content)",
                    ConfigurationSubSectionOrder = 2,

                    DisplayName = "Enable SIP logs",
                    DisplayOptions = new Dictionary<string, string>(),
                    Type = ConfAttributeType.Boolean,
                    Order = 250,
                    Key = "Suricata_outputs_evelog_types_sip_enabled",
                    Value = "no"
                },

                // MQTT Event Type - Order 1.2.2.26
                new ConfAttribute
                {
                    IsDefault = true,
                    TargetSoftware = targetSoftware,

                    // Output section, order 1.2
                    ConfigurationSection = "Output",
                    ConfigurationSectionOrder = 2,

                    // Sub Section : Configure what Event Types to log - Order 1.2.2
                    ConfigurationSubSection = "EVE Json log (Enabled Content)",
                    ConfigurationSubSectionOrder = 2,

                    DisplayName = "Enable MQTT logs",
                    DisplayOptions = new Dictionary<string, string>(),
                    Type = ConfAttributeType.Boolean,
                    Order = 260,
                    Key = "Suricata_outputs_evelog_types_mqtt_enabled",
                    Value = "no"
                },

                // PGSQL Event Type - Order 1.2.2.27
                new ConfAttribute
                {
                    IsDefault = true,
                    TargetSoftware = targetSoftware,

                    // Output section, order 1.2
                    ConfigurationSection = "Output",
                    ConfigurationSectionOrder = 2,

                    // Sub Section : Configure what Event Types to log - Order 1.2.2
                    ConfigurationSubSection = "EVE Json log (Enabled Content)",
                    ConfigurationSubSectionOrder = 2,

                    DisplayName = "Enable PostgreSQL logs",
                    DisplayOptions = new Dictionary<string, string>(),
                    Type = ConfAttributeType.Boolean,
                    Order = 265,
                    Key = "Suricata_outputs_evelog_types_pgsql_enabled",
                    Value = "no"
                },

                // Flow Event Type - Order 1.2.2.28
                new ConfAttribute
                {
                    IsDefault = true,
                    TargetSoftware = targetSoftware,

                    // Output section, order 1.2
                    ConfigurationSection = "Output",
                    ConfigurationSectionOrder = 2,

                    // Sub Section : Configure what Event Types to log - Order 1.2.2
                    ConfigurationSubSection = "EVE Json log (Enabled Content)",
                    ConfigurationSubSectionOrder = 2,

                    DisplayName = "Enable bi-directional flows logs",
                    DisplayOptions = new Dictionary<string, string>(),
                    Type = ConfAttributeType.Boolean,
                    Order = 270,
                    Key = "Suricata_outputs_evelog_types_flow_enabled",
                    Value = "no"
                },

                // Netflow Event Type - Order 1.2.2.29
                new ConfAttribute
                {
                    IsDefault = true,
                    TargetSoftware = targetSoftware,

                    // Output section, order 1.2
                    ConfigurationSection = "Output",
                    ConfigurationSectionOrder = 2,

                    // Sub Section : Configure what Event Types to log - Order 1.2.2
                    ConfigurationSubSection = "EVE Json log (Enabled Content)",
                    ConfigurationSubSectionOrder = 2,

                    DisplayName = "Enable uni-directional flows (netflow) logs",
                    DisplayOptions = new Dictionary<string, string>(),
                    Type = ConfAttributeType.Boolean,
                    Order = 280,
                    Key = "Suricata_outputs_evelog_types_netflow_enabled",
                    Value = "no"
                },

                // Log Management (order 1.3)
                // Sub Section : Log Retention - Order 1.3.1
                // Setting : Log Retention Period (Days) - Order 1.3.1.1
                new ConfAttribute
                {
                    IsDefault = true,
                    TargetSoftware = targetSoftware,

                    // Log Management section, order 1.3
                    ConfigurationSection = "Log Management",
                    ConfigurationSectionOrder = 3,

                    // Sub Section : Log Retention - Order 1.3.1
                    ConfigurationSubSection = "Log Retention",
                    ConfigurationSubSectionOrder = 1,

                    DisplayName = "Log Retention Period (Days)",
                    DisplayOptions = new Dictionary<string, string>()
                    {
                        { "minValue", "0" },
                        { "maxValue", int.MaxValue.ToString() },
                    },
                    Type = ConfAttributeType.Integer,
                    Order = 1,
                    Key = "Suricata_logs_deletion_keep_days",
                    Value = "90"
                },
                new ConfAttribute
                {
                    IsDefault = true,
                    TargetSoftware = targetSoftware,

                    // Log Management section, order 1.3
                    ConfigurationSection = "Log Management",
                    ConfigurationSectionOrder = 3,

                    // Sub Section : Log Retention - Order 1.3.1
                    ConfigurationSubSection = "Log Retention",
                    ConfigurationSubSectionOrder = 1,

                    // Setting : Disk Usage Cleanup Threshold (%) - Order 1.3.1.2
                    DisplayName = "Disk Usage Cleanup Threshold (%)",
                    DisplayOptions = new Dictionary<string, string>()
                    {
                        { "minValue", "1" },
                        { "maxValue", "99" },
                    },
                    Type = ConfAttributeType.Integer,
                    Order = 2,
                    Key = "Suricata_logs_deletion_disk_utilization_threshold",
                    Value = "50"
                },
            };

            // Runs only after every template file has been read. The array elements themselves
            // become the tracked entities for any attribute that has to be inserted.
            await AddConfigurationProfileAsync(dbcontext, confProfile, confAttributes, logger);
        }
        catch (Exception ex)
        {
            // Structured placeholders keep the target software, name and version as separate log
            // fields. The exception is logged here once more after AddConfigurationProfileAsync
            // has already logged it.
            logger.LogError(ex,
                "Error while Adding {TargetSoftware} \"{Name}\" Profile v{Version}, Message: {Msg}",
                confProfile.TargetSoftware, confProfile.Name, confProfile.Version, ex.Message
            );
            // A bare throw keeps the original stack trace for InitializeAsync, which does not
            // catch it.
            throw;
        }
    }

    /// <summary>
    /// Same keys, sections, sub-sections and order numbers as the IDS profile, with templates read
    /// from the IDS + NSM template folder. Every protocol event type starts as "yes" here except
    /// uni-directional netflow, which stays "no". Because the two profiles are separate rows, their
    /// attributes with equal keys never collide when stored.
    /// </summary>
    public static async Task AddSuricataIDSandNSMModeProfile_v3_0_0_Async(
        BrameRixContext dbcontext,
        AppConfig appConfig,
        ILogger logger
    )
    {
        // A Name that differs from the IDS profile, with the same Version and TargetSoftware, is
        // enough for AddConfigurationProfileAsync to treat this as a separate profile.
        var confProfile = new ConfigurationProfile
        {
            Name = "IDS + NSM",
            Version = "3.0.0",
            TargetSoftware = "Suricata",
            Description = "This Profile configures Suricata to run in IDS + NSM (Network Security Monitoring) mode."
        };

        try
        {
            var targetSoftware = confProfile.TargetSoftware;

            // The defaults differ from the IDS profile only in the template folder and in the
            // Value of the event-type switches. Keeping the order numbers identical means both
            // profiles store the same ordering for the same keys.
            var confAttributes = new ConfAttribute[]
            {
                // Templates - Advanced section, order 99
                new ConfAttribute
                {
                    // Template files come from the suricata_ids_and_nsm_mode_profile/3.0.0 folder.
                    // The path is written out for each template, so a new profile version needs
                    // both a new Version above and new paths here; otherwise the new profile would
                    // be seeded from the old files.
                    IsDefault = true,
                    TargetSoftware = targetSoftware,
                    ConfigurationSection = "Advanced",
                    ConfigurationSectionOrder = 99,
                    ConfigurationSubSection = "Suricata Configuration Files Templates",
                    ConfigurationSubSectionOrder = 10,
                    DisplayName = "suricata.yaml",
                    DisplayOptions = new Dictionary<string, string>()
                    {
                        { "componentName", "textarea" },
                        { "description", "Main Suricata configuration file template defining engine settings, logging, and detection parameters." },
                    },
                    Type = ConfAttributeType.String,
                    Order = 1,
                    Key = "Suricata_suricata_yaml_template",
                    Value = GetTemplateFileContent("files/Suricata/configuration_profiles_templates/suricata_ids_and_nsm_mode_profile/3.0.0/suricata.yaml.j2", appConfig),
                    IsTemplate = true
                },
                new ConfAttribute
                {
                    IsDefault = true,
                    TargetSoftware = targetSoftware,
                    ConfigurationSection = "Advanced",
                    ConfigurationSectionOrder = 99,
                    ConfigurationSubSection = "Suricata Configuration Files Templates",
                    ConfigurationSubSectionOrder = 30,
                    DisplayName = "instance-config.yaml",
                    DisplayOptions = new Dictionary<string, string>()
                    {
                        { "componentName", "textarea" },
                        { "description", "Per-instance configuration template for host-specific Suricata settings and parameters." },
                    },
                    Type = ConfAttributeType.String,
                    Order = 1,
                    Key = "Suricata_instance_config_yaml_template",
                    Value = GetTemplateFileContent("files/Suricata/configuration_profiles_templates/suricata_ids_and_nsm_mode_profile/3.0.0/instance-config.yaml.j2", appConfig),
                    IsTemplate = true
                },
                new ConfAttribute
                {
                    IsDefault = true,
                    TargetSoftware = targetSoftware,
                    ConfigurationSection = "Advanced",
                    ConfigurationSectionOrder = 99,
                    ConfigurationSubSection = "Suricata Configuration Files Templates",
                    ConfigurationSubSectionOrder = 40,
                    DisplayName = "custom-config.yaml",
                    DisplayOptions = new Dictionary<string, string>()
                    {
                        { "componentName", "textarea" },
                        { "description", "Configuration template for user-specific settings and customizations, place your custom configurations here for easier configuration profile upgrades." },
                    },
                    Type = ConfAttributeType.String,
                    Order = 1,
                    Key = "Suricata_custom_config_yaml_template",
                    Value = GetTemplateFileContent("files/Suricata/configuration_profiles_templates/suricata_ids_and_nsm_mode_profile/3.0.0/custom-config.yaml.j2", appConfig),
                    IsTemplate = true
                },
                new ConfAttribute
                {
                    IsDefault = true,
                    TargetSoftware = targetSoftware,
                    ConfigurationSection = "Advanced",
                    ConfigurationSectionOrder = 99,
                    ConfigurationSubSection = "Suricata Configuration Files Templates",
                    ConfigurationSubSectionOrder = 50,
                    DisplayName = "threshold.config",
                    DisplayOptions = new Dictionary<string, string>()
                    {
                        { "componentName", "textarea" },
                        { "description", "Threshold configuration template to control alert frequency and suppress repeated events." },
                    },
                    Type = ConfAttributeType.String,
                    Order = 2,
                    Key = "Suricata_suricata_threshold_config_template",
                    Value = GetTemplateFileContent("files/Suricata/configuration_profiles_templates/suricata_ids_and_nsm_mode_profile/3.0.0/threshold.config.j2", appConfig),
                    IsTemplate = true
                },
                new ConfAttribute
                {
                    IsDefault = true,
                    TargetSoftware = targetSoftware,
                    ConfigurationSection = "Advanced",
                    ConfigurationSectionOrder = 99,
                    ConfigurationSubSection = "Suricata Configuration Files Templates",
                    ConfigurationSubSectionOrder = 60,
                    DisplayName = "classification.config",
                    DisplayOptions = new Dictionary<string, string>()
                    {
                        { "componentName", "textarea" },
                        { "description", "Classification definitions template for categorizing security events and threats." },
                    },
                    Type = ConfAttributeType.String,
                    Order = 3,
                    Key = "Suricata_suricata_classification_config_template",
                    Value = GetTemplateFileContent("files/Suricata/configuration_profiles_templates/suricata_ids_and_nsm_mode_profile/3.0.0/classification.config.j2", appConfig),
                    IsTemplate = true
                },
                new ConfAttribute
                {
                    IsDefault = true,
                    TargetSoftware = targetSoftware,
                    ConfigurationSection = "Advanced",
                    ConfigurationSectionOrder = 99,
                    ConfigurationSubSection = "Suricata Configuration Files Templates",
                    ConfigurationSubSectionOrder = 70,
                    DisplayName = "reference.config",
                    DisplayOptions = new Dictionary<string, string>()
                    {
                        { "componentName", "textarea" },
                        { "description", "Reference configuration template defining external threat intelligence and vulnerability sources." },
                    },
                    Type = ConfAttributeType.String,
                    Order = 4,
                    Key = "Suricata_suricata_reference_config_template",
                    Value = GetTemplateFileContent("files/Suricata/configuration_profiles_templates/suricata_ids_and_nsm_mode_profile/3.0.0/reference.config.j2", appConfig),
                    IsTemplate = true
                },
                new ConfAttribute
                {
                    IsDefault = true,
                    TargetSoftware = targetSoftware,
                    ConfigurationSection = "Advanced",
                    ConfigurationSectionOrder = 99,
                    ConfigurationSubSection = "Suricata Service File Template",
                    ConfigurationSubSectionOrder = 80,
                    DisplayName = "suricata service file",
                    DisplayOptions = new Dictionary<string, string>()
                    {
                        { "componentName", "textarea" },
                        { "description", "Systemd service file template for managing Suricata daemon startup and runtime options." },
                    },
                    Type = ConfAttributeType.String,
                    Order = 5,
                    Key = "Suricata_suricata_service_file_template",
                    Value = GetTemplateFileContent("files/Suricata/configuration_profiles_templates/suricata_ids_and_nsm_mode_profile/3.0.0/suricata.service.j2", appConfig),
                    IsTemplate = true
                },

                new ConfAttribute
                {
                    IsDefault = true,
                    TargetSoftware = targetSoftware,

                    // Network section, order 1.1
                    ConfigurationSection = "Network",
                    ConfigurationSectionOrder = 1,

                    // Sub Section : Address Groups - Order 1.1.0
                    ConfigurationSubSection = "Address Groups",
                    ConfigurationSubSectionOrder = 0,

                    // Setting : Monitored Network Ranges - Order 1.1.0.1
                    DisplayName = "Home Network Ranges",
                    DisplayOptions = new Dictionary<string, string>(),
                    Type = ConfAttributeType.String,
                    Order = 0,
                    Key = "Suricata_HOME_NET",
                    Value = "[10.0.0.0/8,172.16.0.0/12,192.168.0.0/16]",
                },
                new ConfAttribute
                {
                    IsDefault = true,
                    TargetSoftware = targetSoftware,

                    // Network section, order 1.1
                    ConfigurationSection = "Network",
                    ConfigurationSectionOrder = 1,

                    // Sub Section : Address Groups - Order 1.1.0
                    ConfigurationSubSection = "Address Groups",
                    ConfigurationSubSectionOrder = 0,

                    DisplayName = "External Network Ranges",
                    DisplayOptions = new Dictionary<string, string>(),
                    Type = ConfAttributeType.String,
                    Order = 1,
                    Key = "Suricata_EXTERNAL_NET",
                    Value = "!$HOME_NET",
                },
                new ConfAttribute
                {
                    IsDefault = true,
                    TargetSoftware = targetSoftware,

                    // Network section, order 1.1
                    ConfigurationSection = "Network",
                    ConfigurationSectionOrder = 1,

                    // Sub Section : Address Groups - Order 1.1.0
                    ConfigurationSubSection = "Address Groups",
                    ConfigurationSubSectionOrder = 0,

                    DisplayName = "Web Servers Ranges",
                    DisplayOptions = new Dictionary<string, string>(),
                    Type = ConfAttributeType.String,
                    Order = 2,
                    Key = "Suricata_HTTP_SERVERS",
                    Value = "$HOME_NET",
                },
                new ConfAttribute
                {
                    IsDefault = true,
                    TargetSoftware = targetSoftware,

                    // Network section, order 1.1
                    ConfigurationSection = "Network",
                    ConfigurationSectionOrder = 1,

                    // Sub Section : Address Groups - Order 1.1.0
                    ConfigurationSubSection = "Address Groups",
                    ConfigurationSubSectionOrder = 0,

                    DisplayName = "Mail Servers Ranges",
                    DisplayOptions = new Dictionary<string, string>(),
                    Type = ConfAttributeType.String,
                    Order = 3,
                    Key = "Suricata_SMTP_SERVERS",
                    Value = "$HOME_NET",
                },
                new ConfAttribute
                {
                    IsDefault = true,
                    TargetSoftware = targetSoftware,

                    // Network section, order 1.1
                    ConfigurationSection = "Network",
                    ConfigurationSectionOrder = 1,

                    // Sub Section : Address Groups - Order 1.1.0
                    ConfigurationSubSection = "Address Groups",
                    ConfigurationSubSectionOrder = 0,

                    DisplayName = "Database Servers Ranges",
                    DisplayOptions = new Dictionary<string, string>(),
                    Type = ConfAttributeType.String,
                    Order = 4,
                    Key = "Suricata_SQL_SERVERS",
                    Value = "$HOME_NET",
                },
                new ConfAttribute
                {
                    IsDefault = true,
                    TargetSoftware = targetSoftware,

                    // Network section, order 1.1
                    ConfigurationSection = "Network",
                    ConfigurationSectionOrder = 1,

                    // Sub Section : Address Groups - Order 1.1.0
                    ConfigurationSubSection = "Address Groups",
                    ConfigurationSubSectionOrder = 0,

                    DisplayName = "DNS Servers Ranges",
                    DisplayOptions = new Dictionary<string, string>(),
                    Type = ConfAttributeType.String,
                    Order = 5,
                    Key = "Suricata_DNS_SERVERS",
                    Value = "$HOME_NET",
                },
                new ConfAttribute
                {
                    IsDefault = true,
                    TargetSoftware = targetSoftware,

                    // Network section, order 1.1
                    ConfigurationSection = "Network",
                    ConfigurationSectionOrder = 1,

                    // Sub Section : Address Groups - Order 1.1.0
                    ConfigurationSubSection = "Address Groups",
                    ConfigurationSubSectionOrder = 0,

                    DisplayName = "Domain Controllers Ranges",
                    DisplayOptions = new Dictionary<string, string>(),
                    Type = ConfAttributeType.String,
                    Order = 8,
                    Key = "Suricata_DC_SERVERS",
                    Value = "$HOME_NET",
                },

                new ConfAttribute
                {
                    IsDefault = true,
                    TargetSoftware = targetSoftware,

                    // Network section, order 1.1
                    ConfigurationSection = "Network",
                    ConfigurationSectionOrder = 1,

                    // Sub Section : Port Groups - Order 1.1.1
                    ConfigurationSubSection = "Port Groups",
                    ConfigurationSubSectionOrder = 1,

                    DisplayName = "HTTP Ports",
                    DisplayOptions = new Dictionary<string, string>(),
                    Type = ConfAttributeType.String,
                    Order = 0,
                    Key = "Suricata_HTTP_PORTS",
                    Value = "80",
                },
                new ConfAttribute
                {
                    IsDefault = true,
                    TargetSoftware = targetSoftware,

                    // Network section, order 1.1
                    ConfigurationSection = "Network",
                    ConfigurationSectionOrder = 1,

                    // Sub Section : Port Groups - Order 1.1.1
                    ConfigurationSubSection = "Port Groups",
                    ConfigurationSubSectionOrder = 1,

                    DisplayName = "Oracle Database Ports",
                    DisplayOptions = new Dictionary<string, string>(),
                    Type = ConfAttributeType.String,
                    Order = 2,
                    Key = "Suricata_ORACLE_PORTS",
                    Value = "1521",
                },
                new ConfAttribute
                {
                    IsDefault = true,
                    TargetSoftware = targetSoftware,

                    // Network section, order 1.1
                    ConfigurationSection = "Network",
                    ConfigurationSectionOrder = 1,

                    // Sub Section : Port Groups - Order 1.1.1
                    ConfigurationSubSection = "Port Groups",
                    ConfigurationSubSectionOrder = 1,

                    DisplayName = "SSH Ports",
                    DisplayOptions = new Dictionary<string, string>(),
                    Type = ConfAttributeType.String,
                    Order = 3,
                    Key = "Suricata_SSH_PORTS",
                    Value = "22",
                },

                new ConfAttribute
                {
                    IsDefault = true,
                    TargetSoftware = targetSoftware,

                    // Output section, order 1.2
                    ConfigurationSection = "Output",
                    ConfigurationSectionOrder = 2,

                    // Sub Section : Configure what Event Types to log - Order 1.2.2
                    ConfigurationSubSection = "EVE Json log (Enabled Content)",
                    ConfigurationSubSectionOrder = 2,

                    // Alert Event Type - Order 1.2.2.1
                    DisplayName = "Enable Alert logs",
                    DisplayOptions = new Dictionary<string, string>(),
                    Type = ConfAttributeType.Boolean,
                    Order = 10,
                    Key = "Suricata_outputs_evelog_types_alert_enabled",
                    Value = "yes"
                },
                new ConfAttribute
                {
                    IsDefault = true,
                    TargetSoftware = targetSoftware,

                    // Output section, order 1.2
                    ConfigurationSection = "Output",
                    ConfigurationSectionOrder = 2,

                    // Sub Section : Configure what Event Types to log - Order 1.2.2
                    ConfigurationSubSection = "EVE Json log (Enabled Content)",
                    ConfigurationSubSectionOrder = 2,

                    // Alert Event Type - Order 1.2.2.1
                    DisplayName = "Include Base64-encoded payload in alert",
                    DisplayOptions = new Dictionary<string, string>(),
                    Type = ConfAttributeType.Boolean,
                    Order = 20,
                    Key = "Suricata_outputs_evelog_types_alert_payload",
                    Value = "yes"
                },
                new ConfAttribute
                {
                    IsDefault = true,
                    TargetSoftware = targetSoftware,

                    // Output section, order 1.2
                    ConfigurationSection = "Output",
                    ConfigurationSectionOrder = 2,

                    // Sub Section : Configure what Event Types to log - Order 1.2.2
                    ConfigurationSubSection = "EVE Json log (Enabled Content)",
                    ConfigurationSubSectionOrder = 2,

                    // Alert Event Type - Order 1.2.2.1
                    DisplayName = "Include payload in printable (lossy) format",
                    DisplayOptions = new Dictionary<string, string>(),
                    Type = ConfAttributeType.Boolean,
                    Order = 30,
                    Key = "Suricata_outputs_evelog_types_alert_payloadprintable",
                    Value = "yes"
                },

                // Stats Event Type - Order 1.2.2.2
                new ConfAttribute
                {
                    IsDefault = true,
                    TargetSoftware = targetSoftware,

                    // Output section, order 1.2
                    ConfigurationSection = "Output",
                    ConfigurationSectionOrder = 2,

                    // Sub Section : Configure what Event Types to log - Order 1.2.2
                    ConfigurationSubSection = "EVE Json log (Enabled Content)",
                    ConfigurationSubSectionOrder = 2,

                    DisplayName = "Enable Stats logs",
                    DisplayOptions = new Dictionary<string, string>(),
                    Type = ConfAttributeType.Boolean,
                    Order = 40,
                    Key = "Suricata_outputs_evelog_types_stats_enabled",
                    Value = "yes"
                },

                // DNS Event Type - Order 1.2.2.3
                new ConfAttribute
                {
                    IsDefault = true,
                    TargetSoftware = targetSoftware,

                    // Output section, order 1.2
                    ConfigurationSection = "Output",
                    ConfigurationSectionOrder = 2,

                    // Sub Section : Configure what Event Types to log - Order 1.2.2
                    ConfigurationSubSection = "EVE Json log (Enabled Content)",
                    ConfigurationSubSectionOrder = 2,

                    DisplayName = "Enable DNS logs",
                    DisplayOptions = new Dictionary<string, string>(),
                    Type = ConfAttributeType.Boolean,
                    Order = 50,
                    Key = "Suricata_outputs_evelog_types_dns_enabled",
                    Value = "yes"
                },

                // HTTP Event Type - Order 1.2.2.4
                new ConfAttribute
                {
                    IsDefault = true,
                    TargetSoftware = targetSoftware,

                    // Output section, order 1.2
                    ConfigurationSection = "Output",
                    ConfigurationSectionOrder = 2,

                    // Sub Section : Configure what Event Types to log - Order 1.2.2
                    ConfigurationSubSection = "EVE Json log (Enabled Content)",
                    ConfigurationSubSectionOrder = 2,

                    DisplayName = "Enable HTTP logs",
                    DisplayOptions = new Dictionary<string, string>(),
                    Type = ConfAttributeType.Boolean,
                    Order = 60,
                    Key = "Suricata_outputs_evelog_types_http_enabled",
                    Value = "yes"
                },

                // HTTP2 Event Type - Order 1.2.2.5
                new ConfAttribute
                {
                    IsDefault = true,
                    TargetSoftware = targetSoftware,

                    // Output section, order 1.2
                    ConfigurationSection = "Output",
                    ConfigurationSectionOrder = 2,

                    // Sub Section : Configure what Event Types to log - Order 1.2.2
                    ConfigurationSubSection = "EVE Json log (Enabled Content)",
                    ConfigurationSubSectionOrder = 2,

                    DisplayName = "Enable HTTP2 logs",
                    DisplayOptions = new Dictionary<string, string>(),
                    Type = ConfAttributeType.Boolean,
                    Order = 70,
                    Key = "Suricata_outputs_evelog_types_http2_enabled",
                    Value = "yes"
                },

                // TLS Event Type - Order 1.2.2.6
                new ConfAttribute
                {
                    IsDefault = true,
                    TargetSoftware = targetSoftware,

                    // Output section, order 1.2
                    ConfigurationSection = "Output",
                    ConfigurationSectionOrder = 2,

                    // Sub Section : Configure what Event Types to log - Order 1.2.2
                    ConfigurationSubSection = "EVE Json log (Enabled Content)",
                    ConfigurationSubSectionOrder = 2,

                    DisplayName = "Enable TLS logs",
                    DisplayOptions = new Dictionary<string, string>(),
                    Type = ConfAttributeType.Boolean,
                    Order = 80,
                    Key = "Suricata_outputs_evelog_types_tls_enabled",
                    Value = "yes"
                },

                // QUIC Event Type - Order 1.2.2.7
                new ConfAttribute
                {
                    IsDefault = true,
                    TargetSoftware = targetSoftware,

                    // Output section, order 1.2
                    ConfigurationSection = "Output",
                    ConfigurationSectionOrder = 2,

                    // Sub Section : Configure what Event Types to log - Order 1.2.2
                    ConfigurationSubSection = "EVE Json log (Enabled Content)",
                    ConfigurationSubSectionOrder = 2,

                    DisplayName = "Enable QUIC logs",
                    DisplayOptions = new Dictionary<string, string>(),
                    Type = ConfAttributeType.Boolean,
                    Order = 85,
                    Key = "Suricata_outputs_evelog_types_quic_enabled",
                    Value = "yes"
                },

                // SMTP Event Type - Order 1.2.2.8
                new ConfAttribute
                {
                    IsDefault = true,
                    TargetSoftware = targetSoftware,

                    // Output section, order 1.2
                    ConfigurationSection = "Output",
                    ConfigurationSectionOrder = 2,

                    // Sub Section : Configure what Event Types to log - Order 1.2.2
                    ConfigurationSubSection = "EVE Json log (Enabled Content)",
                    ConfigurationSubSectionOrder = 2,

                    DisplayName = "Enable SMTP logs",
                    DisplayOptions = new Dictionary<string, string>(),
                    Type = ConfAttributeType.Boolean,
                    Order = 90,
                    Key = "Suricata_outputs_evelog_types_smtp_enabled",
                    Value = "yes"
                },

                // DHCP Event Type - Order 1.2.2.9
                new ConfAttribute
                {
                    IsDefault = true,
                    TargetSoftware = targetSoftware,

                    // Output section, order 1.2
                    ConfigurationSection = "Output",
                    ConfigurationSectionOrder = 2,

                    // Sub Section : Configure what Event Types to log - Order 1.2.2
                    ConfigurationSubSection = "EVE Json log (Enabled Content)",
                    ConfigurationSubSectionOrder = 2,

                    DisplayName = "Enable DHCP logs",
                    DisplayOptions = new Dictionary<string, string>(),
                    Type = ConfAttributeType.Boolean,
                    Order = 100,
                    Key = "Suricata_outputs_evelog_types_dhcp_enabled",
                    Value = "yes"
                },

                // FTP Event Type - Order 1.2.2.10
                new ConfAttribute
                {
                    IsDefault = true,
                    TargetSoftware = targetSoftware,

                    // Output section, order 1.2
                    ConfigurationSection = "Output",
                    ConfigurationSectionOrder = 2,

                    // Sub Section : Configure what Event Types to log - Order 1.2.2
                    ConfigurationSubSection = "EVE Json log (Enabled Content)",
                    ConfigurationSubSectionOrder = 2,

                    DisplayName = "Enable FTP logs",
                    DisplayOptions = new Dictionary<string, string>(),
                    Type = ConfAttributeType.Boolean,
                    Order = 110,
                    Key = "Suricata_outputs_evelog_types_ftp_enabled",
                    Value = "yes"
                },

                // RDP Event Type - Order 1.2.2.11
                new ConfAttribute
                {
                    IsDefault = true,
                    TargetSoftware = targetSoftware,

                    // Output section, order 1.2
                    ConfigurationSection = "Output",
                    ConfigurationSectionOrder = 2,

                    // Sub Section : Configure what Event Types to log - Order 1.2.2
                    ConfigurationSubSection = "EVE Json log (Enabled Content)",
                    ConfigurationSubSectionOrder = 2,

                    DisplayName = "Enable RDP logs",
                    DisplayOptions = new Dictionary<string, string>(),
                    Type = ConfAttributeType.Boolean,
                    Order = 120,
                    Key = "Suricata_outputs_evelog_types_rdp_enabled",
                    Value = "yes"
                },

                // NFS Event Type - Order 1.2.2.12
                new ConfAttribute
                {
                    IsDefault = true,
                    TargetSoftware = targetSoftware,

                    // Output section, order 1.2
                    ConfigurationSection = "Output",
                    ConfigurationSectionOrder = 2,

                    // Sub Section : Configure what Event Types to log - Order 1.2.2
                    ConfigurationSubSection = "EVE Json log (Enabled Content)",
                    ConfigurationSubSectionOrder = 2,

                    DisplayName = "Enable NFS logs",
                    DisplayOptions = new Dictionary<string, string>(),
                    Type = ConfAttributeType.Boolean,
                    Order = 130,
                    Key = "Suricata_outputs_evelog_types_nfs_enabled",
                    Value = "yes"
                },

                // SMB Event Type - Order 1.2.2.13
                new ConfAttribute
                {
                    IsDefault = true,
                    TargetSoftware = targetSoftware,

                    // Output section, order 1.2
                    ConfigurationSection = "Output",
                    ConfigurationSectionOrder = 2,

                    // Sub Section : Configure what Event Types to log - Order 1.2.2
                    ConfigurationSubSection = "EVE Json log (Enabled Content)",
                    ConfigurationSubSectionOrder = 2,

                    DisplayName = "Enable SMB logs",
                    DisplayOptions = new Dictionary<string, string>(),
                    Type = ConfAttributeType.Boolean,
                    Order = 140,
                    Key = "Suricata_outputs_evelog_types_smb_enabled",
                    Value = "yes"
                },

                // Kerberos krb5 Event Type - Order 1.2.2.14
                new ConfAttribute
                {
                    IsDefault = true,
                    TargetSoftware = targetSoftware,

                    // Output section, order 1.2
                    ConfigurationSection = "Output",
                    ConfigurationSectionOrder = 2,

                    // Sub Section : Configure what Event Types to log - Order 1.2.2
                    ConfigurationSubSection = "EVE Json log (Enabled Content)",
                    ConfigurationSubSectionOrder = 2,

                    DisplayName = "Enable krb5 logs",
                    DisplayOptions = new Dictionary<string, string>(),
                    Type = ConfAttributeType.Boolean,
                    Order = 150,
                    Key = "Suricata_outputs_evelog_types_krb5_enabled",
                    Value = "yes"
                },

                // Bittorrent-dht Event Type - Order 1.2.2.15
                new ConfAttribute
                {
                    IsDefault = true,
                    TargetSoftware = targetSoftware,

                    // Output section, order 1.2
                    ConfigurationSection = "Output",
                    ConfigurationSectionOrder = 2,

                    // Sub Section : Configure what Event Types to log - Order 1.2.2
                    ConfigurationSubSection = "EVE Json log (Enabled Content)",
                    ConfigurationSubSectionOrder = 2,

                    DisplayName = "Enable BitTorrent DHT logs",
                    DisplayOptions = new Dictionary<string, string>(),
                    Type = ConfAttributeType.Boolean,
                    Order = 155,
                    Key = "Suricata_outputs_evelog_types_bittorrentdht_enabled",
                    Value = "yes"
                },

                // SNMP Event Type - Order 1.2.2.16
                new ConfAttribute
                {
                    IsDefault = true,
                    TargetSoftware = targetSoftware,

                    // Output section, order 1.2
                    ConfigurationSection = "Output",
                    ConfigurationSectionOrder = 2,

                    // Sub Section : Configure what Event Types to log - Order 1.2.2
                    ConfigurationSubSection = "EVE Json log (Enabled Content)",
                    ConfigurationSubSectionOrder = 2,

                    DisplayName = "Enable SNMP logs",
                    DisplayOptions = new Dictionary<string, string>(),
                    Type = ConfAttributeType.Boolean,
                    Order = 160,
                    Key = "Suricata_outputs_evelog_types_snmp_enabled",
                    Value = "yes"
                },

                // SSH Event Type - Order 1.2.2.17
                new ConfAttribute
                {
                    IsDefault = true,
                    TargetSoftware = targetSoftware,

                    // Output section, order 1.2
                    ConfigurationSection = "Output",
                    ConfigurationSectionOrder = 2,

                    // Sub Section : Configure what Event Types to log - Order 1.2.2
                    ConfigurationSubSection = "EVE Json log (Enabled Content)",
                    ConfigurationSubSectionOrder = 2,

                    DisplayName = "Enable SSH logs",
                    DisplayOptions = new Dictionary<string, string>(),
                    Type = ConfAttributeType.Boolean,
                    Order = 170,
                    Key = "Suricata_outputs_evelog_types_ssh_enabled",
                    Value = "yes"
                },

                // IKE Event Type - Order 1.2.2.18
                new ConfAttribute
                {
                    IsDefault = true,
                    TargetSoftware = targetSoftware,

                    // Output section, order 1.2
                    ConfigurationSection = "Output",
                    ConfigurationSectionOrder = 2,

                    // Sub Section : Configure what Event Types to log - Order 1.2.2
                    ConfigurationSubSection = "EVE Json log (Enabled Content)",
                    ConfigurationSubSectionOrder = 2,

                    DisplayName = "Enable IKE logs",
                    DisplayOptions = new Dictionary<string, string>(),
                    Type = ConfAttributeType.Boolean,
                    Order = 180,
                    Key = "Suricata_outputs_evelog_types_ike_enabled",
                    Value = "yes"
                },

                // Anomaly Event Type - Order 1.2.2.19
                new ConfAttribute
                {
                    IsDefault = true,
                    TargetSoftware = targetSoftware,

                    // Output section, order 1.2
                    ConfigurationSection = "Output",
                    ConfigurationSectionOrder = 2,

                    // Sub Section : Configure what Event Types to log - Order 1.2.2
                    ConfigurationSubSection = "EVE Json log (Enabled Content)",
                    ConfigurationSubSectionOrder = 2,

                    DisplayName = "Enable Anomaly logs",
                    DisplayOptions = new Dictionary<string, string>(),
                    Type = ConfAttributeType.Boolean,
                    Order = 190,
                    Key = "Suricata_outputs_evelog_types_anomaly_enabled",
                    Value = "yes"
                },

                // Files Event Type - Order 1.2.2.20
                new ConfAttribute
                {
                    IsDefault = true,
                    TargetSoftware = targetSoftware,

                    // Output section, order 1.2
                    ConfigurationSection = "Output",
                    ConfigurationSectionOrder = 2,

                    // Sub Section : Configure what Event Types to log - Order 1.2.2
                    ConfigurationSubSection = "EVE Json log (Enabled Content)",
                    ConfigurationSubSectionOrder = 2,

                    DisplayName = "Enable Files logs",
                    DisplayOptions = new Dictionary<string, string>(),
                    Type = ConfAttributeType.Boolean,
                    Order = 200,
                    Key = "Suricata_outputs_evelog_types_files_enabled",
                    Value = "yes"
                },

                // DNP3 Event Type - Order 1.2.2.21
                new ConfAttribute
                {
                    IsDefault = true,
                    TargetSoftware = targetSoftware,

                    // Output section, order 1.2
                    ConfigurationSection = "Output",
                    ConfigurationSectionOrder = 2,

                    // Sub Section : Configure what Event Types to log - Order 1.2.2
                    ConfigurationSubSection = "EVE Json log (Enabled Content)",
                    ConfigurationSubSectionOrder = 2,

                    DisplayName = "Enable DNP3 logs",
                    DisplayOptions = new Dictionary<string, string>(),
                    Type = ConfAttributeType.Boolean,
                    Order = 210,
                    Key = "Suricata_outputs_evelog_types_dnp3_enabled",
                    Value = "yes"
                },

                // TFTP Event Type - Order 1.2.2.22
                new ConfAttribute
                {
                    IsDefault = true,
                    TargetSoftware = targetSoftware,

                    // Output section, order 1.2
                    ConfigurationSection = "Output",
                    ConfigurationSectionOrder = 2,

                    // Sub Section : Configure what Event Types to log - Order 1.2.2
                    ConfigurationSubSection = "EVE Json log (Enabled Content)",
                    ConfigurationSubSectionOrder = 2,

                    DisplayName = "Enable TFTP logs",
                    DisplayOptions = new Dictionary<string, string>(),
                    Type = ConfAttributeType.Boolean,
                    Order = 220,
                    Key = "Suricata_outputs_evelog_types_tftp_enabled",
                    Value = "yes"
                },

                // DCERPC Event Type - Order 1.2.2.23
                new ConfAttribute
                {
                    IsDefault = true,
                    TargetSoftware = targetSoftware,

                    // Output section, order 1.2
                    ConfigurationSection = "Output",
                    ConfigurationSectionOrder = 2,

                    // Sub Section : Configure what Event Types to log - Order 1.2.2
                    ConfigurationSubSection = "EVE Json log (Enabled Content)",
                    ConfigurationSubSectionOrder = 2,

                    DisplayName = "Enable DCERPC logs",
                    DisplayOptions = new Dictionary<string, string>(),
                    Type = ConfAttributeType.Boolean,
                    Order = 230,
                    Key = "Suricata_outputs_evelog_types_dcerpc_enabled",
                    Value = "yes"
                },

                // RFB Event Type - Order 1.2.2.24
                new ConfAttribute
                {
                    IsDefault = true,
                    TargetSoftware = targetSoftware,

                    // Output section, order 1.2
                    ConfigurationSection = "Output",
                    ConfigurationSectionOrder = 2,

                    // Sub Section : Configure what Event Types to log - Order 1.2.2
                    ConfigurationSubSection = "EVE Json log (Enabled Content)",
                    ConfigurationSubSectionOrder = 2,

                    DisplayName = "Enable RFB logs",
                    DisplayOptions = new Dictionary<string, string>(),
                    Type = ConfAttributeType.Boolean,
                    Order = 240,
                    Key = "Suricata_outputs_evelog_types_rfb_enabled",
                    Value = "yes"
                },

                // SIP Event Type - Order 1.2.2.25
                new ConfAttribute
                {
                    IsDefault = true,
                    TargetSoftware = targetSoftware,

                    // Output section, order 1.2
                    ConfigurationSection = "Output",
                    ConfigurationSectionOrder = 2,

                    // Sub Section : Configure what Event Types to log - Order 1.2.2
                    ConfigurationSubSection = "EVE Json log (Enabled Content)",
                    ConfigurationSubSectionOrder = 2,

                    DisplayName = "Enable SIP logs",
                    DisplayOptions = new Dictionary<string, string>(),
                    Type = ConfAttributeType.Boolean,
                    Order = 250,
                    Key = "Suricata_outputs_evelog_types_sip_enabled",
                    Value = "yes"
                },

                // MQTT Event Type - Order 1.2.2.26
                new ConfAttribute
                {
                    IsDefault = true,
                    TargetSoftware = targetSoftware,

                    // Output section, order 1.2
                    ConfigurationSection = "Output",
                    ConfigurationSectionOrder = 2,

                    // Sub Section : Configure what Event Types to log - Order 1.2.2
                    ConfigurationSubSection = "EVE Json log (Enabled Content)",
                    ConfigurationSubSectionOrder = 2,

                    DisplayName = "Enable MQTT logs",
                    DisplayOptions = new Dictionary<string, string>(),
                    Type = ConfAttributeType.Boolean,
                    Order = 260,
                    Key = "Suricata_outputs_evelog_types_mqtt_enabled",
                    Value = "yes"
                },

                // PGSQL Event Type - Order 1.2.2.27
                new ConfAttribute
                {
                    IsDefault = true,
                    TargetSoftware = targetSoftware,

                    // Output section, order 1.2
                    ConfigurationSection = "Output",
                    ConfigurationSectionOrder = 2,

                    // Sub Section : Configure what Event Types to log - Order 1.2.2
                    ConfigurationSubSection = "EVE Json log (Enabled Content)",
                    ConfigurationSubSectionOrder = 2,

                    DisplayName = "Enable PostgreSQL logs",
                    DisplayOptions = new Dictionary<string, string>(),
                    Type = ConfAttributeType.Boolean,
                    Order = 265,
                    Key = "Suricata_outputs_evelog_types_pgsql_enabled",
                    Value = "yes"
                },

                // Flow Event Type - Order 1.2.2.28
                new ConfAttribute
                {
                    IsDefault = true,
                    TargetSoftware = targetSoftware,

                    // Output section, order 1.2
                    ConfigurationSection = "Output",
                    ConfigurationSectionOrder = 2,

                    // Sub Section : Configure what Event Types to log - Order 1.2.2
                    ConfigurationSubSection = "EVE Json log (Enabled Content)",
                    ConfigurationSubSectionOrder = 2,

                    DisplayName = "Enable bi-directional flows logs",
                    DisplayOptions = new Dictionary<string, string>(),
                    Type = ConfAttributeType.Boolean,
                    Order = 270,
                    Key = "Suricata_outputs_evelog_types_flow_enabled",
                    Value = "yes"
                },

                // Netflow Event Type - Order 1.2.2.29
                new ConfAttribute
                {
                    IsDefault = true,
                    TargetSoftware = targetSoftware,

                    // Output section, order 1.2
                    ConfigurationSection = "Output",
                    ConfigurationSectionOrder = 2,

                    // Sub Section : Configure what Event Types to log - Order 1.2.2
                    ConfigurationSubSection = "EVE Json log (Enabled Content)",
                    ConfigurationSubSectionOrder = 2,

                    DisplayName = "Enable uni-directional flows (netflow) logs",
                    DisplayOptions = new Dictionary<string, string>(),
                    Type = ConfAttributeType.Boolean,
                    Order = 280,
                    Key = "Suricata_outputs_evelog_types_netflow_enabled",
                    Value = "no"
                },

                // Log Management (order 1.3)
                // Sub Section : Log Retention - Order 1.3.1
                // Setting : Log Retention Period (Days) - Order 1.3.1.1
                new ConfAttribute
                {
                    IsDefault = true,
                    TargetSoftware = targetSoftware,

                    // Log Management section, order 1.3
                    ConfigurationSection = "Log Management",
                    ConfigurationSectionOrder = 3,

                    // Sub Section : Log Retention - Order 1.3.1
                    ConfigurationSubSection = "Log Retention",
                    ConfigurationSubSectionOrder = 1,

                    DisplayName = "Log Retention Period (Days)",
                    DisplayOptions = new Dictionary<string, string>()
                    {
                        { "minValue", "0" },
                        { "maxValue", int.MaxValue.ToString() },
                    },
                    Type = ConfAttributeType.Integer,
                    Order = 1,
                    Key = "Suricata_logs_deletion_keep_days",
                    Value = "90"
                },
                new ConfAttribute
                {
                    IsDefault = true,
                    TargetSoftware = targetSoftware,

                    // Log Management section, order 1.3
                    ConfigurationSection = "Log Management",
                    ConfigurationSectionOrder = 3,

                    // Sub Section : Log Retention - Order 1.3.1
                    ConfigurationSubSection = "Log Retention",
                    ConfigurationSubSectionOrder = 1,

                    // Setting : Disk Usage Cleanup Threshold (%) - Order 1.3.1.2
                    DisplayName = "Disk Usage Cleanup Threshold (%)",
                    DisplayOptions = new Dictionary<string, string>()
                    {
                        { "minValue", "1" },
                        { "maxValue", "99" },
                    },
                    Type = ConfAttributeType.Integer,
                    Order = 2,
                    Key = "Suricata_logs_deletion_disk_utilization_threshold",
                    Value = "50"
                },
            };

            // Hands the profile and its attributes over once every template has been read; the
            // same duplicate-key and ordering rules as for the IDS profile apply.
            await AddConfigurationProfileAsync(dbcontext, confProfile, confAttributes, logger);
        }
        catch (Exception ex)
        {
            // Logged with the same structured fields as the other profile methods before being
            // rethrown to InitializeAsync.
            logger.LogError(ex,
                "Error while Adding {TargetSoftware} \"{Name}\" Profile v{Version}, Message: {Msg}",
                confProfile.TargetSoftware, confProfile.Name, confProfile.Version, ex.Message
            );
            throw;
        }
    }

    /// <summary>
    /// Builds the "Send events to ElasticSearch" profile at version 3.0.0: two template attributes
    /// read from disk plus four log-shipping attributes for hosts, TLS, authentication settings and
    /// index template setup. The hosts list starts as the text "[]", an empty list, and TLS and
    /// template setup start as "yes".
    /// </summary>
    public static async Task AddFilebeatElasticSearchProfile_v3_0_0_Async(
        BrameRixContext dbcontext,
        AppConfig appConfig,
        ILogger logger
    )
    {

        // Shares TargetSoftware and Version with the Logstash profile and differs only in Name,
        // which is enough to keep the two as separate stored profiles.
        var confProfile = new ConfigurationProfile
        {
            Name = "Send events to ElasticSearch",
            Version = "3.0.0",
            TargetSoftware = "Filebeat",
            Description = "This Profile configures Filebeat to send events produced by IDS to ElasticSearch Cluster."
        };

        try
        {
            var targetSoftware = confProfile.TargetSoftware;

            // Keys such as logshipper_outputHosts and logshipper_tls_enabled also appear in the
            // Logstash profile. Each is stored once per profile, so both can exist side by side,
            // and the duplicate-key check applies only within this array.
            var confAttributes = new ConfAttribute[]
            {

                // Filebeat Configuration Files Templates (Advanced section)
                new ConfAttribute
                {
                    // The authentication attribute below stores whatever a default-constructed
                    // AuthenticationSettings returns from ToString at seeding time. Later changes
                    // to that class's defaults do not reach rows already stored, since values of
                    // existing attributes are never rewritten.
                    IsDefault = true,
                    TargetSoftware = targetSoftware,
                    ConfigurationSection = "Advanced",
                    ConfigurationSectionOrder = 99,
                    ConfigurationSubSection = "Filebeat Configuration Files Templates",
                    ConfigurationSubSectionOrder = 100,
                    DisplayName = "filebeat.yml template",
                    DisplayOptions = new Dictionary<string, string>()
                    {
                        { "componentName", "textarea" },
                        { "description", "Main Filebeat configuration file template for collecting and shipping log files." },
                    },
                    Type = ConfAttributeType.String,
                    Order = 0,
                    Key = "Filebeat_filebeat_yml_template",
                    Value = GetTemplateFileContent("files/Filebeat/configuration_profiles_templates/filebeat_elasticsearch_profile/3.0.0/filebeat.yml.j2", appConfig),
                    IsTemplate = true
                },

                // Filebeat Service File Template - Advanced section, order 99
                new ConfAttribute
                {
                    IsDefault = true,
                    TargetSoftware = targetSoftware,
                    ConfigurationSection = "Advanced",
                    ConfigurationSectionOrder = 99,
                    ConfigurationSubSection = "Filebeat Service Files Templates",
                    ConfigurationSubSectionOrder = 110,
                    DisplayName = "filebeat service file",
                    DisplayOptions = new Dictionary<string, string>()
                    {
                        { "componentName", "textarea" },
                        { "description", "Systemd service file template for managing Filebeat daemon startup and configuration." },
                    },
                    Type = ConfAttributeType.String,
                    Order = 1,
                    Key = "Filebeat_filebeat_service_file_template",
                    Value = GetTemplateFileContent("files/Filebeat/configuration_profiles_templates/filebeat_elasticsearch_profile/3.0.0/filebeat.service.j2", appConfig),
                    IsTemplate = true
                },

                // Filebeat Output Configuration Section _________________________________

                // ElasticSearch Output section, order 50
                new ConfAttribute
                {
                    IsDefault = true,
                    TargetSoftware = targetSoftware,
                    ConfigurationSection = "Log Shipping",
                    ConfigurationSectionOrder = 50,
                    ConfigurationSubSection = "ElasticSearch Output",
                    ConfigurationSubSectionOrder = 0,
                    DisplayName = "ElasticSearch Hosts",
                    DisplayOptions = new Dictionary<string, string>()
                    {
                        { "componentName", "HostsList" },
                        { "helpText", "Enter a list of ElasticSearch hosts using the Fully Qualified Domain Name (FQDN) or the IP address, one per line (eg: es1.example.local:9200)." },
                    },
                    Type = ConfAttributeType.String,
                    Order = 0,
                    Key = "logshipper_outputHosts",
                    Value = "[]",
                },

                // ElasticSearch Output TLS Enabled
                new ConfAttribute
                {
                    IsDefault = true,
                    TargetSoftware = targetSoftware,
                    ConfigurationSection = "Log Shipping",
                    ConfigurationSectionOrder = 50,
                    ConfigurationSubSection = "ElasticSearch Output",
                    ConfigurationSubSectionOrder = 0,
                    DisplayName = "Use HTTPS/TLS",
                    DisplayOptions = new Dictionary<string, string>(),
                    Type = ConfAttributeType.Boolean,
                    Order = 1,
                    Key = "logshipper_tls_enabled",
                    Value = "yes",
                },

                // ElasticSearch Output Authentication Settings
                new ConfAttribute
                {
                    IsDefault = true,
                    TargetSoftware = targetSoftware,
                    ConfigurationSection = "Log Shipping",
                    ConfigurationSectionOrder = 50,
                    ConfigurationSubSection = "ElasticSearch Output",
                    ConfigurationSubSectionOrder = 0,
                    DisplayName = "ElasticSearch Authentication Settings",
                    DisplayOptions = new Dictionary<string, string>()
                    {
                        { "componentName", "ElasticSearchAuthSettings" }
                    },
                    Type = ConfAttributeType.String,
                    Order = 2,
                    Key = "logshipper_authentication_settings",
                    Value = new AuthenticationSettings()
                      .ToString(),
                },

                // Index Template Setup Toggle
                new ConfAttribute
                {
                    IsDefault = true,
                    TargetSoftware = targetSoftware,
                    ConfigurationSection = "Log Shipping",
                    ConfigurationSectionOrder = 50,
                    ConfigurationSubSection = "ElasticSearch Output",
                    ConfigurationSubSectionOrder = 0,
                    DisplayName = "Enable Index Template Setup",
                    DisplayOptions = new Dictionary<string, string>()
                    {
                        { "helpText", "Enable or disable automatic setup of index templates in ElasticSearch for proper indexing of IDS logs." }
                    },
                    Type = ConfAttributeType.Boolean,
                    Order = 3,
                    Key = "logshipper_enable_template_setup",
                    Value = "yes",
                },
            };

            // Passed on after both template files have been read; a missing template file stops
            // this profile and the rest of initialization.
            await AddConfigurationProfileAsync(dbcontext, confProfile, confAttributes, logger);
        }
        catch (Exception ex)
        {
            // Logged with the profile's identity and rethrown unchanged.
            logger.LogError(ex,
                "Error while Adding {TargetSoftware} \"{Name}\" Profile v{Version}, Message: {Msg}",
                confProfile.TargetSoftware, confProfile.Name, confProfile.Version, ex.Message
            );
            throw;
        }
    }

    /// <summary>
    /// Builds the "Send events to Logstash" profile at version 3.0.0: the same two template
    /// attributes, read from the Logstash template folder, a hosts list starting as "[]" and a TLS
    /// switch starting as "yes". Unlike the ElasticSearch profile it has no authentication or
    /// index-template attributes.
    /// </summary>
    public static async Task AddFilebeatLogstashProfile_v3_0_0_Async(
        BrameRixContext dbcontext,
        AppConfig appConfig,
        ILogger logger
    )
    {

        var confProfile = new ConfigurationProfile
        {
            Name = "Send events to Logstash",
            Version = "3.0.0",
            TargetSoftware = "Filebeat",
            Description = "This Profile configures Filebeat to send events produced by IDS to Logstash."
        };

        try
        {
            var targetSoftware = confProfile.TargetSoftware;

            var confAttributes = new ConfAttribute[]
            {
                // Filebeat Configuration Files Templates (Advanced section)
                new ConfAttribute
                {
                    // Sub-section orders 100 and 110 for the two templates match those in the
                    // ElasticSearch profile, so both log-shipping profiles store the same ordering
                    // for their template attributes.
                    IsDefault = true,
                    TargetSoftware = targetSoftware,
                    ConfigurationSection = "Advanced",
                    ConfigurationSectionOrder = 99,
                    ConfigurationSubSection = "Filebeat Configuration Files Templates",
                    ConfigurationSubSectionOrder = 100,
                    DisplayName = "filebeat.yml template",
                    DisplayOptions = new Dictionary<string, string>()
                    {
                        { "componentName", "textarea" },
                        { "description", "Main Filebeat configuration file template for collecting and shipping log files." },
                    },
                    Type = ConfAttributeType.String,
                    Order = 0,
                    Key = "Filebeat_filebeat_yml_template",
                    Value = GetTemplateFileContent("files/Filebeat/configuration_profiles_templates/filebeat_logstash_profile/3.0.0/filebeat.yml.j2", appConfig),
                    IsTemplate = true
                },

                // Filebeat Service File Template - Advanced section, order 99
                new ConfAttribute
                {
                    IsDefault = true,
                    TargetSoftware = targetSoftware,
                    ConfigurationSection = "Advanced",
                    ConfigurationSectionOrder = 99,
                    ConfigurationSubSection = "Filebeat Service Files Templates",
                    ConfigurationSubSectionOrder = 110,
                    DisplayName = "filebeat service file",
                    DisplayOptions = new Dictionary<string, string>()
                    {
                        { "componentName", "textarea" },
                        { "description", "Systemd service file template for managing Filebeat daemon startup and configuration." },
                    },
                    Type = ConfAttributeType.String,
                    Order = 1,
                    Key = "Filebeat_filebeat_service_file_template",
                    Value = GetTemplateFileContent("files/Filebeat/configuration_profiles_templates/filebeat_logstash_profile/3.0.0/filebeat.service.j2", appConfig),
                    IsTemplate = true
                },
                // Filebeat Output Configuration Section _________________________________

                // Logstash Output section, order 50
                new ConfAttribute
                {
                    IsDefault = true,
                    TargetSoftware = targetSoftware,
                    ConfigurationSection = "Log Shipping",
                    ConfigurationSectionOrder = 50,
                    ConfigurationSubSection = "Logstash Output",
                    ConfigurationSubSectionOrder = 0,
                    DisplayName = "Logstash Hosts",
                    DisplayOptions = new Dictionary<string, string>()
                    {
                        { "componentName", "HostsList" },
                        { "helpText", "Enter a list of Logstash hosts using the Fully Qualified Domain Name (FQDN) or the IP address, one per line (eg: ls1.example.local:5044)." },
                    },
                    Type = ConfAttributeType.String,
                    Order = 0,
                    Key = "logshipper_outputHosts",
                    Value = "[]",
                },

                // Logstash Output TLS Enabled
                new ConfAttribute
                {
                    IsDefault = true,
                    TargetSoftware = targetSoftware,
                    ConfigurationSection = "Log Shipping",
                    ConfigurationSectionOrder = 50,
                    ConfigurationSubSection = "Logstash Output",
                    ConfigurationSubSectionOrder = 0,
                    DisplayName = "Enable TLS",
                    DisplayOptions = new Dictionary<string, string>(),
                    Type = ConfAttributeType.Boolean,
                    Order = 1,
                    Key = "logshipper_tls_enabled",
                    Value = "yes",
                },
            };

            // Hands over four attributes whose keys are unique within this array.
            await AddConfigurationProfileAsync(dbcontext, confProfile, confAttributes, logger);
        }
        catch (Exception ex)
        {
            // Logged with the profile's identity and rethrown unchanged.
            logger.LogError(ex,
                "Error while Adding {TargetSoftware} \"{Name}\" Profile v{Version}, Message: {Msg}",
                confProfile.TargetSoftware, confProfile.Name, confProfile.Version, ex.Message
            );
            throw;
        }
    }

    /// <summary>
    /// Makes sure a profile row exists and that every attribute in confAttributes exists for it,
    /// then aligns order numbers and display options of stored attributes with the given ones. It
    /// never deletes attributes and never rewrites Value, DisplayName, Type or section names of
    /// stored rows, so user edits survive; stored attributes whose keys are no longer in the array
    /// stay untouched. The profile is saved on its own first so it has a key before attributes are
    /// linked to it; attributes and order updates are saved together at the end.
    /// </summary>
    private static async Task AddConfigurationProfileAsync(
        BrameRixContext dbcontext,
        ConfigurationProfile profile,
        ConfAttribute[] confAttributes,
        ILogger logger
    )
    {
        try
        {
            logger.LogDebug("Retrieving Configuration Profile with name: {Name}, version: {Version} & Target Software: {TargetSoftware} from database.", profile.Name, profile.Version, profile.TargetSoftware);
            // Looks the profile up by its three identifying fields. FirstOrDefaultAsync returns
            // null when nothing matches and the first row when several do.
            var dbProfile = await dbcontext.ConfigurationProfiles
                .Where(cf => cf.Name == profile.Name && cf.Version == profile.Version && cf.TargetSoftware == profile.TargetSoftware)
                .FirstOrDefaultAsync();
            if (dbProfile is null)
            {
                logger.LogDebug("No Configuration profile found, Adding Configuration Profile: {Name} ({Version}) for {TargetSoftware} to database.",
                    profile.Name, profile.Version, profile.TargetSoftware
                );
                try
                {
                    // The new profile is saved immediately so the database assigns its key before
                    // any attribute is linked to it.
                    await dbcontext.ConfigurationProfiles.AddAsync(profile);
                    await dbcontext.SaveChangesAsync();
                }
                catch (Exception ex)
                {
                    // The new exception's message embeds the original message, the inner message
                    // and the full original text; the original is not attached as InnerException.
                    throw new InvalidOperationException($"Error while adding Configuration Profile {profile.Name} ({profile.Version}) to database: {ex.Message}, " +
                        $"inner exception: {ex.InnerException?.Message}, exception: {ex}"
                    );
                }
            }
            else
            {
                logger.LogDebug("Configuration Profile with name: {Name} ({Version}) for {TargetSoftware} found in database with Id: {Id}.",
                    dbProfile.Name, dbProfile.Version, dbProfile.TargetSoftware, dbProfile.Id
                );
            }

            // Get updated config profile
            dbProfile = await dbcontext.ConfigurationProfiles
               .Where(cf => cf.Name == profile.Name && cf.Version == profile.Version && cf.TargetSoftware == profile.TargetSoftware)
               .FirstOrDefaultAsync();
            // Queried again so that dbProfile refers to the tracked database entity in both
            // branches; after a fresh insert, EF Core returns the same instance that was just
            // added. If the row still cannot be found, the method stops here.
            if (dbProfile is null)
            {
                throw new InvalidOperationException($"Configuration Profile with name: {profile.Name}, version: {profile.Version} & " +
                    $"Target Software: {profile.TargetSoftware} not found in database."
                );
            }

            logger.LogDebug("Found profile with Id: {Id}, name: {Name}, version: {Version} & target software: {TargetSoftware}.",
                dbProfile.Id, dbProfile.Name, dbProfile.Version, dbProfile.TargetSoftware
            );
            // Failures from here on are wrapped with the profile's name and version. The profile
            // row saved above stays in the database even when this part throws.
            try
            {
                // Before processing, check for duplicate keys.
                var duplicateKeys = confAttributes
                    .GroupBy(ca => ca.Key)
                    .Where(g => g.Count() > 1)
                    .Select(g => g.Key)
                    .ToList();

                // Example: two attributes with Key "A" and three with Key "B" give a message
                // ending in "A, B", in order of first appearance, and nothing from the array is
                // stored. The check is needed because the in-memory lookup below does not see
                // attributes added earlier in the same loop, so duplicates would both be inserted.
                if (duplicateKeys.Any())
                {
                    throw new InvalidOperationException("Duplicate keys found in Configuration Attributes: " + string.Join(", ", duplicateKeys));
                }

                // Get profile attributes
                logger.LogDebug("Retrieving configuration attributes linked with profile with name: {Name} and id: {Id} from database.",
                    dbProfile.Name, dbProfile.Id
                );
                // Loads every attribute of this profile once; the lookup inside the loop runs in
                // memory against this list, and attributes added during the loop are not appended
                // to it.
                var dbAttrs = await dbcontext.ConfAttributes.
                    Where(ca => ca.ConfigurationProfile.Id == dbProfile.Id)
                    .ToListAsync();
                logger.LogDebug("Found {Count} configuration attributes linked with profile with name: {Name} and id: {Id} in database.",
                    dbAttrs.Count, dbProfile.Name, dbProfile.Id
                );

                logger.LogDebug("Iterating over configuration attributes and adding missing ones to database.");
                foreach (var attr in confAttributes)
                {
                    // An attribute counts as present only when a stored row of this profile has
                    // the same Key and TargetSoftware and has IsDefault set. A stored row with the
                    // same key but IsDefault false does not count, so a default row is inserted
                    // beside it.
                    var dbAttr = dbAttrs.FirstOrDefault(a => a.IsDefault && a.TargetSoftware == attr.TargetSoftware && a.Key == attr.Key);
                    if (dbAttr is null)
                    {
                        // Links the new attribute to the tracked profile entity so EF Core writes
                        // its foreign key on save; the array element itself becomes the inserted
                        // row.
                        attr.ConfigurationProfile = dbProfile;
                        // Only the first 20 characters of the value are logged, with "..."
                        // appended when the value is longer. Example: a 25-character value logs
                        // its first 20 characters plus "...", while a 3-character value such as
                        // "yes" is logged whole. Template values are whole files, so this keeps
                        // debug lines short.
                        logger.LogDebug("Adding configuration attribute with key: {Key} value: {Value} to database.",
                            attr.Key,
                            attr.Value.Substring(0, Math.Min(attr.Value.Length, 20)) + (attr.Value.Length > 20 ? "..." : "")
                        );
                        await dbcontext.ConfAttributes.AddAsync(attr);
                    }
                    else
                    {
                        logger.LogDebug("Configuration attribute with key: {Key} value: {Value} found in database.",
                            attr.Key,
                            attr.Value.Substring(0, Math.Min(attr.Value.Length, 20)) + (attr.Value.Length > 20 ? "..." : "")
                        );
                    }

                    // Updating ConfigurationSectionOrder, ConfigurationSubSectionOrder & Order values
                    logger.LogDebug("Retrieving all configuration attributes linked with profile with name: {Name} and id: {Id} from database.",
                        dbProfile.Name, dbProfile.Id
                    );
                    // This query goes to the database, so an attribute added just above and not
                    // yet saved is not returned; for a newly seeded key the loop below runs only
                    // over older rows with that key, if any. It covers every row of this profile
                    // with the same key and target software, including rows with IsDefault false.
                    var dbAttrs2 = await dbcontext.ConfAttributes.
                        Where(ca => ca.ConfigurationProfile.Id == dbProfile.Id && ca.Key == attr.Key && ca.TargetSoftware == attr.TargetSoftware)
                        .ToListAsync();
                    logger.LogDebug("Found {Count} configuration attributes linked with profile with name: {Name} and id: {Id} in database.",
                    dbAttrs2.Count, dbProfile.Name, dbProfile.Id
                );
                    logger.LogDebug("Iterating over all configuration attributes with key: {Key} and updating Order values.", attr.Key);
                    // For each matching row, section order, sub-section order, order and display
                    // options are set to the seeded values where they differ. Each changed
                    // property is also flagged as modified explicitly so that the final save
                    // writes it.
                    foreach (var dbAttr2 in dbAttrs2)
                    {
                        // Update ConfigurationSectionOrder
                        if (dbAttr2.ConfigurationSectionOrder != attr.ConfigurationSectionOrder)
                        {
                            // Renumbering attributes in the profile methods therefore reaches
                            // existing databases on the next run. Example: a stored
                            // ConfigurationSectionOrder of 1 and a seeded value of 2 leave 2
                            // stored after the save.
                            dbAttr2.ConfigurationSectionOrder = attr.ConfigurationSectionOrder;
                            dbcontext.Entry(dbAttr2).Property(a => a.ConfigurationSectionOrder).IsModified = true;
                            logger.LogDebug("Updated {Key} attribute ConfigurationSectionOrder to '{NewValue}'", attr.Key, dbAttr2.ConfigurationSectionOrder);
                        }

                        // Update ConfigurationSubSectionOrder
                        if (dbAttr2.ConfigurationSubSectionOrder != attr.ConfigurationSubSectionOrder)
                        {
                            // Same rule as above for the sub-section order: the seeded number
                            // always wins over the stored one.
                            dbAttr2.ConfigurationSubSectionOrder = attr.ConfigurationSubSectionOrder;
                            dbcontext.Entry(dbAttr2).Property(a => a.ConfigurationSubSectionOrder).IsModified = true;
                            logger.LogDebug("Updated {Key} attribute ConfigurationSubSectionOrder to '{NewValue}'", attr.Key, dbAttr2.ConfigurationSubSectionOrder);
                        }

                        // Update Order
                        if (dbAttr2.Order != attr.Order)
                        {
                            // Same rule for the attribute's own Order within its sub-section.
                            dbAttr2.Order = attr.Order;
                            dbcontext.Entry(dbAttr2).Property(a => a.Order).IsModified = true;
                            logger.LogDebug("Updated {Key} attribute Order to '{NewValue}'", attr.Key, dbAttr2.Order);
                        }

                        // Update DisplayOptions 
                        var areDisplayOptionsEqual =
                            dbAttr2.DisplayOptions is not null && attr.DisplayOptions is not null &&
                            dbAttr2.DisplayOptions.Count == attr.DisplayOptions.Count &&
                            dbAttr2.DisplayOptions.OrderBy(kvp => kvp.Key).SequenceEqual(attr.DisplayOptions.OrderBy(kvp => kvp.Key));
                        // The options count as equal only when both are non-null, have the same
                        // number of entries and hold the same key-value pairs once sorted by key,
                        // so insertion order does not matter. Example: stored {b:2, a:1} equals
                        // seeded {a:1, b:2}; stored {a:1} and seeded {a:1, b:2} differ. A null on
                        // either side always counts as different, and two empty dictionaries count
                        // as equal.
                        if (!areDisplayOptionsEqual)
                        {
                            // The stored dictionary is replaced as a whole by the seeded one, so
                            // option entries present only on the stored row are dropped.
                            dbAttr2.DisplayOptions = attr.DisplayOptions;
                            dbcontext.Entry(dbAttr2).Property(a => a.DisplayOptions).IsModified = true;
                            logger.LogDebug("Updated {Key} attribute DisplayOptions to '{NewValue}'", attr.Key, dbAttr2.DisplayOptions);
                        }
                    }
                }
                logger.LogDebug("Saving changes to database.");
                // Commits inserted attributes and all order and option changes for this profile in
                // one save; if it fails, none of them are stored.
                await dbcontext.SaveChangesAsync();
            }
            catch (Exception ex)
            {
                // Wrapped the same way as the insert failure above, with the original's full text
                // in the message and no InnerException.
                throw new InvalidOperationException($"Error while adding Configuration Profile {profile.Name} ({profile.Version}) Attributes to database: {ex.Message}, " +
                    $"inner exception: {ex.InnerException?.Message}, exception: {ex}"
                );
            }
        }
        catch (Exception ex1)
        {
            // Logs with the exception's own message used as the message template, then rethrows to
            // the profile method, which logs it once more with the profile's identity.
            logger.LogError(ex1, ex1.Message);
            throw;
        }
    }

    /// <summary>
    /// Inserts seeded rule and indicator feeds that are missing by CodeName and backfills a few
    /// fields on stored feeds. It never overwrites a stored feed's URL, status, order, update
    /// frequency or other settings. Every seeded feed starts with FeedStatus.Disabled. A single
    /// synchronous SaveChanges at the end commits everything at once.
    /// </summary>
    public static void AddDefaultFeeds(
        BrameRixContext dbcontext,
        AppConfig appConfig,
        IDateTimeProvider dateTimeProvider,
        ILogger logger
    )
    {
        try
        {
            // Rule feeds use Text format and daily updates, with Order values from 10 to 100; the
            // two indicator feeds use Custom format, hourly updates, an IndicatorsScore of 8,
            // expiry after 42 days and Orders 1000 and 1020, which places them after every rule
            // feed. Each CodeName must be unique in this array, because the lookup below queries
            // the database, which does not yet hold feeds added earlier in the same loop.
            var feeds = new Feed[]
            {
                new Feed
                {
                    // CreatedAt and UpdatedAt on every seeded feed come from
                    // dateTimeProvider.UtcNow, read separately for each property. The rule feeds
                    // set their new-rule and revision status fields as plain strings and
                    // ImportOldRuleRev to false; the indicator feeds leave those fields unset.
                    CodeName = "EtOpen",
                    Name = "Emerging Threats Open Ruleset - Suricata",
                    Description = "Proofpoint ET Open is a timely and accurate rule set for detecting and blocking advanced threats",
                    Vendor = "Proofpoint",
                    License = "MIT",
                    LicenseUrl = "",
                    Url = "https://rules.emergingthreats.net/open/suricata-7/emerging-all.rules.tar.gz",
                    Status = FeedStatus.Disabled,
                    Type = FeedType.Rules,
                    FormatSettings = new FeedFormatSettings { Format = FeedFormatSettings.FeedFormat.Text },
                    Software = IDSSoftware.Suricata,
                    UpdateFrequency = UpdateFrequency.EveryDay,
                    AuthData = new FeedAuthData { AuthType = FeedAuthType.None },
                    StatusForNewRule = "Enabled",
                    StatusForNewRuleRev = "KeepCurrentStatus",
                    StatusForCurrentRuleRev = "Expired",
                    ImportOldRuleRev = false,
                    Order = 10,
                    CreatedAt = dateTimeProvider.UtcNow,
                    UpdatedAt = dateTimeProvider.UtcNow,
                },
                new Feed
                {
                    CodeName = "EtPro",
                    Name = "Emerging Threats Pro Ruleset - Suricata",
                    Description = "Proofpoint ET Pro is a timely and accurate rule set for detecting and blocking advanced threats",
                    Vendor = "Proofpoint",
                    License = "Commercial",
                    LicenseUrl = "",
                    Url = "https://rules.emergingthreatspro.com/%secret-code%/suricata-6/etpro.rules.tar.gz",
                    Status = FeedStatus.Disabled,
                    Type = FeedType.Rules,
                    FormatSettings = new FeedFormatSettings { Format = FeedFormatSettings.FeedFormat.Text },
                    Software = IDSSoftware.Suricata,
                    UpdateFrequency = UpdateFrequency.EveryDay,
                    AuthData = new FeedAuthData { AuthType = FeedAuthType.SecretCode },
                    StatusForNewRule = "Enabled",
                    StatusForNewRuleRev = "KeepCurrentStatus",
                    StatusForCurrentRuleRev = "Expired",
                    ImportOldRuleRev = false,
                    Order = 70,
                    CreatedAt = dateTimeProvider.UtcNow,
                    UpdatedAt = dateTimeProvider.UtcNow,
                },
                new Feed
                {
                    CodeName = "oisfTrafficid",
                    Name = "OISF Suricata Traffic ID Ruleset",
                    Description = "OISF Suricata Traffic ID Ruleset",
                    Vendor = "OISF",
                    License = "MIT",
                    LicenseUrl = "",
                    Url = "https://openinfosecfoundation.org/rules/trafficid/trafficid.rules",
                    Status = FeedStatus.Disabled,
                    Type = FeedType.Rules,
                    FormatSettings = new FeedFormatSettings { Format = FeedFormatSettings.FeedFormat.Text },
                    Software = IDSSoftware.Suricata,
                    UpdateFrequency = UpdateFrequency.EveryDay,
                    AuthData = new FeedAuthData { AuthType = FeedAuthType.None },
                    StatusForNewRule = "Enabled",
                    StatusForNewRuleRev = "KeepCurrentStatus",
                    StatusForCurrentRuleRev = "Expired",
                    ImportOldRuleRev = false,
                    Order = 60,
                    CreatedAt = dateTimeProvider.UtcNow,
                    UpdatedAt = dateTimeProvider.UtcNow,
                },
                new Feed
                {
                    CodeName = "ptresearchAttackdetection",
                    Name = "Positive Technologies Attack Detection Team Ruleset",
                    Description = "The Attack Detection Team searches for new vulnerabilities and 0-days, reproduces it and creates PoC exploits to understand how these security flaws work and how related attacks can be detected on the network layer. Additionally, we are interested in malware and hackers’ TTPs, so we develop Suricata rules for detecting all sorts of such activities",
                    Vendor = "Positive Technologies",
                    License = "Custom",
                    LicenseUrl = "https://raw.githubusercontent.com/ptresearch/AttackDetection/master/LICENSE",
                    Url = "https://raw.githubusercontent.com/ptresearch/AttackDetection/master/pt.rules.tar.gz",
                    Status = FeedStatus.Disabled,
                    Type = FeedType.Rules,
                    FormatSettings = new FeedFormatSettings { Format = FeedFormatSettings.FeedFormat.Text },
                    Software = IDSSoftware.Suricata,
                    UpdateFrequency = UpdateFrequency.EveryDay,
                    AuthData = new FeedAuthData { AuthType = FeedAuthType.None },
                    StatusForNewRule = "Enabled",
                    StatusForNewRuleRev = "KeepCurrentStatus",
                    StatusForCurrentRuleRev = "Expired",
                    ImportOldRuleRev = false,
                    Order = 20,
                    CreatedAt = dateTimeProvider.UtcNow,
                    UpdatedAt = dateTimeProvider.UtcNow,
                },
                new Feed
                {
                    CodeName = "scwxEnhanced",
                    Name = "Secureworks suricata-enhanced Ruleset",
                    Description = "Broad Ruleset composed of malware rules and other security-related countermeasures, and curated by the Secureworks Counter Threat Unit research team.  This ruleset has been enhanced with comprehensive and fully standard-compliant BETTER metadata (https://better-schema.readthedocs.io/)",
                    Vendor = "Secureworks",
                    License = "Commercial",
                    LicenseUrl = "",
                    Url = "https://ws.secureworks.com/ti/ruleset/%secret-code%/Suricata_suricata-enhanced_latest.tgz",
                    Status = FeedStatus.Disabled,
                    Type = FeedType.Rules,
                    FormatSettings = new FeedFormatSettings { Format = FeedFormatSettings.FeedFormat.Text },
                    Software = IDSSoftware.Suricata,
                    UpdateFrequency = UpdateFrequency.EveryDay,
                    AuthData = new FeedAuthData { AuthType = FeedAuthType.SecretCode },
                    StatusForNewRule = "Enabled",
                    StatusForNewRuleRev = "KeepCurrentStatus",
                    StatusForCurrentRuleRev = "Expired",
                    ImportOldRuleRev = false,
                    Order = 80,
                    CreatedAt = dateTimeProvider.UtcNow,
                    UpdatedAt = dateTimeProvider.UtcNow,
                },
                new Feed
                {
                    CodeName = "scwxMalware",
                    Name = "Secureworks suricata-malware Ruleset",
                    Description = "High-fidelity, high-priority Ruleset composed mainly of malware-related countermeasures and curated by the Secureworks Counter Threat Unit research team.",
                    Vendor = "Secureworks",
                    License = "Commercial",
                    LicenseUrl = "",
                    Url = "https://ws.secureworks.com/ti/ruleset/%secret-code%/Suricata_suricata-malware_latest.tgz",
                    Status = FeedStatus.Disabled,
                    Type = FeedType.Rules,
                    FormatSettings = new FeedFormatSettings { Format = FeedFormatSettings.FeedFormat.Text },
                    Software = IDSSoftware.Suricata,
                    UpdateFrequency = UpdateFrequency.EveryDay,
                    AuthData = new FeedAuthData { AuthType = FeedAuthType.SecretCode },
                    StatusForNewRule = "Enabled",
                    StatusForNewRuleRev = "KeepCurrentStatus",
                    StatusForCurrentRuleRev = "Expired",
                    ImportOldRuleRev = false,
                    Order = 90,
                    CreatedAt = dateTimeProvider.UtcNow,
                    UpdatedAt = dateTimeProvider.UtcNow,
                },
                new Feed
                {
                    CodeName = "scwxSecurity",
                    Name = "Secureworks suricata-security Ruleset",
                    Description = "Broad Ruleset composed of malware rules and other security-related countermeasures, and curated by the Secureworks Counter Threat Unit research team.",
                    Vendor = "Secureworks",
                    License = "Commercial",
                    LicenseUrl = "",
                    Url = "https://ws.secureworks.com/ti/ruleset/%secret-code%/Suricata_suricata-security_latest.tgz",
                    Status = FeedStatus.Disabled,
                    Type = FeedType.Rules,
                    FormatSettings = new FeedFormatSettings { Format = FeedFormatSettings.FeedFormat.Text },
                    Software = IDSSoftware.Suricata,
                    UpdateFrequency = UpdateFrequency.EveryDay,
                    AuthData = new FeedAuthData { AuthType = FeedAuthType.SecretCode },
                    StatusForNewRule = "Enabled",
                    StatusForNewRuleRev = "KeepCurrentStatus",
                    StatusForCurrentRuleRev = "Expired",
                    ImportOldRuleRev = false,
                    Order = 100,
                    CreatedAt = dateTimeProvider.UtcNow,
                    UpdatedAt = dateTimeProvider.UtcNow,
                },
                new Feed
                {
                    CodeName = "sslbl_ssl_fp_blacklist",
                    Name = "Abuse.ch SSL Blacklist Suricata Ruleset",
                    Description = "The SSL Blacklist (SSLBL) is a project of abuse.ch with the goal of detecting malicious SSL connections, by identifying and blacklisting SSL certificates used by botnet C&C servers. you can use the SSLBL's Suricata SSL Certificate Ruleset to detect and/or block malicious SSL connections in your network based on the SSL certificate fingerprint.",
                    Vendor = "Abuse.ch",
                    License = "Non-Commercial",
                    LicenseUrl = "",
                    Url = "https://sslbl.abuse.ch/blacklist/sslblacklist_tls_cert.tar.gz",
                    Status = FeedStatus.Disabled,
                    Type = FeedType.Rules,
                    FormatSettings = new FeedFormatSettings { Format = FeedFormatSettings.FeedFormat.Text },
                    Software = IDSSoftware.Suricata,
                    UpdateFrequency = UpdateFrequency.EveryDay,
                    AuthData = new FeedAuthData { AuthType = FeedAuthType.None },
                    StatusForNewRule = "Enabled",
                    StatusForNewRuleRev = "KeepCurrentStatus",
                    StatusForCurrentRuleRev = "Expired",
                    ImportOldRuleRev = false,
                    Order = 30,
                    CreatedAt = dateTimeProvider.UtcNow,
                    UpdatedAt = dateTimeProvider.UtcNow,
                },
                new Feed
                {
                    CodeName = "sslbl_ja3_fingerprints",
                    Name = "Abuse.ch Suricata JA3 Fingerprint Ruleset",
                    Description = "you can use the SSLBL's Suricata JA3 FingerprintRuleset to detect and/or block malicious SSL connections in your network based on the JA3 fingerprint.",
                    Vendor = "Abuse.ch",
                    License = "Non-Commercial",
                    LicenseUrl = "",
                    Url = "https://sslbl.abuse.ch/blacklist/ja3_fingerprints.tar.gz",
                    Status = FeedStatus.Disabled,
                    Type = FeedType.Rules,
                    FormatSettings = new FeedFormatSettings { Format = FeedFormatSettings.FeedFormat.Text },
                    Software = IDSSoftware.Suricata,
                    UpdateFrequency = UpdateFrequency.EveryDay,
                    AuthData = new FeedAuthData { AuthType = FeedAuthType.None },
                    StatusForNewRule = "Enabled",
                    StatusForNewRuleRev = "KeepCurrentStatus",
                    StatusForCurrentRuleRev = "Expired",
                    ImportOldRuleRev = false,
                    Order = 40,
                    CreatedAt = dateTimeProvider.UtcNow,
                    UpdatedAt = dateTimeProvider.UtcNow,
                },
                new Feed
                {
                    CodeName = "threatHunting",
                    Name = "@rulesauthor Threat hunting Ruleset",
                    Description = "Heuristic ruleset for hunting. Focus on anomaly detection and showcasing latest engine features, not performance.",
                    Vendor = "@rulesauthor",
                    License = "GPLv3",
                    LicenseUrl = "",
                    Url = "https://hunting-rules.example/master/hunting.rules",
                    Status = FeedStatus.Disabled,
                    Type = FeedType.Rules,
                    FormatSettings = new FeedFormatSettings { Format = FeedFormatSettings.FeedFormat.Text },
                    Software = IDSSoftware.Suricata,
                    UpdateFrequency = UpdateFrequency.EveryDay,
                    AuthData = new FeedAuthData { AuthType = FeedAuthType.None },
                    StatusForNewRule = "Enabled",
                    StatusForNewRuleRev = "KeepCurrentStatus",
                    StatusForCurrentRuleRev = "Expired",
                    ImportOldRuleRev = false,
                    Order = 50,
                    CreatedAt = dateTimeProvider.UtcNow,
                    UpdatedAt = dateTimeProvider.UtcNow,
                },

                // IOCs Feeds

                new Feed
                {
                    CodeName = "abuse_ch_FeodoTrackerBotnetC2",
                    Name = "abuse.ch Feodo Tracker Botnet C2 IP",
                    Description = "abuse.ch Feodo Tracker offers a blocklist of IP addresses that are associated with Dridex, Heodo (aka Emotet) and TrickBot botnet C&Cs that can be used to detect and block botnet C2 traffic from infected machines towards the internet.",
                    Vendor = "abuse.ch",
                    License = "Free",
                    LicenseUrl = "",
                    Url = "https://feodotracker.abuse.ch/downloads/ipblocklist.csv",
                    Status = FeedStatus.Disabled,
                    Type = FeedType.IOC,
                    FormatSettings = new FeedFormatSettings { Format = FeedFormatSettings.FeedFormat.Custom },
                    IndicatorsScore = 8,
                    Software = IDSSoftware.All,
                    UpdateFrequency = UpdateFrequency.EveryHour,
                    AuthData = new FeedAuthData { AuthType = FeedAuthType.None },
                    ExpireIndicatorsAfter = 42, // In days
                    Order = 1000,
                    CreatedAt = dateTimeProvider.UtcNow,
                    UpdatedAt = dateTimeProvider.UtcNow,
                },
                new Feed
                {
                    CodeName = "abuse_ch_ThreatFox",
                    Name = "abuse.ch ThreatFox IOCs feed",
                    Description = "ThreatFox is a free platform from abuse.ch with the goal of sharing indicators of compromise (IOCs) associated with malware with the infosec community, AV vendors and threat intelligence providers.",
                    Vendor = "abuse.ch",
                    License = "Free",
                    LicenseUrl = "",
                    Url = "https://threatfox-api.abuse.ch/api/v1/",
                    Status = FeedStatus.Disabled,
                    Type = FeedType.IOC,
                    FormatSettings = new FeedFormatSettings { Format = FeedFormatSettings.FeedFormat.Custom },
                    IndicatorsScore = 8,
                    Software = IDSSoftware.All,
                    UpdateFrequency = UpdateFrequency.EveryHour,
                    AuthData = new FeedAuthData { AuthType = FeedAuthType.ApiKey, ApiKey = string.Empty },
                    ExpireIndicatorsAfter = 42, // In days
                    Order = 1020,
                    CreatedAt = dateTimeProvider.UtcNow,
                    UpdatedAt = dateTimeProvider.UtcNow,
                }
            };
            try
            {
                // Each feed is matched by CodeName alone through its own synchronous query.
                // Changing a CodeName here would therefore seed a new feed beside the stored one
                // rather than update it.
                foreach (var feed in feeds)
                {
                    var dbFeed = dbcontext.Feeds.Where(f => f.CodeName == feed.CodeName).FirstOrDefault();
                    // A missing feed is added as built above; a stored feed is never replaced,
                    // only patched by the checks that follow.
                    if (dbFeed is null)
                    {
                        logger.LogDebug("Adding feed: ({FeedName}) to Database.", feed.Name);
                        dbcontext.Feeds.Add(feed);
                    }
                    // When FormatSettings is null it mean that it was recently added to feeds, the field was added in v2.10.0,
                    // if the feed was already updated, setting the right value should be done automatically after feed update.
                    if (dbFeed is not null && dbFeed.FormatSettings is null)
                    {
                        // Copies the seeded FormatSettings object onto the stored feed and flags
                        // the property so the save writes it.
                        dbFeed.FormatSettings = feed.FormatSettings;
                        dbcontext.Entry(dbFeed).Property(x => x.FormatSettings).IsModified = true;
                    }
                    // A CreatedAt equal to dateTimeProvider.MinValue is treated as never set and
                    // replaced with the current time; UpdatedAt gets the same treatment just
                    // below. Comparing with the provider's MinValue keeps this check tied to the
                    // same provider that supplies the new value.
                    if (dbFeed is not null && dbFeed.CreatedAt == dateTimeProvider.MinValue)
                    {
                        dbFeed.CreatedAt = dateTimeProvider.UtcNow;
                        dbcontext.Entry(dbFeed).Property(x => x.CreatedAt).IsModified = true;
                    }
                    if (dbFeed is not null && dbFeed.UpdatedAt == dateTimeProvider.MinValue)
                    {
                        dbFeed.UpdatedAt = dateTimeProvider.UtcNow;
                        dbcontext.Entry(dbFeed).Property(x => x.UpdatedAt).IsModified = true;
                    }

                    // Update Feed Auth if it's not already set to API Key
                    if (dbFeed is not null && (dbFeed.CodeName == "abuse_ch_ThreatFox") && dbFeed.AuthData.AuthType != FeedAuthType.ApiKey)
                    {
                        // Only the feed with this CodeName is forced to API-key authentication,
                        // and its key is reset to an empty string. Example: a stored feed with
                        // AuthType None becomes ApiKey with an empty key; one already set to
                        // ApiKey is left alone and keeps its key.
                        logger.LogInformation("Updating ThreatFox Feed Auth to API Key.");
                        dbFeed.AuthData.AuthType = FeedAuthType.ApiKey;
                        dbFeed.AuthData.ApiKey = string.Empty;
                        // AuthData is flagged as modified as a whole, because the change is made
                        // inside that object rather than on a property of the feed itself.
                        dbcontext.Entry(dbFeed).Property(x => x.AuthData).IsModified = true;
                    }
                }

                logger.LogDebug("Saving changes to database.");
                // One synchronous save commits new feeds and every backfill together; a failure
                // stores none of them.
                dbcontext.SaveChanges();
            }
            catch (Exception ex)
            {
                // Wrapped in a plain Exception whose message embeds the original's full text. The
                // outer catch logs only that message, without the exception object, and rethrows
                // it to InitializeAsync.
                throw new Exception($"Error while adding Threat Intel Feeds to database: {ex.Message}, " +
                    $"inner exception: {ex.InnerException?.Message}, exception: {ex}"
                );
            }
        }
        catch (Exception ex1)
        {
            logger.LogError(ex1.Message);
            throw;
        }
    }

    /// <summary>
    /// Makes sure each default setting exists, matched by Group and Name, without changing stored
    /// values. First it gives a group to stored settings that have none, looked up by Name in the
    /// default list, and saves, so the Group and Name match that follows finds those older rows
    /// instead of adding duplicates. Values are strings: "true" or "false" for switches, "42" for
    /// the days value and "{}" for the update-check results.
    /// </summary>
    public static void AddDefaultSettings(
        BrameRixContext dbcontext,
        AppConfig appConfig,
        ILogger logger
    )
    {
        try
        {
            // UpdatedAt here comes from DateTime.UtcNow, not from the date-time provider the feed
            // step uses. Every Group and Name pair is unique in this list, which the lookups below
            // rely on.
            var defaultSettings = new Setting[]
            {
                // Indicators alerting
                new Setting { Group = "IndicatorsAlerting", Name = "IndicatorsAlertingIsEnabled", Value = "true", UpdatedAt = DateTime.UtcNow },
                new Setting { Group = "IndicatorsAlerting", Name = "AlertOnOutboundConnectionsToMaliciousIPs", Value = "true", UpdatedAt = DateTime.UtcNow },
                new Setting { Group = "IndicatorsAlerting", Name = "AlertOnInboundConnectionsFromMaliciousIPs", Value = "true", UpdatedAt = DateTime.UtcNow },
                new Setting { Group = "IndicatorsAlerting", Name = "AlertOnDNSQueriesToMaliciousFQDNs", Value = "true", UpdatedAt = DateTime.UtcNow },
                new Setting { Group = "IndicatorsAlerting", Name = "AlertOnHttpRequestsToMaliciousFQDNs", Value = "true", UpdatedAt = DateTime.UtcNow },
                new Setting { Group = "IndicatorsAlerting", Name = "AlertOnTlsConnectionsToMaliciousFQDNs", Value = "true", UpdatedAt = DateTime.UtcNow },
                new Setting { Group = "IndicatorsAlerting", Name = "AlertOnMaliciousFilesDownloads", Value = "true", UpdatedAt = DateTime.UtcNow },
                new Setting { Group = "IndicatorsAlerting", Name = "AlertOnMaliciousFilesUploads", Value = "true", UpdatedAt = DateTime.UtcNow },
                new Setting { Group = "IndicatorsAlerting", Name = "DeleteExpiredIndicators", Value = "true", UpdatedAt = DateTime.UtcNow },
                new Setting { Group = "IndicatorsAlerting", Name = "DeleteExpiredIndicatorsAfter", Value = "42", UpdatedAt = DateTime.UtcNow },

                // IDS Rules Transformer
                new Setting { Group = "IdsRulesTransformation", Name = "TransformRuleAction", Value = "true", UpdatedAt = DateTime.UtcNow },
                new Setting { Group = "IdsRulesTransformation", Name = "TransformPriorityKeyword", Value = "true", UpdatedAt = DateTime.UtcNow },
                new Setting { Group = "IdsRulesTransformation", Name = "TransformThresholdKeyword", Value = "true", UpdatedAt = DateTime.UtcNow },
                new Setting { Group = "IdsRulesTransformation", Name = "TransformTargetKeyword", Value = "true", UpdatedAt = DateTime.UtcNow },
                new Setting { Group = "IdsRulesTransformation", Name = "UseHeuristicsToSetTargetKeyword", Value = "true", UpdatedAt = DateTime.UtcNow },
                new Setting { Group = "IdsRulesTransformation", Name = "InjectUserAddedAttributesToRulesMetadataKeyword", Value = "true", UpdatedAt = DateTime.UtcNow },
                new Setting { Group = "IdsRulesTransformation", Name = "InjectRuleIdToRulesMetadataKeyword", Value = "true", UpdatedAt = DateTime.UtcNow },
                new Setting { Group = "IdsRulesTransformation", Name = "InjectRuleUrlToRulesMetadataKeyword", Value = "true", UpdatedAt = DateTime.UtcNow },
                new Setting { Group = "IdsRulesTransformation", Name = "InjectCategoryToRulesMetadataKeyword", Value = "true", UpdatedAt = DateTime.UtcNow },
                new Setting { Group = "IdsRulesTransformation", Name = "InjectExtractedReferencesToRulesMetadataKeyword", Value = "true", UpdatedAt = DateTime.UtcNow },
                new Setting { Group = "IdsRulesTransformation", Name = "TransformExternalNetToAny", Value = "false", UpdatedAt = DateTime.UtcNow },

                // generic settings
                new Setting { Group = "generic", Name = "AppUpdatesCheckResults", Value = "{}", UpdatedAt = DateTime.UtcNow },
            };

            // For all settings where the group is not set, update it by fetching one from the default list
            var settingsNeedingMigration = dbcontext.Settings
              .Where(s => string.IsNullOrEmpty(s.Group))
              .ToList();
            // Example: a stored setting named DeleteExpiredIndicatorsAfter with an empty group is
            // given "IndicatorsAlerting". A stored setting whose name is not in the list gets a
            // null group, so it still matches the query above and is picked up again on every run.
            if (settingsNeedingMigration.Count > 0)
            {
                foreach (var setting in settingsNeedingMigration)
                {
                    setting.Group = defaultSettings
                      .Where(s => s.Name == setting.Name)
                      .Select(s => s.Group)
                      .FirstOrDefault()!;
                    // Setting the state to Modified writes every column of the setting, not only
                    // Group.
                    dbcontext.Entry(setting).State = EntityState.Modified;
                }
                // Saved before the loop below because that loop queries the database, where an
                // unsaved group change would not be visible to its Group and Name match. Errors in
                // this migration go straight to the outer catch without being wrapped.
                dbcontext.SaveChanges();
            }

            try
            {
                foreach (var setting in defaultSettings)
                {
                    // A database query per default. Matching needs both Group and Name, so a
                    // setting with the same name in another group does not count as present.
                    var dbSetting = dbcontext.Settings
                      .Where(s => s.Group == setting.Group && s.Name == setting.Name)
                      .FirstOrDefault();
                    if (dbSetting is null)
                    {
                        logger.LogDebug("Adding BrameRix default settings: {SettingName} to Database.", setting.Name);
                        // Settings that already exist are left as they are, even when their stored
                        // value differs from the default.
                        dbcontext.Settings.Add(setting);
                    }
                }

                logger.LogDebug("Saving changes to database.");
                dbcontext.SaveChanges();
            }
            catch (Exception ex)
            {
                // Wrapped with the original's full text in the message and rethrown through the
                // outer catch.
                throw new Exception($"Error while adding default settings to database: {ex.Message}, " +
                    $"inner exception: {ex.InnerException?.Message}, exception: {ex}"
                );
            }
        }
        catch (Exception ex1)
        {
            // Logs the exception with its own message as the template and rethrows to
            // InitializeAsync.
            logger.LogError(ex1, ex1.Message);
            throw;
        }
    }

    /// <summary>
    /// Makes the stored permissions match PermissionsList.GetAllPermissionsInfo() by Name: inserts
    /// missing ones, updates Description and Group where they differ, and removes stored
    /// permissions whose names are no longer listed. Example: stored A, B, C and listed A, B, D add
    /// D, remove C, and touch A or B only if their description or group changed. Names must be
    /// unique in the list, since each lookup queries the database and does not see permissions
    /// added earlier in the loop.
    /// </summary>
    public static void SeedPermissions(
        BrameRixContext dbcontext,
        ILogger logger
    )
    {
        try
        {
            logger.LogDebug("Starting seeding RBAC permissions");
            var permissions = PermissionsList.GetAllPermissionsInfo()
              .Select(p => new BrameRix.Models.RBAC.Permission
              {
                  Name = p.Name,
                  Group = p.Group,
                  Description = p.Description
              })
              .ToList();

            // Update existing permissions or add new ones
            foreach (var permission in permissions)
            {
                // FirstOrDefault leaves each stored permission it finds tracked by the context.
                // SeedRoles later relies on these tracked entities when it reads permission names
                // through role links.
                var existingPermission = dbcontext.Permissions.FirstOrDefault(p => p.Name == permission.Name);
                if (existingPermission is null)
                {
                    // Add new permission
                    logger.LogDebug($"Adding permission: {permission.Name}, Group: {permission.Group}");
                    dbcontext.Permissions.Add(permission);
                }
                else if (existingPermission.Description != permission.Description || existingPermission.Group != permission.Group)
                {
                    // Update existing permission
                    existingPermission.Description = permission.Description;
                    existingPermission.Group = permission.Group;
                    // Setting the state to Modified writes all of the permission's columns, not
                    // only the two that changed.
                    dbcontext.Entry(existingPermission).State = EntityState.Modified;
                    logger.LogDebug($"Updating permission: {permission.Name}, Group: {permission.Group}");
                }
                else
                {
                    logger.LogDebug($"Permission already exists: {permission.Name}, Group: {permission.Group})");
                }
            }

            // Remove permissions that are no longer needed
            var permissionsToRemove = dbcontext.Permissions
                .Include(p => p.RolePermissions)
                .Where(p => !permissions.Select(p => p.Name).Contains(p.Name))
                .ToList();
            // The query above loads role links with each permission, so the context tracks them
            // when the permissions are removed; what then happens to those links follows the
            // model's configured delete behavior. Only stored rows are examined, so permissions
            // added in the loop above are never candidates for removal.
            if (permissionsToRemove.Any())
            {
                logger.LogDebug("Removing {Count} permissions from database: {Permissions}",
                    permissionsToRemove.Count,
                    string.Join(", ", permissionsToRemove.Select(p => p.Name)));
                dbcontext.Permissions.RemoveRange(permissionsToRemove);
            }

            logger.LogDebug("Saving permission changes to database");
            // One save applies additions, updates and removals together. SeedRoles depends on
            // these rows being stored, because it fetches permissions from the database by name.
            dbcontext.SaveChanges();
        }
        catch (Exception ex)
        {
            // Logged and rethrown, which stops InitializeAsync before roles are seeded.
            logger.LogError(ex, "Error seeding RBAC permissions");
            throw;
        }
    }

    /// <summary>
    /// Creates each built-in role that is missing and brings existing ones in line with
    /// PermissionsList.GetDefaultRolePermissions(): it updates the description and adds or removes
    /// links so the role holds exactly the listed permissions that exist in the database. Roles not
    /// in that map are left alone, and a role in the map without an entry in BuiltInRolesList is
    /// skipped with a warning. Example: a stored role linked to A and B, listed with B and C, gains
    /// C and loses A.
    /// </summary>
    public static void SeedRoles(
        BrameRixContext dbcontext,
        ILogger logger
    )
    {
        try
        {
            logger.LogDebug("Starting seeding RBAC roles");
            // Each entry maps a role name to the names of its permissions; roleInfos supplies the
            // descriptions and the flag for whether a role may be seeded at all.
            var rolesPermissions = PermissionsList.GetDefaultRolePermissions();
            var roleInfos = BuiltInRolesList.AllBuiltInRolesList;

            foreach (var roleAndPermissions in rolesPermissions)
            {
                var roleName = roleAndPermissions.Key;
                var permissions = roleAndPermissions.Value;

                // Get role info for description
                var roleInfo = roleInfos.FirstOrDefault(r => r.Name == roleName);
                // A role without an entry in roleInfos is neither created nor updated, even when
                // the permission map lists it.
                if (roleInfo is null)
                {
                    logger.LogWarning("No role information found for role: {RoleName}", roleName);
                    continue;
                }

                // Check if role already exists
                var role = dbcontext.Roles
                    .Include(r => r.RolePermissions)
                    .FirstOrDefault(r => r.Name == roleName);
                // The role is loaded with its links but not the linked Permission entities. The
                // Permission.Name read further down relies on that navigation being set, which EF
                // Core does by fixup with permissions already tracked in this context, as they are
                // once SeedPermissions has run on it.
                if (role is null)
                {
                    // New roles are marked as built in and take their description from roleInfos.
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
                    logger.LogDebug("Adding {PermissionCount} permissions to role {RoleName}, Permissions added: {AddedPermissions}",
                        permissionsToAdd.Count, roleName, string.Join(", ", permissionsToAdd.Select(p => p.Name)));

                    // Names that match no stored permission are dropped without a warning; only
                    // the permissions found are linked.
                    foreach (var permission in permissionsToAdd)
                    {
                        var rolePermission = new RolePermission
                        {
                            Role = role,
                            Permission = permission,
                        };
                        // Creates the collection if the new role has none yet, before adding the
                        // first link.
                        if (role.RolePermissions is null)
                        {
                            role.RolePermissions = new List<RolePermission>();
                        }
                        role.RolePermissions.Add(rolePermission);
                    }

                    // Adding the role also adds its new links to the context; nothing is written
                    // until the save at the end of the method.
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
                        // Only Description is flagged here, so only that column is written unless
                        // the whole role is marked modified below.
                        dbcontext.Entry(role).Property(r => r.Description).IsModified = true;
                    }

                    // Get current permissions for the role
                    var currentPermissions = role.RolePermissions.Select(rp => rp.Permission.Name).ToList();

                    // Handle permissions
                    var newPermissions = permissions.Except(currentPermissions).ToList();
                    // Example: current links A and B with listed B and C give C as the only new
                    // permission. Its entity is read from the database, and a listed name with no
                    // stored permission is skipped.
                    if (newPermissions.Any())
                    {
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
                        // Marking the whole role Modified writes all its columns; the new links
                        // are picked up from the collection when changes are detected on save.
                        dbcontext.Entry(role).State = EntityState.Modified;
                    }

                    // Remove permissions that are no longer assigned
                    var permissionsToRemove = currentPermissions.Except(permissions).ToList();
                    // Example: current links A and B with listed B and C give A as the link to
                    // remove.
                    if (permissionsToRemove.Any())
                    {
                        logger.LogDebug("Removing {Count} permissions from role {RoleName}, Removed Permissions: {RemovedPermissions}",
                            permissionsToRemove.Count, roleName, string.Join(", ", permissionsToRemove));

                        var rolePermissionsToRemove = role.RolePermissions
                            .Where(rp => permissionsToRemove.Contains(rp.Permission.Name))
                            .ToList();
                        foreach (var rolePermission in rolePermissionsToRemove)
                        {
                            // Removing a link from the role's collection is how it is dropped; EF
                            // Core handles the removed link according to how the relationship is
                            // configured.
                            role.RolePermissions.Remove(rolePermission);
                        }
                        dbcontext.Entry(role).State = EntityState.Modified;
                    }
                }
            }

            logger.LogDebug("Saving role changes to database");
            // One save commits new roles, their links, description changes and the added or
            // removed links of every role.
            dbcontext.SaveChanges();
        }
        catch (Exception ex)
        {
            // Logged and rethrown, which stops InitializeAsync before the admin role is assigned.
            logger.LogError(ex, "Error seeding RBAC roles");
            throw;
        }
    }
}
