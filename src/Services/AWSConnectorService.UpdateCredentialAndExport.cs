/*
 * Updates a stored AWS credential and an AWS export after checking them against the database, the
 * licence and AWS itself, then writes only the changed columns. The credential update rejects
 * duplicate names and access key ids. When the key pair changes, it confirms the pair through
 * VerifyAwsCredentialAsync, which asks AWS Security Token Service for the caller identity. The
 * export update runs, in order, the licence region check, a name check, a credential lookup and an
 * overlap check, plus a permission check when the credential or region list changed, and it stops
 * at the first failure. Every method returns a ServiceResponse instead of throwing, and unexpected
 * exceptions become BackendError.
 */
using Amazon;
using Amazon.NetworkFirewall;
using Amazon.NetworkFirewall.Model;
using Amazon.SecurityToken;
using Amazon.SecurityToken.Model;
using BrameRix.Data;
using BrameRix.Dtos.SettingsDto;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using BrameRix.Services.Interfaces;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using System.Linq;

namespace BrameRix.Services
{
    /// <summary>
    /// AWSConnectorService handles the logic for the interaction with the AWS Network Firewall, it utilises 
    /// AWS SDK to interact with AWS API to manage stateful IDS rule groups, and also to verify AWS credentials
    /// provided by the user.
    /// </summary>
    public partial class AWSConnectorService : IAWSConnectorService
    {
        /// <summary>
        /// Returns Ok with true only after every check passes and the row is saved. Each failed
        /// check returns false with NotFound, BadRequest or BackendError. Because SaveChangesAsync
        /// is the last step, an early return leaves the stored credential unchanged.
        /// </summary>
        public async Task<ServiceResponse<bool>> UpdateAwsCredentialAsync(long id, UpdateAWSCredentialInputDto input)
        {
            try
            {
                _logger.LogDebug("Running UpdateAwsCredentialAsync");

                // FindAsync looks up by primary key and returns a tracked entity, or null for an
                // unknown id, which ends the call with NotFound.
                var awsCredential = await _dbcontext.ConnectorCredentials.FindAsync(id);

                if (awsCredential == null)
                { 
                    _logger.LogWarning("AWS Credential with Id: {CredentialId} not found.", id);

                    return new ServiceResponse<bool>(false, ResponseStatus.NotFound, $"AWS Credential with Id: {id} not found.");
                }

                // ensure that there isnt another AWS Credential with the same Name in the Database when updating the AWS Credential Name
                var credWithSameName = await _dbcontext.ConnectorCredentials.AsNoTracking().Where(cc => cc.Id != id && cc.Name == input.Name.Trim()).FirstOrDefaultAsync();

                // The name check covers credentials of every type except this one and compares
                // against the trimmed input. Keeping the credential's own current name passes,
                // while taking another credential's name fails.
                if(credWithSameName != null)
                {
                    _logger.LogWarning("AWS Credential with the same Name: {CredentialName} already exist.", input.Name);

                    return new ServiceResponse<bool>(false, ResponseStatus.BadRequest, "AWS Credential with the same Name: " + input.Name + " already exist.");
                }

                // ensure that there isnt another AWS Credential with the same UserName in the Database when updating the AWS Credential UserName
                var credWithSameUsername = await _dbcontext.ConnectorCredentials.AsNoTracking().Where(cc => cc.Id != id && cc.Type == ConnectorType.AWS && cc.UserName == input.AwsAccessKeyId.Trim()).FirstOrDefaultAsync();

                // The access key id must be unique only among AWS credentials, so a credential of
                // another type with the same UserName does not block the update.
                if (credWithSameUsername != null)
                {
                    _logger.LogWarning("AWS Credential with the same awsAccessKeyId: {AccessKeyId} already exist.", input.AwsAccessKeyId);

                    return new ServiceResponse<bool>(false, ResponseStatus.BadRequest, "AWS Credential with the same awsAccessKeyId: " + input.AwsAccessKeyId + " already exist.");
                }

                // validate that the new credential is correct if its being updated
                if (awsCredential.UserName != input.AwsAccessKeyId || (!string.IsNullOrWhiteSpace(input.AwsSecretKey) && awsCredential.Password != input.AwsSecretKey.Trim()))
                {
                    // This block runs when the stored key id differs from the input key id as
                    // given, or when a non-blank secret differs from the stored one after
                    // trimming. A blank secret means the stored secret is kept, so changing only
                    // the key id verifies the new key id with the old secret. For example, the
                    // same key id with a blank secret skips the AWS call entirely.
                    var secretKeyToVerify = string.IsNullOrWhiteSpace(input.AwsSecretKey) ? awsCredential.Password : input.AwsSecretKey.Trim();
                    var verifyCredentialsResp = await VerifyAwsCredentialAsync(input.AwsAccessKeyId.Trim(), secretKeyToVerify);
           
                    if (!verifyCredentialsResp.Success)
                    {
                        _logger.LogWarning("{VerifyDescription}", verifyCredentialsResp.ErrorSummary);

                        // Whatever status the verification returned, this path reports
                        // BackendError and passes on the verification's message.
                        return new ServiceResponse<bool>(false, ResponseStatus.BackendError, verifyCredentialsResp.ErrorSummary);
                    }
                }

                // update the Database
                _logger.LogDebug("updating AWS Credential with Id: {CredentialId}", id);

                // Each assigned property is marked as modified so that SaveChangesAsync includes
                // exactly these columns in the update.
                _dbcontext.Attach(awsCredential);

                awsCredential.Name = input.Name.Trim();
                _dbcontext.Entry(awsCredential).Property(c => c.Name).IsModified = true;

                awsCredential.UserName = input.AwsAccessKeyId.Trim();
                _dbcontext.Entry(awsCredential).Property(c => c.UserName).IsModified = true;

                // A blank or whitespace-only secret leaves the stored Password unchanged and out
                // of the update.
                if (!string.IsNullOrWhiteSpace(input.AwsSecretKey))
                {
                    awsCredential.Password = input.AwsSecretKey.Trim();
                    _dbcontext.Entry(awsCredential).Property(c => c.Password).IsModified = true;
                }

                awsCredential.UpdatedAt = DateTime.UtcNow;
                _dbcontext.Entry(awsCredential).Property(c => c.UpdatedAt).IsModified = true;

                await _dbcontext.SaveChangesAsync();
                _logger.LogDebug("Exiting UpdateAwsCredentialAsync successfully");

                return new ServiceResponse<bool>(true, ResponseStatus.Ok, true);
            }
            catch (Exception ex)
            {
                // Any exception, including a failed save, is logged in full, but the caller gets
                // only a generic message naming the id.
                _logger.LogError(ex, "Error in UpdateAwsCredentialAsync: {ErrorMessage}", ex.Message);
                _logger.LogDebug("{Exception}", ex.ToString());

                return new ServiceResponse<bool>(false, ResponseStatus.BackendError, $"Unexpected error encountered while updating AWS Credential with Id: {id}.");
            }
        }


        /// <summary>
        /// Replaces an export's name, credential and whole settings object with the input. The
        /// settings are built entirely from the input, so no stored setting carries over unless the
        /// caller sends it again.
        /// </summary>
        public async Task<ServiceResponse<bool>> UpdateAwsExportAsync(long id, AddAWSExportInputDto input)
        {
            try
            {
                _logger.LogDebug("Running UpdateAwsExportAsync with export: {Id} - {Name}", id, input.Name);

                // The export is loaded tracked and together with its current credential, whose id
                // is compared with the requested credential id before the permission check.
                var awsExport = await _dbcontext.Connectors.Where(c => c.Id == id).Include(c => c.ConnectorCredential).FirstOrDefaultAsync();

                if (awsExport == null)
                {
                    _logger.LogWarning("AWS Export with id: {Id} not found.", id);

                    return new ServiceResponse<bool>(false, ResponseStatus.NotFound, $"AWS Export with id: {id} not found.");
                }

                // verify that there are available AWS Connector Licensed Limits for these settings 
                var verifyLimits = await VerifyAwsConnectorLicenseLimits(id, input.SelectedAwsRegions, input.ExportIDSRules, input.ExportMaliciousDomains, input.ExportMaliciousIPs);

                // The licence check runs before any name or credential lookup and leaves out this
                // export's stored regions, so its new regions replace its old ones in the count
                // instead of adding to them. On failure, the check's status code, such as
                // LicenseFeatureNotIncluded or LicenseLimitReached, is passed through, while the
                // message always cites the licensed region count.
                if(!verifyLimits.Success)
                {
                    _logger.LogWarning(verifyLimits.ErrorSummary);
                    return new ServiceResponse<bool>(false, verifyLimits.StatusCode, $"License Limits check failed, By applying these changes you will exceed you Licensed AWS Regions Count of ({_licenseService.GetLicensedAwsRegionsCount()}), please visit https://licensing.example to upgrade your license.");
                }

                // ensure that there isnt another AWS Export with the same Name in the Database
                var exportWithSameName = await _dbcontext.Connectors.Where(c => c.Type == ConnectorType.AWS && c.Id != id && c.Name == input.Name.Trim()).FirstOrDefaultAsync();
                
                // Export names must be unique only among the other AWS exports. The input name is
                // compared and saved trimmed.
                if (exportWithSameName != null)
                {
                    _logger.LogWarning("AWS Export with the Name: {Name} already exist.", input.Name);

                    return new ServiceResponse<bool>(false, ResponseStatus.BadRequest, "AWS Export with the Name: " + input.Name + " already exist.");
                }

                // The requested credential must exist and be of AWS type. A credential of another
                // type with that id is treated as not found.
                var awsCredentials = await _dbcontext.ConnectorCredentials.Where(cc => cc.Type == ConnectorType.AWS && cc.Id == input.UsedAwsCredentialsId).Include(cc => cc.Connectors).FirstOrDefaultAsync();

                if (awsCredentials == null)
                {
                    _logger.LogWarning("Provided AWS Credential with ID: {AwsCredentialsId} not found.", input.UsedAwsCredentialsId);

                    return new ServiceResponse<bool>(false, ResponseStatus.BadRequest, $"Provided AWS Credential with ID: {input.UsedAwsCredentialsId} not found.");
                }

                // The overlap check receives this export's id, the requested credential, the
                // regions and the three export flags. Its failure message is returned to the
                // caller as BadRequest.
                var verifyNonOverLappingConfig = await verifyExportSettingsAreNoneOverlapping(id, input.UsedAwsCredentialsId, input.SelectedAwsRegions, input.ExportIDSRules, input.ExportMaliciousDomains, input.ExportMaliciousIPs);
                if (!verifyNonOverLappingConfig.Success)
                {
                    return new ServiceResponse<bool>(false, ResponseStatus.BadRequest, verifyNonOverLappingConfig.ErrorSummary);
                }

                // validate that the credential have the right permissions, and only if the the credential or the enabled AWS Regions has changed
                // to reduce API calls and by extension reduce waiting times
                var awsSettings = new AwsConnectorSettings()
                {
                    EnabledRegions = input.SelectedAwsRegions,
                    Capacity = input.Capacity,
                    StatefulRuleOrder = input.StatefulRuleOrder,
                    ExportIDSRules = input.ExportIDSRules,
                    ExportMaliciousDomains = input.ExportMaliciousDomains,
                    ExportMaliciousIPs = input.ExportMaliciousIPs,
                    RulesVariables = input.RulesVariables
                };
                // The permission check is skipped unless the credential changes or the region list
                // differs from the stored one element by element, in order. For example, stored
                // [us-east-1, eu-west-1] and input [eu-west-1, us-east-1] are unequal under
                // SequenceEqual, so reordering alone triggers the AWS calls. Changing only
                // Capacity or the export flags does not.
                if (awsExport.ConnectorCredential.Id != input.UsedAwsCredentialsId || !DeserializeConnectorSettings<AwsConnectorSettings>(awsExport.Settings).EnabledRegions.SequenceEqual(input.SelectedAwsRegions))
                {
                    // The key pair comes from the credential row loaded above, not from the
                    // request, and the new settings object is passed along with it.
                    var verifyPermissionsResp = await VerifyAwsCredentialPermissionsAsync(awsCredentials.UserName, awsCredentials.Password, awsSettings);

                    if (!verifyPermissionsResp.Success)
                    {
                        _logger.LogWarning("AWS Credentials validation failed: {Description}", verifyPermissionsResp.ErrorSummary);

                        return new ServiceResponse<bool>(false, ResponseStatus.BadRequest, verifyPermissionsResp.ErrorSummary);
                    }
                }
     

                // update the Database
                _logger.LogDebug("updating AWS Export with Id: {Id}", id);

                _dbcontext.Attach(awsExport);

                awsExport.Name = input.Name.Trim();
                _dbcontext.Entry(awsExport).Property(e => e.Name).IsModified = true;

                // Marking the reference as modified makes the save write the credential link to
                // the credential chosen in the request.
                awsExport.ConnectorCredential = awsCredentials; 
                _dbcontext.Entry(awsExport).Reference(e => e.ConnectorCredential).IsModified = true;

                // Settings is replaced as a whole by the string form of the new settings object.
                awsExport.Settings = awsSettings.ToString();
                _dbcontext.Entry(awsExport).Property(e => e.Settings).IsModified = true;

                awsExport.UpdatedAt = _dateTimeProvider.UtcNow;
                _dbcontext.Entry(awsExport).Property(e => e.UpdatedAt).IsModified = true;

                await _dbcontext.SaveChangesAsync();
                _logger.LogDebug("Exiting UpdateAwsExportAsync successfully");

                return new ServiceResponse<bool>(true, ResponseStatus.Ok, true);
            }
            catch (Exception ex)
            {
                // Failures are logged in full and reduced to a generic BackendError message that
                // does not name the export.
                _logger.LogError(ex, "Error in UpdateAwsExportAsync: {Message}", ex.Message);
                _logger.LogDebug(ex.ToString());

                return new ServiceResponse<bool>(false, ResponseStatus.BackendError, $"Unexpected error encountered while updating AWS Export.");
            }
        }


        // Private methods for the AWS Connector

        /// <summary>
        /// Verify AWS connector licensed limits upon adding additional exports.
        /// </summary>
        /// <param name="id">The identification id of AWS Connector.</param>
        /// <param name="awsRegions">The regions where the AWS Connectors operate.</param>
        /// <param name="exportIDSRules">The variable containing the config of the export IDS Rules.</param>
        /// <param name="exportMaliciousDomains">The variable containing the config of the export Malicious Domains.</param>
        /// <param name="exportMaliciousIPs">The variable containing the config of the export Malicious IPs.</param>
        /// <returns>A <see cref="ServiceResponse{Boolean}"/>.</returns>
        private async Task<ServiceResponse<bool>> VerifyAwsConnectorLicenseLimits(long id, ICollection<string> awsRegions, bool exportIDSRules, bool exportMaliciousDomains, bool exportMaliciousIPs)
        {
            // Passing -1 as id counts every stored AWS export, as when a new one is being added.
            // Any other id leaves that export out, so an update is measured by its requested
            // settings only. Each export kind (IDS rules, malicious domains and malicious IPs) has
            // its own budget, equal to the licensed region count.
            try
            {
                _logger.LogDebug("Running VerifyAwsConnectorLicenseLimits with id: {Id}, awsRegions: {Regions}, exportIDSRules: {ExportIDSRules}, exportMaliciousDomains: {ExportDomains}, exportMaliciousIPs: {ExportIPs}",
                    id, string.Join(",", awsRegions), exportIDSRules, exportMaliciousDomains, exportMaliciousIPs);

                // AWS Connector is only licensed for LicenseService.LicenseType.Enterprise, if not licensed return
                if (_licenseService.GetLicenseType() != LicenseService.LicenseType.Enterprise || _licenseService.GetLicensedAwsRegionsCount() <= 0)
                {
                    // An unlicensed setup fails here, before the database is read. The licence
                    // must be Enterprise and the licensed region count must be above zero.
                    _logger.LogWarning("AWS Connector is Unlicensed, LicenseType: {LicenseType}, Licensed AWS Regions Count: {RegionsCount}.", _licenseService.GetLicenseType(), _licenseService.GetLicensedAwsRegionsCount());
     
                    return new ServiceResponse<bool>(false, ResponseStatus.LicenseFeatureNotIncluded, $"AWS Connector is Unlicensed, LicenseType: {_licenseService.GetLicenseType()}, Licensed AWS Regions Count: {_licenseService.GetLicensedAwsRegionsCount()}.");
                }

                // let's retrieve the export when checking existing exports, where the id of the export isnt
                // the same with what we provide, or add export when we give a random id such as -1
                List<Connector> awsExports = await _dbcontext.Connectors.Where(c => c.Type == ConnectorType.AWS).Include(c => c.ConnectorCredential).AsNoTracking().ToListAsync();

                // Leaving out the export being updated stops its current regions from being
                // counted alongside its requested ones.
                if(id != -1)
                {
                    awsExports = awsExports.Where(e => e.Id != id).ToList();
                }

                // find the list of regions that will have IDS Rules applied to the IDS Firewall
                var idsRuleApplicableRegions = awsExports
                                                   .Where(e => DeserializeConnectorSettings<AwsConnectorSettings>(e.Settings).ExportIDSRules)
                                                   .SelectMany(e => DeserializeConnectorSettings<AwsConnectorSettings>(e.Settings).EnabledRegions)
                                                   .ToList();
                
                // A region is counted once for each export that lists it, with no de-duplication.
                // Two exports both sending IDS rules to the same region therefore use two slots.
                _logger.LogDebug("Found {ExportCount} Exports in database with the following Regions having \"Export IDS Rules\" Enabled: {Regions}", awsExports.Count, string.Join(",", idsRuleApplicableRegions));

                // find the list of regions that will have Malicious Domain Lists Applied to the IDS Firewall
                var maliciousDomainRulesApplicableRegions = awsExports
                                                                .Where(e => DeserializeConnectorSettings<AwsConnectorSettings>(e.Settings).ExportMaliciousDomains)
                                                                .SelectMany(e => DeserializeConnectorSettings<AwsConnectorSettings>(e.Settings).EnabledRegions)
                                                                .ToList();

                _logger.LogDebug("Found {ExportCount} Exports in database with the following Regions having \"Export Malicious Domains\" Enabled: {Regions}", awsExports.Count, string.Join(",", maliciousDomainRulesApplicableRegions));

                // find the list of regions that will have Malicious IP (Passlists) Applied to the IDS Firewall
                var maliciousIPRulesApplicableRegions = awsExports
                                                            .Where(e => DeserializeConnectorSettings<AwsConnectorSettings>(e.Settings).ExportMaliciousIPs)
                                                            .SelectMany(e => DeserializeConnectorSettings<AwsConnectorSettings>(e.Settings).EnabledRegions)
                                                            .ToList();

                _logger.LogDebug("Found {ExportCount} Exports in database with the following Regions having \"Export Malicious IPs\" Enabled: {Regions}", awsExports.Count, string.Join(",", maliciousIPRulesApplicableRegions));

                // determine if we are going to exceed our licensed limits if we add additional regions to the select lists
                if (idsRuleApplicableRegions.Count + (exportIDSRules ? awsRegions.Count : 0) > _licenseService.GetLicensedAwsRegionsCount() ||
                    maliciousDomainRulesApplicableRegions.Count + (exportMaliciousDomains ? awsRegions.Count : 0) > _licenseService.GetLicensedAwsRegionsCount() ||
                    maliciousIPRulesApplicableRegions.Count + (exportMaliciousIPs ? awsRegions.Count : 0) > _licenseService.GetLicensedAwsRegionsCount())
                {
                    // For example, take 5 licensed regions and other exports that already send IDS
                    // rules to 3 regions. An input of 3 regions with IDS rules enabled gives 3 + 3
                    // = 6, which is more than 5, so it fails. The same input with IDS rules
                    // disabled adds 0 to that count. The check fails if any one of the three kinds
                    // goes over the limit.
                    _logger.LogDebug("License Limits check failed, you will exceed you Licensed AWS Regions Count of ({RegionsCount}), please visit https://licensing.example to upgrade your license.", _licenseService.GetLicensedAwsRegionsCount());
 
                    return new ServiceResponse<bool>(false, ResponseStatus.LicenseLimitReached, $"License Limits check failed, you will exceed you Licensed AWS Regions Count of ({_licenseService.GetLicensedAwsRegionsCount()}), please visit https://licensing.example to upgrade your license.");
                }
  
                _logger.LogDebug("Exiting VerifyAwsConnectorLicenseLimits.");

                return new ServiceResponse<bool>(true, ResponseStatus.Ok, true);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Unexpected error encountered while verifying AWS Connector license: {ErrorMessage}", ex.Message);
                _logger.LogDebug(ex.ToString());

                // Unlike the public methods, this handler includes the exception message in the
                // returned summary.
                return new ServiceResponse<bool>(false, ResponseStatus.BackendError, $"Unexpected error encountered while verifying AWS Connector license: " + ex.Message);
            }
        }

        /// <summary>
        /// Confirms that AWS accepts a key pair by requesting the caller identity from Security
        /// Token Service, a call that does not depend on the key's permissions.
        /// </summary>
        private async Task<ServiceResponse<bool>> VerifyAwsCredentialAsync(string awsAccessKeyId, string awsSecretAccessKey)
        {
            try
            {
                _logger.LogDebug("Running VerifyAwsCredentialAsync with awsAccessKeyId: {AwsAccessKeyId}", awsAccessKeyId);

                _logger.LogDebug("Verifying that the provided AWS Credentials are valid");
                // Both values are trimmed again here, so callers may pass untrimmed input. A null
                // argument throws before the call and is caught by the outer handler as
                // BackendError.
                using (var awsStsClient = new AmazonSecurityTokenServiceClient(awsAccessKeyId.Trim(), awsSecretAccessKey.Trim()))
                {
                    try
                    {
                        // Only the success of the call matters; the returned identity is not used.
                        var identity = await awsStsClient.GetCallerIdentityAsync(new GetCallerIdentityRequest());
                    }
                    catch (Exception ex)
                    {
                        // Any failure of the call, whether rejected keys or an unreachable
                        // service, is reported as BadRequest with the SDK's message.
                        _logger.LogWarning(ex, "Provided Credential with awsAccessKeyId: {AwsAccessKeyId} are invalid, details: {ErrorMessage}", awsAccessKeyId, ex.Message);

                        return new ServiceResponse<bool>(false, ResponseStatus.BadRequest, "Provided Credential with awsAccessKeyId: " + awsAccessKeyId + " are invalid, details: " + ex.Message);
                    }
                }

                _logger.LogDebug("Provided AWS Credentials are valid.");
                _logger.LogDebug("Exiting VerifyAwsCredentialAsync successfully");

                return new ServiceResponse<bool>(true, ResponseStatus.Ok, true);
            }
            catch (Exception ex)
            {

                // Only exceptions raised outside the AWS call, such as while building the client,
                // reach this handler.
                _logger.LogError(ex, "Error in VerifyAwsCredentialAsync: {ErrorMessage}", ex.Message);
                _logger.LogDebug("{Exception}", ex.ToString());

                return new ServiceResponse<bool>(false, ResponseStatus.BackendError, "Unexpected error encountered while running VerifyAwsCredentialAsync, details: " + ex.Message);
            }
        }
    }
}
