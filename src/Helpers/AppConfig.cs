/*
 * Holds the startup settings, grouped into database, hosting, certificate, logging and advanced
 * sections, each a Validatable whose data-annotation attributes describe the allowed values.
 * AppConfig.Validate checks every section and then the root object, and adds one cross-field rule
 * that the attributes cannot express. GetApiUrl and GetUrl then build the base address handed to
 * managed sensors from the hosting values, preferring ExternalUrl over the listening URL.
 */
using BrameRix.Infrastructure;
using BrameRix.Security.Validation;
using System.ComponentModel.DataAnnotations;

namespace BrameRix.Helpers;
#nullable disable

public class DatabaseSettings : Validatable
{
    /// <summary>
    /// With nullable annotations disabled in this file, Host and other settings without an
    /// initialiser start as null, and Required is what rejects a missing value.
    /// </summary>
    [Required]
    public string Host { get; set; }
    public int Port { get; set; } = 3306;

    [Required]
    public string Name { get; set; }

    [Required]
    public string Username { get; set; }
    public string Password { get; set; } = "";

    /// <summary>
    /// CommandTimeout is in seconds; values below 60 fail validation, and the default is 120.
    /// </summary>
    [Range(60, int.MaxValue, ErrorMessage = "CommandTimeout must be at least 60 seconds")]
    public int CommandTimeout { get; set; } = 120;
}

/// <summary>
/// No validation attributes are declared, so both Path and Password may be left unset.
/// </summary>
public class Certificate : Validatable
{
    /// <summary>
    /// Path to a PFX certificate bundle.
    /// </summary>
    public string Path { get; set; }

    /// <summary>
    /// Password to the PFX certificate bundle defined in the `Path` setting.
    /// </summary>
    public string Password { get; set; }
}

public class HostingSettings : Validatable
{
    /// <summary>
    /// URL is the listening address and may contain a wildcard, while ExternalUrl is rejected if it
    /// contains '*' anywhere.
    /// </summary>
    [Required]
    [Url]
    [ValidHostingUrl]
    public string URL { get; set; }
    public Certificate Certificate { get; set; }

    /// <summary>
    /// Optional externally reachable base URL used for the URLs the controller generates and hands to
    /// managed hosts. When unset these are derived from the listening URL and the PathPrefix.
    /// </summary>
    [Url]
    [ValidHostingUrl]
    [RegularExpression(@"^(?!.*\*).*$", ErrorMessage = "ExternalUrl cannot contain wildcards (*). It must be a specific, accessible URL that Suricata hosts can use to reach BrameRix.")]
    public string ExternalUrl { get; set; }

    /// <summary>
    /// Optional base path under which the API is served, e.g. "/bramerix" when a reverse proxy exposes
    /// the API at https://example.com/bramerix/api/v1/. Empty/unset (the default) means the root path is used.
    /// Must start with "/" and must not end with "/", e.g. "/bramerix".
    /// </summary>
    [RegularExpression(@"^$|^/[^/].*[^/]$", ErrorMessage = "PathPrefix must start with '/' and not end with '/', e.g. '/bramerix'")]
    public string PathPrefix { get; set; } = "";
}

public class Logging : Validatable
{
    public string LogFile { get; set; } = "/var/log/bramerix/bramerix.log";

    [RegularExpression(@"^Fatal|Error|Warning|Information|Debug|Verbose$", ErrorMessage = "Unsupported value for LogLevel, possible values: Fatal, Error, Warning, Information, Debug, Verbose")]
    public string LogLevel { get; set; } = "Information";
    /// <summary>
    /// The template uses Serilog output-template tokens for timestamp, level, message, new line and
    /// exception.
    /// </summary>
    public string LogTemplate { get; set; } = "{Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{Level}] {Message}{NewLine}{Exception}";
}

public class AdvancedSettings : Validatable
{
    /// <summary>
    /// Every request runs as the anonymous admin when this is on; it is how a fresh installation
    /// adds its first account.
    /// </summary>
    public bool DisableAuthentication { get; set; } = false;

    /// <summary>
    /// The playbook file; its directory also holds files/ with the configuration profile templates.
    /// </summary>
    [Required]
    public string AnsiblePlaybooksPath { get; set; } = "/opt/bramerix/ansible/playbook.yml";

    [ValidExecutablePath]
    public string AnsiblePlaybookBinaryPath { get; set; }

    public bool EnableAnsibleTaskProfiling { get; set; } = false;

    [Required]
    public string AwsExportsNamePrefix { get; set; } = "bramerix";

    [Required]
    public string GeneratedFileCachePath { get; set; } = "/var/cache/bramerix";

    [Range(1, int.MaxValue)]
    public int GeneratedPayloadCacheLifetimeMinutes { get; set; } = 60;

    [Range(1, int.MaxValue)]
    public int GeneratedPayloadRetryAfterSeconds { get; set; } = 10;

    /// <summary>
    /// "RSA", or anything else for ECDSA.
    /// </summary>
    public string SSHKeyType { get; set; } = "RSA";

    public int SSHKeySize { get; set; } = 4096;

    public string BuiltInPackagesRepositoryDictionariesPath { get; set; } = "/opt/bramerix/packages";

    public string UserCustomPackagesRepositoryDictionariesPath { get; set; } = "/opt/bramerix/custom-packages";

    [Range(1, int.MaxValue)]
    public int IndicatorsFetchChunkRows { get; set; } = 10000;

    [Range(1, int.MaxValue)]
    public int RulesFetchChunkRows { get; set; } = 10000;

    /// <summary>
    /// The update and telemetry server the update check, the snapshot and the failure reports go
    /// to; null means the vendor's address.
    /// </summary>
    public string TelemetryServerUrl { get; set; } = null;
}

public class AppConfig : Validatable
{
    [Required]
    public DatabaseSettings Database { get; set; } = new DatabaseSettings();

    [Required]
    [ValidHttpsHostingSettings]
    public HostingSettings Hosting { get; set; } = new HostingSettings();

    public bool DemoModeEnabled { get; set; } = false;

    [Obsolete("LicenseKey in appsettings.json is deprecated. License keys are now managed through the BrameRix web UI or via the '--set-license-key' CLI option. This field will be removed in a future version.")]
    public string LicenseKey { get; set; }

    public Logging Logging { get; set; } = new Logging();

    public AdvancedSettings AdvancedSettings { get; set; } = new AdvancedSettings();

    [Required]
    [IsSecureEncryptionKey]
    public string EncryptionKey { get; set; }

    public void Validate()
    {
        Database.Validate("Invalid configuration in Database section");
        Hosting.Validate("Invalid configuration in Hosting section");
        Hosting.Certificate?.Validate("Invalid configuration in Hosting->Certificate section");
        Logging.Validate("Invalid configuration in Logging section");
        AdvancedSettings.Validate("Invalid configuration in AdvancedSettings section");
        Validate("Invalid values in configuration file.");

        // A wildcard in Hosting.URL does not tell managed hosts which address to use,
        // so an explicit ExternalUrl is required in that case.
        if (Hosting.URL is not null && Hosting.URL.Contains('*') && string.IsNullOrEmpty(Hosting.ExternalUrl))
        {
            throw new StartupConfigurationException($"Hosting -> URL is set to '{Hosting.URL}', which binds BrameRix to every network interface but does not tell it which address managed Suricata hosts should use to reach it - so those hosts would be unable to pull their rules and indicators. Set Hosting -> ExternalUrl to a URL those hosts can resolve (for example https://bramerix.example.com), or replace the wildcard in Hosting -> URL with a specific address.");
        }
    }

    public string GetApiUrl()
    {
        if (string.IsNullOrEmpty(Hosting.URL))
            throw new InvalidOperationException("The Hosting -> URL is not set in the configuration file or enviorment variables.");

        // An explicitly configured ExternalUrl wins. Otherwise fall back to the listening URL,
        // appending any configured PathPrefix for deployments served under a sub-path.
        string baseUrl;
        if (!string.IsNullOrEmpty(Hosting.ExternalUrl))
        {
            // Trailing slashes are trimmed so the fixed "/api/v1/" suffix never produces a double
            // slash.
            baseUrl = Hosting.ExternalUrl.TrimEnd('/');
        }
        else
        {
            baseUrl = Hosting.URL.TrimEnd('/');
            if (!string.IsNullOrEmpty(Hosting.PathPrefix))
                baseUrl = baseUrl + Hosting.PathPrefix.TrimEnd('/');
        }
        return baseUrl + "/api/v1/";
    }

    public string GetUrl()
    {
        if (string.IsNullOrEmpty(Hosting.URL))
            throw new InvalidOperationException("The Hosting -> URL is not set in the configuration file or enviorment variables.");

        // An explicitly configured ExternalUrl wins. Otherwise fall back to the listening URL,
        // appending any configured PathPrefix for deployments served under a sub-path.
        string baseUrl;
        if (!string.IsNullOrEmpty(Hosting.ExternalUrl))
        {
            baseUrl = Hosting.ExternalUrl.TrimEnd('/');
        }
        else
        {
            baseUrl = Hosting.URL.TrimEnd('/');
            if (!string.IsNullOrEmpty(Hosting.PathPrefix))
                baseUrl = baseUrl + Hosting.PathPrefix.TrimEnd('/');
        }
        return baseUrl.TrimEnd('/');
    }
}
