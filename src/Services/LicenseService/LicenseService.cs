/*
 * Validates the licence key (an ES256-signed JWT checked against the vendor's public key, its
 * claims and the clusters, hosts and users counted in the database), stores it in the Settings row
 * License/Key and keeps the shared ILicenseState in step with the outcome. The tier checks and
 * licensed counts read that state.
 */
using System;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Cryptography;
using System.Threading.Tasks;
using BrameRix.Data;
using BrameRix.Dtos.ClusterDtos;
using BrameRix.Helpers;
using BrameRix.Infrastructure.Extensions.DtoMapping;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using BrameRix.Services.Interfaces;
using BrameRix.Services.SettingsService;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Tokens;

namespace BrameRix.Services.LicenseService;

/// <summary>
/// Callers read licence data through the ILicenseState this class writes to. Only
/// LicenseIsValidAsync and SaveLicenseKeyAsync change that state; every getter and tier check
/// further down only reads it and runs no validation of its own.
/// </summary>
public class LicenseService(
    BrameRixContext dbcontext,
    ILicenseState licenseState,
    IDateTimeProvider dateTimeProvider,
    IOptions<AppConfig> options,
    ILogger<LicenseService> logger) : ILicenseService
{
    private readonly BrameRixContext _dbcontext = dbcontext;
    private readonly ILicenseState _licenseState = licenseState;
    private readonly IDateTimeProvider _dateTimeProvider = dateTimeProvider;
    /// <summary>
    /// Read once at construction. GetStoredLicenseKeyAsync uses its LicenseKey only when the
    /// Settings row is missing or empty.
    /// </summary>
    private readonly AppConfig _appConfig = options?.Value;
    private readonly ILogger<LicenseService> _logger = logger;

    /// <summary>
    /// Validates the stored licence key and records the outcome in the licence state: no key
    /// leaves the licence not configured, a key that fails a check marks it invalid, and a key
    /// that passes every check becomes the current licence.
    /// </summary>
    public async Task<ServiceResponse<bool>> LicenseIsValidAsync()
    {
        try
        {
            _logger.LogDebug("Running LicenseIsValidAsync");

            // The database row wins over the configuration file, so a key saved through
            // SaveLicenseKeyAsync takes over from a configured one without a restart.
            var licensekey = await GetStoredLicenseKeyAsync();
            _logger.LogDebug("License Key is set: {IsSet}", !string.IsNullOrEmpty(licensekey));

            if (string.IsNullOrEmpty(licensekey))
            {
                // Clearing first drops any licence loaded by an earlier successful run. The
                // getters then no longer report the old tier or counts, and MarkInvalid records
                // why.
                _licenseState.Clear();
                _licenseState.MarkInvalid("No license key configured. Please activate your license.");
                return new ServiceResponse<bool>(false, ResponseStatus.LicenseNotConfigured, "No license key configured. Please activate your license.");
            }

            // This is set before validation, so a key that is present but fails reads as
            // configured yet invalid. That keeps it apart from the no-key case above, which
            // returns LicenseNotConfigured rather than InvalidLicense.
            _licenseState.MarkConfigured();

            var (validation, license) = await ValidateLicenseKeyAsync(licensekey);
            if (!validation.Success)
            {
                // The failed validation response is returned unchanged, so the caller sees the
                // same InvalidLicense status and message that the state records.
                _licenseState.MarkInvalid(validation.ErrorSummary);
                return validation;
            }

            // The state is only replaced once every signature, claim and count check has passed.
            _licenseState.Update(licensekey, license);

            _logger.LogDebug("Exiting LicenseIsValidAsync successfully");
            return validation;
        }
        catch (Exception ex)
        {
            _logger.LogError("Error in LicenseIsValidAsync: {Msg}", ex.Message);
            _logger.LogDebug(ex.ToString());
            // An exception thrown before validation finishes, such as a database error while
            // reading the key, still leaves the state marked invalid. Callers therefore never keep
            // using a previous licence after a failed check.
            _licenseState.MarkInvalid("License Error: " + ex.Message);
            return new ServiceResponse<bool>(false, ResponseStatus.BackendError, ex.Message);
        }
    }

    /// <summary>
    /// Stores a licence key that passes every check of LicenseIsValidAsync in the Settings row
    /// License/Key and makes it the current licence. A key that fails is neither stored nor
    /// loaded.
    /// </summary>
    public async Task<ServiceResponse<LicenseOutputDto>> SaveLicenseKeyAsync(string key)
    {
        try
        {
            _logger.LogDebug("Running SaveLicenseKeyAsync");

            // Validation runs before any database access, so a rejected key never reaches the
            // Settings row and the current state is left as it was.
            var (validation, license) = await ValidateLicenseKeyAsync(key);
            if (!validation.Success)
                return new ServiceResponse<LicenseOutputDto>(false, validation.StatusCode, validation.ErrorSummary);

            var now = _dateTimeProvider.UtcNow;
            // This query is tracked (no AsNoTracking), so changes to an existing row are picked up
            // by SaveChangesAsync.
            var setting = await _dbcontext.Settings
                .FirstOrDefaultAsync(s => s.Group == SettingsGroups.License && s.Name == SettingNames.License.Key);
            // The first save inserts the row and later saves overwrite it, which keeps a single
            // License/Key row. Both timestamps take the same now on insert.
            if (setting == null)
            {
                _dbcontext.Settings.Add(new Setting
                {
                    Group = SettingsGroups.License,
                    Name = SettingNames.License.Key,
                    Value = key,
                    CreatedAt = now,
                    UpdatedAt = now
                });
            }
            else
            {
                setting.Value = key;
                setting.UpdatedAt = now;
            }
            // The state is only updated after the save succeeds. If SaveChangesAsync throws, the
            // catch returns BackendError and the in-memory licence stays as it was.
            await _dbcontext.SaveChangesAsync();

            _licenseState.Update(key, license);
            _logger.LogInformation("License key {LicenseId} for {ClientName} was saved.", license.LicenseId, license.ClientName);

            _logger.LogDebug("Exiting SaveLicenseKeyAsync successfully");
            // The state now holds this licence, configured and valid.
            return new ServiceResponse<LicenseOutputDto>(true, ResponseStatus.Ok, _licenseState.ToDto());
        }
        catch (Exception ex)
        {
            _logger.LogError("Error in SaveLicenseKeyAsync: {Msg}", ex.Message);
            _logger.LogDebug(ex.ToString());
            return new ServiceResponse<LicenseOutputDto>(false, ResponseStatus.BackendError, ex.Message);
        }
    }

    /// <summary>
    /// The key stored in the Settings row License/Key, or else the deprecated LicenseKey of the
    /// configuration file.
    /// </summary>
    private async Task<string?> GetStoredLicenseKeyAsync()
    {
        var setting = await _dbcontext.Settings.AsNoTracking()
            .FirstOrDefaultAsync(s => s.Group == SettingsGroups.License && s.Name == SettingNames.License.Key);
        // Example: a row whose Value is an empty string counts as missing, so the configuration
        // key is returned.
        return string.IsNullOrEmpty(setting?.Value) ? _appConfig.LicenseKey : setting.Value;
    }

    /// <summary>
    /// Checks the key's signature and lifetime, reads its claims and compares the licensed counts
    /// with the clusters, hosts and users in the database.
    /// </summary>
    private async Task<(ServiceResponse<bool> Result, License License)> ValidateLicenseKeyAsync(string licensekey)
    {
        var tokenHandler = new JwtSecurityTokenHandler();
        License license;

        try
        {
            _logger.LogDebug("Verifying License Key...");

            // ValidateToken throws on any failure, and the catch blocks below turn each throw into
            // an InvalidLicense response. Only the signature, against the fixed P-256 public key,
            // and the lifetime are checked; issuer and audience are not. The token must carry an
            // expiry. A ClockSkew of zero removes the library's default five-minute grace, so a
            // key expiring at 12:00:00 is rejected at 12:00:01.
            tokenHandler.ValidateToken(licensekey, new TokenValidationParameters
            {
                IssuerSigningKey = new ECDsaSecurityKey(ECDsa.Create(new ECParameters
                {
                    Curve = ECCurve.NamedCurves.nistP256,
                    Q = new ECPoint
                    {
                        X = Convert.FromBase64String("N6s8fciscTkolnZTv8hKpcdPKnJiUwPopoSLdnNPodo="),
                        Y = Convert.FromBase64String("40EUm/PJjgmcVco34IRQ1kRYkQ1at9rJXSY2/+o9GWQ=")
                    }
                })),
                ValidateIssuer = false,
                ValidateAudience = false,
                RequireExpirationTime = true,
                ValidateLifetime = true,
                RequireSignedTokens = true,
                ClockSkew = TimeSpan.Zero
            }, out _);

            // Claims are read only after the token passes validation. If LicenseId or ClientName
            // is missing, ReadLicenseClaims throws, and the general catch reports it as "License
            // Error: …".
            license = ReadLicenseClaims(new JwtSecurityToken(licensekey));
        }
        catch (SecurityTokenExpiredException e)
        {
            // Expires is the expiry of the rejected token, formatted as a plain date for both the
            // log and the response.
            _logger.LogError("License Has Expired on {Date}, please renew your license by visiting http://vendor-portal.example", e.Expires.ToString("yyyy-MM-dd"));
            return (new ServiceResponse<bool>(false, ResponseStatus.InvalidLicense, "License Has Expired on " + e.Expires.ToString("yyyy-MM-dd") + ", please renew your license by visiting http://vendor-portal.example"), null);
        }
        catch (SecurityTokenInvalidSignatureException)
        {
            _logger.LogError("License Error, Invalid Signature.");
            return (new ServiceResponse<bool>(false, ResponseStatus.InvalidLicense, "License Error, Invalid Signature."), null);
        }
        catch (Exception e)
        {
            _logger.LogError("License Error: {Msg}", e.Message);
            return (new ServiceResponse<bool>(false, ResponseStatus.InvalidLicense, "License Error: " + e.Message), null);
        }

        // Check if the number of clusters exceed the license limit
        var clusters = await _dbcontext.Clusters.AsNoTracking().ToListAsync();
        if (clusters.Count > license.Clusters)
        {
            _logger.LogError("License Error, Registered Clusters ({Count} Clusters) in Database exceeds license limit of ({LicensedCount})", clusters.Count, license.Clusters);
            return (new ServiceResponse<bool>(false, ResponseStatus.InvalidLicense, $"License Error, Registered Clusters ({clusters.Count} Clusters) in Database exceeds license limit of ({license.Clusters})"), null);
        }

        // Check if the number of servers exceed the license limit
        var servers = await _dbcontext.Hosts.AsNoTracking().ToListAsync();
        // The same rule applies to hosts, checked against the licence's Servers claim.
        if (servers.Count > license.Servers)
        {
            _logger.LogError("License Error, Registered Hosts ({HostsCount} Hosts) in Database exceeds license limit of ({LicensedCount})", servers.Count, license.Servers);
            return (new ServiceResponse<bool>(false, ResponseStatus.InvalidLicense, $"License Error, Registered Hosts ({servers.Count} Hosts) in Database exceeds license limit of ({license.Servers})"), null);
        }

        // Check if the number of users exceed the license limit
        var users = await _dbcontext.Users.AsNoTracking().ToListAsync();
        // Users are checked last. Any single check that fails returns at once, so only the first
        // exceeded limit is reported.
        if (users.Count > license.Users)
        {
            _logger.LogError("License Error, Registered Users ({UsersCount} Users) in Database exceeds license limit of ({LicensedUsersCount})", users.Count, license.Users);
            return (new ServiceResponse<bool>(false, ResponseStatus.InvalidLicense, $"License Error, Registered Users ({users.Count} Users) in Database exceeds license limit of ({license.Users})"), null);
        }

        // The parsed licence is returned only with a successful result. Every failure path pairs
        // its response with null.
        return (new ServiceResponse<bool>(true, ResponseStatus.Ok, true), license);
    }

    /// <summary>
    /// Reads the licence claims. A count or tier claim that is missing or not a number leaves
    /// that value at zero; LicenseId and ClientName must be present.
    /// </summary>
    private static License ReadLicenseClaims(JwtSecurityToken jwt)
    {
        // First throws when the claim is absent, which makes LicenseId and ClientName mandatory.
        // The start and expiry dates come from the token's not-before and expiry times.
        var license = new License
        {
            LicenseId = jwt.Claims.First(c => c.Type == "LicenseId").Value,
            ClientName = jwt.Claims.First(c => c.Type == "ClientName").Value,
            StartDate = jwt.ValidFrom,
            ExpiryDate = jwt.ValidTo
        };

        // Example: "12" gives 12, while "abc" or a missing claim gives 0.
        int ReadCount(string claimType) =>
            int.TryParse(jwt.Claims.FirstOrDefault(c => c.Type == claimType)?.Value, out var count) ? count : 0;

        license.Clusters = ReadCount("Clusters");
        license.Servers = ReadCount("Servers");
        license.Users = ReadCount("Users");
        license.AwsRegions = ReadCount("AwsRegions");

        var licenseType = ReadCount("LicenseType");
        // Only values 1 to 3 are cast to the enum. A claim of "7", "0" or none leaves LicenseType
        // at the value the License object already holds.
        if (licenseType is >= 1 and <= 3)
            license.LicenseType = (LicenseType)licenseType;

        return license;
    }

    public async Task<ServiceResponse<string>> GetLicenseExpiryDateAsync()
    {
        try
        {
            _logger.LogDebug("Running GetLicenseExpiryDateAsync");

            // The date comes from the cached state, not the database, so it reflects the last
            // successful LicenseIsValidAsync or SaveLicenseKeyAsync. Any exception while reading
            // it becomes BackendError.
            var date = _licenseState.Current.ExpiryDate.ToString("yyyy-MM-dd");

            _logger.LogDebug("Exiting GetLicenseExpiryDateAsync successfully");
            return new ServiceResponse<string>(success: true, statusCode: ResponseStatus.Ok, data: date);
        }
        catch (Exception ex)
        {
            _logger.LogError("Error in GetLicenseExpiryDateAsync: {Msg}", ex.Message);
            _logger.LogDebug(ex.ToString());
            return new ServiceResponse<string>(false, ResponseStatus.BackendError, ex.Message);
        }
    }

    public async Task<ServiceResponse<LicenseType>> GetLicenseTypeAsync()
    {
        try
        {
            _logger.LogDebug("Running GetLicenseTypeAsync");

            // The tier comes from the cached state; no validation runs here.
            var licenseType = GetLicenseType();

            _logger.LogDebug("Exiting GetLicenseTypeAsync successfully");
            return new ServiceResponse<LicenseType>(true, ResponseStatus.Ok, licenseType);
        }
        catch (Exception ex)
        {
            _logger.LogError("Error in GetLicenseTypeAsync: {Msg}", ex.Message);
            _logger.LogDebug(ex.ToString());
            return new ServiceResponse<LicenseType>(false, ResponseStatus.BackendError, ex.Message);
        }
    }

    /// <summary>
    /// True only when the cached tier is exactly Enterprise.
    /// </summary>
    public bool IsEnterpriseLicense()
    {
        return GetLicenseType() == LicenseType.Enterprise;
    }

    public bool IsProfessionalLicense()
    {
        return GetLicenseType() == LicenseType.Professional;
    }

    public bool IsStandardLicense()
    {
        return GetLicenseType() == LicenseType.Standard;
    }

    /// <summary>
    /// Each comparison reads the cached state separately. A tier of Standard or anything else
    /// returns false.
    /// </summary>
    public bool IsProfessionalOrEnterpriseLicense()
    {
        return GetLicenseType() == LicenseType.Professional ||
               GetLicenseType() == LicenseType.Enterprise;
    }

    /// <summary>
    /// The remaining members pass straight through to the shared state, so their values change only
    /// when validation or saving updates it.
    /// </summary>
    public string GetLicenseId() => _licenseState.GetLicenseId();

    public int GetLicensedClustersCount() => _licenseState.GetLicensedClustersCount();

    public int GetLicensedServersCount() => _licenseState.GetLicensedServersCount();

    public int GetLicensedAwsRegionsCount() => _licenseState.GetLicensedAwsRegionsCount();

    public LicenseType GetLicenseType() => _licenseState.GetLicenseType();
}
