/*
 * Stores AWS access credentials and firewall export definitions as database rows, and refuses
 * changes that would break name uniqueness, license limits, export overlap or existing links. Each
 * public method is a self-contained async operation that runs its checks in a fixed order and
 * returns on the first failure, with a ServiceResponse carrying a status and a message. Only after
 * every check passes does it write through the shared EF Core context. Exceptions are caught,
 * logged and turned into a BackendError response instead of being rethrown. Exports point at a
 * credential row, which is why deleting a credential first checks for linked exports and adding an
 * export loads the credential before saving.
 */
using Amazon;
using Amazon.NetworkFirewall;
using Amazon.NetworkFirewall.Model;
using Amazon.Runtime;
using Amazon.SecurityToken;
using Amazon.SecurityToken.Model;
using BrameRix.Data;
using BrameRix.Dtos.SettingsDto;
using BrameRix.Helpers;
using BrameRix.Infrastructure.GeneratedFileCaching;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using BrameRix.Services.IDSRuleService;
using BrameRix.Services.Interfaces;
using BrameRix.Services.SettingsService;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace BrameRix.Services
{
    public partial class AWSConnectorService : IAWSConnectorService
    {
        private readonly BrameRixContext _dbcontext;
        private readonly IIDSRuleService _idsRuleService;
        private readonly ISettingsService _settingsService;
        private readonly AppConfig _appConfig;
        private readonly ILicenseService _licenseService;
        private readonly IDateTimeProvider _dateTimeProvider;
        private readonly ILogger<AWSConnectorService> _logger;
        /// <summary>
        /// Joins rule variable names before hashing, so each name sits on its own line of the
        /// hashed string.
        /// </summary>
        private const string RuleVariableNamesSeparator = "\n";

        public AWSConnectorService(BrameRixContext dbcontext, IIDSRuleService idsRuleService, ISettingsService settingsService, IOptions<AppConfig> options, ILicenseService licenseService, IDateTimeProvider dateTimeProvider, ILogger<AWSConnectorService> logger)
        {
            _dbcontext = dbcontext;
            _idsRuleService = idsRuleService;
            _settingsService = settingsService;
            _appConfig = options.Value;
            _licenseService = licenseService;
            _dateTimeProvider = dateTimeProvider;
            _logger = logger;
        }

        /// <summary>
        /// Runs three checks before inserting: the name must be unused, the access key id must be
        /// unused, and the verification call must succeed. Every value is trimmed before it is
        /// compared or stored, so "  prod " and "prod" count as the same name.
        /// </summary>
        public async Task<ServiceResponse<bool>> AddAwsCredentialAsync(AddAWSCredentialInputDto input)
        {
            try
            {
                //check if any credential with the same Name exists.
                _logger.LogDebug("Running AddAwsCredentialAsync");
                // The name check has no Type filter, so a name already used by a credential of any
                // connector type blocks this one.
                var dbCredential = await _dbcontext.ConnectorCredentials.AsNoTracking().Where(cc => cc.Name == input.Name.Trim()).FirstOrDefaultAsync();
                if (dbCredential is not null)
                {
                    _logger.LogWarning("AWS Credential with the same Name: {CredentialName} already exist.", input.Name);
                    return new(false, ResponseStatus.BadRequest, $"AWS Credential with the same Name: {input.Name} already exist.");
                }

                //check if any credential with the same awsAccessKey.
                var dbCredentialWithTheSameAccessKeyId = await _dbcontext.ConnectorCredentials.AsNoTracking().Where(cc => cc.Type == ConnectorType.AWS && cc.UserName == input.AwsAccessKeyId.Trim()).FirstOrDefaultAsync();
                if (dbCredentialWithTheSameAccessKeyId is not null)
                {
                    _logger.LogWarning("AWS Credential with the same awsAccessKeyId: {AccessKeyId} already exist.", input.AwsAccessKeyId);
                    return new(false, ResponseStatus.BadRequest, $"AWS Credential with the same awsAccessKeyId: {input.AwsAccessKeyId} already exist.");
                }

                // Verification runs only after both duplicate checks pass, so a duplicate request
                // is rejected without calling out. A failure here is reported as BackendError
                // rather than BadRequest.
                var verificationResult = await VerifyAwsCredentialAsync(input.AwsAccessKeyId.Trim(), input.AwsSecretKey.Trim());
                if (!verificationResult.Success)
                {
                    _logger.LogWarning("{VerifyDescription}", verificationResult.ErrorSummary);
                    return new(false, ResponseStatus.BackendError, verificationResult.ErrorSummary);
                }

                // One timestamp is shared so that CreatedAt and UpdatedAt match exactly on a new
                // row.
                var now = DateTime.UtcNow;

                var awsCredential = new ConnectorCredential
                {
                    Name = input.Name.Trim(),
                    UserName = input.AwsAccessKeyId.Trim(),
                    Password = input.AwsSecretKey.Trim(),
                    Type = ConnectorType.AWS,
                    CreatedAt = now,
                    UpdatedAt = now,
                };
                _logger.LogDebug("adding AWS Credential with awsAccessKeyId: {AccessKeyId}...", input.AwsAccessKeyId);
                _dbcontext.ConnectorCredentials.Add(awsCredential);
                await _dbcontext.SaveChangesAsync();
                _logger.LogDebug("Exiting GetAWSCredentialsAsync successfully");
                return new(true, ResponseStatus.Ok, true);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in AddAwsCredentialAsync: {ErrorMessage}", ex.Message);
                _logger.LogDebug("{Exception}", ex.ToString());
                return new(false, ResponseStatus.BackendError, $"Unexpected error encountered while adding AWS Credential.");
            }
        }

        /// <summary>
        /// Refuses to delete a credential while any export still references it, and returns
        /// Conflict together with the names of those exports.
        /// </summary>
        public async Task<ServiceResponse<bool>> DeleteAwsCredentialAsync(long id)
        {
            try
            {
                _logger.LogDebug("Running DeleteAwsCredentialAsync");
                // The query is tracked so that Remove can act on the returned entity. Include
                // loads the linked exports so the count below reflects what is stored in the
                // database.
                var awsCredential = await _dbcontext.ConnectorCredentials.Where(cc => cc.Id == id).Include(cc => cc.Connectors).FirstOrDefaultAsync();
                if (awsCredential is null)
                {
                    _logger.LogWarning("AWS Credential with Id: {CredentialId} not found.", id);
                    return new(false, ResponseStatus.NotFound, $"AWS Credential with Id: {id} not found.");
                }
                if (awsCredential.Connectors.Count > 0)
                {
                    _logger.LogWarning("AWS Credential \"{CredentialName}\" is used with the following connectors: {ConnectorNames}, please change the credentials used in these connectors before deleting this Credential.",
                        awsCredential.Name,
                        string.Join(',', awsCredential.Connectors.Select(c => c.Name)));
                    // Export names are joined with a bare comma, so two exports "a" and "b" appear
                    // as "a,b".
                    return new(false, ResponseStatus.Conflict, $"AWS Credential \"{awsCredential.Name}\" is used with the following connectors: {string.Join(',', awsCredential.Connectors.Select(c => c.Name))}, please change the credentials used in these connectors before deleting this Credential.");
                }
                _logger.LogDebug("deleting AWS Credential with Id: {CredentialId}", id);
                _dbcontext.Remove(awsCredential);
                await _dbcontext.SaveChangesAsync();
                _logger.LogDebug("Exiting DeleteAwsCredentialAsync successfully");
                return new(true, ResponseStatus.Ok, true);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in DeleteAwsCredentialAsync: {ErrorMessage}", ex.Message);
                _logger.LogDebug("{Exception}", ex.ToString());
                return new(false, ResponseStatus.BackendError, $"Unexpected error encountered while deleting AWS Credential with Id: {id}.");
            }
        }


        /// <summary>
        /// Returns AWS credentials ordered by Id. Each DTO carries only Id, Name and the access key
        /// id taken from UserName, so the stored secret is never part of the result.
        /// </summary>
        public async Task<ServiceResponse<ICollection<AWSCredentialOutputDto>>> GetAWSCredentialsAsync()
        {
            try
            {
                _logger.LogDebug("Running GetAWSCredentialsAsync");
                var awsCredentials = await _dbcontext.ConnectorCredentials.AsNoTracking().Where(cc => cc.Type == ConnectorType.AWS).OrderBy(cc => cc.Id).ToListAsync();
                _logger.LogDebug("{CredentialsCount} AWS Credentials found.", awsCredentials.Count);

                _logger.LogDebug("Exiting GetAWSCredentialsAsync successfully");
                return new(true, ResponseStatus.Ok, awsCredentials.Select(x=>new AWSCredentialOutputDto()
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
                return new(false, ResponseStatus.BackendError, $"Unexpected error encountered while retrieving AWS Credentials list.");
            }
        }

        /// <summary>
        /// Order of checks: license limits, then a unique export name, then an existing AWS
        /// credential, then no overlap with other exports, then permissions of that credential for
        /// the chosen settings. The first check that fails decides the response, and nothing is
        /// written until all of them pass.
        /// </summary>
        public async Task<ServiceResponse<bool>> AddAwsExportAsync(AddAWSExportInputDto input)
        {
            try
            {
                _logger.LogDebug("Running AddAwsExportAsync");
                // Check AWS Connector License.
                var licenseExportCheck = await VerifyAwsConnectorLicenseLimits(id: -1, awsRegions: input.SelectedAwsRegions, exportIDSRules: input.ExportIDSRules, exportMaliciousDomains: input.ExportMaliciousDomains, exportMaliciousIPs: input.ExportMaliciousIPs);
                if (!licenseExportCheck.Success)
                {
                    // The status code comes from the license check itself, while the message
                    // always quotes the licensed region count.
                    return new ServiceResponse<bool>(false, licenseExportCheck.StatusCode, $"License Limits check failed, By adding this exports you will exceed you Licensed AWS Regions Count of ({_licenseService.GetLicensedAwsRegionsCount()}), please visit https://licensing.example to upgrade your license.");
                }
                //check if any export with the same Name exists.
                var dbExport = await _dbcontext.Connectors.AsNoTracking().Where(c => c.Type == ConnectorType.AWS && c.Name == input.Name.Trim()).FirstOrDefaultAsync();

                if (dbExport is not null)
                {
                    _logger.LogWarning("AWS Export with the Name: {Name} already exist.", input.Name);
                    return new(false, ResponseStatus.BadRequest, $"AWS Export with the Name: {input.Name} already exist.");
                }

                // This is a tracked query, so when the credential is attached to the new export
                // below, EF Core links the export to the existing row. The type filter rejects a
                // credential id that belongs to another connector type.
                var awsCredential = await _dbcontext.ConnectorCredentials.Where(cc => cc.Type == ConnectorType.AWS && cc.Id == input.UsedAwsCredentialsId).Include(cc => cc.Connectors).FirstOrDefaultAsync();

                if (awsCredential is null)
                {
                    _logger.LogWarning("Provided AWS Credential with ID: {AwsCredentialsId} not found.", input.UsedAwsCredentialsId);
                    return new(false, ResponseStatus.BadRequest, $"Provided AWS Credential with ID: {input.UsedAwsCredentialsId} not found.");
                }

                // Uses the same -1 convention as the license check, because there is no existing
                // export to leave out of the comparison.
                var verifyExportSettingsResult = await verifyExportSettingsAreNoneOverlapping(-1, input.UsedAwsCredentialsId, input.SelectedAwsRegions, input.ExportIDSRules, input.ExportMaliciousDomains, input.ExportMaliciousIPs);

                if (!verifyExportSettingsResult.Success)
                {
                    return new(false, ResponseStatus.BadRequest, verifyExportSettingsResult.ErrorSummary);
                }

                // The settings are built before the permission check because that check receives
                // them to decide which permissions are needed.
                var exportSettings = new AwsConnectorSettings
                {
                    EnabledRegions = input.SelectedAwsRegions,
                    Capacity = input.Capacity,
                    StatefulRuleOrder = input.StatefulRuleOrder,
                    ExportIDSRules = input.ExportIDSRules,
                    ExportMaliciousDomains = input.ExportMaliciousDomains,
                    ExportMaliciousIPs = input.ExportMaliciousIPs,
                    RulesVariables = input.RulesVariables,
                };

                // Permissions are verified with the stored access key id and secret, not with
                // anything taken from the request.
                var awsCredentialsVerificationResult = await VerifyAwsCredentialPermissionsAsync(awsCredential.UserName, awsCredential.Password, exportSettings);
                if (!awsCredentialsVerificationResult.Success)
                {
                    _logger.LogWarning("AWS Credentials validation failed: {Description}", awsCredentialsVerificationResult.ErrorSummary);
                    return new ServiceResponse<bool>(false, ResponseStatus.BadRequest, awsCredentialsVerificationResult.ErrorSummary);
                }
                
                //adding the export
                var now = _dateTimeProvider.UtcNow;
                // The name is trimmed when stored, as in the duplicate lookup above. Settings
                // holds the ToString form of the settings object.
                var awsExport = new Connector
                {
                    Type = ConnectorType.AWS,
                    Name = input.Name.Trim(),
                    ConnectorCredential = awsCredential,
                    Settings = exportSettings.ToString(),
                    CreatedAt = now,
                    UpdatedAt = now,
                };
                _logger.LogDebug("adding AWS Export with name: {Name}...", input.Name);
                await _dbcontext.Connectors.AddAsync(awsExport);
                await _dbcontext.SaveChangesAsync();
                _logger.LogDebug("Exiting AddAwsExportAsync successfully");
                return new(true, ResponseStatus.Ok, true);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in AddAwsExportAsync: {Message}", ex.Message);
                _logger.LogDebug(ex.ToString());
                return new(false, ResponseStatus.BackendError, $"Unexpected error encountered while adding AWS Export.");
            }
        }

        /// <summary>
        /// The lookup filters by AWS type and Id, so an id of another connector type is reported
        /// as not found.
        /// </summary>
        public async Task<ServiceResponse<bool>> DeleteAwsExportAsync(long id)
        {
            try
            {
                _logger.LogDebug("Running DeleteAwsExportAsync");
                var awsExport = await _dbcontext.Connectors.Where(c => c.Type == ConnectorType.AWS && c.Id == id).FirstOrDefaultAsync();

                if (awsExport is null)
                {
                    _logger.LogWarning("AWS Export with Id: {Id} not found.", id);
                    return new(false, ResponseStatus.NotFound, $"AWS Export with Id: {id} not found.");
                }

                _logger.LogDebug("deleting AWS Export with Id: {Id}", id);
                _dbcontext.Remove(awsExport);
                await _dbcontext.SaveChangesAsync();
                _logger.LogDebug("Exiting DeleteAwsExportAsync successfully");
                return new(true, ResponseStatus.Ok, true);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in DeleteAwsExportAsync: {Message}", ex.Message);
                _logger.LogDebug(ex.ToString());
                return new(false, ResponseStatus.BackendError, $"Unexpected error encountered while deleting AWS Export with Id: {id}.");
            }
        }

        /// <summary>
        /// Any failure, including malformed text, is logged and turned into default(T), so callers
        /// must treat null as "could not read settings".
        /// </summary>
        private T? DeserializeConnectorSettings<T>(string settings)
        {
            try
            {
                var result = JsonSerializer.Deserialize<T?>(settings);
                return result;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in DeserializeConnectorSettings with Type {Type}: {ErrorMessage}", GetType(), ex.Message);
                _logger.LogDebug(ex.ToString());
                return default;
            }
        }

        /// <summary>
        /// Produces a digest that ignores order and duplicates: ["b","a","b"] becomes "a" and "b"
        /// after Distinct and OrderBy, is joined as "a\nb", and is then digested. ["a","b"]
        /// therefore gives the same result. Ordinal comparison keeps case distinct, so "A" and "a"
        /// are treated as different names.
        /// </summary>
        private static string HashRuleVariableNames(IEnumerable<string> ruleVariableNames)
        {
            var normalizedNames = ruleVariableNames
                .Distinct(StringComparer.Ordinal)
                .OrderBy(variableName => variableName, StringComparer.Ordinal);

            return GeneratedFileCacheEntryNames.Digest(string.Join(RuleVariableNamesSeparator, normalizedNames));
        }
    }
}
