using System;
using System.ComponentModel.DataAnnotations;
using System.IdentityModel.Tokens.Jwt;
using BrameRix.Security.Validation;

namespace BrameRix.Helpers;

public class DatabaseSettings : Validatable
{
    [Required]
    public string Host { get; set; }

    public int Port { get; set; } = 3306;

    [Required]
    public string Name { get; set; }

    [Required]
    public string Username { get; set; }

    public string Password { get; set; } = "";

    [Range(60, int.MaxValue, ErrorMessage = "CommandTimeout must be at least 60 seconds")]
    public int CommandTimeout { get; set; } = 120;
}

public class Certificate : Validatable
{
    public string Path { get; set; }
    public string Password { get; set; }
}

public class HostingSettings : Validatable
{
    [Required]
    [Url]
    [ValidHostingUrl]
    public string URL { get; set; }
    public Certificate Certificate { get; set; }
    
    [Url]
    [ValidHostingUrl]
    [RegularExpression(@"^(?!.*\*).*$", ErrorMessage = "ExternalUrl cannot contain wildcards (*). It must be a specific, accessible URL that Suricata hosts can use to reach BrameRix.")]
    public string ExternalUrl { get; set; }
    
    [RegularExpression(@"^$|^/[^/].*[^/]$", ErrorMessage = "PathPrefix must start with '/' and not end with '/', e.g. '/bramerix'")]
    public string PathPrefix { get; set; } = "";
}

public class License
{
    public string LicenseId { get; set; }
    public string ClientName { get; set; }
    public DateTime StartDate { get; set; }
    public DateTime ExpiryDate { get; set; }
    public int Clusters { get; set; }
    public int Servers { get; set; }
    public int Users {get; set; }
    public int AwsRegions { get; set; }
    public LicenseType LicenseType { get; set; }
}

public class Logging : Validatable
{
    public string LogFile { get; set; } = @"/var/log/bramerix/bramerix.log";
    
    [RegularExpression("^Fatal|Error|Warning|Information|Debug|Verbose$", ErrorMessage = "Unsupported value for LogLevel, possible values: Fatal, Error, Warning, Information, Debug, Verbose")]
    public string LogLevel { get; set; } = "Information";
    
    public string LogTemplate { get; set; } = "{Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{Level}] {Message}{NewLine}{Exception}";
}

public class AppConfig : Validatable
{
    // Database: database server conenction settings.
    [Required]
    public DatabaseSettings Database { get; set; } = new DatabaseSettings();

    // Hosting: WUI and API HTTP and/or HTTPS server web host settings.
    [Required]
    [ValidHttpsHostingSettings]
    public HostingSettings Hosting { get; set; } = new HostingSettings();

    // Logging: Defaults. Limited available options to simplfy this setting.
    public Logging Logging { get; set; } = new Logging();

    // AdvancedSettings: contains 'developer' related only settings. There is no need for
    // an ordinary user to use this section.
    public AdvancedSettings AdvancedSettings { get; set; } = new AdvancedSettings();

    /// <summary>
    /// LicenseKey: Get/Set Setting
    /// Private fields hold the license settings.
    /// Must not be null to have the app start.
    /// </summary>
    private string _licenseKey;

    /// <summary>
    /// License: Used to help return specific license settings.
    /// </summary>
    private License License { get; set;}

    /// <summary>
    /// DemoModeEnabled
    /// From the configuration file, used to run the app in Demo Mode exposing
    /// all the app features for demo and product testing purposes.
    /// </summary>
    public bool DemoModeEnabled {get; set; }

    public string GetLicenseId() 
    {
        return License.LicenseId;
    }

    public int GetLicensedClustersCount()
    {
        return License.Clusters;
    }

    public int GetLicensedServersCount()
    {
        return License.Servers;
    }

    public int GetLicensedUsersCount()
    {
        return License.Users;
    }

    public int GetLicensedAwsRegionsCount()
    {
        if (License.LicenseType == LicenseType.Enterprise)
            return License.AwsRegions;
        else
            return 0;
    }
    
    public DateTime GetLicenseStartDate() 
    {
        return License.StartDate;
    }

    public DateTime GetLicenseExpiryDate() 
    {
        return License.ExpiryDate;
    }

    public string GetLicenseClientName()
    {
        return License.ClientName;
    }

    public LicenseType GetLicenseType()
    {
        return License.LicenseType;
    }
    public bool IsLicenseProfissionalOrEnterprise()
    {
        if (License == null)
            return false;
        
        return License.LicenseType == LicenseType.Professional || License.LicenseType == LicenseType.Enterprise;
    }
    
    [Required]
    public string LicenseKey
    {
        // Getter: Stored private in this class.
        get { return _licenseKey; }

        // Setter: Stores license into private fields.
        set
        { 
            _licenseKey = value;

            // Store the license settings into a valid License instance.
            License = new License();

            if (!string.IsNullOrWhiteSpace(value))
            {
                JwtSecurityToken jwt;

                try
                {
                    jwt = new JwtSecurityToken(value);
                }
                catch (Exception ex)
                {
                    // Let the application start if the parsing fails.
                    // This behavior will let the app start even if the current licence is not valid.
                    return;
                }

                this.License.LicenseId = jwt.Claims.First(c => c.Type == "LicenseId").Value;
                this.License.ClientName = jwt.Claims.First(c => c.Type == "ClientName").Value;
                this.License.StartDate = jwt.ValidFrom;
                this.License.ExpiryDate = jwt.ValidTo;

                try
                {
                    this.License.Clusters = int.Parse(jwt.Claims.First(c => c.Type == "Clusters").Value);
                }
                catch (Exception ex)
                {
                    this.License.Clusters = 0;
                }
                try
                {
                    this.License.Servers = int.Parse(jwt.Claims.First(c => c.Type == "Servers").Value);
                }
                catch (Exception ex)
                {
                    this.License.Servers = 0;
                }
                try
                {
                    this.License.Users = int.Parse(jwt.Claims.First(c => c.Type == "Users").Value);
    
                }
                catch (Exception ex)
                {
                    this.License.Users = 0;
                }
                try
                {
                    this.License.AwsRegions = int.Parse(jwt.Claims.First(c => c.Type == "AwsRegions").Value);
                }
                catch (Exception ex)
                {
                    this.License.AwsRegions = 0;
                }
                try
                {
                    int _licenseType = int.Parse (jwt.Claims.First(c => c.Type == "LicenseType").Value);

                    if (_licenseType == 1)
                    {
                        this.License.LicenseType = LicenseType.Standard;
                    }
                    else if (_licenseType == 2)
                    {
                        this.License.LicenseType = LicenseType.Professional;
                    }
                    else if (_licenseType == 3)
                    {
                        this.License.LicenseType = LicenseType.Enterprise;
                    }
                }
                catch (Exception ex)
                {
                    // Ignore this.
                }
            }
        }

    }

    // Expecting a "base64" encoded value in the configuration.  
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

        // Additional validation: If using wildcard binding, ExternalUrl must be specified
        if (Hosting.URL?.Contains("*") == true && string.IsNullOrEmpty(Hosting.ExternalUrl))
        {
            throw new InvalidOperationException("When using wildcard binding (*) in URL, you must configure ExternalUrl to specify how Suricata hosts will reach BrameRix. Without ExternalUrl, Suricata hosts won't be able to communicate with BrameRix.");
        }

        // License-based feature validation: Check if authentication is disabled and license allows it
        // This validation occurs at application startup to prevent running with unauthorized features
        if (AdvancedSettings.DisableAuthentication && !IsLicenseProfissionalOrEnterprise())
        {
            throw new InvalidOperationException(
                $"Your license type ({GetLicenseType()}) does not support disabling authentication. " +
                "This feature requires Professional or Enterprise license. " +
                "Please upgrade your license to use this feature or contact support@vendor.example for help.");
        }
    }

    // API URL for both testing and production environments.
    public string GetApiUrl()
    {
        if (string.IsNullOrEmpty(Hosting.URL))
        {
            throw new InvalidOperationException("The Hosting -> URL is not set in the configuration file or enviorment variables.");
        }

        // If External URL is set, use it.
        string baseUrl;
        if (!string.IsNullOrEmpty(Hosting.ExternalUrl))
        {
            baseUrl = Hosting.ExternalUrl.TrimEnd('/');
        }
        else
        {
            // Use Hosting URL with path prefix
            baseUrl = Hosting.URL.TrimEnd('/');
            if (!string.IsNullOrEmpty(Hosting.PathPrefix))
            {
                baseUrl += Hosting.PathPrefix.TrimEnd('/');
            }
        }

        return baseUrl + "/" + "api/v1/";
    }

    public string GetUrl()
    {
        if (string.IsNullOrEmpty(Hosting.URL))
        {
            throw new InvalidOperationException("The Hosting -> URL is not set in the configuration file or enviorment variables.");
        }

        // If External URL is set, use it.
        string baseUrl;
        if (!string.IsNullOrEmpty(Hosting.ExternalUrl))
        {
            baseUrl = Hosting.ExternalUrl.TrimEnd('/');
        }
        else
        {
            // Use Hosting URL with path prefix
            baseUrl = Hosting.URL.TrimEnd('/');
            if (!string.IsNullOrEmpty(Hosting.PathPrefix))
            {
                baseUrl += Hosting.PathPrefix.TrimEnd('/');
            }
        }

        return baseUrl.TrimEnd('/');
    }
}
