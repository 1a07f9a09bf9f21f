/*
 * Validates and saves edits to stored AWS access-key credentials and AWS export connectors. Every
 * outcome comes back as a ServiceResponse; nothing is thrown to the caller. A credential update
 * checks that the name and access key id are unique, then calls VerifyAwsCredentialAsync against
 * the AWS Security Token Service only when the key id or secret actually changes. An export update
 * runs, in order, an existence check, VerifyAwsConnectorLicenseLimits, a name check, a credential
 * lookup, an overlap check and, when the credential or region list changes, a permission check.
 * Both updates flag each changed column on the EF Core context and save once at the end, so a
 * failed check writes nothing.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Amazon;
using Amazon.NetworkFirewall;
using Amazon.NetworkFirewall.Model;
using Amazon.Runtime;
using Amazon.SecurityToken;
using Amazon.SecurityToken.Model;
using BrameRix.Data;
using BrameRix.Dtos;
using BrameRix.Dtos.SettingsDto;
using BrameRix.Exceptions;
using BrameRix.Helpers;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using BrameRix.Services.Interfaces;
using Microsoft.EntityFrameworkCore;
using Microsoft.IdentityModel.Tokens;
using static BrameRix.Helpers.AppConstants;

namespace BrameRix.Services
{
    public partial class AWSConnectorService : IAWSConnectorService
    {
        #region settings

        /// <summary>
        /// Replaces a credential's name and access key id, and its secret only when a non-blank one
        /// is supplied. Results are NotFound for an unknown id, BadRequest for a duplicate name or
        /// key id, BackendError when a changed key pair is rejected or anything throws, and Ok with
        /// true after saving.
        /// </summary>
        public async Task<ServiceResponse<bool>> UpdateAwsCredentialAsync(long id, UpdateAWSCredentialInputDto input)
        {
            try
            {
                _logger.LogDebug("Running UpdateAwsCredentialAsync");

                // FindAsync returns a tracked entity or null, so the property edits made further
                // down are written by the single SaveChangesAsync call.
                var awsCredential = await _dbcontext.ConnectorCredentials.FindAsync(id);

                if (awsCredential == null)
                {
                    _logger.LogWarning("AWS Credential with Id: {CredentialId} not found.", id);

                    return new ServiceResponse<bool>(false, ResponseStatus.NotFound, $"AWS Credential with Id: {id} not found.");
                }

                //Check for ccredential With provided name e already Exist
                var existCredentialWIthName = await _dbcontext.ConnectorCredentials.AsNoTracking().Where(cc =>
                cc.Id != id &&
                cc.Name == input.Name.Trim()).FirstOrDefaultAsync();

                // The name query has no Type filter, so a name held by a credential of any
                // connector type blocks this one. The edited record is excluded by id, so keeping
                // its own name passes.
                if (existCredentialWIthName != null)
                {
                    _logger.LogWarning("AWS Credential with the same Name: {CredentialName} already exist.", input.Name);

                    return new ServiceResponse<bool>(false, ResponseStatus.BadRequest, $"AWS Credential with the same Name: {input.Name} already exist.");
                }

                // Access key ids only need to be unique among AWS credentials, and the stored
                // value is compared with the trimmed input.
                var existCredentialWIthAccessKeyId = await _dbcontext.ConnectorCredentials.AsNoTracking().Where(cc =>
                cc.Id != id &&
                cc.Type == ConnectorType.AWS &&
                cc.UserName == input.AwsAccessKeyId.Trim()).FirstOrDefaultAsync();

                if (existCredentialWIthAccessKeyId != null)
                {
                    _logger.LogWarning("AWS Credential with the same awsAccessKeyId: {AccessKeyId} already exist.", input.AwsAccessKeyId);

                    return new ServiceResponse<bool>(false, ResponseStatus.BadRequest, $"AWS Credential with the same awsAccessKeyId: {input.AwsAccessKeyId} already exist.");
                }

                // Verification runs only when the key id differs from the stored one or a
                // non-blank secret differs from the stored secret. Example: the same key id with a
                // blank secret skips AWS entirely and keeps the stored secret. A new key id with a
                // blank secret is verified against the stored secret.
                if (awsCredential.UserName != input.AwsAccessKeyId ||
                    (!string.IsNullOrWhiteSpace(input.AwsSecretKey) && awsCredential.Password != input.AwsSecretKey.Trim()))
                {
                    var verificationResponse = await this.VerifyAwsCredentialAsync(input.AwsAccessKeyId.Trim(), string.IsNullOrWhiteSpace(input.AwsSecretKey) ? awsCredential.Password : input.AwsSecretKey.Trim());
                    if (!verificationResponse.Success)
                    {
                        _logger.LogWarning("{VerifyDescription}", verificationResponse.Description);

                        // Every verification failure, including the BadRequest returned for
                        // rejected keys, is reported here as BackendError carrying the verifier's
                        // description.
                        return new ServiceResponse<bool>(false, ResponseStatus.BackendError, verificationResponse.Description);
                    }
                }

                _logger.LogDebug("updating AWS Credential with Id: {CredentialId}", id);
                // Each property set below is also flagged IsModified, so exactly these columns are
                // written by the save.
                _dbcontext.Attach(awsCredential);

                awsCredential.Name = input.Name.Trim();
                _dbcontext.Entry(awsCredential).Property(c => c.Name).IsModified = true;

                awsCredential.UserName = input.AwsAccessKeyId.Trim();
                _dbcontext.Entry(awsCredential).Property(c => c.UserName).IsModified = true;

                // A blank or whitespace secret means the stored secret is kept as it is.
                if (!string.IsNullOrWhiteSpace(input.AwsSecretKey))
                {
                    awsCredential.Password = input.AwsSecretKey.Trim();
                    _dbcontext.Entry(awsCredential).Property(c => c.Password).IsModified = true;
                }

                // Timestamps are stored in UTC.
                awsCredential.UpdatedAt = DateTime.UtcNow;
                _dbcontext.Entry(awsCredential).Property(c => c.UpdatedAt).IsModified = true;

                await this._dbcontext.SaveChangesAsync();
                _logger.LogDebug("Exiting UpdateAwsCredentialAsync successfully");

                return new ServiceResponse<bool>(true, ResponseStatus.Ok, true);
            }
            catch (Exception ex)
            {
                // The error is logged with its message, and the full exception text goes to debug
                // level. The caller only gets a fixed message naming the id.
                _logger.LogError(ex, "Error in UpdateAwsCredentialAsync: {ErrorMessage}", ex.Message);
                _logger.LogDebug("{Exception}", ex.ToString());

                return new ServiceResponse<bool>(false, ResponseStatus.BackendError, $"Unexpected error encountered while updating AWS Credential with Id: {id}.");
            }
        }

        /// <summary>
        /// Rewrites an AWS export's name, credential link and serialized settings from the input.
        /// The license check runs before the name check, so a license failure is reported even when
        /// the name is also a duplicate.
        /// </summary>
        public async Task<ServiceResponse<bool>> UpdateAwsExportAsync(long id, AddAWSExportInputDto input)
        {
            try
            {
                _logger.LogDebug("Running UpdateAwsExportAsync with export: {Id} - {Name}", id, input.Name);

                // The current credential is loaded with the export so its Id can be compared with
                // the requested one before deciding whether permissions must be re-verified.
                var awsExport = await this._dbcontext.Connectors.Where(c => c.Id == id)
                .Include(c => c.ConnectorCredential)
                .FirstOrDefaultAsync();

                if (awsExport == null)
                {
                    _logger.LogWarning("AWS Export with id: {Id} not found.", id);

                    return new ServiceResponse<bool>(false, ResponseStatus.NotFound, $"AWS Export with id: {id} not found.");
                }

                //verify that update exports not exceeding the licensed regions count in the new update
                var licenseLimitResponse = await VerifyAwsConnectorLicenseLimits(id, input.SelectedAwsRegions, input.ExportIDSRules, input.ExportMaliciousDomains, input.ExportMaliciousIPs);
                // The license check's own status code, such as InvalidLicense, LicenseLimitReached
                // or BackendError, is passed through. The message is rebuilt around the licensed
                // region count.
                if (!licenseLimitResponse.Success)
                {
                    _logger.LogWarning(licenseLimitResponse.Description);
                    return new ServiceResponse<bool>(false, licenseLimitResponse.StatusCode, $"License Limits check failed, By applying these changes you will exceed you Licensed AWS Regions Count of ({_appConfig.GetLicensedAwsRegionsCount()}), please visit https://vendor.example to upgrade your license.");

                }

                // Export names only need to be unique among AWS connectors, and the export being
                // edited is excluded.
                var existExportWithName = await _dbcontext.Connectors
                    .Where(c => c.Type == ConnectorType.AWS && c.Id != id && c.Name == input.Name.Trim())
                    .FirstOrDefaultAsync();

                if (existExportWithName != null)
                {
                    _logger.LogWarning("AWS Export with the Name: {Name} already exist.", input.Name);

                    return new ServiceResponse<bool>(false, ResponseStatus.BadRequest, $"AWS Export with the Name: {input.Name} already exist.");
                }

                // The chosen credential must exist and be of AWS type. A miss is a BadRequest
                // rather than NotFound because it is a reference in the input, not the resource
                // being updated. Its Connectors are loaded alongside it.
                var awsCredentials = await this._dbcontext.ConnectorCredentials
                .Where(cc => cc.Type == ConnectorType.AWS && cc.Id == input.UsedAwsCredentialsId)
                .Include(cc => cc.Connectors)
                .FirstOrDefaultAsync();

                if (awsCredentials == null)
                {
                    _logger.LogWarning("Provided AWS Credential with ID: {AwsCredentialsId} not found.", input.UsedAwsCredentialsId);

                    return new ServiceResponse<bool>(false, ResponseStatus.BadRequest, $"Provided AWS Credential with ID: {input.UsedAwsCredentialsId} not found.");
                }

                // Runs only after the credential is known to exist. On failure its description is
                // returned to the caller unchanged.
                var overlapResponse = await verifyExportSettingsAreNoneOverlapping(id, input.UsedAwsCredentialsId, input.SelectedAwsRegions, input.ExportIDSRules, input.ExportMaliciousDomains, input.ExportMaliciousIPs);
                if (!overlapResponse.Success)
                {
                    return new ServiceResponse<bool>(false, ResponseStatus.BadRequest, overlapResponse.Description);
                }

                // The new settings are built entirely from the input, so they replace the stored
                // settings as a whole rather than merging with them.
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
                //verify credential permissions in cases where new Credentials are used or enabled regions changed
                if (awsExport.ConnectorCredential.Id != input.UsedAwsCredentialsId ||
                    !this.DeserializeConnectorSettings<AwsConnectorSettings>(awsExport.Settings).EnabledRegions.SequenceEqual(input.SelectedAwsRegions))
                {
                    // SequenceEqual is order-sensitive. Stored ["us-east-1","eu-west-1"] against
                    // input ["eu-west-1","us-east-1"] counts as a change and triggers this check,
                    // which receives the complete new settings and the credential's stored key
                    // pair.
                    var verificationResponse = await this.VerifyAwsCredentialPermissionsAsync(awsCredentials.UserName, awsCredentials.Password, exportSettings);
                    if (!verificationResponse.Success)
                    {
                        _logger.LogWarning("AWS Credentials validation failed: {Description}", verificationResponse.Description);

                        return new ServiceResponse<bool>(false, ResponseStatus.BadRequest, verificationResponse.Description);
                    }
                }

                _logger.LogDebug("updating AWS Export with Id: {Id}", id);
                _dbcontext.Attach(awsExport);

                awsExport.Name = input.Name.Trim();
                _dbcontext.Entry(awsExport).Property(e => e.Name).IsModified = true;

                awsExport.ConnectorCredential = awsCredentials;
                // Flagging the reference as modified makes the save point the export at the newly
                // chosen credential.
                _dbcontext.Entry(awsExport).Reference(e => e.ConnectorCredential).IsModified = true;

                // Settings are stored as the string that AwsConnectorSettings.ToString produces.
                // They are read back elsewhere in this file through DeserializeConnectorSettings.
                awsExport.Settings = exportSettings.ToString();
                _dbcontext.Entry(awsExport).Property(e => e.Settings).IsModified = true;

                awsExport.UpdatedAt = DateTime.UtcNow;
                _dbcontext.Entry(awsExport).Property(e => e.UpdatedAt).IsModified = true;

                // One SaveChangesAsync writes the name, credential link, settings and timestamp
                // together.
                await this._dbcontext.SaveChangesAsync();
                _logger.LogDebug("Exiting UpdateAwsExportAsync successfully");

                return new ServiceResponse<bool>(true, ResponseStatus.Ok, true);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in UpdateAwsExportAsync: {Message}", ex.Message);
                _logger.LogDebug("{ExceptionDetailes}", ex.ToString());

                // Only a fixed message reaches the caller; the exception details stay in the logs.
                return new ServiceResponse<bool>(false, ResponseStatus.BackendError, "Unexpected error encountered while updating AWS Export.");
            }
        }

        /// <summary>
        /// Verify that exports licensed regions limits are not exceeded by the update or addition of provided new export settings
        /// Update or addition is also provided
        /// </summary>
        /// <param name="awsRegions"></param>
        /// <param name="exportIDSRules"></param>
        /// <param name="exportMaliciousDomains"></param>
        /// <param name="exportMaliciousIPs"></param>
        /// <returns></returns>
        private async Task<ServiceResponse<bool>> VerifyAwsConnectorLicenseLimits(long id, ICollection<string> awsRegions, bool exportIDSRules, bool exportMaliciousDomains, bool exportMaliciousIPs)
        {
            // Passing -1 as id checks an addition against every stored AWS export. Any other id
            // checks an update by leaving that export's stored regions out of the totals, so the
            // new regions replace rather than add to them.
            try
            {
                _logger.LogDebug(
                    "Running VerifyAwsConnectorLicenseLimits with id: {Id}, awsRegions: {Regions}, exportIDSRules: {ExportIDSRules}, exportMaliciousDomains: {ExportDomains}, exportMaliciousIPs: {ExportIPs}",
                    id,
                    string.Join(",", awsRegions),
                    exportIDSRules,
                    exportMaliciousDomains,
                    exportMaliciousIPs);

                // A non-Enterprise license, or a licensed region count of zero or less, rejects
                // the request with InvalidLicense before any database query runs.
                if (this._appConfig.GetLicenseType() != LicenseType.Enterprise || this._appConfig.GetLicensedAwsRegionsCount() <= 0)
                {
                    _logger.LogWarning("AWS Connector is Unlicensed, LicenseType: {LicenseType}, Licensed AWS Regions Count: {RegionsCount}.", this._appConfig.GetLicenseType(), this._appConfig.GetLicensedAwsRegionsCount());

                    return new ServiceResponse<bool>(false, ResponseStatus.InvalidLicense, $"AWS Connector is Unlicensed, LicenseType: {this._appConfig.GetLicenseType()}, Licensed AWS Regions Count: {this._appConfig.GetLicensedAwsRegionsCount()}.");
                }

                // The rows are only read here, so tracking is turned off, and the current export
                // is filtered out in memory afterwards.
                var allExports = await this._dbcontext.Connectors.AsNoTracking()
                    .Where(c => c.Type == ConnectorType.AWS)
                    .Include(c => c.ConnectorCredential)
                    .ToListAsync();

                if (id != -1)
                {
                    allExports = allExports.Where(e => e.Id != id).ToList();
                }

                // Each feature gets its own list: the regions of every other export with that
                // feature enabled, flattened with SelectMany and not de-duplicated. Two exports
                // sharing a region count it twice. Settings are deserialized twice per export,
                // once to filter and once to read regions.
                var exportsRegionsWithIDSRulesEnabled = allExports.Where(e =>
                this.DeserializeConnectorSettings<AwsConnectorSettings>(e.Settings).ExportIDSRules)
                .SelectMany(e => this.DeserializeConnectorSettings<AwsConnectorSettings>(e.Settings).EnabledRegions)
                .ToList();
                _logger.LogDebug("Found {ExportCount} Exports in database with the following Regions having \"Export IDS Rules\" Enabled: {Regions}", allExports.Count, string.Join(",", exportsRegionsWithIDSRulesEnabled));

                var exportsRegionsWithMaliciousDomainsEnabled = allExports.Where(e =>
                this.DeserializeConnectorSettings<AwsConnectorSettings>(e.Settings).ExportMaliciousDomains)
                .SelectMany(e => this.DeserializeConnectorSettings<AwsConnectorSettings>(e.Settings).EnabledRegions)
                .ToList();
                _logger.LogDebug("Found {ExportCount} Exports in database with the following Regions having \"Export Malicious Domains\" Enabled: {Regions}", allExports.Count, string.Join(",", exportsRegionsWithMaliciousDomainsEnabled));

                var exportsRegionsWithMaliciousIPsEnabled = allExports.Where(e =>
                this.DeserializeConnectorSettings<AwsConnectorSettings>(e.Settings).ExportMaliciousIPs)
                .SelectMany(e => this.DeserializeConnectorSettings<AwsConnectorSettings>(e.Settings).EnabledRegions)
                .ToList();
                _logger.LogDebug("Found {ExportCount} Exports in database with the following Regions having \"Export Malicious IPs\" Enabled: {Regions}", allExports.Count, string.Join(",", exportsRegionsWithMaliciousIPsEnabled));

                // Each feature is compared with the licensed count on its own, and the requested
                // regions only add to the features they enable. Example: a licensed count of 5,
                // other exports with IDS rules over 3 regions, and an update enabling IDS rules in
                // 3 regions gives 3 + 3 = 6 > 5. That fails even if the other two features are
                // well below the limit.
                if (exportsRegionsWithIDSRulesEnabled.Count + (exportIDSRules ? awsRegions.Count : 0) > this._appConfig.GetLicensedAwsRegionsCount() ||
                    exportsRegionsWithMaliciousDomainsEnabled.Count + (exportMaliciousDomains ? awsRegions.Count : 0) > this._appConfig.GetLicensedAwsRegionsCount() ||
                    exportsRegionsWithMaliciousIPsEnabled.Count + (exportMaliciousIPs ? awsRegions.Count : 0) > this._appConfig.GetLicensedAwsRegionsCount())
                {
                    _logger.LogDebug("License Limits check failed, you will exceed you Licensed AWS Regions Count of ({RegionsCount}), please visit https://vendor.example to upgrade your license.", this._appConfig.GetLicensedAwsRegionsCount());

                    return new ServiceResponse<bool>(false, ResponseStatus.LicenseLimitReached, $"License Limits check failed, you will exceed you Licensed AWS Regions Count of ({_appConfig.GetLicensedAwsRegionsCount()}), please visit https://vendor.example to upgrade your license.");
                }

                _logger.LogDebug("Exiting VerifyAwsConnectorLicenseLimits.");

                return new ServiceResponse<bool>(true, ResponseStatus.Ok, true);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Unexpected error encountered while verifying AWS Connector license: {ErrorMessage}", ex.Message);
                _logger.LogDebug("{ExceptionDetailes}", ex.ToString());

                // The returned description includes the exception message here, unlike the fixed
                // messages of the update methods.
                return new ServiceResponse<bool>(false, ResponseStatus.BackendError, $"Unexpected error encountered while verifying AWS Connector license: {ex.Message}");
            }
        }

        /// <summary>
        /// Tests a key pair by calling GetCallerIdentity through the Security Token Service, which
        /// needs no IAM permission. A successful call is the only test applied.
        /// </summary>
        private async Task<ServiceResponse<bool>> VerifyAwsCredentialAsync(string awsAccessKeyId, string awsSecretAccessKey)
        {
            try
            {
                // Only the access key id is logged, never the secret.
                _logger.LogDebug("Running VerifyAwsCredentialAsync with awsAccessKeyId: {AwsAccessKeyId}", awsAccessKeyId);


                _logger.LogDebug("Verifying that the provided AWS Credentials are valid");
                // The client is disposed by the using block whichever way the call ends.
                using (var awsStsClient = new AmazonSecurityTokenServiceClient(awsAccessKeyId.Trim(), awsSecretAccessKey.Trim()))
                {
                    // Any failure of the identity call itself is treated as invalid keys and
                    // returned as BadRequest. Failures outside this block, such as building the
                    // client, reach the outer catch and become BackendError.
                    try
                    {
                        var callerIdentity = await awsStsClient.GetCallerIdentityAsync(new GetCallerIdentityRequest());
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Provided Credential with awsAccessKeyId: {AwsAccessKeyId} are invalid, details: {ErrorMessage}", awsAccessKeyId, ex.Message);

                        return new ServiceResponse<bool>(false, ResponseStatus.BadRequest, $"Provided Credential with awsAccessKeyId: {awsAccessKeyId} are invalid, details: {ex.Message}");
                    }
                }
                _logger.LogDebug("Provided AWS Credentials are valid.");

                _logger.LogDebug("Exiting VerifyAwsCredentialAsync successfully");

                return new ServiceResponse<bool>(true, ResponseStatus.Ok, true);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in VerifyAwsCredentialAsync: {ErrorMessage}", ex.Message);
                _logger.LogDebug("{Exception}", ex.ToString());

                return new ServiceResponse<bool>(false, ResponseStatus.BackendError, $"Unexpected error encountered while running VerifyAwsCredentialAsync, details: {ex.Message}");
            }
        }
        #endregion
    }
}
