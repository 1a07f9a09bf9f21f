/*
 * Seeds and reconciles the console database at startup. It adds configuration profiles with their
 * attributes, threat-intelligence feeds, application settings, access-control permissions and
 * roles, and it grants the admin role to users who have no role. InitializeAsync runs the steps in
 * a fixed order. Each profile method builds an attribute array, reading template bodies from disk
 * through GetTemplateFileContent, and passes it to AddConfigurationProfileAsync. That helper
 * inserts what is missing and realigns ordering and display options on rows already stored. Every
 * step looks rows up by a natural key before adding them, so reruns insert nothing twice. All
 * steps share one tracked context.
 */
using System.Security.Cryptography;
using BrameRix.Helpers;
using BrameRix.Models;
using BrameRix.Models.RBAC;
using BrameRix.Services.Interfaces;
using BrameRix.Services.RBAC;
using Microsoft.EntityFrameworkCore;

namespace BrameRix.Data
{
    public static partial class DbDefaultConfigInitializer
    {
        /// <summary>
        /// Runs the seeding steps in a fixed order against one context. The four profile calls, the
        /// feed and settings calls and permission seeding all rethrow on failure, so an error in
        /// any of them ends this method before the later steps run. The admin-role grant and the
        /// final save catch and log their own errors instead, so a failure in either of those never
        /// reaches the caller.
        /// </summary>
        public static async Task InitializeAsync(BrameRixContext dbcontext, AppConfig appConfig, IDateTimeProvider dateTimeProvider, ILogger logger)
        {
            logger.LogDebug("Starting Database Initialization.");
            // The null checks come before any database work. A missing context or configuration
            // therefore fails at once with InvalidOperationException, rather than as a
            // NullReferenceException deep inside a profile method.
            if (dbcontext == null)
            {
                throw new InvalidOperationException("Exiting Database Initialization since dbcontext is null, " +
                    ", please report this error to support@vendor.example.");
            }

            // appConfig supplies the base folder that GetTemplateFileContent reads every template
            // from, so no profile could be built without it.
            if (appConfig == null)
            {
                throw new InvalidOperationException("Exiting Database Initialization since appConfig is null, " +
                    ", please report this error to support@vendor.example.");
            }

            // Detection-engine profiles are seeded first. Each call awaits
            // AddConfigurationProfileAsync, which saves the profile and its attributes itself, so
            // these rows are already stored when the later steps run.
            logger.LogDebug("Adding Suricata Profile: IDS v3.1.0.");
            await AddSuricataIDSModeProfile_v3_1_0_Async(dbcontext, appConfig, dateTimeProvider, logger);

            logger.LogDebug("Adding Suricata Profile: IDS + NSM v3.1.0.");
            // The second engine profile uses the same attribute keys as the first, but it reads
            // its own template folder and has different log defaults. The two never collide
            // because attributes are matched per profile Id.
            await AddSuricataIDSandNSMModeProfile_v3_1_0_Async(dbcontext, appConfig, dateTimeProvider, logger);

            logger.LogDebug("Adding Filebeat Profile: Send events to ElasticSearch.");
            // Log-shipper profiles follow. Both shipper profiles use the keys
            // logshipper_outputHosts and logshipper_tls_enabled, but they are separate profile
            // rows, so each one gets its own copy of those attributes.
            await AddFilebeatElasticSearchProfile_v3_0_0_Async(dbcontext, appConfig, dateTimeProvider, logger);

            logger.LogDebug("Adding Filebeat Profile: Send events to Logstash.");
            // Seeded last among the profiles. Like the others, it saves on its own and rethrows,
            // so a failure here stops initialization before the feeds are added.
            await AddFilebeatLogstashProfile_v3_0_0_Async(dbcontext, appConfig, dateTimeProvider, logger);

            logger.LogDebug("Adding default IDS Rules/IOC feeds.");
            // Feed seeding is synchronous and saves on its own. Its exceptions propagate, so a
            // failure stops initialization before settings and access control are seeded.
            AddDefaultFeeds(dbcontext, appConfig, dateTimeProvider, logger);

            logger.LogDebug("Adding default BrameRix Settings.");
            // Settings seeding first resolves the telemetry instance id, then inserts the missing
            // defaults and saves. It rethrows on failure, just like feed seeding.
            AddDefaultSettings(dbcontext, appConfig, dateTimeProvider, logger);

            logger.LogDebug("Adding RBAC Permissions.");
            // Permissions are reconciled against the built-in list before roles. SeedPermissions
            // saves, so the current permission rows exist, and the stale ones are already deleted,
            // by the time role seeding runs.
            SeedPermissions(dbcontext, logger);

            logger.LogDebug("Adding RBAC Roles.");
            // Role seeding has to come before the grant below, which looks up the admin role by
            // name. That lookup queries the database, so it finds the role only once the role has
            // been saved.
            SeedRoles(dbcontext, dateTimeProvider, logger);

            // Only users with no role at all are handled, and only while no user holds any role
            // (a database from before RBAC). A user whose roles were all taken away keeps none.
            logger.LogDebug("Adding default admin role to users that dose not have any associated roles.");
            try
            {
                // The Any filter is translated to SQL, so only users with zero rows in UserRoles
                // are returned. Include loads their role collections so that the user entities
                // come back with complete, tracked navigation data.
                var usersWithoutRoles = await dbcontext.Users
                    .Include(u => u.UserRoles)
                    .Where(u => !u.UserRoles.Any())
                    .ToListAsync();

                // When the list is empty or some user already holds a role, the admin role is
                // never queried and this whole block is skipped.
                if (usersWithoutRoles.Any() && !await dbcontext.UserRoles.AnyAsync())
                {
                    // The role is matched by BuiltInRolesList.Admin.Name alone. If that role is
                    // stored under a different name, this lookup misses and the warning branch
                    // runs.
                    var adminRole = await dbcontext.Roles
                        .Where(r => r.Name == BuiltInRolesList.Admin.Name)
                        .FirstOrDefaultAsync();

                    // A missing admin role leaves the users unchanged and only logs a warning.
                    // Nothing is saved in that branch, so the next startup tries again for the
                    // same users.
                    if (adminRole != null)
                    {
                        logger.LogDebug("Found {Count} users without any roles, adding admin role to them.", usersWithoutRoles.Count);
                        // The timestamp is taken once, before the loop, so every user updated in
                        // this run gets the same UpdatedAt value.
                        var rolesAddedAt = dateTimeProvider.UtcNow;

                        foreach (var user in usersWithoutRoles)
                        {
                            // The link is built from navigation properties, not ids. EF fills in
                            // both foreign keys from the tracked user and role when it saves.
                            var userRole = new UserRole
                            {
                                User = user,
                                Role = adminRole
                            };

                            // AddAsync only marks the link as Added. Nothing is written until the
                            // SaveChangesAsync below, so all the grants go out in a single save.
                            await dbcontext.UserRoles.AddAsync(userRole);
                            // The user was loaded by the tracked query above, so this timestamp
                            // change is saved together with the new role links.
                            user.UpdatedAt = rolesAddedAt;
                            logger.LogDebug("Added admin role to user: {UserName}", user.UserName);
                        }

                        logger.LogDebug("Saving changes to database.");
                        // If this save fails, the new links stay in the Added state in the
                        // context. The final save further down then attempts them again.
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
            catch (Exception e)
            {
                // Errors are logged and swallowed here, so a failed grant never stops startup. Any
                // user still without a role afterwards is handled again on the next run.
                logger.LogError(e, "Error while adding default admin role to users without roles: {Message}", e.Message);
                logger.LogDebug(e.ToString());
            }

            // A last save flushes whatever the earlier steps left pending in the shared context.
            // When nothing is pending, it writes nothing.
            try
            {
                logger.LogDebug("Saving all remaining changes to database.");
                await dbcontext.SaveChangesAsync();
                logger.LogDebug("Saved all remaining changes to database.");
            }
            catch (Exception e)
            {
                // A failure of the final save is logged but not rethrown. InitializeAsync
                // therefore completes normally even when these pending changes were not stored.
                logger.LogError(e, "Error while initializing database (Saving changes to database): {Message}", e.Message);
                logger.LogDebug(e.ToString());
            }
        }

        /// <summary>
        /// Reads a template's whole text from disk, relative to the folder above the configured
        /// playbooks path. templateFilePath uses forward slashes and is normalised to the host
        /// separator, so the same literal works on every platform. A missing file makes
        /// File.ReadAllText throw FileNotFoundException or DirectoryNotFoundException. There is no
        /// fallback value, so the calling profile method fails.
        /// </summary>
        public static string GetTemplateFileContent(string templateFilePath, AppConfig appConfig)
        {
            // GetDirectoryName keeps everything before the last separator. A playbooks path of
            // /opt/app/playbooks/site.yml gives /opt/app/playbooks, while /opt/app/playbooks with
            // no trailing separator gives its parent, /opt/app. The result is the base folder for
            // every template.
            var appDirectory = Path.GetDirectoryName(appConfig.AdvancedSettings.AnsiblePlaybooksPath);
            // The separator is joined by hand, not with Path.Combine. A templateFilePath that
            // begins with a slash therefore still lands under the base folder and does not replace
            // it.
            string textFilePath = appDirectory + Path.DirectorySeparatorChar + templateFilePath;
            // Both slash kinds become the host separator. On Linux, /opt/app + files/X/t.j2 gives
            // /opt/app/files/X/t.j2, and on Windows the forward slashes in the result turn into
            // backslashes.
            textFilePath = textFilePath.Replace('/', Path.DirectorySeparatorChar)
                                       .Replace('\\', Path.DirectorySeparatorChar);
            // The file is returned exactly as read. The profile methods store it verbatim as an
            // attribute value, so no rendering happens here.
            string fileContent = File.ReadAllText(textFilePath);
            return fileContent;
        }

        /// <summary>
        /// Builds the engine's IDS-mode profile, version 3.1.0. It holds seven template attributes
        /// read from disk, address and port groups, and JSON event-log switches where only alerts,
        /// alert payloads and stats are on. The profile and the array are handed to
        /// AddConfigurationProfileAsync, which inserts only what the database lacks. Every template
        /// file is read on each call, even when the profile already exists, so a missing file makes
        /// InitializeAsync throw on every run.
        /// </summary>
        public static async Task AddSuricataIDSModeProfile_v3_1_0_Async(BrameRixContext dbcontext,
            AppConfig appConfig,
            IDateTimeProvider dateTimeProvider,
            ILogger logger)
        {
            // Name, Version and TargetSoftware together identify the profile in
            // AddConfigurationProfileAsync. Changing any of them seeds a new profile row instead
            // of updating this one. The Version also selects the template folder in the paths
            // below.
            var confProfile = new ConfigurationProfile()
            {
                Name = "IDS",
                Version = "3.1.0",
                TargetSoftware = "Suricata",
                Description = "This Profile configures Suricata to run in IDS mode.",
            };

            // The try covers both the template reads in the array initialiser and the database
            // work. A missing file is therefore logged with this profile's identity before it is
            // rethrown.
            try
            {
                // The value is copied once so that every attribute gets the same TargetSoftware.
                // Stored rows are matched on TargetSoftware plus Key, so an entry with a different
                // value here would not be recognised as already present.
                var targetSoftware = confProfile.TargetSoftware;
                // Each Key must occur once in this array, because AddConfigurationProfileAsync
                // rejects the whole set on a duplicate. HOME_NET defaults to the three private
                // IPv4 blocks. The server groups reuse it through $HOME_NET, and EXTERNAL_NET
                // negates it with !$HOME_NET. Log switches store yes or no strings under Boolean
                // type. Order steps by 10, with entries such as 85, 155 and 265 placed in between,
                // so a new entry can be inserted without renumbering.
                var confAttributes = new[]
                {
                    // Suricata subsection
                    new ConfAttribute
                    {
                        // Template entries carry IsTemplate and a textarea editor with a
                        // description in DisplayOptions. Their paths include the profile Version,
                        // so a new Version needs a matching template folder on disk. Their Value
                        // is used only when the row is first inserted. Later edits to these files
                        // therefore do not reach an existing installation through this code.
                        IsDefault = true, TargetSoftware = targetSoftware,
                        ConfigurationSection = "Advanced", ConfigurationSectionOrder = 99,
                        ConfigurationSubSection = "Suricata Configuration Files Templates", ConfigurationSubSectionOrder = 10,
                        DisplayName = "suricata.yaml",
                        DisplayOptions = new Dictionary<string, string>
                        { { "componentName", "textarea" },
                          { "description", "Main Suricata configuration file template defining engine settings, logging, and detection parameters." } },
                        Type = ConfAttributeType.String, Order = 1,
                        Key = "Suricata_suricata_yaml_template",
                        Value = GetTemplateFileContent($"files/Suricata/configuration_profiles_templates/suricata_ids_mode_profile/{confProfile.Version}/suricata.yaml.j2", appConfig),
                        IsTemplate = true,
                    },
                    new ConfAttribute
                    {
                        IsDefault = true, TargetSoftware = targetSoftware,
                        ConfigurationSection = "Advanced", ConfigurationSectionOrder = 99,
                        ConfigurationSubSection = "Suricata Configuration Files Templates", ConfigurationSubSectionOrder = 30,
                        DisplayName = "instance-config.yaml",
                        DisplayOptions = new Dictionary<string, string>
                        { { "componentName", "textarea" },
                          { "description", "Per-instance configuration template for host-specific Suricata settings and parameters." } },
                        Type = ConfAttributeType.String, Order = 1,
                        Key = "Suricata_instance_config_yaml_template",
                        Value = GetTemplateFileContent($"files/Suricata/configuration_profiles_templates/suricata_ids_mode_profile/{confProfile.Version}/instance-config.yaml.j2", appConfig),
                        IsTemplate = true,
                    },
                    new ConfAttribute
                    {
                        IsDefault = true, TargetSoftware = targetSoftware,
                        ConfigurationSection = "Advanced", ConfigurationSectionOrder = 99,
                        ConfigurationSubSection = "Suricata Configuration Files Templates", ConfigurationSubSectionOrder = 40,
                        DisplayName = "custom-config.yaml",
                        DisplayOptions = new Dictionary<string, string>
                        { { "componentName", "textarea" },
                          { "description", "Configuration template for user-specific settings and customizations, place your custom configurations here for easier configuration profile upgrades." } },
                        Type = ConfAttributeType.String, Order = 1,
                        Key = "Suricata_custom_config_yaml_template",
                        Value = GetTemplateFileContent($"files/Suricata/configuration_profiles_templates/suricata_ids_mode_profile/{confProfile.Version}/custom-config.yaml.j2", appConfig),
                        IsTemplate = true,
                    },
                    new ConfAttribute
                    {
                        IsDefault = true, TargetSoftware = targetSoftware,
                        ConfigurationSection = "Advanced", ConfigurationSectionOrder = 99,
                        ConfigurationSubSection = "Suricata Configuration Files Templates", ConfigurationSubSectionOrder = 50,
                        DisplayName = "threshold.config",
                        DisplayOptions = new Dictionary<string, string>
                        { { "componentName", "textarea" },
                          { "description", "Threshold configuration template to control alert frequency and suppress repeated events." } },
                        Type = ConfAttributeType.String, Order = 2,
                        Key = "Suricata_suricata_threshold_config_template",
                        Value = GetTemplateFileContent($"files/Suricata/configuration_profiles_templates/suricata_ids_mode_profile/{confProfile.Version}/threshold.config.j2", appConfig),
                        IsTemplate = true,
                    },
                    new ConfAttribute
                    {
                        IsDefault = true, TargetSoftware = targetSoftware,
                        ConfigurationSection = "Advanced", ConfigurationSectionOrder = 99,
                        ConfigurationSubSection = "Suricata Configuration Files Templates", ConfigurationSubSectionOrder = 60,
                        DisplayName = "classification.config",
                        DisplayOptions = new Dictionary<string, string>
                        { { "componentName", "textarea" },
                          { "description", "Classification definitions template for categorizing security events and threats." } },
                        Type = ConfAttributeType.String, Order = 3,
                        Key = "Suricata_suricata_classification_config_template",
                        Value = GetTemplateFileContent($"files/Suricata/configuration_profiles_templates/suricata_ids_mode_profile/{confProfile.Version}/classification.config.j2", appConfig),
                        IsTemplate = true,
                    },
                    new ConfAttribute
                    {
                        IsDefault = true, TargetSoftware = targetSoftware,
                        ConfigurationSection = "Advanced", ConfigurationSectionOrder = 99,
                        ConfigurationSubSection = "Suricata Configuration Files Templates", ConfigurationSubSectionOrder = 70,
                        DisplayName = "reference.config",
                        DisplayOptions = new Dictionary<string, string>
                        { { "componentName", "textarea" },
                          { "description", "Reference configuration template defining external threat intelligence and vulnerability sources." } },
                        Type = ConfAttributeType.String, Order = 4,
                        Key = "Suricata_suricata_reference_config_template",
                        Value = GetTemplateFileContent($"files/Suricata/configuration_profiles_templates/suricata_ids_mode_profile/{confProfile.Version}/reference.config.j2", appConfig),
                        IsTemplate = true,
                    },
                    new ConfAttribute
                    {
                        IsDefault = true, TargetSoftware = targetSoftware,
                        ConfigurationSection = "Advanced", ConfigurationSectionOrder = 99,
                        ConfigurationSubSection = "Suricata Service File Template", ConfigurationSubSectionOrder = 80,
                        DisplayName = "suricata service file",
                        DisplayOptions = new Dictionary<string, string>
                        { { "componentName", "textarea" },
                          { "description", "Systemd service file template for managing Suricata daemon startup and runtime options." } },
                        Type = ConfAttributeType.String, Order = 5,
                        Key = "Suricata_suricata_service_file_template",
                        Value = GetTemplateFileContent($"files/Suricata/configuration_profiles_templates/suricata_ids_mode_profile/{confProfile.Version}/suricata.service.j2", appConfig),
                        IsTemplate = true,
                    },
                    // Network.Address Groups subsection
                    new ConfAttribute
                    { IsDefault = true, TargetSoftware = targetSoftware,
                        ConfigurationSection = "Network", ConfigurationSectionOrder = 1,
                        ConfigurationSubSection = "Address Groups", ConfigurationSubSectionOrder = 0,
                        DisplayName = "Home Network Ranges", DisplayOptions = new Dictionary<string, string>(), Type = ConfAttributeType.String, Order = 0,
                        Key = "Suricata_HOME_NET", Value = "10.0.0.0/8,172.16.0.0/12,192.168.0.0/16" },
                    new ConfAttribute
                    { IsDefault = true, TargetSoftware = targetSoftware,
                        ConfigurationSection = "Network", ConfigurationSectionOrder = 1,
                        ConfigurationSubSection = "Address Groups", ConfigurationSubSectionOrder = 0,
                        DisplayName = "External Network Ranges", DisplayOptions = new Dictionary<string, string>(), Type = ConfAttributeType.String, Order = 1,
                        Key = "Suricata_EXTERNAL_NET", Value = "!$HOME_NET" },
                    new ConfAttribute
                    { IsDefault = true, TargetSoftware = targetSoftware,
                        ConfigurationSection = "Network", ConfigurationSectionOrder = 1,
                        ConfigurationSubSection = "Address Groups", ConfigurationSubSectionOrder = 0,
                        DisplayName = "Web Servers Ranges", DisplayOptions = new Dictionary<string, string>(), Type = ConfAttributeType.String, Order = 2,
                        Key = "Suricata_HTTP_SERVERS", Value = "$HOME_NET" },
                    new ConfAttribute
                    { IsDefault = true, TargetSoftware = targetSoftware,
                        ConfigurationSection = "Network", ConfigurationSectionOrder = 1,
                        ConfigurationSubSection= "Address Groups", ConfigurationSubSectionOrder = 0,
                        DisplayName = "Mail Servers Ranges", DisplayOptions = new Dictionary<string, string>(), Type = ConfAttributeType.String, Order = 3,
                        Key = "Suricata_SMTP_SERVERS", Value = "$HOME_NET" },
                    new ConfAttribute
                    { IsDefault = true, TargetSoftware = targetSoftware,
                        ConfigurationSection = "Network", ConfigurationSectionOrder = 1,
                        ConfigurationSubSection = "Address Groups", ConfigurationSubSectionOrder = 0,
                        DisplayName = "Database Servers Ranges", DisplayOptions = new Dictionary<string, string>(), Type = ConfAttributeType.String, Order = 4,
                        Key = "Suricata_SQL_SERVERS", Value = "$HOME_NET" },
                    new ConfAttribute
                    { IsDefault = true, TargetSoftware = targetSoftware,
                        ConfigurationSection = "Network", ConfigurationSectionOrder = 1,
                        ConfigurationSubSection = "Address Groups", ConfigurationSubSectionOrder = 0,
                        DisplayName = "DNS Servers Ranges", DisplayOptions = new Dictionary<string, string>(), Type = ConfAttributeType.String, Order = 5,
                        Key = "Suricata_DNS_SERVERS", Value = "$HOME_NET" },
                    new ConfAttribute
                    { IsDefault = true, TargetSoftware = targetSoftware,
                        ConfigurationSection = "Network", ConfigurationSectionOrder = 1,
                        ConfigurationSubSection = "Address Groups", ConfigurationSubSectionOrder = 0,
                        DisplayName = "Domain Controllers Ranges", DisplayOptions = new Dictionary<string, string>(), Type = ConfAttributeType.String, Order = 8,
                        Key = "Suricata_DC_SERVERS", Value = "$HOME_NET" },
                    // Network.Port Groups subsection
                    new ConfAttribute
                    { IsDefault = true, TargetSoftware = targetSoftware,
                        ConfigurationSection = "Network", ConfigurationSectionOrder = 1,
                        ConfigurationSubSection = "Port Groups", ConfigurationSubSectionOrder = 1,
                        DisplayName = "HTTP Ports", DisplayOptions = new Dictionary<string, string>(), Type = ConfAttributeType.String, Order = 0,
                        Key = "Suricata_HTTP_PORTS", Value = "80" },
                    new ConfAttribute
                    { IsDefault = true, TargetSoftware = targetSoftware,
                        ConfigurationSection = "Network", ConfigurationSectionOrder = 1,
                        ConfigurationSubSection = "Port Groups", ConfigurationSubSectionOrder = 1,
                        DisplayName = "Oracle Database Ports", DisplayOptions = new Dictionary<string, string>(), Type = ConfAttributeType.String, Order = 2,
                        Key = "Suricata_ORACLE_PORTS", Value = "1521" },
                    new ConfAttribute
                    { IsDefault = true, TargetSoftware = targetSoftware,
                        ConfigurationSection = "Network", ConfigurationSectionOrder = 1,
                        ConfigurationSubSection = "Port Groups", ConfigurationSubSectionOrder = 1,
                        DisplayName = "SSH Ports", DisplayOptions = new Dictionary<string, string>(), Type = ConfAttributeType.String, Order = 3,
                        Key = "Suricata_SSH_PORTS", Value = "22" },
                    // Output.EVE Json log (Enabled Content) subsection
                    new ConfAttribute
                    { IsDefault = true, TargetSoftware = targetSoftware,
                        ConfigurationSection = "Output", ConfigurationSectionOrder = 2,
                        ConfigurationSubSection = "EVE Json log (Enabled Content)", ConfigurationSubSectionOrder = 2,
                        DisplayName = "Enable Alert logs", DisplayOptions = new Dictionary<string, string>(), Type = ConfAttributeType.Boolean, Order = 10,
                        Key = "Suricata_outputs_evelog_types_alert_enabled", Value = "yes" },
                    new ConfAttribute
                    { IsDefault = true, TargetSoftware = targetSoftware,
                        ConfigurationSection = "Output", ConfigurationSectionOrder = 2,
                        ConfigurationSubSection = "EVE Json log (Enabled Content)", ConfigurationSubSectionOrder = 2,
                        DisplayName = "Include Base64-encoded payload in alert", DisplayOptions = new Dictionary<string, string>(), Type = ConfAttributeType.Boolean, Order = 20,
                        Key = "Suricata_outputs_evelog_types_alert_payload", Value = "yes" },
                    new ConfAttribute
                    { IsDefault = true, TargetSoftware = targetSoftware,
                        ConfigurationSection = "Output", ConfigurationSectionOrder = 2,
                        ConfigurationSubSection = "EVE Json log (Enabled Content)", ConfigurationSubSectionOrder = 2,
                        DisplayName = "Include payload in printable (lossy) format", DisplayOptions = new Dictionary<string, string>(), Type = ConfAttributeType.Boolean, Order = 30,
                        Key = "Suricata_outputs_evelog_types_alert_payloadprintable", Value = "yes" },
                    new ConfAttribute
                    { IsDefault = true, TargetSoftware = targetSoftware,
                        ConfigurationSection = "Output", ConfigurationSectionOrder = 2,
                        ConfigurationSubSection = "EVE Json log (Enabled Content)", ConfigurationSubSectionOrder = 2,
                        DisplayName = "Enable Stats logs", DisplayOptions = new Dictionary<string, string>(), Type = ConfAttributeType.Boolean, Order = 40,
                        Key = "Suricata_outputs_evelog_types_stats_enabled", Value = "yes" },
                    new ConfAttribute
                    { IsDefault = true, TargetSoftware = targetSoftware,
                        ConfigurationSection = "Output", ConfigurationSectionOrder = 2,
                        ConfigurationSubSection = "EVE Json log (Enabled Content)", ConfigurationSubSectionOrder = 2,
                        DisplayName = "Enable DNS logs", DisplayOptions = new Dictionary<string, string>(), Type = ConfAttributeType.Boolean, Order = 50,
                        Key = "Suricata_outputs_evelog_types_dns_enabled", Value = "no" },
                    new ConfAttribute
                    { IsDefault = true, TargetSoftware = targetSoftware,
                        ConfigurationSection = "Output", ConfigurationSectionOrder = 2,
                        ConfigurationSubSection = "EVE Json log (Enabled Content)", ConfigurationSubSectionOrder = 2,
                        DisplayName = "Enable HTTP logs", DisplayOptions = new Dictionary<string, string>(), Type = ConfAttributeType.Boolean, Order = 60,
                        Key = "Suricata_outputs_evelog_types_http_enabled", Value = "no" },
                    new ConfAttribute
                    { IsDefault = true, TargetSoftware = targetSoftware,
                        ConfigurationSection = "Output", ConfigurationSectionOrder = 2,
                        ConfigurationSubSection = "EVE Json log (Enabled Content)", ConfigurationSubSectionOrder = 2,
                        DisplayName = "Enable HTTP2 logs", DisplayOptions = new Dictionary<string, string>(), Type = ConfAttributeType.Boolean, Order = 70,
                        Key = "Suricata_outputs_evelog_types_http2_enabled", Value = "no" },
                    new ConfAttribute
                    { IsDefault = true, TargetSoftware = targetSoftware,
                        ConfigurationSection = "Output", ConfigurationSectionOrder = 2,
                        ConfigurationSubSection = "EVE Json log (Enabled Content)", ConfigurationSubSectionOrder = 2,
                        DisplayName = "Enable TLS logs", DisplayOptions = new Dictionary<string, string>(), Type = ConfAttributeType.Boolean, Order = 80,
                        Key = "Suricata_outputs_evelog_types_tls_enabled", Value = "no" },
                    new ConfAttribute
                    { IsDefault = true, TargetSoftware = targetSoftware,
                        ConfigurationSection = "Output", ConfigurationSectionOrder = 2,
                        ConfigurationSubSection = "EVE Json log (Enabled Content)", ConfigurationSubSectionOrder = 2,
                        DisplayName = "Enable QUIC logs", DisplayOptions = new Dictionary<string, string>(), Type = ConfAttributeType.Boolean, Order = 85,
                        Key = "Suricata_outputs_evelog_types_quic_enabled", Value = "no" },
                    new ConfAttribute
                    { IsDefault = true, TargetSoftware = targetSoftware,
                        ConfigurationSection = "Output", ConfigurationSectionOrder = 2,
                        ConfigurationSubSection = "EVE Json log (Enabled Content)", ConfigurationSubSectionOrder = 2,
                        DisplayName = "Enable SMTP logs", DisplayOptions = new Dictionary<string, string>(), Type = ConfAttributeType.Boolean, Order = 90,
                        Key = "Suricata_outputs_evelog_types_smtp_enabled", Value = "no" },
                    new ConfAttribute
                    { IsDefault = true, TargetSoftware = targetSoftware,
                        ConfigurationSection = "Output", ConfigurationSectionOrder = 2,
                        ConfigurationSubSection = "EVE Json log (Enabled Content)", ConfigurationSubSectionOrder = 2,
                        DisplayName = "Enable DHCP logs", DisplayOptions = new Dictionary<string, string>(), Type = ConfAttributeType.Boolean, Order = 100,
                        Key = "Suricata_outputs_evelog_types_dhcp_enabled", Value = "no" },
                    new ConfAttribute
                    { IsDefault = true, TargetSoftware = targetSoftware,
                        ConfigurationSection = "Output", ConfigurationSectionOrder = 2,
                        ConfigurationSubSection = "EVE Json log (Enabled Content)", ConfigurationSubSectionOrder = 2,
                        DisplayName = "Enable FTP logs", DisplayOptions = new Dictionary<string, string>(), Type = ConfAttributeType.Boolean, Order = 110,
                        Key = "Suricata_outputs_evelog_types_ftp_enabled", Value = "no" },
                    new ConfAttribute
                    { IsDefault = true, TargetSoftware = targetSoftware,
                        ConfigurationSection = "Output", ConfigurationSectionOrder = 2,
                        ConfigurationSubSection = "EVE Json log (Enabled Content)", ConfigurationSubSectionOrder = 2,
                        DisplayName = "Enable RDP logs", DisplayOptions = new Dictionary<string, string>(), Type = ConfAttributeType.Boolean, Order = 120,
                        Key = "Suricata_outputs_evelog_types_rdp_enabled", Value = "no" },
                    new ConfAttribute
                    { IsDefault = true, TargetSoftware = targetSoftware,
                        ConfigurationSection = "Output", ConfigurationSectionOrder = 2,
                        ConfigurationSubSection = "EVE Json log (Enabled Content)", ConfigurationSubSectionOrder = 2,
                        DisplayName = "Enable NFS logs", DisplayOptions = new Dictionary<string, string>(), Type = ConfAttributeType.Boolean, Order = 130,
                        Key = "Suricata_outputs_evelog_types_nfs_enabled", Value = "no" },
                    new ConfAttribute
                    { IsDefault = true, TargetSoftware = targetSoftware,
                        ConfigurationSection = "Output", ConfigurationSectionOrder = 2,
                        ConfigurationSubSection = "EVE Json log (Enabled Content)", ConfigurationSubSectionOrder = 2,
                        DisplayName = "Enable SMB logs", DisplayOptions = new Dictionary<string, string>(), Type = ConfAttributeType.Boolean, Order = 140,
                        Key = "Suricata_outputs_evelog_types_smb_enabled", Value = "no" },
                    new ConfAttribute
                    { IsDefault = true, TargetSoftware = targetSoftware,
                        ConfigurationSection = "Output", ConfigurationSectionOrder = 2,
                        ConfigurationSubSection = "EVE Json log (Enabled Content)", ConfigurationSubSectionOrder = 2,
                        DisplayName = "Enable krb5 logs", DisplayOptions = new Dictionary<string, string>(), Type = ConfAttributeType.Boolean, Order = 150,
                        Key = "Suricata_outputs_evelog_types_krb5_enabled", Value = "no" },
                    new ConfAttribute
                    { IsDefault = true, TargetSoftware = targetSoftware,
                        ConfigurationSection = "Output", ConfigurationSectionOrder = 2,
                        ConfigurationSubSection = "EVE Json log (Enabled Content)", ConfigurationSubSectionOrder = 2,
                        DisplayName = "Enable BitTorrent DHT logs", DisplayOptions = new Dictionary<string, string>(), Type = ConfAttributeType.Boolean, Order = 155,
                        Key = "Suricata_outputs_evelog_types_bittorrentdht_enabled", Value = "no" },
                    new ConfAttribute
                    { IsDefault = true, TargetSoftware = targetSoftware,
                        ConfigurationSection = "Output", ConfigurationSectionOrder = 2,
                        ConfigurationSubSection = "EVE Json log (Enabled Content)", ConfigurationSubSectionOrder = 2,
                        DisplayName = "Enable SNMP logs", DisplayOptions = new Dictionary<string, string>(), Type = ConfAttributeType.Boolean, Order = 160,
                        Key = "Suricata_outputs_evelog_types_snmp_enabled", Value = "no" },
                    new ConfAttribute
                    { IsDefault = true, TargetSoftware = targetSoftware,
                        ConfigurationSection = "Output", ConfigurationSectionOrder = 2,
                        ConfigurationSubSection = "EVE Json log (Enabled Content)", ConfigurationSubSectionOrder = 2,
                        DisplayName = "Enable SSH logs", DisplayOptions = new Dictionary<string, string>(), Type = ConfAttributeType.Boolean, Order = 170,
                        Key = "Suricata_outputs_evelog_types_ssh_enabled", Value = "no" },
                    new ConfAttribute
                    { IsDefault = true, TargetSoftware = targetSoftware,
                        ConfigurationSection = "Output", ConfigurationSectionOrder = 2,
                        ConfigurationSubSection = "EVE Json log (Enabled Content)", ConfigurationSubSectionOrder = 2,
                        DisplayName = "Enable IKE logs", DisplayOptions = new Dictionary<string, string>(), Type = ConfAttributeType.Boolean, Order = 180,
                        Key = "Suricata_outputs_evelog_types_ike_enabled", Value = "no" },
                    new ConfAttribute
                    { IsDefault = true, TargetSoftware = targetSoftware,
                        ConfigurationSection = "Output", ConfigurationSectionOrder = 2,
                        ConfigurationSubSection = "EVE Json log (Enabled Content)", ConfigurationSubSectionOrder = 2,
                        DisplayName = "Enable Anomaly logs", DisplayOptions = new Dictionary<string, string>(), Type = ConfAttributeType.Boolean, Order = 190,
                        Key = "Suricata_outputs_evelog_types_anomaly_enabled", Value = "no" },
                    new ConfAttribute
                    { IsDefault = true, TargetSoftware = targetSoftware,
                        ConfigurationSection = "Output", ConfigurationSectionOrder = 2,
                        ConfigurationSubSection = "EVE Json log (Enabled Content)", ConfigurationSubSectionOrder = 2,
                        DisplayName = "Enable Files logs", DisplayOptions = new Dictionary<string, string>(), Type = ConfAttributeType.Boolean, Order = 200,
                        Key = "Suricata_outputs_evelog_types_files_enabled", Value = "no" },
                    new ConfAttribute
                    { IsDefault = true, TargetSoftware = targetSoftware,
                        ConfigurationSection = "Output", ConfigurationSectionOrder = 2,
                        ConfigurationSubSection = "EVE Json log (Enabled Content)", ConfigurationSubSectionOrder = 2,
                        DisplayName = "Enable DNP3 logs", DisplayOptions = new Dictionary<string, string>(), Type = ConfAttributeType.Boolean, Order = 210,
                        Key = "Suricata_outputs_evelog_types_dnp3_enabled", Value = "no" },
                    new ConfAttribute
                    { IsDefault = true, TargetSoftware = targetSoftware,
                        ConfigurationSection = "Output", ConfigurationSectionOrder = 2,
                        ConfigurationSubSection = "EVE Json log (Enabled Content)", ConfigurationSubSectionOrder = 2,
                        DisplayName = "Enable TFTP logs", DisplayOptions = new Dictionary<string, string>(), Type = ConfAttributeType.Boolean, Order = 220,
                        Key = "Suricata_outputs_evelog_types_tftp_enabled", Value = "no" },
                    new ConfAttribute
                    { IsDefault = true, TargetSoftware = targetSoftware,
                        ConfigurationSection = "Output", ConfigurationSectionOrder = 2,
                        ConfigurationSubSection = "EVE Json log (Enabled Content)", ConfigurationSubSectionOrder = 2,
                        DisplayName = "Enable DCERPC logs", DisplayOptions = new Dictionary<string, string>(), Type = ConfAttributeType.Boolean, Order = 230,
                        Key = "Suricata_outputs_evelog_types_dcerpc_enabled", Value = "no" },
                    new ConfAttribute
                    { IsDefault = true, TargetSoftware = targetSoftware,
                        ConfigurationSection = "Output", ConfigurationSectionOrder = 2,
                        ConfigurationSubSection = "EVE Json log (Enabled Content)", ConfigurationSubSectionOrder = 2,
                        DisplayName = "Enable RFB logs", DisplayOptions = new Dictionary<string, string>(), Type = ConfAttributeType.Boolean, Order = 240,
                        Key = "Suricata_outputs_evelog_types_rfb_enabled", Value = "no" },
                    new ConfAttribute
                    { IsDefault = true, TargetSoftware = targetSoftware,
                        ConfigurationSection = "Output", ConfigurationSectionOrder = 2,
                        ConfigurationSubSection = "EVE Json log (Enabled Content)", ConfigurationSubSectionOrder = 2,
                        DisplayName = "Enable SIP logs", DisplayOptions = new Dictionary<string, string>(), Type = ConfAttributeType.Boolean, Order = 250,
                        Key = "Suricata_outputs_evelog_types_sip_enabled", Value = "no" },
                    new ConfAttribute
                    { IsDefault = true, TargetSoftware = targetSoftware,
                        ConfigurationSection = "Output", ConfigurationSectionOrder = 2,
                        ConfigurationSubSection = "EVE Json log (Enabled Content)", ConfigurationSubSectionOrder = 2,
                        DisplayName = "Enable MQTT logs", DisplayOptions = new Dictionary<string, string>(), Type = ConfAttributeType.Boolean, Order = 260,
                        Key = "Suricata_outputs_evelog_types_mqtt_enabled", Value = "no" },
                    new ConfAttribute
                    { IsDefault = true, TargetSoftware = targetSoftware,
                        ConfigurationSection = "Output", ConfigurationSectionOrder = 2,
                        ConfigurationSubSection = "EVE Json log (Enabled Content)", ConfigurationSubSectionOrder = 2,
                        DisplayName = "Enable PostgreSQL logs", DisplayOptions = new Dictionary<string, string>(), Type = ConfAttributeType.Boolean, Order = 265,
                        Key = "Suricata_outputs_evelog_types_pgsql_enabled", Value = "no" },
                    new ConfAttribute
                    { IsDefault = true, TargetSoftware = targetSoftware,
                        ConfigurationSection = "Output", ConfigurationSectionOrder = 2,
                        ConfigurationSubSection = "EVE Json log (Enabled Content)", ConfigurationSubSectionOrder = 2,
                        DisplayName = "Enable bi-directional flows logs", DisplayOptions = new Dictionary<string, string>(), Type = ConfAttributeType.Boolean, Order = 270,
                        Key = "Suricata_outputs_evelog_types_flow_enabled", Value = "no" },
                    new ConfAttribute
                    { IsDefault = true, TargetSoftware = targetSoftware,
                        ConfigurationSection = "Output", ConfigurationSectionOrder = 2,
                        ConfigurationSubSection = "EVE Json log (Enabled Content)", ConfigurationSubSectionOrder = 2,
                        DisplayName = "Enable uni-directional flows (netflow) logs", DisplayOptions = new Dictionary<string, string>(), Type = ConfAttributeType.Boolean, Order = 280,
                        Key = "Suricata_outputs_evelog_types_netflow_enabled", Value = "no" },
                };

                // The helper saves the profile and its attributes itself. On a rerun it inserts
                // only the keys not yet stored for this profile and re-applies only ordering and
                // display options. Changing a default Value here therefore leaves existing
                // installations unchanged.
                await AddConfigurationProfileAsync(dbcontext, confProfile, confAttributes, dateTimeProvider, logger);
            }
            catch (Exception e)
            {
                // Logs which profile failed, then rethrows the original exception. InitializeAsync
                // then stops before seeding the remaining profiles, feeds, settings and access
                // control.
                logger.LogError(e, "Error while Adding {TargetSoftware} \"{Name}\" Profile v{Version}, Message: {Msg}",
                    confProfile.TargetSoftware, confProfile.Name, confProfile.Version, e.Message);
                throw;
            }
        }

        /// <summary>
        /// Builds the IDS + NSM profile, version 3.1.0. Its attributes match the IDS profile key
        /// for key, but the templates come from the ids_and_nsm folder. Every JSON event-log type
        /// is on except the uni-directional netflow records. Each profile still keeps its own
        /// attribute rows, tied to its own profile Id.
        /// </summary>
        public static async Task AddSuricataIDSandNSMModeProfile_v3_1_0_Async(BrameRixContext dbcontext,
            AppConfig appConfig,
            IDateTimeProvider dateTimeProvider,
            ILogger logger)
        {
            // Only the Name separates this profile from the IDS one, since both share Version
            // 3.1.0 and the same TargetSoftware. The lookup in AddConfigurationProfileAsync
            // therefore depends on the two names staying different.
            var confProfile = new ConfigurationProfile()
            {
                Name = "IDS + NSM",
                Version = "3.1.0",
                TargetSoftware = "Suricata",
                Description = "This Profile configures Suricata to run in IDS + NSM (Network Security Monitoring) mode.",
            };

            // The same error handling as the IDS profile applies. A template read or database
            // failure is logged with this profile's identity and then rethrown.
            try
            {
                var targetSoftware = confProfile.TargetSoftware;
                // This array is written out in full rather than shared with the IDS array. A key
                // or ordering change made in one must be repeated in the other for the two
                // profiles to stay laid out alike.
                var confAttributes = new[]
                {
                    // Suricata subsection
                    new ConfAttribute
                    {
                        // The same seven template keys as the IDS profile, but read from this
                        // profile's own folder under its Version. Each profile therefore stores
                        // its own template text.
                        IsDefault = true, TargetSoftware = targetSoftware,
                        ConfigurationSection = "Advanced", ConfigurationSectionOrder = 99,
                        ConfigurationSubSection = "Suricata Configuration Files Templates", ConfigurationSubSectionOrder = 10,
                        DisplayName = "suricata.yaml",
                        DisplayOptions = new Dictionary<string, string>
                        { { "componentName", "textarea" },
                          { "description", "Main Suricata configuration file template defining engine settings, logging, and detection parameters." } },
                        Type = ConfAttributeType.String, Order = 1,
                        Key = "Suricata_suricata_yaml_template",
                        Value = GetTemplateFileContent($"files/Suricata/configuration_profiles_templates/suricata_ids_and_nsm_mode_profile/{confProfile.Version}/suricata.yaml.j2", appConfig),
                        IsTemplate = true,
                    },
                    new ConfAttribute
                    {
                        IsDefault = true, TargetSoftware = targetSoftware,
                        ConfigurationSection = "Advanced", ConfigurationSectionOrder = 99,
                        ConfigurationSubSection = "Suricata Configuration Files Templates", ConfigurationSubSectionOrder = 30,
                        DisplayName = "instance-config.yaml",
                        DisplayOptions = new Dictionary<string, string>
                        { { "componentName", "textarea" },
                          { "description", "Per-instance configuration template for host-specific Suricata settings and parameters." } },
                        Type = ConfAttributeType.String, Order = 1,
                        Key = "Suricata_instance_config_yaml_template",
                        Value = GetTemplateFileContent($"files/Suricata/configuration_profiles_templates/suricata_ids_and_nsm_mode_profile/{confProfile.Version}/instance-config.yaml.j2", appConfig),
                        IsTemplate = true,
                    },
                    new ConfAttribute
                    {
                        IsDefault = true, TargetSoftware = targetSoftware,
                        ConfigurationSection = "Advanced", ConfigurationSectionOrder = 99,
                        ConfigurationSubSection = "Suricata Configuration Files Templates", ConfigurationSubSectionOrder = 40,
                        DisplayName = "custom-config.yaml",
                        DisplayOptions = new Dictionary<string, string>
                        { { "componentName", "textarea" },
                          { "description", "Configuration template for user-specific settings and customizations, place your custom configurations here for easier configuration profile upgrades." } },
                        Type = ConfAttributeType.String, Order = 1,
                        Key = "Suricata_custom_config_yaml_template",
                        Value = GetTemplateFileContent($"files/Suricata/configuration_profiles_templates/suricata_ids_and_nsm_mode_profile/{confProfile.Version}/custom-config.yaml.j2", appConfig),
                        IsTemplate = true,
                    },
                    new ConfAttribute
                    {
                        IsDefault = true, TargetSoftware = targetSoftware,
                        ConfigurationSection = "Advanced", ConfigurationSectionOrder = 99,
                        ConfigurationSubSection = "Suricata Configuration Files Templates", ConfigurationSubSectionOrder = 50,
                        DisplayName = "threshold.config",
                        DisplayOptions = new Dictionary<string, string>
                        { { "componentName", "textarea" },
                          { "description", "Threshold configuration template to control alert frequency and suppress repeated events." } },
                        Type = ConfAttributeType.String, Order = 2,
                        Key = "Suricata_suricata_threshold_config_template",
                        Value = GetTemplateFileContent($"files/Suricata/configuration_profiles_templates/suricata_ids_and_nsm_mode_profile/{confProfile.Version}/threshold.config.j2", appConfig),
                        IsTemplate = true,
                    },
                    new ConfAttribute
                    {
                        IsDefault = true, TargetSoftware = targetSoftware,
                        ConfigurationSection = "Advanced", ConfigurationSectionOrder = 99,
                        ConfigurationSubSection = "Suricata Configuration Files Templates", ConfigurationSubSectionOrder = 60,
                        DisplayName = "classification.config",
                        DisplayOptions = new Dictionary<string, string>
                        { { "componentName", "textarea" },
                          { "description", "Classification definitions template for categorizing security events and threats." } },
                        Type = ConfAttributeType.String, Order = 3,
                        Key = "Suricata_suricata_classification_config_template",
                        Value = GetTemplateFileContent($"files/Suricata/configuration_profiles_templates/suricata_ids_and_nsm_mode_profile/{confProfile.Version}/classification.config.j2", appConfig),
                        IsTemplate = true,
                    },
                    new ConfAttribute
                    {
                        IsDefault = true, TargetSoftware = targetSoftware,
                        ConfigurationSection = "Advanced", ConfigurationSectionOrder = 99,
                        ConfigurationSubSection = "Suricata Configuration Files Templates", ConfigurationSubSectionOrder = 70,
                        DisplayName = "reference.config",
                        DisplayOptions = new Dictionary<string, string>
                        { { "componentName", "textarea" },
                          { "description", "Reference configuration template defining external threat intelligence and vulnerability sources." } },
                        Type = ConfAttributeType.String, Order = 4,
                        Key = "Suricata_suricata_reference_config_template",
                        Value = GetTemplateFileContent($"files/Suricata/configuration_profiles_templates/suricata_ids_and_nsm_mode_profile/{confProfile.Version}/reference.config.j2", appConfig),
                        IsTemplate = true,
                    },
                    new ConfAttribute
                    {
                        IsDefault = true, TargetSoftware = targetSoftware,
                        ConfigurationSection = "Advanced", ConfigurationSectionOrder = 99,
                        ConfigurationSubSection = "Suricata Service File Template", ConfigurationSubSectionOrder = 80,
                        DisplayName = "suricata service file",
                        DisplayOptions = new Dictionary<string, string>
                        { { "componentName", "textarea" },
                          { "description", "Systemd service file template for managing Suricata daemon startup and runtime options." } },
                        Type = ConfAttributeType.String, Order = 5,
                        Key = "Suricata_suricata_service_file_template",
                        Value = GetTemplateFileContent($"files/Suricata/configuration_profiles_templates/suricata_ids_and_nsm_mode_profile/{confProfile.Version}/suricata.service.j2", appConfig),
                        IsTemplate = true,
                    },
                    // Network.Address Groups subsection
                    new ConfAttribute
                    { IsDefault = true, TargetSoftware = targetSoftware,
                        ConfigurationSection = "Network", ConfigurationSectionOrder = 1,
                        ConfigurationSubSection = "Address Groups", ConfigurationSubSectionOrder = 0,
                        DisplayName = "Home Network Ranges", DisplayOptions = new Dictionary<string, string>(), Type = ConfAttributeType.String, Order = 0,
                        Key = "Suricata_HOME_NET", Value = "10.0.0.0/8,172.16.0.0/12,192.168.0.0/16" },
                    new ConfAttribute
                    { IsDefault = true, TargetSoftware = targetSoftware,
                        ConfigurationSection = "Network", ConfigurationSectionOrder = 1,
                        ConfigurationSubSection = "Address Groups", ConfigurationSubSectionOrder = 0,
                        DisplayName = "External Network Ranges", DisplayOptions = new Dictionary<string, string>(), Type = ConfAttributeType.String, Order = 1,
                        Key = "Suricata_EXTERNAL_NET", Value = "!$HOME_NET" },
                    new ConfAttribute
                    { IsDefault = true, TargetSoftware = targetSoftware,
                        ConfigurationSection = "Network", ConfigurationSectionOrder = 1,
                        ConfigurationSubSection = "Address Groups", ConfigurationSubSectionOrder = 0,
                        DisplayName = "Web Servers Ranges", DisplayOptions = new Dictionary<string, string>(), Type = ConfAttributeType.String, Order = 2,
                        Key = "Suricata_HTTP_SERVERS", Value = "$HOME_NET" },
                    new ConfAttribute
                    { IsDefault = true, TargetSoftware = targetSoftware,
                        ConfigurationSection = "Network", ConfigurationSectionOrder = 1,
                        ConfigurationSubSection= "Address Groups", ConfigurationSubSectionOrder = 0,
                        DisplayName = "Mail Servers Ranges", DisplayOptions = new Dictionary<string, string>(), Type = ConfAttributeType.String, Order = 3,
                        Key = "Suricata_SMTP_SERVERS", Value = "$HOME_NET" },
                    new ConfAttribute
                    { IsDefault = true, TargetSoftware = targetSoftware,
                        ConfigurationSection = "Network", ConfigurationSectionOrder = 1,
                        ConfigurationSubSection = "Address Groups", ConfigurationSubSectionOrder = 0,
                        DisplayName = "Database Servers Ranges", DisplayOptions = new Dictionary<string, string>(), Type = ConfAttributeType.String, Order = 4,
                        Key = "Suricata_SQL_SERVERS", Value = "$HOME_NET" },
                    new ConfAttribute
                    { IsDefault = true, TargetSoftware = targetSoftware,
                        ConfigurationSection = "Network", ConfigurationSectionOrder = 1,
                        ConfigurationSubSection = "Address Groups", ConfigurationSubSectionOrder = 0,
                        DisplayName = "DNS Servers Ranges", DisplayOptions = new Dictionary<string, string>(), Type = ConfAttributeType.String, Order = 5,
                        Key = "Suricata_DNS_SERVERS", Value = "$HOME_NET" },
                    new ConfAttribute
                    { IsDefault = true, TargetSoftware = targetSoftware,
                        ConfigurationSection = "Network", ConfigurationSectionOrder = 1,
                        ConfigurationSubSection = "Address Groups", ConfigurationSubSectionOrder = 0,
                        DisplayName = "Domain Controllers Ranges", DisplayOptions = new Dictionary<string, string>(), Type = ConfAttributeType.String, Order = 8,
                        Key = "Suricata_DC_SERVERS", Value = "$HOME_NET" },
                    // Network.Port Groups subsection
                    new ConfAttribute
                    { IsDefault = true, TargetSoftware = targetSoftware,
                        ConfigurationSection = "Network", ConfigurationSectionOrder = 1,
                        ConfigurationSubSection = "Port Groups", ConfigurationSubSectionOrder = 1,
                        DisplayName = "HTTP Ports", DisplayOptions = new Dictionary<string, string>(), Type = ConfAttributeType.String, Order = 0,
                        Key = "Suricata_HTTP_PORTS", Value = "80" },
                    new ConfAttribute
                    { IsDefault = true, TargetSoftware = targetSoftware,
                        ConfigurationSection = "Network", ConfigurationSectionOrder = 1,
                        ConfigurationSubSection = "Port Groups", ConfigurationSubSectionOrder = 1,
                        DisplayName = "Oracle Database Ports", DisplayOptions = new Dictionary<string, string>(), Type = ConfAttributeType.String, Order = 2,
                        Key = "Suricata_ORACLE_PORTS", Value = "1521" },
                    new ConfAttribute
                    { IsDefault = true, TargetSoftware = targetSoftware,
                        ConfigurationSection = "Network", ConfigurationSectionOrder = 1,
                        ConfigurationSubSection = "Port Groups", ConfigurationSubSectionOrder = 1,
                        DisplayName = "SSH Ports", DisplayOptions = new Dictionary<string, string>(), Type = ConfAttributeType.String, Order = 3,
                        Key = "Suricata_SSH_PORTS", Value = "22" },
                    // Output.EVE Json log (Enabled Content) subsection
                    new ConfAttribute
                    { IsDefault = true, TargetSoftware = targetSoftware,
                        ConfigurationSection = "Output", ConfigurationSectionOrder = 2,
                        ConfigurationSubSection = "EVE Json log (Enabled Content)", ConfigurationSubSectionOrder = 2,
                        DisplayName = "Enable Alert logs", DisplayOptions = new Dictionary<string, string>(), Type = ConfAttributeType.Boolean, Order = 10,
                        Key = "Suricata_outputs_evelog_types_alert_enabled", Value = "yes" },
                    new ConfAttribute
                    { IsDefault = true, TargetSoftware = targetSoftware,
                        ConfigurationSection = "Output", ConfigurationSectionOrder = 2,
                        ConfigurationSubSection = "EVE Json log (Enabled Content)", ConfigurationSubSectionOrder = 2,
                        DisplayName = "Include Base64-encoded payload in alert", DisplayOptions = new Dictionary<string, string>(), Type = ConfAttributeType.Boolean, Order = 20,
                        Key = "Suricata_outputs_evelog_types_alert_payload", Value = "yes" },
                    new ConfAttribute
                    { IsDefault = true, TargetSoftware = targetSoftware,
                        ConfigurationSection = "Output", ConfigurationSectionOrder = 2,
                        ConfigurationSubSection = "EVE Json log (Enabled Content)", ConfigurationSubSectionOrder = 2,
                        DisplayName = "Include payload in printable (lossy) format", DisplayOptions = new Dictionary<string, string>(), Type = ConfAttributeType.Boolean, Order = 30,
                        Key = "Suricata_outputs_evelog_types_alert_payloadprintable", Value = "yes" },
                    new ConfAttribute
                    { IsDefault = true, TargetSoftware = targetSoftware,
                        ConfigurationSection = "Output", ConfigurationSectionOrder = 2,
                        ConfigurationSubSection = "EVE Json log (Enabled Content)", ConfigurationSubSectionOrder = 2,
                        DisplayName = "Enable Stats logs", DisplayOptions = new Dictionary<string, string>(), Type = ConfAttributeType.Boolean, Order = 40,
                        Key = "Suricata_outputs_evelog_types_stats_enabled", Value = "yes" },
                    new ConfAttribute
                    { IsDefault = true, TargetSoftware = targetSoftware,
                        ConfigurationSection = "Output", ConfigurationSectionOrder = 2,
                        ConfigurationSubSection = "EVE Json log (Enabled Content)", ConfigurationSubSectionOrder = 2,
                        DisplayName = "Enable DNS logs", DisplayOptions = new Dictionary<string, string>(), Type = ConfAttributeType.Boolean, Order = 50,
                        Key = "Suricata_outputs_evelog_types_dns_enabled", Value = "yes" },
                    new ConfAttribute
                    { IsDefault = true, TargetSoftware = targetSoftware,
                        ConfigurationSection = "Output", ConfigurationSectionOrder = 2,
                        ConfigurationSubSection = "EVE Json log (Enabled Content)", ConfigurationSubSectionOrder = 2,
                        DisplayName = "Enable HTTP logs", DisplayOptions = new Dictionary<string, string>(), Type = ConfAttributeType.Boolean, Order = 60,
                        Key = "Suricata_outputs_evelog_types_http_enabled", Value = "yes" },
                    new ConfAttribute
                    { IsDefault = true, TargetSoftware = targetSoftware,
                        ConfigurationSection = "Output", ConfigurationSectionOrder = 2,
                        ConfigurationSubSection = "EVE Json log (Enabled Content)", ConfigurationSubSectionOrder = 2,
                        DisplayName = "Enable HTTP2 logs", DisplayOptions = new Dictionary<string, string>(), Type = ConfAttributeType.Boolean, Order = 70,
                        Key = "Suricata_outputs_evelog_types_http2_enabled", Value = "yes" },
                    new ConfAttribute
                    { IsDefault = true, TargetSoftware = targetSoftware,
                        ConfigurationSection = "Output", ConfigurationSectionOrder = 2,
                        ConfigurationSubSection = "EVE Json log (Enabled Content)", ConfigurationSubSectionOrder = 2,
                        DisplayName = "Enable TLS logs", DisplayOptions = new Dictionary<string, string>(), Type = ConfAttributeType.Boolean, Order = 80,
                        Key = "Suricata_outputs_evelog_types_tls_enabled", Value = "yes" },
                    new ConfAttribute
                    { IsDefault = true, TargetSoftware = targetSoftware,
                        ConfigurationSection = "Output", ConfigurationSectionOrder = 2,
                        ConfigurationSubSection = "EVE Json log (Enabled Content)", ConfigurationSubSectionOrder = 2,
                        DisplayName = "Enable QUIC logs", DisplayOptions = new Dictionary<string, string>(), Type = ConfAttributeType.Boolean, Order = 85,
                        Key = "Suricata_outputs_evelog_types_quic_enabled", Value = "yes" },
                    new ConfAttribute
                    { IsDefault = true, TargetSoftware = targetSoftware,
                        ConfigurationSection = "Output", ConfigurationSectionOrder = 2,
                        ConfigurationSubSection = "EVE Json log (Enabled Content)", ConfigurationSubSectionOrder = 2,
                        DisplayName = "Enable SMTP logs", DisplayOptions = new Dictionary<string, string>(), Type = ConfAttributeType.Boolean, Order = 90,
                        Key = "Suricata_outputs_evelog_types_smtp_enabled", Value = "yes" },
                    new ConfAttribute
                    { IsDefault = true, TargetSoftware = targetSoftware,
                        ConfigurationSection = "Output", ConfigurationSectionOrder = 2,
                        ConfigurationSubSection = "EVE Json log (Enabled Content)", ConfigurationSubSectionOrder = 2,
                        DisplayName = "Enable DHCP logs", DisplayOptions = new Dictionary<string, string>(), Type = ConfAttributeType.Boolean, Order = 100,
                        Key = "Suricata_outputs_evelog_types_dhcp_enabled", Value = "yes" },
                    new ConfAttribute
                    { IsDefault = true, TargetSoftware = targetSoftware,
                        ConfigurationSection = "Output", ConfigurationSectionOrder = 2,
                        ConfigurationSubSection = "EVE Json log (Enabled Content)", ConfigurationSubSectionOrder = 2,
                        DisplayName = "Enable FTP logs", DisplayOptions = new Dictionary<string, string>(), Type = ConfAttributeType.Boolean, Order = 110,
                        Key = "Suricata_outputs_evelog_types_ftp_enabled", Value = "yes" },
                    new ConfAttribute
                    { IsDefault = true, TargetSoftware = targetSoftware,
                        ConfigurationSection = "Output", ConfigurationSectionOrder = 2,
                        ConfigurationSubSection = "EVE Json log (Enabled Content)", ConfigurationSubSectionOrder = 2,
                        DisplayName = "Enable RDP logs", DisplayOptions = new Dictionary<string, string>(), Type = ConfAttributeType.Boolean, Order = 120,
                        Key = "Suricata_outputs_evelog_types_rdp_enabled", Value = "yes" },
                    new ConfAttribute
                    { IsDefault = true, TargetSoftware = targetSoftware,
                        ConfigurationSection = "Output", ConfigurationSectionOrder = 2,
                        ConfigurationSubSection = "EVE Json log (Enabled Content)", ConfigurationSubSectionOrder = 2,
                        DisplayName = "Enable NFS logs", DisplayOptions = new Dictionary<string, string>(), Type = ConfAttributeType.Boolean, Order = 130,
                        Key = "Suricata_outputs_evelog_types_nfs_enabled", Value = "yes" },
                    new ConfAttribute
                    { IsDefault = true, TargetSoftware = targetSoftware,
                        ConfigurationSection = "Output", ConfigurationSectionOrder = 2,
                        ConfigurationSubSection = "EVE Json log (Enabled Content)", ConfigurationSubSectionOrder = 2,
                        DisplayName = "Enable SMB logs", DisplayOptions = new Dictionary<string, string>(), Type = ConfAttributeType.Boolean, Order = 140,
                        Key = "Suricata_outputs_evelog_types_smb_enabled", Value = "yes" },
                    new ConfAttribute
                    { IsDefault = true, TargetSoftware = targetSoftware,
                        ConfigurationSection = "Output", ConfigurationSectionOrder = 2,
                        ConfigurationSubSection = "EVE Json log (Enabled Content)", ConfigurationSubSectionOrder = 2,
                        DisplayName = "Enable krb5 logs", DisplayOptions = new Dictionary<string, string>(), Type = ConfAttributeType.Boolean, Order = 150,
                        Key = "Suricata_outputs_evelog_types_krb5_enabled", Value = "yes" },
                    new ConfAttribute
                    { IsDefault = true, TargetSoftware = targetSoftware,
                        ConfigurationSection = "Output", ConfigurationSectionOrder = 2,
                        ConfigurationSubSection = "EVE Json log (Enabled Content)", ConfigurationSubSectionOrder = 2,
                        DisplayName = "Enable BitTorrent DHT logs", DisplayOptions = new Dictionary<string, string>(), Type = ConfAttributeType.Boolean, Order = 155,
                        Key = "Suricata_outputs_evelog_types_bittorrentdht_enabled", Value = "yes" },
                    new ConfAttribute
                    { IsDefault = true, TargetSoftware = targetSoftware,
                        ConfigurationSection = "Output", ConfigurationSectionOrder = 2,
                        ConfigurationSubSection = "EVE Json log (Enabled Content)", ConfigurationSubSectionOrder = 2,
                        DisplayName = "Enable SNMP logs", DisplayOptions = new Dictionary<string, string>(), Type = ConfAttributeType.Boolean, Order = 160,
                        Key = "Suricata_outputs_evelog_types_snmp_enabled", Value = "yes" },
                    new ConfAttribute
                    { IsDefault = true, TargetSoftware = targetSoftware,
                        ConfigurationSection = "Output", ConfigurationSectionOrder = 2,
                        ConfigurationSubSection = "EVE Json log (Enabled Content)", ConfigurationSubSectionOrder = 2,
                        DisplayName = "Enable SSH logs", DisplayOptions = new Dictionary<string, string>(), Type = ConfAttributeType.Boolean, Order = 170,
                        Key = "Suricata_outputs_evelog_types_ssh_enabled", Value = "yes" },
                    new ConfAttribute
                    { IsDefault = true, TargetSoftware = targetSoftware,
                        ConfigurationSection = "Output", ConfigurationSectionOrder = 2,
                        ConfigurationSubSection = "EVE Json log (Enabled Content)", ConfigurationSubSectionOrder = 2,
                        DisplayName = "Enable IKE logs", DisplayOptions = new Dictionary<string, string>(), Type = ConfAttributeType.Boolean, Order = 180,
                        Key = "Suricata_outputs_evelog_types_ike_enabled", Value = "yes" },
                    new ConfAttribute
                    { IsDefault = true, TargetSoftware = targetSoftware,
                        ConfigurationSection = "Output", ConfigurationSectionOrder = 2,
                        ConfigurationSubSection = "EVE Json log (Enabled Content)", ConfigurationSubSectionOrder = 2,
                        DisplayName = "Enable Anomaly logs", DisplayOptions = new Dictionary<string, string>(), Type = ConfAttributeType.Boolean, Order = 190,
                        Key = "Suricata_outputs_evelog_types_anomaly_enabled", Value = "yes" },
                    new ConfAttribute
                    { IsDefault = true, TargetSoftware = targetSoftware,
                        ConfigurationSection = "Output", ConfigurationSectionOrder = 2,
                        ConfigurationSubSection = "EVE Json log (Enabled Content)", ConfigurationSubSectionOrder = 2,
                        DisplayName = "Enable Files logs", DisplayOptions = new Dictionary<string, string>(), Type = ConfAttributeType.Boolean, Order = 200,
                        Key = "Suricata_outputs_evelog_types_files_enabled", Value = "yes" },
                    new ConfAttribute
                    { IsDefault = true, TargetSoftware = targetSoftware,
                        ConfigurationSection = "Output", ConfigurationSectionOrder = 2,
                        ConfigurationSubSection = "EVE Json log (Enabled Content)", ConfigurationSubSectionOrder = 2,
                        DisplayName = "Enable DNP3 logs", DisplayOptions = new Dictionary<string, string>(), Type = ConfAttributeType.Boolean, Order = 210,
                        Key = "Suricata_outputs_evelog_types_dnp3_enabled", Value = "yes" },
                    new ConfAttribute
                    { IsDefault = true, TargetSoftware = targetSoftware,
                        ConfigurationSection = "Output", ConfigurationSectionOrder = 2,
                        ConfigurationSubSection = "EVE Json log (Enabled Content)", ConfigurationSubSectionOrder = 2,
                        DisplayName = "Enable TFTP logs", DisplayOptions = new Dictionary<string, string>(), Type = ConfAttributeType.Boolean, Order = 220,
                        Key = "Suricata_outputs_evelog_types_tftp_enabled", Value = "yes" },
                    new ConfAttribute
                    { IsDefault = true, TargetSoftware = targetSoftware,
                        ConfigurationSection = "Output", ConfigurationSectionOrder = 2,
                        ConfigurationSubSection = "EVE Json log (Enabled Content)", ConfigurationSubSectionOrder = 2,
                        DisplayName = "Enable DCERPC logs", DisplayOptions = new Dictionary<string, string>(), Type = ConfAttributeType.Boolean, Order = 230,
                        Key = "Suricata_outputs_evelog_types_dcerpc_enabled", Value = "yes" },
                    new ConfAttribute
                    { IsDefault = true, TargetSoftware = targetSoftware,
                        ConfigurationSection = "Output", ConfigurationSectionOrder = 2,
                        ConfigurationSubSection = "EVE Json log (Enabled Content)", ConfigurationSubSectionOrder = 2,
                        DisplayName = "Enable RFB logs", DisplayOptions = new Dictionary<string, string>(), Type = ConfAttributeType.Boolean, Order = 240,
                        Key = "Suricata_outputs_evelog_types_rfb_enabled", Value = "yes" },
                    new ConfAttribute
                    { IsDefault = true, TargetSoftware = targetSoftware,
                        ConfigurationSection = "Output", ConfigurationSectionOrder = 2,
                        ConfigurationSubSection = "EVE Json log (Enabled Content)", ConfigurationSubSectionOrder = 2,
                        DisplayName = "Enable SIP logs", DisplayOptions = new Dictionary<string, string>(), Type = ConfAttributeType.Boolean, Order = 250,
                        Key = "Suricata_outputs_evelog_types_sip_enabled", Value = "yes" },
                    new ConfAttribute
                    { IsDefault = true, TargetSoftware = targetSoftware,
                        ConfigurationSection = "Output", ConfigurationSectionOrder = 2,
                        ConfigurationSubSection = "EVE Json log (Enabled Content)", ConfigurationSubSectionOrder = 2,
                        DisplayName = "Enable MQTT logs", DisplayOptions = new Dictionary<string, string>(), Type = ConfAttributeType.Boolean, Order = 260,
                        Key = "Suricata_outputs_evelog_types_mqtt_enabled", Value = "yes" },
                    new ConfAttribute
                    { IsDefault = true, TargetSoftware = targetSoftware,
                        ConfigurationSection = "Output", ConfigurationSectionOrder = 2,
                        ConfigurationSubSection = "EVE Json log (Enabled Content)", ConfigurationSubSectionOrder = 2,
                        DisplayName = "Enable PostgreSQL logs", DisplayOptions = new Dictionary<string, string>(), Type = ConfAttributeType.Boolean, Order = 265,
                        Key = "Suricata_outputs_evelog_types_pgsql_enabled", Value = "yes" },
                    new ConfAttribute
                    { IsDefault = true, TargetSoftware = targetSoftware,
                        ConfigurationSection = "Output", ConfigurationSectionOrder = 2,
                        ConfigurationSubSection = "EVE Json log (Enabled Content)", ConfigurationSubSectionOrder = 2,
                        DisplayName = "Enable bi-directional flows logs", DisplayOptions = new Dictionary<string, string>(), Type = ConfAttributeType.Boolean, Order = 270,
                        Key = "Suricata_outputs_evelog_types_flow_enabled", Value = "yes" },
                    new ConfAttribute
                    { IsDefault = true, TargetSoftware = targetSoftware,
                        ConfigurationSection = "Output", ConfigurationSectionOrder = 2,
                        ConfigurationSubSection = "EVE Json log (Enabled Content)", ConfigurationSubSectionOrder = 2,
                        DisplayName = "Enable uni-directional flows (netflow) logs", DisplayOptions = new Dictionary<string, string>(), Type = ConfAttributeType.Boolean, Order = 280,
                        Key = "Suricata_outputs_evelog_types_netflow_enabled", Value = "no" },
                };

                // Same hand-off as for the IDS profile. Stored rows keep their values, missing
                // keys are added, and ordering and display options are refreshed from this array.
                await AddConfigurationProfileAsync(dbcontext, confProfile, confAttributes, dateTimeProvider, logger);
            }
            catch (Exception e)
            {
                // Logs the failing profile by name, version and target software, then rethrows so
                // the startup sequence stops here.
                logger.LogError(e, "Error while Adding {TargetSoftware} \"{Name}\" Profile v{Version}, Message: {Msg}",
                    confProfile.TargetSoftware, confProfile.Name, confProfile.Version, e.Message);
                throw;
            }
        }

        /// <summary>
        /// Builds the log shipper's profile, version 3.0.0, for sending events to a search-cluster
        /// output. It holds a main configuration template and a service template read from disk,
        /// plus output settings for hosts, TLS, authentication and index-template setup. Its
        /// template subsections use orders 100 and 110, apart from the engine profiles' 10 to 80.
        /// </summary>
        public static async Task AddFilebeatElasticSearchProfile_v3_0_0_Async(BrameRixContext dbcontext,
            AppConfig appConfig,
            IDateTimeProvider dateTimeProvider,
            ILogger logger)
        {
            // Together with the Name, Version 3.0.0 keeps this profile distinct from the other
            // shipper profile, which has the same Version and TargetSoftware. The Version also
            // picks the template folder below.
            var confProfile = new ConfigurationProfile()
            {
                Name = "Send events to ElasticSearch",
                Version = "3.0.0",
                TargetSoftware = "Filebeat",
                Description = "This Profile configures Filebeat to send events produced by IDS to ElasticSearch Cluster.",
            };

            // Template reads and database work share this try, so either kind of failure is logged
            // with the profile identity and rethrown.
            try
            {
                var targetSoftware = confProfile.TargetSoftware;
                // The host list defaults to the string [], so a new profile starts with no output
                // hosts until they are entered through the HostsList editor named in
                // DisplayOptions. The authentication attribute stores the string form of a freshly
                // constructed AuthenticationSettings. TLS and index-template setup both start as
                // yes.
                var confAttributes = new[]
                {
                    // Advanced Configuration Files Templates subsection
                    new ConfAttribute
                    {
                        // The main configuration template, read from this profile's own folder
                        // under its Version and stored as the attribute Value on first insert.
                        IsDefault = true, TargetSoftware = targetSoftware,
                        ConfigurationSection = "Advanced", ConfigurationSectionOrder = 99,
                        ConfigurationSubSection = "Filebeat Configuration Files Templates", ConfigurationSubSectionOrder = 100,
                        DisplayName = "filebeat.yml template",
                        DisplayOptions = new Dictionary<string, string>
                        { { "componentName", "textarea" },
                          { "description", "Main Filebeat configuration file template for collecting and shipping log files." } },
                        Type = ConfAttributeType.String, Order = 0,
                        Key = "Filebeat_filebeat_yml_template",
                        Value = GetTemplateFileContent($"files/Filebeat/configuration_profiles_templates/filebeat_elasticsearch_profile/{confProfile.Version}/filebeat.yml.j2", appConfig),
                        IsTemplate = true,
                    },
                    // Advanced Service Files Templates subsection
                    new ConfAttribute
                    {
                        IsDefault = true, TargetSoftware = targetSoftware,
                        ConfigurationSection = "Advanced", ConfigurationSectionOrder = 99,
                        ConfigurationSubSection = "Filebeat Service Files Templates", ConfigurationSubSectionOrder = 110,
                        DisplayName = "filebeat service file",
                        DisplayOptions = new Dictionary<string, string>
                        { { "componentName", "textarea" },
                          { "description", "Systemd service file template for managing Filebeat daemon startup and configuration." } },
                        Type = ConfAttributeType.String, Order = 1,
                        Key = "Filebeat_filebeat_service_file_template",
                        Value = GetTemplateFileContent($"files/Filebeat/configuration_profiles_templates/filebeat_elasticsearch_profile/{confProfile.Version}/filebeat.service.j2", appConfig),
                        IsTemplate = true,
                    },
                    // Log Shipping ElasticSearch subsection
                    new ConfAttribute
                    { IsDefault = true, TargetSoftware = targetSoftware,
                        ConfigurationSection = "Log Shipping", ConfigurationSectionOrder = 50,
                        ConfigurationSubSection = "ElasticSearch Output", ConfigurationSubSectionOrder = 0,
                        DisplayName = "ElasticSearch Hosts",
                        DisplayOptions = new Dictionary<string, string>
                        { { "componentName", "HostsList" },
                          { "helpText", "Enter a list of ElasticSearch hosts using the Fully Qualified Domain Name (FQDN) or the IP address, one per line (eg: es1.example.local:9200)." } },
                        Type = ConfAttributeType.String, Order = 0,
                        Key = "logshipper_outputHosts",
                        Value = "[]",
                    },
                    new ConfAttribute
                    { IsDefault = true, TargetSoftware = targetSoftware,
                        ConfigurationSection = "Log Shipping", ConfigurationSectionOrder = 50,
                        ConfigurationSubSection = "ElasticSearch Output", ConfigurationSubSectionOrder = 0,
                        DisplayName = "Use HTTPS/TLS", DisplayOptions = new Dictionary<string, string>(), Type = ConfAttributeType.Boolean, Order = 1,
                        Key = "logshipper_tls_enabled", Value = "yes" },
                    new ConfAttribute
                    { IsDefault = true, TargetSoftware = targetSoftware,
                        ConfigurationSection = "Log Shipping", ConfigurationSectionOrder = 50,
                        ConfigurationSubSection = "ElasticSearch Output", ConfigurationSubSectionOrder = 0,
                        DisplayName = "ElasticSearch Authentication Settings",
                        DisplayOptions = new Dictionary<string, string>
                        { { "componentName", "ElasticSearchAuthSettings" }
                        },
                        Type = ConfAttributeType.String, Order = 2,
                        Key = "logshipper_authentication_settings",
                        Value = new AuthenticationSettings().ToString(),
                    },
                    new ConfAttribute
                    { IsDefault = true, TargetSoftware = targetSoftware,
                        ConfigurationSection = "Log Shipping", ConfigurationSectionOrder = 50,
                        ConfigurationSubSection = "ElasticSearch Output", ConfigurationSubSectionOrder = 0,
                        DisplayName = "Enable Index Template Setup",
                        DisplayOptions = new Dictionary<string, string>
                        { { "helpText", "Enable or disable automatic setup of index templates in ElasticSearch for proper indexing of IDS logs. Leave this enabled unless your ElasticSearch cluster already manages an index template matching \"suricata*\". Filebeat still starts and ships events when it is disabled, but ElasticSearch then indexes them with its own dynamic mapping defaults: the raised field limits this profile sets are not applied, and events are written to regular indices instead of data streams." } },
                        Type = ConfAttributeType.Boolean, Order = 3,
                        Key = "logshipper_enable_template_setup", Value = "yes" },
                };

                // Passed to the shared helper, which stores the profile if needed, adds missing
                // keys and realigns ordering and display options on existing rows.
                await AddConfigurationProfileAsync(dbcontext, confProfile, confAttributes, dateTimeProvider, logger);
            }
            catch (Exception e)
            {
                // Logs and rethrows, so InitializeAsync stops before the second shipper profile is
                // seeded.
                logger.LogError(e, "Error while Adding {TargetSoftware} \"{Name}\" Profile v{Version}, Message: {Msg}",
                    confProfile.TargetSoftware, confProfile.Name, confProfile.Version, e.Message);
                throw;
            }
        }

        /// <summary>
        /// Builds the log shipper's profile, version 3.0.0, for sending events to a pipeline host.
        /// It has the same two template keys as the search-cluster profile, read from its own
        /// folder, plus a host list and a TLS switch. It has no authentication or index-template
        /// attributes.
        /// </summary>
        public static async Task AddFilebeatLogstashProfile_v3_0_0_Async(BrameRixContext dbcontext,
            AppConfig appConfig,
            IDateTimeProvider dateTimeProvider,
            ILogger logger)
        {
            // The Name is what separates this profile from the search-cluster one, since Version
            // and TargetSoftware are the same for both.
            var confProfile = new ConfigurationProfile()
            {
                Name = "Send events to Logstash",
                Version = "3.0.0",
                TargetSoftware = "Filebeat",
                Description = "This Profile configures Filebeat to send events produced by IDS to Logstash.",
            };

            // Same error handling as the other profiles: a failure is logged with the profile
            // identity and rethrown.
            try
            {
                var targetSoftware = confProfile.TargetSoftware;
                // The host list again defaults to the string [], with help text giving host:port
                // per line. TLS starts as yes under the same logshipper_tls_enabled key that the
                // other shipper profile uses.
                var confAttributes = new[]
                {
                    // Advanced Configuration Files Templates subsection
                    new ConfAttribute
                    {
                        // The template key matches the other shipper profile's, but the file comes
                        // from this profile's folder, so the two profiles store different template
                        // text under the same key.
                        IsDefault = true, TargetSoftware = targetSoftware,
                        ConfigurationSection = "Advanced", ConfigurationSectionOrder = 99,
                        ConfigurationSubSection = "Filebeat Configuration Files Templates", ConfigurationSubSectionOrder = 100,
                        DisplayName = "filebeat.yml template",
                        DisplayOptions = new Dictionary<string, string>
                        { { "componentName", "textarea" },
                          { "description", "Main Filebeat configuration file template for collecting and shipping log files." } },
                        Type = ConfAttributeType.String, Order = 0,
                        Key = "Filebeat_filebeat_yml_template",
                        Value = GetTemplateFileContent($"files/Filebeat/configuration_profiles_templates/filebeat_logstash_profile/{confProfile.Version}/filebeat.yml.j2", appConfig),
                        IsTemplate = true,
                    },
                    // Advanced Service Files Templates subsection
                    new ConfAttribute
                    {
                        IsDefault = true, TargetSoftware = targetSoftware,
                        ConfigurationSection = "Advanced", ConfigurationSectionOrder = 99,
                        ConfigurationSubSection = "Filebeat Service Files Templates", ConfigurationSubSectionOrder = 110,
                        DisplayName = "filebeat service file",
                        DisplayOptions = new Dictionary<string, string>
                        { { "componentName", "textarea" },
                          { "description", "Systemd service file template for managing Filebeat daemon startup and configuration." } },
                        Type = ConfAttributeType.String, Order = 1,
                        Key = "Filebeat_filebeat_service_file_template",
                        Value = GetTemplateFileContent($"files/Filebeat/configuration_profiles_templates/filebeat_logstash_profile/{confProfile.Version}/filebeat.service.j2", appConfig),
                        IsTemplate = true,
                    },
                    // Log Shipping Logstash subsection
                    new ConfAttribute
                    { IsDefault = true, TargetSoftware = targetSoftware,
                        ConfigurationSection = "Log Shipping", ConfigurationSectionOrder = 50,
                        ConfigurationSubSection = "Logstash Output", ConfigurationSubSectionOrder = 0,
                        DisplayName = "Logstash Hosts",
                        DisplayOptions = new Dictionary<string, string>
                        { { "componentName", "HostsList" },
                          { "helpText", "Enter a list of Logstash hosts using the Fully Qualified Domain Name (FQDN) or the IP address, one per line (eg: ls1.example.local:5044)." } },
                        Type = ConfAttributeType.String, Order = 0,
                        Key = "logshipper_outputHosts",
                        Value = "[]",
                    },
                    new ConfAttribute
                    { IsDefault = true, TargetSoftware = targetSoftware,
                        ConfigurationSection = "Log Shipping", ConfigurationSectionOrder = 50,
                        ConfigurationSubSection = "Logstash Output", ConfigurationSubSectionOrder = 0,
                        DisplayName = "Enable TLS", DisplayOptions = new Dictionary<string, string>(), Type = ConfAttributeType.Boolean, Order = 1,
                        Key = "logshipper_tls_enabled", Value = "yes" },
                };

                // Handed to the shared helper. Only missing keys are inserted for this profile,
                // and existing values stay as the user left them.
                await AddConfigurationProfileAsync(dbcontext, confProfile, confAttributes, dateTimeProvider, logger);
            }
            catch (Exception e)
            {
                // Logs and rethrows, so feeds, settings and access control are not seeded when
                // this profile fails.
                logger.LogError(e, "Error while Adding {TargetSoftware} \"{Name}\" Profile v{Version}, Message: {Msg}",
                    confProfile.TargetSoftware, confProfile.Name, confProfile.Version, e.Message);
                throw;
            }
        }

        /// <summary>
        /// Brings the stored profile in line with a seed definition without overwriting attribute
        /// values. It finds or inserts the profile by Name, Version and TargetSoftware, saving at
        /// once so the row has an Id. It then rejects seed arrays with duplicate keys and adds each
        /// default attribute the profile lacks. It also copies section order, subsection order,
        /// Order and DisplayOptions from the seed onto stored rows with the same key. All attribute
        /// work goes out in one save. Failures are wrapped, logged and rethrown.
        /// </summary>
        private static async Task AddConfigurationProfileAsync(BrameRixContext dbcontext,
            ConfigurationProfile profile,
            ConfAttribute[] confAttributes,
            IDateTimeProvider dateTimeProvider,
            ILogger logger)
        {
            // One timestamp covers the profile's CreatedAt and UpdatedAt on insert and the
            // UpdatedAt bump after attributes are added. Every write from this call therefore
            // carries the same time.
            var seededAt = dateTimeProvider.UtcNow;
            // Set only when at least one attribute is inserted. Reordering or DisplayOptions
            // changes alone leave the profile's UpdatedAt as it was.
            var profileGainedSettings = false;
            try
            {
                logger.LogDebug("Retrieving Configuration Profile with name: {Name}, version: {Version} & Target Software: {TargetSoftware} from database.",
                    profile.Name, profile.Version, profile.TargetSoftware);
                // The three fields together form the profile's identity. For example, IDS and IDS
                // + NSM share Version 3.1.0 and TargetSoftware but differ by Name, so both get
                // their own row.
                var dbProfile = await dbcontext.ConfigurationProfiles
                    .Where(cf => cf.Name == profile.Name &&
                                 cf.Version == profile.Version &&
                                 cf.TargetSoftware == profile.TargetSoftware)
                    .FirstOrDefaultAsync();
                // A missing profile is inserted and saved before any attribute is handled, so the
                // attributes can point at a stored row. If attribute seeding then fails, the
                // profile row stays in the database without them, and the next run adds them.
                if (dbProfile == null)
                {
                    logger.LogDebug("No Configuration profile found, Adding Configuration Profile: {Name} ({Version}) for {TargetSoftware} to database.",
                        profile.Name, profile.Version, profile.TargetSoftware);
                    try
                    {
                        // Both timestamps get the same value on insert. Only UpdatedAt is touched
                        // again later, and only when attributes are added.
                        profile.CreatedAt = seededAt;
                        profile.UpdatedAt = seededAt;
                        await dbcontext.ConfigurationProfiles.AddAsync(profile);
                        await dbcontext.SaveChangesAsync();
                    }
                    catch (Exception e)
                    {
                        // The new message embeds the inner exception's message, where the database
                        // provider usually reports the actual error, plus the full exception text.
                        // The new exception is created without an inner exception, so only that
                        // text carries the original.
                        throw new InvalidOperationException($"Error while adding Configuration Profile {profile.Name} ({profile.Version}) to database: {e.Message}, " +
                                                            $"inner exception: {e.InnerException?.Message}, exception: {e}");
                    }
                }
                else
                {
                    logger.LogDebug("Configuration Profile with name: {Name} ({Version}) for {TargetSoftware} found in database with Id: {Id}.",
                        dbProfile.Name, dbProfile.Version, dbProfile.TargetSoftware, dbProfile.Id);
                }

                // The profile is read again in both branches, so the code below always works with
                // an entity the context tracks. After an insert, EF's identity resolution returns
                // that same tracked instance, now holding its generated Id.
                dbProfile = await dbcontext.ConfigurationProfiles
                    .Where(cf => cf.Name == profile.Name &&
                                 cf.Version == profile.Version &&
                                 cf.TargetSoftware == profile.TargetSoftware)
                    .FirstOrDefaultAsync();
                // Reached only if the insert above left no row the query can find. It stops the
                // attribute work rather than attaching attributes to a missing profile.
                if (dbProfile == null)
                {
                    throw new InvalidOperationException($"Configuration Profile with name: {profile.Name}, version: {profile.Version} & " +
                                                        $"Target Software: {profile.TargetSoftware} not found in database.");
                }
                logger.LogDebug("Found profile with Id: {Id}, name: {Name}, version: {Version} & target software: {TargetSoftware}.",
                    dbProfile.Id, dbProfile.Name, dbProfile.Version, dbProfile.TargetSoftware);

                // This try wraps duplicate detection, attribute inserts, reordering and the save.
                // Any failure there is reported with the profile name and version before the outer
                // catch logs it.
                try
                {
                    // Check for duplicate keys that would cause EF tracking issues
                    var duplicateKeys = confAttributes
                        .GroupBy(ca => ca.Key)
                        .Where(g => g.Count() > 1)
                        .Select(g => g.Key)
                        .ToList();

                    // For example, two seed entries with Key logshipper_tls_enabled give
                    // duplicateKeys = [logshipper_tls_enabled]. None of this profile's attributes
                    // are then added, although the profile row saved above stays.
                    if (duplicateKeys.Any())
                    {
                        throw new InvalidOperationException($"Duplicate keys found in Configuration Attributes: {string.Join(", ", duplicateKeys)}");
                    }

                    logger.LogDebug("Retrieving configuration attributes linked with profile with name: {Name} and id: {Id} from database.",
                        dbProfile.Name, dbProfile.Id);

                    // Loads every attribute of this profile once. The existence check in the loop
                    // below runs against this in-memory list, so deciding whether a key is present
                    // costs no extra query.
                    var dbAttrs = await dbcontext.ConfAttributes
                        .Where(ca => ca.ConfigurationProfile.Id == dbProfile.Id)
                        .ToListAsync();

                    logger.LogDebug("Found {Count} configuration attributes linked with profile with name: {Name} and id: {Id} in database.",
                        dbAttrs.Count, dbProfile.Name, dbProfile.Id);
                    logger.LogDebug("Iterating over configuration attributes and adding missing ones to database.");

                    // For each seed attribute the loop first inserts it if absent, then aligns
                    // every stored row that has the same key. Both steps run for every key on
                    // every run.
                    foreach (var attr in confAttributes)
                    {
                        // A stored row counts as the same attribute only if it is marked IsDefault
                        // and has the same TargetSoftware and Key. A key stored only as a
                        // non-default row therefore also gets a new default row.
                        var _dbAttr = dbAttrs.FirstOrDefault(a => a.IsDefault == true && a.TargetSoftware == attr.TargetSoftware && a.Key == attr.Key);
                        if (_dbAttr == null)
                        {
                            // Linking through the navigation property lets EF set the foreign key
                            // to the stored profile's Id on save. The seed object itself becomes
                            // the new row, including its Value.
                            attr.ConfigurationProfile = dbProfile;
                            logger.LogDebug("Adding configuration attribute with key: {Key} value: {Value} to database.",
                                attr.Key, attr.Value.Substring(0, Math.Min(attr.Value.Length, 20)) + (attr.Value.Length > 20 ? "..." : ""));
                            // The attribute is only marked Added here. It is written by the single
                            // save at the end, together with all the other changes.
                            await dbcontext.ConfAttributes.AddAsync(attr);
                            // Records that the profile now has more attributes, so its UpdatedAt
                            // is bumped before saving.
                            profileGainedSettings = true;
                        }
                        else
                        {
                            logger.LogDebug("Configuration attribute with key: {Key} value: {Value} found in database.",
                                attr.Key, attr.Value.Substring(0, Math.Min(attr.Value.Length, 20)) + (attr.Value.Length > 20 ? "..." : ""));
                        }

                        logger.LogDebug("Retrieving all configuration attributes linked with profile with name: {Name} and id: {Id} from database.",
                            dbProfile.Name, dbProfile.Id);

                        // This query goes to the database, so it returns only rows already stored.
                        // An attribute added a moment ago is still pending and is not returned.
                        // Unlike the existence check above, it does not filter on IsDefault, so
                        // non-default rows with this key and target software are aligned as well.
                        var dbAttrsToAct = await dbcontext.ConfAttributes
                            .Where(ca => ca.ConfigurationProfile.Id == dbProfile.Id && ca.Key == attr.Key && ca.TargetSoftware == attr.TargetSoftware)
                            .ToListAsync();

                        logger.LogDebug("Found {Count} configuration attributes linked with profile with name: {Name} and id: {Id} in database.",
                            dbAttrsToAct.Count, dbProfile.Name, dbProfile.Id);
                        logger.LogDebug("Iterating over all configuration attributes with key: {Key} and updating Order values.", attr.Key);

                        // Each field is compared before it is written. Only real differences are
                        // marked modified and logged, so an unchanged row produces no UPDATE.
                        foreach (var dbAttrToAct in dbAttrsToAct)
                        {
                            // For example, a stored row with ConfigurationSectionOrder 3 and a
                            // seed with 99 ends up with 99, which moves the attribute's section to
                            // where the seed places it.
                            if (dbAttrToAct.ConfigurationSectionOrder != attr.ConfigurationSectionOrder)
                            {
                                dbAttrToAct.ConfigurationSectionOrder = attr.ConfigurationSectionOrder;
                                // Flagging the property makes it part of the UPDATE regardless of
                                // how change detection compares the old and new values. The same
                                // pattern is repeated for each field that is synced.
                                dbcontext.Entry(dbAttrToAct).Property(a => a.ConfigurationSectionOrder).IsModified = true;
                                logger.LogDebug("Updated {Key} attribute ConfigurationSectionOrder to '{NewValue}'",
                                    attr.Key, dbAttrToAct.ConfigurationSectionOrder);
                            }

                            // Same comparison and flagging as the section order, applied to the
                            // subsection order.
                            if (dbAttrToAct.ConfigurationSubSectionOrder != attr.ConfigurationSubSectionOrder)
                            {
                                dbAttrToAct.ConfigurationSubSectionOrder = attr.ConfigurationSubSectionOrder;
                                dbcontext.Entry(dbAttrToAct).Property(a => a.ConfigurationSubSectionOrder).IsModified = true;
                                logger.LogDebug("Updated {Key} attribute ConfigurationSubSectionOrder to '{NewValue}'",
                                    attr.Key, dbAttrToAct.ConfigurationSubSectionOrder);
                            }

                            // Order places the attribute within its subsection. Stored rows follow
                            // the seed's value, so reordering entries in the array takes effect on
                            // the next run.
                            if (dbAttrToAct.Order != attr.Order)
                            {
                                dbAttrToAct.Order = attr.Order;
                                dbcontext.Entry(dbAttrToAct).Property(a => a.Order).IsModified = true;
                                logger.LogDebug("Updated {Key} attribute Order to '{NewValue}'",
                                    attr.Key, dbAttrToAct.Order);
                            }

                            // The options count as equal only when both dictionaries exist, have
                            // the same number of entries and match pair by pair after sorting by
                            // key, so entry order is ignored. For example, {componentName:
                            // textarea} against the seed's {componentName: textarea, description:
                            // ...} differs in count and is replaced. A null on either side makes
                            // the result false.
                            var isEqual = (dbAttrToAct.DisplayOptions != null && attr.DisplayOptions != null) && dbAttrToAct.DisplayOptions.Count == attr.DisplayOptions.Count &&
                                dbAttrToAct.DisplayOptions.OrderBy(kvp => kvp.Key).SequenceEqual(attr.DisplayOptions.OrderBy(kvp => kvp.Key));

                            if (!isEqual)
                            {
                                // The stored row takes the seed's options outright, so any key
                                // present only in the stored dictionary is dropped.
                                dbAttrToAct.DisplayOptions = attr.DisplayOptions;
                                // As with the order fields, the property is flagged so the
                                // dictionary is included in the UPDATE however its change is
                                // detected.
                                dbcontext.Entry(dbAttrToAct).Property(a => a.DisplayOptions).IsModified = true;
                                logger.LogDebug("Updated {Key} attribute DisplayOptions to '{NewValue}'",
                                    attr.Key, dbAttrToAct.DisplayOptions);
                            }
                        }
                    }

                    // Only inserts bump the profile's UpdatedAt. The profile entity is tracked, so
                    // this change is saved along with the attributes.
                    if (profileGainedSettings)
                    {
                        dbProfile.UpdatedAt = seededAt;
                    }

                    logger.LogDebug("Saving changes to database.");
                    // One save writes the new attributes, the order and options updates and the
                    // profile timestamp together. They are stored or rejected as one unit.
                    await dbcontext.SaveChangesAsync();
                }
                catch (Exception e)
                {
                    // Both the duplicate-key error and database errors end up here. They are
                    // rewrapped with the profile's name and version so the log shows which seed
                    // failed.
                    throw new InvalidOperationException($"Error while adding Configuration Profile {profile.Name} ({profile.Version}) Attributes to database: {e.Message}, " +
                                                        $"inner exception: {e.InnerException?.Message}, exception: {e}");
                }
            }
            catch (Exception e)
            {
                // Logs the message at this level and rethrows. The calling profile method then
                // logs the same failure again with its own context.
                logger.LogError(e, e.Message);
                throw;
            }
        }

        /// <summary>
        /// Adds each built-in threat-intelligence feed whose CodeName is not stored yet. For feeds
        /// already stored it only fills gaps: a null FormatSettings, or a CreatedAt or UpdatedAt
        /// equal to dateTimeProvider.MinValue. Every other field of a stored feed, such as Status,
        /// Url or Order, is left as it is in the database. All changes go out in one synchronous
        /// save, and errors are rethrown to InitializeAsync.
        /// </summary>
        public static void AddDefaultFeeds(BrameRixContext dbcontext, AppConfig appConfig, IDateTimeProvider dateTimeProvider, ILogger logger)
        {
            try
            {
                // CodeName is the key feeds are matched on, so renaming one here seeds a second
                // feed instead of updating the first. All feeds start Disabled. Rule feeds use
                // Order 10 to 100 and set the StatusForNewRule, StatusForNewRuleRev and
                // StatusForCurrentRuleRev strings. The two indicator feeds use Order 1000 and
                // 1020, apply to IDSSoftware.All, and set IndicatorsScore and
                // ExpireIndicatorsAfter instead.
                var FeedsList = new[]
                {
                    new Feed
                    {
                        // Timestamps are taken from the provider while the array is built. Every
                        // feed object gets one even if it is never inserted, but only the feeds
                        // added below are saved with theirs.
                        CodeName = "EtOpen",
                        Name = "Emerging Threats Open Ruleset - Suricata",
                        Description = "Proofpoint ET Open is a timely and accurate rule set for detecting and blocking advanced threats",
                        Vendor = "Proofpoint",
                        License = "MIT",
                        LicenseUrl = "",
                        Url = "https://rules.emergingthreats.net/open/suricata-7/emerging-all.rules.tar.gz",
                        Status = FeedStatus.Disabled,
                        Type = FeedType.Rules,
                        FormatSettings = new FeedFormatSettings
                        {
                            Format = FeedFormatSettings.FeedFormat.Text
                        },
                        Software = IDSSoftware.Suricata,
                        UpdateFrequency = UpdateFrequency.EveryDay,
                        AuthData = new FeedAuthData
                        {
                            AuthType = FeedAuthType.None,
                        },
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
                        FormatSettings = new FeedFormatSettings
                        {
                            Format = FeedFormatSettings.FeedFormat.Text
                        },
                        Software = IDSSoftware.Suricata,
                        UpdateFrequency = UpdateFrequency.EveryDay,
                        AuthData = new FeedAuthData
                        {
                            AuthType = FeedAuthType.SecretCode,
                        },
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
                        FormatSettings = new FeedFormatSettings
                        {
                            Format = FeedFormatSettings.FeedFormat.Text
                        },
                        Software = IDSSoftware.Suricata,
                        UpdateFrequency = UpdateFrequency.EveryDay,
                        AuthData = new FeedAuthData
                        {
                            AuthType = FeedAuthType.None,
                        },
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
                        Description = "The Attack Detection Team searches for new vulnerabilities and 0-days, reproduces it " +
                                      "and creates PoC exploits to understand how these security flaws work and how " +
                                      "related attacks can be detected on the network layer. " +
                                      "Additionally, we are interested in malware and hackers’ TTPs, so we develop Suricata rules " +
                                      "for detecting all sorts of such activities",
                        Vendor = "Positive Technologies",
                        License = "Custom",
                        LicenseUrl = "https://raw.githubusercontent.com/ptresearch/AttackDetection/master/LICENSE",
                        Url = "https://raw.githubusercontent.com/ptresearch/AttackDetection/master/pt.rules.tar.gz",
                        Status = FeedStatus.Disabled,
                        Type = FeedType.Rules,
                        FormatSettings = new FeedFormatSettings
                        {
                            Format = FeedFormatSettings.FeedFormat.Text
                        },
                        Software = IDSSoftware.Suricata,
                        UpdateFrequency = UpdateFrequency.EveryDay,
                        AuthData = new FeedAuthData
                        {
                            AuthType = FeedAuthType.None,
                        },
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
                        Description = "Broad Ruleset composed of malware rules and other security-related countermeasures, " +
                                      "and curated by the Secureworks Counter Threat Unit research team.  This ruleset has " +
                                      "been enhanced with comprehensive and fully standard-compliant BETTER metadata " +
                                      "(https://better-schema.readthedocs.io/)",
                        Vendor = "Secureworks",
                        License = "Commercial",
                        LicenseUrl = "",
                        Url = "https://ws.secureworks.com/ti/ruleset/%secret-code%/Suricata_suricata-enhanced_latest.tgz",
                        Status = FeedStatus.Disabled,
                        Type = FeedType.Rules,
                        FormatSettings = new FeedFormatSettings
                        {
                            Format = FeedFormatSettings.FeedFormat.Text
                        },
                        Software = IDSSoftware.Suricata,
                        UpdateFrequency = UpdateFrequency.EveryDay,
                        AuthData = new FeedAuthData
                        {
                            AuthType = FeedAuthType.SecretCode,
                        },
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
                        Description = "High-fidelity, high-priority Ruleset composed mainly of malware-related countermeasures " +
                                      "and curated by the Secureworks Counter Threat Unit research team.",
                        Vendor = "Secureworks",
                        License = "Commercial",
                        LicenseUrl = "",
                        Url = "https://ws.secureworks.com/ti/ruleset/%secret-code%/Suricata_suricata-malware_latest.tgz",
                        Status = FeedStatus.Disabled,
                        Type = FeedType.Rules,
                        FormatSettings = new FeedFormatSettings
                        {
                            Format = FeedFormatSettings.FeedFormat.Text
                        },
                        Software = IDSSoftware.Suricata,
                        UpdateFrequency = UpdateFrequency.EveryDay,
                        AuthData = new FeedAuthData
                        {
                            AuthType = FeedAuthType.SecretCode,
                        },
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
                        Description = "Broad Ruleset composed of malware rules and other security-related countermeasures, " +
                                      "and curated by the Secureworks Counter Threat Unit research team.",
                        Vendor = "Secureworks",
                        License = "Commercial",
                        LicenseUrl = "",
                        Url = "https://ws.secureworks.com/ti/ruleset/%secret-code%/Suricata_suricata-security_latest.tgz",
                        Status = FeedStatus.Disabled,
                        Type = FeedType.Rules,
                        FormatSettings = new FeedFormatSettings
                        {
                            Format = FeedFormatSettings.FeedFormat.Text
                        },
                        Software = IDSSoftware.Suricata,
                        UpdateFrequency = UpdateFrequency.EveryDay,
                        AuthData = new FeedAuthData
                        {
                            AuthType = FeedAuthType.SecretCode,
                        },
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
                        Description = "The SSL Blacklist (SSLBL) is a project of abuse.ch with the goal of detecting " +
                                      "malicious SSL connections, by identifying and blacklisting SSL certificates used " +
                                      "by botnet C&C servers. you can use the SSLBL's Suricata SSL Certificate Ruleset " +
                                      "to detect and/or block malicious SSL connections in your network based on the SSL " +
                                      "certificate fingerprint.",
                        Vendor = "Abuse.ch",
                        License = "Non-Commercial",
                        LicenseUrl = "",
                        Url = "https://sslbl.abuse.ch/blacklist/sslblacklist_tls_cert.tar.gz",
                        Status = FeedStatus.Disabled,
                        Type = FeedType.Rules,
                        FormatSettings = new FeedFormatSettings
                        {
                            Format = FeedFormatSettings.FeedFormat.Text
                        },
                        Software = IDSSoftware.Suricata,
                        UpdateFrequency = UpdateFrequency.EveryDay,
                        AuthData = new FeedAuthData
                        {
                            AuthType = FeedAuthType.None,
                        },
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
                        Description = "you can use the SSLBL's Suricata JA3 FingerprintRuleset to detect and/or block " +
                                      "malicious SSL connections in your network based on the JA3 fingerprint.",
                        Vendor = "Abuse.ch",
                        License = "Non-Commercial",
                        LicenseUrl = "",
                        Url = "https://sslbl.abuse.ch/blacklist/ja3_fingerprints.tar.gz",
                        Status = FeedStatus.Disabled,
                        Type = FeedType.Rules,
                        FormatSettings = new FeedFormatSettings
                        {
                            Format = FeedFormatSettings.FeedFormat.Text
                        },
                        Software = IDSSoftware.Suricata,
                        UpdateFrequency = UpdateFrequency.EveryDay,
                        AuthData = new FeedAuthData
                        {
                            AuthType = FeedAuthType.None,
                        },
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
                        CodeName = "communityHunting",
                        Name = "@hunt-rules-author Threat hunting Ruleset",
                        Description = "Heuristic ruleset for hunting. Focus on anomaly detection and showcasing latest " +
                                      "engine features, not performance.",
                        Vendor = "@hunt-rules-author",
                        License = "GPLv3",
                        LicenseUrl = "",
                        Url = "https://rules.hunting.example/hunting-rules/master/hunting.rules",
                        Status = FeedStatus.Disabled,
                        Type = FeedType.Rules,
                        FormatSettings = new FeedFormatSettings
                        {
                            Format = FeedFormatSettings.FeedFormat.Text
                        },
                        Software = IDSSoftware.Suricata,
                        UpdateFrequency = UpdateFrequency.EveryDay,
                        AuthData = new FeedAuthData
                        {
                            AuthType = FeedAuthType.None,
                        },
                        StatusForNewRule = "Enabled",
                        StatusForNewRuleRev = "KeepCurrentStatus",
                        StatusForCurrentRuleRev = "Expired",
                        ImportOldRuleRev = false,
                        Order = 50,
                        CreatedAt = dateTimeProvider.UtcNow,
                        UpdatedAt = dateTimeProvider.UtcNow,
                    },
                    new Feed
                    {
                        CodeName = "abuse_ch_FeodoTrackerBotnetC2",
                        Name = "abuse.ch Feodo Tracker Botnet C2 IP",
                        Description = "abuse.ch Feodo Tracker offers a blocklist of IP addresses that are associated " +
                                      "with Dridex, Heodo (aka Emotet) and TrickBot botnet C&Cs that can be used to " +
                                      "detect and block botnet C2 traffic from infected machines towards the internet.",
                        Vendor = "abuse.ch",
                        License = "Free",
                        LicenseUrl = "",
                        Url = "https://feodotracker.abuse.ch/downloads/ipblocklist.csv",
                        Status = FeedStatus.Disabled,
                        Type = FeedType.IOC,
                        FormatSettings = new FeedFormatSettings
                        {
                            Format = FeedFormatSettings.FeedFormat.Custom
                        },
                        IndicatorsScore = 8,
                        Software = IDSSoftware.All,
                        UpdateFrequency = UpdateFrequency.EveryHour,
                        AuthData = new FeedAuthData
                        {
                            AuthType = FeedAuthType.None,
                        },
                        ExpireIndicatorsAfter = 42,
                        Order = 1000,
                        CreatedAt = dateTimeProvider.UtcNow,
                        UpdatedAt = dateTimeProvider.UtcNow,
                    },
                    new Feed
                    {
                        CodeName = "abuse_ch_ThreatFox",
                        Name = "abuse.ch ThreatFox IOCs feed",
                        Description = "ThreatFox is a free platform from abuse.ch with the goal of sharing indicators " +
                                      "of compromise (IOCs) associated with malware with the infosec community, AV vendors " +
                                      "and threat intelligence providers.",
                        Vendor = "abuse.ch",
                        License = "Free",
                        LicenseUrl = "",
                        Url = "https://threatfox-api.abuse.ch/api/v1/",
                        Status = FeedStatus.Disabled,
                        Type = FeedType.IOC,
                        FormatSettings = new FeedFormatSettings
                        {
                            Format = FeedFormatSettings.FeedFormat.Custom
                        },
                        IndicatorsScore = 8,
                        Software = IDSSoftware.All,
                        UpdateFrequency = UpdateFrequency.EveryHour,
                        AuthData = new FeedAuthData
                        {
                            AuthType = FeedAuthType.ApiKey,
                            ApiKey = string.Empty,
                        },
                        ExpireIndicatorsAfter = 42,
                        Order = 1020,
                        CreatedAt = dateTimeProvider.UtcNow,
                        UpdatedAt = dateTimeProvider.UtcNow,
                    },
                };

                // The inner try adds context to a failure in the loop or the save before the outer
                // catch logs it.
                try
                {
                    // Each feed costs one database query, and only the CodeName is compared.
                    foreach (var feed in FeedsList)
                    {
                        // The query is synchronous and tracked, so a stored feed can be edited in
                        // place and written by the SaveChanges below.
                        var dbFeed = dbcontext.Feeds
                            .Where(f => f.CodeName == feed.CodeName)
                            .FirstOrDefault();
                        // A missing feed is added as the seed object itself, with its Disabled
                        // status, Order and timestamps.
                        if (dbFeed == null)
                        {
                            logger.LogDebug("Adding feed: ({FeedName}) to Database.", feed.Name);
                            // The feed is only marked Added here. Stored feeds skip this branch
                            // and reach the backfills below.
                            dbcontext.Feeds.Add(feed);
                        }

                        // Backfill missing format settings
                        if (dbFeed != null && dbFeed.FormatSettings == null)
                        {
                            // An older row without format settings gets the same default a new
                            // feed would get: Text for the rule feeds and Custom for the indicator
                            // feeds.
                            dbFeed.FormatSettings = feed.FormatSettings;
                            // Flagging the property makes the backfilled settings part of the
                            // UPDATE whatever change detection makes of the assigned object.
                            dbcontext.Entry(dbFeed).Property(x => x.FormatSettings).IsModified = true;
                        }

                        // Backfill unset timestamps
                        if (dbFeed != null && dbFeed.CreatedAt == dateTimeProvider.MinValue)
                        {
                            // A value equal to the provider's MinValue marks a timestamp that was
                            // never set, and it gets the current time instead. CreatedAt and
                            // UpdatedAt are checked independently, so a row may need only one of
                            // them filled in.
                            dbFeed.CreatedAt = dateTimeProvider.UtcNow;
                            dbcontext.Entry(dbFeed).Property(x => x.CreatedAt).IsModified = true;
                        }
                        if (dbFeed != null && dbFeed.UpdatedAt == dateTimeProvider.MinValue)
                        {
                            // Same backfill as for CreatedAt, taken from a separate UtcNow call.
                            dbFeed.UpdatedAt = dateTimeProvider.UtcNow;
                            dbcontext.Entry(dbFeed).Property(x => x.UpdatedAt).IsModified = true;
                        }
                    }
                    logger.LogDebug("Saving changes to database.");
                    // Additions and backfills are saved together. When no feed was added or
                    // backfilled, this writes nothing.
                    dbcontext.SaveChanges();
                }
                catch (Exception e)
                {
                    // Wraps the failure in a plain Exception whose message carries the inner
                    // message and the full original text. The outer catch logs it and rethrows it
                    // unchanged.
                    throw new Exception($"Error while adding Threat Intel Feeds to database: {e.Message}, " +
                                        $"inner exception: {e.InnerException?.Message}, exception: {e}");
                }
            }
            catch (Exception e)
            {
                // Only the message is logged, without the exception object. For failures from the
                // inner block, that message already holds the full original exception text.
                logger.LogError(e.Message);
                throw;
            }
        }

        /// <summary>
        /// Inserts each default setting whose Group and Name pair is not stored yet. Existing
        /// settings are never updated, so changing a default Value here only affects databases that
        /// lack that setting. Every value is a string: true or false for switches, digits for
        /// numbers, and {} for AppUpdatesCheckResults. Errors are wrapped, logged and rethrown.
        /// </summary>
        public static void AddDefaultSettings(BrameRixContext dbcontext, AppConfig appConfig, IDateTimeProvider dateTimeProvider, ILogger logger)
        {
            try
            {
                // The instance id is resolved before the defaults are built because the InstanceId
                // setting's Value needs it. The resolution runs on every call, even when that
                // setting already exists and its seed is then discarded.
                var telemetryInstanceId = ResolveTelemetryInstanceId(dbcontext, logger);

                // Settings are identified by Group plus Name, so the same Name could be used in
                // two groups. Each pair appears once in this array.
                var BrameRixDefaultSettings = new[]
                {
                    new Setting { Group = "IndicatorsAlerting", Name = "IndicatorsAlertingIsEnabled", Value = "true" },
                    new Setting { Group = "IndicatorsAlerting", Name = "AlertOnOutboundConnectionsToMaliciousIPs", Value = "true" },
                    new Setting { Group = "IndicatorsAlerting", Name = "AlertOnInboundConnectionsFromMaliciousIPs", Value = "true" },
                    new Setting { Group = "IndicatorsAlerting", Name = "AlertOnDNSQueriesToMaliciousFQDNs", Value = "true" },
                    new Setting { Group = "IndicatorsAlerting", Name = "AlertOnHttpRequestsToMaliciousFQDNs", Value = "true" },
                    new Setting { Group = "IndicatorsAlerting", Name = "AlertOnTlsConnectionsToMaliciousFQDNs", Value = "true" },
                    new Setting { Group = "IndicatorsAlerting", Name = "AlertOnMaliciousFilesDownloads", Value = "true" },
                    new Setting { Group = "IndicatorsAlerting", Name = "AlertOnMaliciousFilesUploads", Value = "true" },
                    new Setting { Group = "IndicatorsAlerting", Name = "DeleteExpiredIndicators", Value = "true" },
                    new Setting { Group = "IndicatorsAlerting", Name = "DeleteExpiredIndicatorsAfter", Value = "42" },

                    new Setting { Group = "IdsRulesTransformation", Name = "TransformRuleAction", Value = "true" },
                    new Setting { Group = "IdsRulesTransformation", Name = "TransformPriorityKeyword", Value = "true" },
                    new Setting { Group = "IdsRulesTransformation", Name = "TransformThresholdKeyword", Value = "true" },
                    new Setting { Group = "IdsRulesTransformation", Name = "TransformTargetKeyword", Value = "true" },
                    new Setting { Group = "IdsRulesTransformation", Name = "UseHeuristicsToSetTargetKeyword", Value = "true" },
                    new Setting { Group = "IdsRulesTransformation", Name = "InjectUserAddedAttributesToRulesMetadataKeyword", Value = "true" },
                    new Setting { Group = "IdsRulesTransformation", Name = "InjectRuleIdToRulesMetadataKeyword", Value = "true" },
                    new Setting { Group = "IdsRulesTransformation", Name = "InjectRuleUrlToRulesMetadataKeyword", Value = "true" },
                    new Setting { Group = "IdsRulesTransformation", Name = "InjectCategoryToRulesMetadataKeyword", Value = "true" },
                    new Setting { Group = "IdsRulesTransformation", Name = "InjectExtractedReferencesToRulesMetadataKeyword", Value = "true" },
                    new Setting { Group = "IdsRulesTransformation", Name = "TransformExternalNetToAny", Value = "false" },

                    new Setting { Group = "IdsRulesManagement", Name = "DeleteExpiredRules", Value = "true" },
                    new Setting { Group = "IdsRulesManagement", Name = "DeleteExpiredRulesAfter", Value = "183" },

                    new Setting { Group = "generic", Name = "AppUpdatesCheckResults", Value = "{}" },

                    new Setting { Group = "ClusterOperations", Name = "PackageManagerTaskTimeoutSeconds", Value = "300" },
                    new Setting { Group = "ClusterOperations", Name = "QuickOperationTimeoutSeconds", Value = "300" },
                    new Setting { Group = "ClusterOperations", Name = "LongOperationTimeoutSeconds", Value = "1800" },

                    new Setting { Group = "Telemetry", Name = "CheckForUpdatesEnabled", Value = "true" },
                    new Setting { Group = "Telemetry", Name = "TelemetryEnabled", Value = "true" },
                    new Setting { Group = "Telemetry", Name = "InstanceId", Value = telemetryInstanceId },
                };
                try
                {
                    // One timestamp is shared by every setting added in this run.
                    var now = dateTimeProvider.UtcNow;
                    foreach (var setting in BrameRixDefaultSettings)
                    {
                        // One synchronous query per setting, matching on both Group and Name.
                        var dbSetting = dbcontext.Settings
                                                    .FirstOrDefault(s => s.Group == setting.Group && s.Name == setting.Name);
                        // Only absent settings are added. A stored setting keeps whatever value it
                        // has, even if it differs from the default here.
                        if (dbSetting == null)
                        {
                            logger.LogDebug("Adding BrameRix default settings: {SettingName} to Database.", setting.Name);
                            // New settings get the same CreatedAt and UpdatedAt. Stored settings
                            // are not touched, so their timestamps stay as they were.
                            setting.CreatedAt = now;
                            setting.UpdatedAt = now;
                            dbcontext.Settings.Add(setting);
                        }
                    }
                    logger.LogDebug("Saving changes to database.");
                    // Saves all newly added settings together. When every default already exists,
                    // nothing is written.
                    dbcontext.SaveChanges();
                }
                catch (Exception e)
                {
                    // Rewraps the failure with the inner message and full text before the outer
                    // catch logs it and rethrows.
                    throw new Exception($"Error while adding default settings to database: {e.Message}, " +
                                        $"inner exception: {e.InnerException?.Message}, exception: {e}");
                }
            }
            catch (Exception e)
            {
                // Logs with the exception object and rethrows, so InitializeAsync stops before
                // permissions and roles are seeded.
                logger.LogError(e, e.Message);
                throw;
            }
        }

        /// <summary>
        /// Reads the stored InstanceId, or null when no such setting exists, and passes it to
        /// Utils.ResolveAndPublishTelemetryInstanceId. The returned value becomes the seed Value of
        /// the InstanceId setting.
        /// </summary>
        private static string ResolveTelemetryInstanceId(BrameRixContext dbcontext, ILogger logger)
        {
            // Only the value is needed, so the query is not tracked
            var dbInstanceIdValue = dbcontext.Settings.AsNoTracking()
                .Where(s => s.Group == "Telemetry" && s.Name == "InstanceId")
                .Select(s => s.Value)
                .FirstOrDefault();
            return Utils.ResolveAndPublishTelemetryInstanceId(dbInstanceIdValue, logger, null);
        }

        /// <summary>
        /// Reseeds permissions and roles only when no role with the admin name holds at least one
        /// permission. For example, an admin role that exists with zero RolePermissions counts as
        /// missing, so both seeds run. An admin role with any permission skips them, so permission
        /// descriptions are not refreshed on that path.
        /// </summary>
        public static async Task SeedPermissionsAndRolesIfAdminRoleMissingAsync(
            BrameRixContext dbcontext,
            IDateTimeProvider dateTimeProvider,
            ILogger logger)
        {
            // AnyAsync runs a single existence query that combines the name match with the
            // permission check. A database with no roles at all therefore also triggers seeding.
            var adminNotExists = !await dbcontext.Roles
                .AnyAsync(r => r.Name == BuiltInRolesList.Admin.Name && r.RolePermissions.Any());

            if (adminNotExists)
            {
                logger.LogDebug("Admin role is missing or has no permissions, seeding permissions and roles...");
                // Permissions are seeded before roles, in the same order InitializeAsync uses.
                SeedPermissions(dbcontext, logger);
                SeedRoles(dbcontext, dateTimeProvider, logger);
                logger.LogDebug("Permissions and roles seeded successfully.");
            }
            else
            {
                logger.LogDebug("Admin role already exists with permissions, skipping seeding.");
            }
        }

        /// <summary>
        /// Makes the Permissions table match PermissionsList.GetAllPermissionsInfo(). Missing names
        /// are added, rows whose description or group changed are updated, and names no longer in
        /// the list are deleted, all in one SaveChanges. Name is the identity, so renaming a
        /// permission in the list deletes the old row and inserts a new one instead of updating it.
        /// </summary>
        public static void SeedPermissions(BrameRixContext dbcontext, ILogger logger)
        {
            try
            {
                logger.LogDebug("Starting seeding RBAC permissions");
                // Materialised with ToList because the list is used twice: once for the
                // add-or-update loop and once to build the name set for removals.
                var permissions = PermissionsList.GetAllPermissionsInfo().Select(p => new Permission
                {
                    Name = p.Name,
                    Group = p.Group,
                    Description = p.Description
                }).ToList();

                // Seed data into the database if there's no matching permission
                foreach (var permission in permissions)
                {
                    // Looked up by Name only, with one synchronous query per permission. The
                    // result is tracked, so the edits below are saved by the SaveChanges at the
                    // end.
                    var dbPermission = dbcontext.Permissions.FirstOrDefault(p => p.Name == permission.Name);
                    if (dbPermission == null)
                    {
                        logger.LogDebug("Adding permission: {PermissionName}, Group: {Group}", permission.Name, permission.Group);
                        // The permission is only marked Added here. It is saved together with the
                        // updates and removals.
                        dbcontext.Permissions.Add(permission);
                    }
                    else if (dbPermission.Description != permission.Description || dbPermission.Group != permission.Group)
                    {
                        // Update description or group if it has changed
                        dbPermission.Description = permission.Description;
                        dbPermission.Group = permission.Group;
                        // Setting the whole entity to Modified makes the UPDATE write every mapped
                        // column of the permission, not only the two compared above.
                        dbcontext.Entry(dbPermission).State = EntityState.Modified;
                        logger.LogDebug("Updating permission: {PermissionName}, Group: {Group}", permission.Name, permission.Group);
                    }
                    else
                    {
                        logger.LogDebug("Permission already exists: {PermissionName}, Group: {Group})", permission.Name, permission.Group);
                    }
                }

                // The names come from the in-memory list, and EF turns Contains into an SQL IN
                // condition, so the rows to delete are found in one query. The list is the
                // complete source: a stored name absent from it is removed, and an empty list
                // would match every stored permission.
                var permissionsToRemove = dbcontext.Permissions
                    .Where(p => !permissions.Select(up => up.Name).Contains(p.Name))
                    .Include(p => p.RolePermissions)
                    .ToList();

                // When every stored name is still in the list, nothing is removed and only the
                // adds and updates are saved.
                if (permissionsToRemove.Any())
                {
                    logger.LogDebug("Removing {Count} permissions from database: {Permissions}",
                        permissionsToRemove.Count, string.Join(", ", permissionsToRemove.Select(p => p.Name)));
                    // RemoveRange only marks the permissions deleted. Their role links, loaded by
                    // the Include above, are tracked too, and on save they are handled according
                    // to how that relationship is configured.
                    dbcontext.Permissions.RemoveRange(permissionsToRemove);
                }

                logger.LogDebug("Saving permission changes to database");
                // Adds, updates and deletions are written in one save.
                dbcontext.SaveChanges();
            }
            catch (Exception ex)
            {
                // Logged with the exception object and rethrown, so both InitializeAsync and the
                // admin-check method stop here without seeding roles.
                logger.LogError(ex, "Error seeding RBAC permissions");
                throw;
            }
        }
    }
}
