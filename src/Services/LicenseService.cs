using System;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Cryptography;
using System.Threading.Tasks;
using BrameRix.Data;
using BrameRix.Helpers;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using BrameRix.Services.Interfaces;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Tokens;

namespace BrameRix.Services;

public class LicenseService(
    BrameRixContext dbcontext,
    IOptions<AppConfig> options,
    ILogger<LicenseService> logger) : ILicenseService
{
    private readonly BrameRixContext _dbcontext = dbcontext;
    private readonly AppConfig _appConfig = options?.Value;
    private readonly ILogger<LicenseService> _logger = logger;

    public async Task<ServiceResponse<bool>> LicenseIsValidAsync()
    {
        try
        {
            _logger.LogDebug("Running LicenseIsValidAsync");

            var licensekey = _appConfig.LicenseKey;
            _logger.LogDebug("License Key is set: {IsSet}", !string.IsNullOrEmpty(licensekey));

            var tokenHandler = new JwtSecurityTokenHandler();

            try
            {
                _logger.LogDebug("Verifying License Key...");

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
            }
            catch (SecurityTokenExpiredException)
            {
                _logger.LogError("License Has Expired on {Date}, please renew your license by visiting http://vendor-portal.example", _appConfig.GetLicenseExpiryDate().ToString("yyyy-MM-dd"));
                return new ServiceResponse<bool>(false, ResponseStatus.InvalidLicense, "License Has Expired on " + _appConfig.GetLicenseExpiryDate().ToString("yyyy-MM-dd") + ", please renew your license by visiting http://vendor-portal.example");
            }
            catch (SecurityTokenInvalidSignatureException)
            {
                _logger.LogError("License Error, Invalid Signature.");
                return new ServiceResponse<bool>(false, ResponseStatus.InvalidLicense, "License Error, Invalid Signature.");
            }
            catch (Exception e)
            {
                _logger.LogError("License Error: {Msg}", e.Message);
                return new ServiceResponse<bool>(false, ResponseStatus.InvalidLicense, "License Error: " + e.Message);
            }

            // Check if the number of clusters exceed the license limit
            var clusters = await _dbcontext.Clusters.AsNoTracking().ToListAsync();
            if (clusters.Count > _appConfig.GetLicensedClustersCount())
            {
                _logger.LogError("License Error, Registered Clusters ({Count} Clusters) in Database exceeds license limit of ({LicensedCount})", clusters.Count, _appConfig.GetLicensedClustersCount());
                return new ServiceResponse<bool>(false, ResponseStatus.InvalidLicense, $"License Error, Registered Clusters ({clusters.Count} Clusters) in Database exceeds license limit of ({_appConfig.GetLicensedClustersCount()})");
            }

            // Check if the number of servers exceed the license limit
            var servers = await _dbcontext.Hosts.AsNoTracking().ToListAsync();
            if (servers.Count > _appConfig.GetLicensedServersCount())
            {
                _logger.LogError("License Error, Registered Hosts ({HostsCount} Hosts) in Database exceeds license limit of ({LicensedCount})", servers.Count, _appConfig.GetLicensedServersCount());
                return new ServiceResponse<bool>(false, ResponseStatus.InvalidLicense, $"License Error, Registered Hosts ({servers.Count} Hosts) in Database exceeds license limit of ({_appConfig.GetLicensedServersCount()})");
            }

            // Check if the number of users exceed the license limit
            var users = await _dbcontext.Users.AsNoTracking().ToListAsync();
            if (users.Count > _appConfig.GetLicensedUsersCount())
            {
                _logger.LogError("License Error, Registered Users ({UsersCount} Users) in Database exceeds license limit of ({LicensedUsersCount})", users.Count, _appConfig.GetLicensedUsersCount());
                return new ServiceResponse<bool>(false, ResponseStatus.InvalidLicense, $"License Error, Registered Users ({users.Count} Users) in Database exceeds license limit of ({_appConfig.GetLicensedUsersCount()})");
            }

            _logger.LogDebug("Exiting LicenseIsValidAsync successfully");
            return new ServiceResponse<bool>(true, ResponseStatus.Ok, true);
        }
        catch (Exception ex)
        {
            _logger.LogError("Error in LicenseIsValidAsync: {Msg}", ex.Message);
            _logger.LogDebug(ex.ToString());
            return new ServiceResponse<bool>(false, ResponseStatus.BackendError, ex.Message);
        }
    }

    public async Task<ServiceResponse<string>> GetLicenseExpiryDateAsync()
    {
        try
        {
            _logger.LogDebug("Running GetLicenseExpiryDateAsync");

            var date = _appConfig.GetLicenseExpiryDate().ToString("yyyy-MM-dd");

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

            var licenseType = _appConfig.GetLicenseType();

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

    public bool IsEnterpriseLicense()
    {
        return _appConfig.GetLicenseType() == LicenseType.Enterprise;
    }

    public bool IsProfessionalLicense()
    {
        return _appConfig.GetLicenseType() == LicenseType.Professional;
    }

    public bool IsStandardLicense()
    {
        return _appConfig.GetLicenseType() == LicenseType.Standard;
    }

    public bool IsProfessionalOrEnterpriseLicense()
    {
        return _appConfig.GetLicenseType() == LicenseType.Professional ||
               _appConfig.GetLicenseType() == LicenseType.Enterprise;
    }
}
