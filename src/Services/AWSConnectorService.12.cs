/*
 * Stores AWS access-key credentials and the AWS export connectors that use them, in the database
 * through the shared EF Core context. Each public method runs inside a try/catch that logs the
 * error and returns a BackendError ServiceResponse instead of throwing. Creating a credential or
 * an export runs cheap database duplicate checks first and calls AWS only after they pass. An
 * export is saved only after the license-limit, overlap and permission checks all succeed. The
 * export's settings are stored as a string on the Connector row, and DeserializeConnectorSettings
 * turns such a string back into a typed object.
 */
using System.Text.Json;
using Amazon;
using Amazon.NetworkFirewall;
using Amazon.NetworkFirewall.Model;
using Amazon.Runtime;
using Amazon.SecurityToken;
using Amazon.SecurityToken.Model;
using BrameRix.Data;
using BrameRix.Dtos.CredentialManagementDto;
using BrameRix.Dtos.SettingsDto;
using BrameRix.Helpers;
using BrameRix.Infrastructure.Extensions;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Libraries.CycleHTTPClient;
using BrameRix.Models;
using BrameRix.Services.ElasticSearchService;
using BrameRix.Services.IDSRuleService;
using BrameRix.Services.Interfaces;
using BrameRix.Services.SettingsService;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using ResponseStatus = BrameRix.Infrastructure.ResponseHandler.ResponseStatus;

namespace BrameRix.Services;

public partial class AWSConnectorService : IAWSConnectorService
{
    /// <summary>
    /// Context shared by all methods here; each write is committed by its own SaveChangesAsync call
    /// at the end of that method.
    /// </summary>
    private readonly BrameRixContext _dbcontext;
    private readonly IIDSRuleService _idsRuleService;
    private readonly ISettingsService _settingsService;
    private readonly AppConfig _appConfig;
    private readonly ILogger<UserService> _logger;

    /// <summary>
    /// options.Value is read once here, so _appConfig keeps the configuration values this service
    /// was built with.
    /// </summary>
    public AWSConnectorService(
        BrameRixContext dbcontext,
        IIDSRuleService idsRuleService,
        ISettingsService settingsService,
        IOptions<AppConfig> options,
        ILogger<UserService> logger)
    {
        _dbcontext = dbcontext;
        _idsRuleService = idsRuleService;
        _settingsService = settingsService;
        _appConfig = options.Value;
        _logger = logger;
    }

    /// <summary>
    /// Runs three checks before inserting: name taken, access key id taken, key pair rejected.
    /// Values are trimmed before both comparison and storage, so " prod " is checked and saved as
    /// "prod". The name check has no type filter, so a name used by a credential of any connector
    /// type blocks it. The access key id check covers AWS credentials only, matched against
    /// UserName.
    /// </summary>
    public async Task<ServiceResponse<bool>> AddAwsCredentialAsync(AddAWSCredentialInputDto input)
    {
        try
        {
            _logger.LogDebug("Running AddAwsCredentialAsync");
            var existCredential = await _dbcontext.ConnectorCredentials.AsNoTracking()
                .Where(cc => cc.Name == input.Name.Trim())
                .FirstOrDefaultAsync();
            // Duplicate names return BadRequest before any AWS call is made.
            if (existCredential != null)
            {
                _logger.LogWarning("AWS Credential with the same Name: {CredentialName} already exist.", input.Name);
                return new ServiceResponse<bool>(
                    false,
                    ResponseStatus.BadRequest,
                    $"AWS Credential with the same Name: {input.Name} already exist.");
            }
            
            var existingAwsAccesskeyId = await _dbcontext.ConnectorCredentials.AsNoTracking()
                .Where(cc => cc.Type == ConnectorType.AWS && cc.UserName == input.AwsAccessKeyId.Trim())
                .FirstOrDefaultAsync();
            if (existingAwsAccesskeyId != null)
            {
                _logger.LogWarning("AWS Credential with the same awsAccessKeyId: {AccessKeyId} already exist.", input.AwsAccessKeyId);
                return new ServiceResponse<bool>(
                    false,
                    ResponseStatus.BadRequest,
                    $"AWS Credential with the same awsAccessKeyId: {input.AwsAccessKeyId} already exist.");
            }
            
            // Called only after both database checks pass, so duplicate input never reaches AWS; a
            // rejected key pair returns BackendError carrying the verifier's own Description.
            var verifyResult = await VerifyAwsCredentialAsync(input.AwsAccessKeyId.Trim(), input.AwsSecretKey.Trim());
            if (!verifyResult.Success)
            {
                _logger.LogWarning("{VerifyDescription}", verifyResult.Description);
                return new ServiceResponse<bool>(false, ResponseStatus.BackendError, verifyResult.Description);
            }
            
            // One timestamp for both fields makes CreatedAt equal UpdatedAt on a new row.
            var now = DateTime.UtcNow;
            // The access key id goes in UserName and the secret in Password; the read and export
            // methods below take them from these same fields.
            var awsCredentialObj = new ConnectorCredential()
            {
                Name = input.Name.Trim(),
                UserName = input.AwsAccessKeyId.Trim(),
                Password = input.AwsSecretKey.Trim(),
                Type = ConnectorType.AWS,
                CreatedAt = now,
                UpdatedAt = now
            };
            _logger.LogDebug("adding AWS Credential with awsAccessKeyId: {AccessKeyId}...", input.AwsAccessKeyId);
            _dbcontext.ConnectorCredentials.Add(awsCredentialObj);
            await _dbcontext.SaveChangesAsync();

            _logger.LogDebug("Exiting GetAWSCredentialsAsync successfully");
            return new ServiceResponse<bool>(true, ResponseStatus.Ok, true);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in AddAwsCredentialAsync: {ErrorMessage}", ex.Message);
            _logger.LogDebug("{Exception}", ex.ToString());
            return new ServiceResponse<bool>(
                false,
                ResponseStatus.BackendError,
                $"Unexpected error encountered while adding AWS Credential.");
        }
    }

    /// <summary>
    /// Finds the credential by Id with no type filter, so any connector type can be removed this
    /// way.
    /// </summary>
    public async Task<ServiceResponse<bool>> DeleteAwsCredentialAsync(long id)
    {
        try
        {
            _logger.LogDebug("Running DeleteAwsCredentialAsync");
            // The query is tracked so that Remove below can delete the entity. Include loads the
            // linked connectors for the Count check that follows.
            var credential = await _dbcontext.ConnectorCredentials
                .Where(cc => cc.Id == id)
                .Include(cc => cc.Connectors)
                .FirstOrDefaultAsync();
            
            if (credential == null)
            {
                _logger.LogWarning("AWS Credential with Id: {CredentialId} not found.", id);
                return new ServiceResponse<bool>(false, ResponseStatus.NotFound, $"AWS Credential with Id: {id} not found.");
            }

            // A credential still referenced by connectors is kept; the message lists their names
            // comma-joined, e.g. "east,west".
            if (credential.Connectors.Count > 0)
            {
                _logger.LogWarning("AWS Credential \"{CredentialName}\" is used with the following connectors: {ConnectorNames}, please change the credentials used in these connectors before deleting this Credential.", credential.Name, string.Join(",", credential.Connectors.Select(c => c.Name)));
                return new ServiceResponse<bool>(
                    false,
                    ResponseStatus.BadRequest,
                    $"AWS Credential \"{credential.Name}\" is used with the following connectors: {string.Join(",", credential.Connectors.Select(c => c.Name))}, please change the credentials used in these connectors before deleting this Credential.");
            }
            
            _logger.LogDebug("deleting AWS Credential with Id: {CredentialId}", id);
            _dbcontext.Remove(credential);
            await _dbcontext.SaveChangesAsync();
            
            _logger.LogDebug("Exiting DeleteAwsCredentialAsync successfully");
            return new ServiceResponse<bool>(true, ResponseStatus.Ok, true);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in DeleteAwsCredentialAsync: {ErrorMessage}", ex.Message);
            _logger.LogDebug("{Exception}", ex.ToString());
            return new ServiceResponse<bool>(false, ResponseStatus.BackendError, $"Unexpected error encountered while deleting AWS Credential with Id: {id}.");
        }
    }

    /// <summary>
    /// Returns AWS credentials sorted by Id; when none exist the result is still Ok with an empty
    /// list.
    /// </summary>
    public async Task<ServiceResponse<ICollection<AWSCredentialOutputDto>>> GetAWSCredentialsAsync()
    {
        try
        {
            _logger.LogDebug("Running GetAWSCredentialsAsync");
            var credentials = await _dbcontext.ConnectorCredentials
                .Where(cc => cc.Type == ConnectorType.AWS)
                .AsNoTracking()
                .OrderBy(cc => cc.Id)
                .ToListAsync();
            _logger.LogDebug("{CredentialsCount} AWS Credentials found.", credentials.Count);
            _logger.LogDebug("Exiting GetAWSCredentialsAsync successfully");
            // Only Id, Name and the access key id (UserName) are mapped; the stored secret is not
            // copied into the output.
            return new ServiceResponse<ICollection<AWSCredentialOutputDto>>(
                true,
                ResponseStatus.Ok,
                credentials.Select(x => new AWSCredentialOutputDto()
                {
                    Id = x.Id,
                    Name = x.Name,
                    AwsAccessKeyId = x.UserName
                }).ToList());
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in GetAWSCredentialsAsync: {ErrorMessage}", ex.Message);
            _logger.LogDebug("{Exception}", ex.ToString());
            return new ServiceResponse<ICollection<AWSCredentialOutputDto>>(
                false,
                ResponseStatus.BackendError,
                $"Unexpected error encountered while retrieving AWS Credentials list.");
        }
    }

    /// <summary>
    /// Checks run in this order: license limits, AWS-only name uniqueness, credential lookup,
    /// overlap with existing exports, then AWS permissions. Any failure returns before anything is
    /// written.
    /// </summary>
    public async Task<ServiceResponse<bool>> AddAwsExportAsync(AddAWSExportInputDto input)
    {
        try
        {
            _logger.LogDebug("Running AddAwsExportAsync");
            
            // Both this check and the overlap check get -1 as their first argument, followed by
            // the regions and the three export flags.
            var verifyLicenseLimitResult = await VerifyAwsConnectorLicenseLimits(
                -1,
                input.SelectedAwsRegions,
                input.ExportIDSRules,
                input.ExportMaliciousDomains,
                input.ExportMaliciousIPs);
            // The status code comes from the license check itself, while the message is built here
            // from the licensed region count in _appConfig.
            if (!verifyLicenseLimitResult.Success)
            {
                return new ServiceResponse<bool>(false, verifyLicenseLimitResult.StatusCode,
                    $"License Limits check failed, By adding this exports you will exceed you Licensed AWS Regions Count of ({_appConfig.GetLicensedAwsRegionsCount()}), please visit https://www.product-vendor.example to upgrade your license.");
            }
            
            // Name uniqueness applies to AWS connectors only, so a non-AWS connector with the same
            // name does not block the export.
            var existExport = await _dbcontext.Connectors.AsNoTracking().Where(c => c.Type == ConnectorType.AWS && c.Name == input.Name.Trim())
                .FirstOrDefaultAsync();
            if (existExport != null)
            {
                _logger.LogWarning($"AWS Export with the Name: {{Name}} already exist.", input.Name);
                return new ServiceResponse<bool>(
                    false,
                    ResponseStatus.BadRequest,
                    $"AWS Export with the Name: {input.Name} already exist.");
            }

            // Tracked query: attaching this entity to the new Connector links the existing
            // credential row instead of inserting a copy.
            var awsCredentials = await _dbcontext.ConnectorCredentials.Include(cc => cc.Connectors).Where(cc =>
                cc.Type == ConnectorType.AWS &&
                cc.Id == input.UsedAwsCredentialsId).FirstOrDefaultAsync();
            // An unknown or non-AWS credential id is reported as BadRequest, not NotFound.
            if (awsCredentials == null)
            {
                _logger.LogWarning("Provided AWS Credential with ID: {AwsCredentialsId} not found.", input.UsedAwsCredentialsId);
                return new ServiceResponse<bool>(false, ResponseStatus.BadRequest,
                    $"Provided AWS Credential with ID: {input.UsedAwsCredentialsId} not found.");
            }

            var verifyRes = await verifyExportSettingsAreNoneOverlapping(
                -1,
                input.UsedAwsCredentialsId,
                input.SelectedAwsRegions,
                input.ExportIDSRules,
                input.ExportMaliciousDomains,
                input.ExportMaliciousIPs);
            if (!verifyRes.Success)
            {
                return new ServiceResponse<bool>(false, ResponseStatus.BadRequest, verifyRes.Description);
            }

            // The settings are built before the permission check because that check takes them as
            // input; the same object is then stored on the connector.
            var exportSettings = new AwsConnectorSettings()
            {
                EnabledRegions = input.SelectedAwsRegions,
                Capacity = input.Capacity,
                StatefulRuleOrder = input.StatefulRuleOrder,
                ExportIDSRules = input.ExportIDSRules,
                ExportMaliciousDomains = input.ExportMaliciousDomains,
                ExportMaliciousIPs = input.ExportMaliciousIPs,
                RulesVariables = input.RulesVariables
            };
            // Uses the stored key id and secret, so permissions are checked for the credential as
            // saved.
            var verifyCredentialPermissions = await VerifyAwsCredentialPermissionsAsync(awsCredentials.UserName, awsCredentials.Password, exportSettings);
            if (!verifyCredentialPermissions.Success)
            {
                _logger.LogWarning("AWS Credentials validation failed: {Description}", verifyCredentialPermissions.Description);
                return new ServiceResponse<bool>(false, ResponseStatus.BadRequest,
                    verifyCredentialPermissions.Description);
            }
            
            var now = DateTime.UtcNow;
            var exportToBeCreated = new Connector()
            {
                Type = ConnectorType.AWS,
                Name = input.Name.Trim(),
                ConnectorCredential = awsCredentials,
                Settings = exportSettings.ToString(),
                CreatedAt = now,
                UpdatedAt = now
            };
            _logger.LogDebug("adding AWS Export with name: {Name}...", input.Name);
            await _dbcontext.Connectors.AddAsync(exportToBeCreated);
            await _dbcontext.SaveChangesAsync();
            
            _logger.LogDebug("Exiting AddAwsExportAsync successfully");
            return new ServiceResponse<bool>(true, ResponseStatus.Ok, true);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in AddAwsExportAsync: {Message}", ex.Message);
            _logger.LogDebug(ex.ToString());
            return new ServiceResponse<bool>(
                false,
                ResponseStatus.BackendError,
                $"Unexpected error encountered while adding AWS Export.");
        }
    }
    
    /// <summary>
    /// The Type filter means an id that belongs to a non-AWS connector returns NotFound. The
    /// credential it used is left in place.
    /// </summary>
    public async Task<ServiceResponse<bool>> DeleteAwsExportAsync(long id)
    {
        try
        {
            _logger.LogDebug("Running DeleteAwsExportAsync");
            var awsExport = await _dbcontext.Connectors.Where(c => c.Type == ConnectorType.AWS && c.Id == id).FirstOrDefaultAsync();
            if (awsExport == null)
            {
                _logger.LogWarning("AWS Export with Id: {Id} not found.", id);
                return new ServiceResponse<bool>(false, ResponseStatus.NotFound,
                    $"AWS Export with Id: {id} not found.");
            }
            
            _logger.LogDebug("deleting AWS Export with Id: {Id}", id);
            _dbcontext.Remove(awsExport);
            await _dbcontext.SaveChangesAsync();
            _logger.LogDebug("Exiting DeleteAwsExportAsync successfully");
            return new ServiceResponse<bool>(true, ResponseStatus.Ok, true);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in DeleteAwsExportAsync: {Message}", ex.Message);
            _logger.LogDebug(ex.ToString());
            return new ServiceResponse<bool>(false, ResponseStatus.BackendError,
                $"Unexpected error encountered while deleting AWS Export with Id: {id}.");
        }
    }

    /// <summary>
    /// Returns default for T (null for reference types) whenever deserialization throws. A null
    /// string, an empty string or malformed JSON all end up here, so callers must treat a null
    /// result as unreadable settings. A JSON literal null also yields null, without an error being
    /// logged.
    /// </summary>
    private T? DeserializeConnectorSettings<T>(string settings)
    {
        try
        {
            _logger.LogTraceIfDebugBuild("Running DeserializeConnectorSettings with Type {Type}", GetType());
            var settingsObj = JsonSerializer.Deserialize<T>(settings);
            _logger.LogTraceIfDebugBuild("Exiting DeserializeConnectorSettings successfully");
            return settingsObj;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in DeserializeConnectorSettings with Type {Type}: {ErrorMessage}", GetType(), ex.Message);
            _logger.LogDebug($"{ex}");
            return default;
        }
    }
}
