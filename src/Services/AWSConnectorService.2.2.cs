/*
 * Lists and runs the AWS connector exports that are stored as Connector rows of type AWS, each
 * with serialized AwsConnectorSettings and a linked credential. GetAWSExportsAsync reads the rows
 * and projects their settings into output DTOs. RunAwsConnectorExportsAsync runs every AWS row
 * through RunSingleExport in soft mode, while RunAwsExportAsync runs one row by id in hard-fail
 * mode after its own license check. RunSingleExport repeats the license check, then for each
 * enabled region exports IDS rules, malicious domains and malicious IPs in that order, collecting
 * warnings along the way. The rule-order helpers translate between the local enum, the Network
 * Firewall RuleOrder and the words "Default" and "Strict".
 */
using Amazon;
using Amazon.NetworkFirewall;
using BrameRix.Data;
using BrameRix.Dtos.SettingsDto;
using BrameRix.Entities.Dtos;
using BrameRix.Entities.Dtos.SettingsDto;
using BrameRix.Helpers;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Mappers;
using BrameRix.Models;
using BrameRix.Services.Interfaces;
using BrameRix.Services.ServicesEntities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace BrameRix.Services
{
    public partial class AWSConnectorService : IAWSConnectorService
    {
        public async Task<ServiceResponse<ICollection<AWSExportOutputDto>>> GetAWSExportsAsync()
        {
            try
            {
                _logger.LogDebug("Running GetAWSExportsAsync");
                // The read is no-tracking because the rows are only projected into DTOs. The
                // Include loads the credential so the projection can read its Id, Name and
                // UserName, and ordering by Id keeps the listing in a stable order.
                List<Connector> awsExports = await _dbcontext.Connectors.AsNoTracking().Where(c => c.Type == ConnectorType.AWS).Include(c => c.ConnectorCredential).OrderBy(c => c.Id).ToListAsync();
                _logger.LogDebug("{Count} AWS Exports found.", awsExports.Count);
                _logger.LogDebug("Exiting GetAWSExportsAsync successfully");
                // The projection runs in memory after ToListAsync, and each settings-derived
                // property calls DeserializeConnectorSettings on x.Settings again, so the JSON is
                // parsed seven times per row. An exception thrown while mapping any row falls into
                // the catch below and fails the whole list.
                return new ServiceResponse<ICollection<AWSExportOutputDto>>(true, ResponseStatus.Ok, awsExports.Select(x => new AWSExportOutputDto()
                {
                    Id = x.Id,
                    Name = x.Name,
                    UsedAwsCredentials = new AWSCredentialOutputDto()
                    {
                        Id = x.ConnectorCredential.Id,
                        Name = x.ConnectorCredential?.Name,
                        AwsAccessKeyId = x.ConnectorCredential?.UserName
                    },
                    SelectedAwsRegions = this.DeserializeConnectorSettings<AwsConnectorSettings>(x.Settings).GetEnabledRegions(),
                    Capacity = this.DeserializeConnectorSettings<AwsConnectorSettings>(x.Settings).Capacity,
                    StatefulRuleOrder = this.DeserializeConnectorSettings<AwsConnectorSettings>(x.Settings).StatefulRuleOrder,
                    ExportIDSRules = this.DeserializeConnectorSettings<AwsConnectorSettings>(x.Settings).ExportIDSRules,
                    ExportMaliciousDomains = this.DeserializeConnectorSettings<AwsConnectorSettings>(x.Settings).ExportMaliciousDomains,
                    ExportMaliciousIPs = this.DeserializeConnectorSettings<AwsConnectorSettings>(x.Settings).ExportMaliciousIPs,
                    RulesVariables = this.DeserializeConnectorSettings<AwsConnectorSettings>(x.Settings).RulesVariables
                }).ToList());
            }
            catch (Exception ex)
            {
                // Callers only get a generic BackendError message; the exception detail goes to
                // the error and debug logs only.
                _logger.LogError(ex, "Error in GetAWSExportsAsync: {Message}", ex.Message);
                _logger.LogDebug(ex.ToString());
                return new ServiceResponse<ICollection<AWSExportOutputDto>>(false, ResponseStatus.BackendError, "Unexpected error encountered while retrieving AWS Exports list.");
            }
        }

        /// <summary>
        /// Converts an <see cref="AwsConnectorStatefulRuleOrder"/> enum instance into
        /// its Network Firewall API equivalent (i.e.<see cref="RuleOrder"/>).
        /// </summary>
        /// <param name="ruleOrder">The stateful rule order enum value to convert.</param>
        /// <returns>
        /// A <see cref="RuleOrder"/> value that matches the provided
        /// <see cref="AwsConnectorStatefulRuleOrder"/>.
        /// </returns>
        /// <exception cref="ArgumentException">
        /// Thrown when <paramref name="ruleOrder"/> contains an unsupported or unknown value.
        /// </exception>
        private async Task<RuleOrder> GetRuleOrder(AwsConnectorStatefulRuleOrder ruleOrder)
        {
            // Default maps to DEFAULT_ACTION_ORDER and Strict maps to STRICT_ORDER. Any other
            // value, such as an integer cast to the enum that names no member, is logged and
            // raises ArgumentException. Because the method is async, that exception is stored in
            // the returned task and rethrown when the task is awaited.
            if (ruleOrder == AwsConnectorStatefulRuleOrder.Default)
            {
                return RuleOrder.DEFAULT_ACTION_ORDER;
            }
            else if (ruleOrder == AwsConnectorStatefulRuleOrder.Strict)
            {
                return RuleOrder.STRICT_ORDER;
            }

            _logger.LogError("Unknown Rule Order: {RuleOrder}.", ruleOrder);
            throw new ArgumentException($"Unknown Rule Order: {ruleOrder}.");
        }

        /// <summary>
        /// Converts an AWS Network Firewall <see cref="RuleOrder"/> enum value into
        /// its "Default" or "Strict" word.
        /// </summary>
        /// <param name="ruleOrder">The AWS Network Firewall rule order to convert.</param>
        /// <returns>
        /// The "Default"or "Strict" string that corresponds to the provided AWS rule order.
        /// </returns>
        /// <exception cref="ArgumentException">
        /// Thrown when <paramref name="ruleOrder"/> contains an unsupported or unknown value.
        /// </exception>
        private async Task<string> GetRuleOrderAsWord(RuleOrder ruleOrder)
        {
            // This is the reverse lookup for values read back from Network Firewall, for example
            // STRICT_ORDER gives "Strict". Any other RuleOrder is logged and rejected in the same
            // way as in GetRuleOrder.
            if (ruleOrder == RuleOrder.DEFAULT_ACTION_ORDER)
            {
                return "Default";
            }
            else if (ruleOrder == RuleOrder.STRICT_ORDER)
            {
                return "Strict";
            }

            _logger.LogError("Unknown Rule Order: {RuleOrder}.", ruleOrder);
            throw new ArgumentException($"Unknown Rule Order: {ruleOrder}.");
        }

        /// <summary>
        /// Converts an <see cref="AwsConnectorStatefulRuleOrder"/> enum value into
        /// "Default"or "Strict" word.
        /// </summary>
        /// <param name="ruleOrder">The local rule order enum value to convert.</param>
        /// <returns>
        /// The "Default"or "Strict" string that corresponds to the provided local rule order.
        /// </returns>
        /// <exception cref="ArgumentException">
        /// Thrown when <paramref name="ruleOrder"/> contains an unsupported or unknown value.
        /// </exception>
        private async Task<string> GetRuleOrderAsWord(AwsConnectorStatefulRuleOrder ruleOrder)
        {
            // This overload produces the same two words from the local enum, so a local setting
            // and an AWS value can be compared or displayed as identical strings.
            if (ruleOrder == AwsConnectorStatefulRuleOrder.Default)
            {
                return "Default";
            }
            else if (ruleOrder == AwsConnectorStatefulRuleOrder.Strict)
            {
                return "Strict";
            }

            _logger.LogError("Unknown Rule Order: {RuleOrder}.", ruleOrder);
            throw new ArgumentException($"Unknown Rule Order: {ruleOrder}.");
        }

        /// <summary>
        /// Requests running all AWS Connector Exports from our database, for each export, it executes its export operation.
        /// </summary>
        public async Task<ServiceResponse<bool>> RunAwsConnectorExportsAsync()
        {
            try
            {
                _logger.LogDebug("Running RunAwsConnectorExports");
                // All AWS rows are loaded with their credentials and no ordering, so exports run
                // in whatever order the database returns them.
                List<Connector> awsExports = await _dbcontext.Connectors.Where(c => c.Type == ConnectorType.AWS).Include(c => c.ConnectorCredential).ToListAsync();
                _logger.LogDebug("Found {Count} AWS Exports", awsExports.Count);

                // Each export runs with hardFail left false, so a failing region or operation
                // inside one export does not stop that export or the ones after it. For example,
                // with three exports where the second fails, it is logged as "Failed" and the
                // third still runs.
                foreach (Connector export in awsExports)
                {
                    _logger.LogInformation("Running AWS Connector Export: {Name}.", export.Name);
                    ServiceResponse<bool> exportOperationResult = await this.RunSingleExport(export);
                    if (exportOperationResult.Success)
                    {
                        _logger.LogInformation("AWS Connector Export: {Name} Finished.", export.Name);
                    }
                    else
                    {
                        _logger.LogInformation("AWS Connector Export: {Name} Failed.", export.Name);
                    }
                }

                _logger.LogDebug("Exiting RunAwsConnectorExports.");
                // The overall result is Ok even when individual exports failed, since per-export
                // outcomes are only logged.
                return new ServiceResponse<bool>(true, ResponseStatus.Ok);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in RunAwsConnectorExports: {Message}", ex.Message);
                _logger.LogDebug(ex.ToString());
                return new ServiceResponse<bool>(false, ResponseStatus.BackendError, "Unexpected error encountered while running AWS Connector Exports.");
            }
        }

        public async Task<ServiceResponse<bool>> RunAwsExportAsync(long id)
        {
            try
            {
                _logger.LogDebug("Running RunAwsExportAsync with id: {Id}", id);
                // Filtering on both id and type means the id of a connector that is not AWS yields
                // the same NotFound response as an id that does not exist.
                Connector awsExport = await _dbcontext.Connectors.Where(c => c.Id == id && c.Type == ConnectorType.AWS).Include(c => c.ConnectorCredential).FirstOrDefaultAsync();
                if (awsExport == null)
                {
                    _logger.LogWarning("AWS Export with Id: {Id} not found.", id);
                    return new ServiceResponse<bool>(false, ResponseStatus.NotFound, $"AWS Export with Id: {id} not found.");
                }

                AwsConnectorSettings exportSettings = this.DeserializeConnectorSettings<AwsConnectorSettings>(awsExport.Settings);

                // The license check runs here, before any AWS work, with the region list and the
                // three export flags. Its failure status code is passed through, and the message
                // quotes the licensed region count from configuration.
                ServiceResponse<bool> licenseVerification = await this.VerifyAwsConnectorLicenseLimits(id, exportSettings.EnabledRegions, exportSettings.ExportIDSRules, exportSettings.ExportMaliciousDomains, exportSettings.ExportMaliciousIPs);
                if (!licenseVerification.Success)
                {
                    return new ServiceResponse<bool>(false, licenseVerification.StatusCode, $"License Limits check failed, you exceeded you Licensed AWS Regions Count of ({_appConfig.GetLicensedAwsRegionsCount()}), please visit https://licensing.example to upgrade your license.");
                }

                // hardFail is true here, so the first failing operation, or an IDS compilation
                // still in progress, ends the export and its status reaches the caller.
                ServiceResponse<bool> exportResult = await this.RunSingleExport(awsExport, true);
                if (!exportResult.Success)
                {
                    // Only the status code and description of the failed run are forwarded in this
                    // response.
                    return new ServiceResponse<bool>(false, exportResult.StatusCode, exportResult.Description);
                }

                _logger.LogDebug("Exiting RunAwsExportAsync with id: {Id} successfully.", id);
                // On success the status from RunSingleExport is kept, so the caller sees Warning
                // rather than Ok when any warnings were collected, along with the warnings
                // themselves.
                return new ServiceResponse<bool>(exportResult.Success, exportResult.StatusCode, exportResult.Warnings, true);

            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in RunAwsExportAsync: {Message}", ex.Message);
                _logger.LogDebug(ex.ToString());
                return new ServiceResponse<bool>(false, ResponseStatus.BackendError, $"Unexpected error encountered while running AWS Export with Id: {id}.");
            }
        }

        /// <summary>
        /// Runs an Export that is stored in our database as <see cref="Connector"/>.
        /// </summary>
        /// <param name="hardFail">Setting to true makes this operation stop and fail at the first export error.</param>
        private async Task<ServiceResponse<bool>> RunSingleExport(Connector awsExport, bool hardFail = false)
        {
            try
            {
                _logger.LogDebug("Running RunExport for AWS Connector Export: ({Name})", awsExport.Name);
                // EnabledRegions holds region system names that drive the loop below. The same
                // settings object is passed on to each exporter.
                AwsConnectorSettings exportSettings = this.DeserializeConnectorSettings<AwsConnectorSettings>(awsExport.Settings);

                _logger.LogDebug("Found {RegionCount} Regions enabled, iterating through them...", exportSettings.EnabledRegions.Count);

                // License Check
                ServiceResponse<bool> licenseVerification = await this.VerifyAwsConnectorLicenseLimits(awsExport.Id, exportSettings.EnabledRegions, exportSettings.ExportIDSRules, exportSettings.ExportMaliciousDomains, exportSettings.ExportMaliciousIPs);
                // When the license check fails, the method returns before any region is contacted.
                // This branch covers both callers, including the bulk run, which performs no check
                // of its own.
                if (!licenseVerification.Success)
                {
                    _logger.LogWarning("License Limits check failed, you exceeded you Licensed AWS Regions Count of ({LicenseCount}), please visit https://licensing.example to upgrade your license.", _appConfig.GetLicensedAwsRegionsCount());
                    return new ServiceResponse<bool>(false, licenseVerification.StatusCode, $"License Limits check failed, you exceeded you Licensed AWS Regions Count of ({_appConfig.GetLicensedAwsRegionsCount()}), please visit https://licensing.example to upgrade your license.");
                }

                // Warnings are gathered across all regions and all three operations and are
                // returned together at the end.
                List<string> warnings = [];

                foreach (string regionSystemName in exportSettings.EnabledRegions)
                {
                    // The system name from settings, for example "us-east-1", is resolved to the
                    // SDK endpoint that every exporter call for this region uses.
                    RegionEndpoint resolvedAwsRegion = RegionEndpoint.GetBySystemName(regionSystemName);
                    _logger.LogDebug("Working on AWS Region: {DisplayName} ({SystemName})", resolvedAwsRegion.DisplayName, resolvedAwsRegion.SystemName);

                    // Export IDS Rules
                    ServiceResponse<bool> idsRulesExportResult = null;
                    // Within each region the three operations run in a fixed order, IDS rules,
                    // then domains, then IPs, and each one runs only when its settings flag is
                    // set.
                    if (exportSettings.ExportIDSRules)
                    {
                        idsRulesExportResult = await this.ExportIDSRulesToAwsNetworkFirewallAsStatefulRuleGroup(awsExport, resolvedAwsRegion, exportSettings);
                        if (idsRulesExportResult.Warnings != null)
                        {
                            warnings.AddRange(idsRulesExportResult.Warnings);
                        }

                        // In soft mode a failure is logged and the loop moves on to the next
                        // operation. In hard mode the response returned carries only this call's
                        // warnings, not the warnings gathered from earlier regions.
                        if (!idsRulesExportResult.Success)
                        {
                            string idsExportError = $"Error While exporting IDS Rules to AWS for region {regionSystemName}, description: {idsRulesExportResult.Description}";
                            _logger.LogError(idsExportError);
                            if (hardFail)
                            {
                                return new ServiceResponse<bool>(false, idsRulesExportResult.StatusCode, idsExportError, idsRulesExportResult.Warnings);
                            }
                        }

                        // A failed call has already returned above in hard mode, so this branch
                        // only fires when the call succeeded but reported that IDS rule
                        // compilation is still under way. The export then stops as a failure with
                        // that status and description.
                        if (hardFail && idsRulesExportResult.StatusCode == ResponseStatus.IDSRulesCompilationUnderProcess)
                        {
                            return new ServiceResponse<bool>(false, idsRulesExportResult.StatusCode, idsRulesExportResult.Description);
                        }
                    }
                    else
                    {
                        _logger.LogDebug("IDS Rules Export is disabled.");
                    }

                    // Export Malicious Domains
                    ServiceResponse<bool> maliciousFqdnsExportResult = null;
                    if (exportSettings.ExportMaliciousDomains)
                    {
                        // Unlike the IDS exporter, the domain exporter receives hardFail and can
                        // apply it to its own steps.
                        maliciousFqdnsExportResult = await this.ExportMaliciousFQDNsToAwsNetworkFirewallAsStatefulRuleGroup(awsExport, resolvedAwsRegion, exportSettings, hardFail);
                        if (maliciousFqdnsExportResult.Warnings != null)
                        {
                            warnings.AddRange(maliciousFqdnsExportResult.Warnings);
                        }

                        if (!maliciousFqdnsExportResult.Success)
                        {
                            string exportMalFqdnError = $"Error While exporting malicious FQDNs to AWS for region {regionSystemName}, description: {maliciousFqdnsExportResult.Description}";
                            _logger.LogError(exportMalFqdnError);
                            if (hardFail)
                            {
                                // This hard-fail response includes every warning collected so far,
                                // including the ones from earlier regions and from the IDS step.
                                return new ServiceResponse<bool>(false, maliciousFqdnsExportResult.StatusCode, exportMalFqdnError, warnings);
                            }
                        }
                    }
                    else
                    {
                        _logger.LogDebug("Malicious Domains Export is disabled.");
                    }

                    // Export Malicious IPs and IP_PORTS
                    ServiceResponse<bool> maliciousIpsExportResult = null;
                    if (exportSettings.ExportMaliciousIPs)
                    {
                        // The IP exporter follows the same pattern as the domain exporter. It
                        // receives hardFail, and its warnings are merged before its success is
                        // checked.
                        maliciousIpsExportResult = await this.ExportMaliciousIPsToAwsNetworkFirewallAsStatefulRuleGroup(awsExport, resolvedAwsRegion, exportSettings, hardFail);
                        if (maliciousIpsExportResult.Warnings != null)
                        {
                            warnings.AddRange(maliciousIpsExportResult.Warnings);
                        }

                        if (!maliciousIpsExportResult.Success)
                        {
                            string exportMalIpsError = $"Error While exporting malicious IP/IP_PORT IOCs to AWS for region {regionSystemName}, description: {maliciousIpsExportResult.Description}";
                            _logger.LogError(exportMalIpsError);
                            if (hardFail)
                            {
                                return new ServiceResponse<bool>(false, maliciousIpsExportResult.StatusCode, exportMalIpsError, warnings);
                            }
                        }
                    }
                    else
                    {
                        _logger.LogDebug("Malicious IPs Export is disabled.");
                    }

                }

                _logger.LogDebug("Finished Running RunExport for AWS Connector Export: ({Name}).", awsExport.Name);
                // In soft mode Success is true even when some operations failed. The status
                // becomes Warning if any warnings were collected and is Ok otherwise; for example,
                // two regions each returning one warning give Warning with two entries.
                return new ServiceResponse<bool>(true, warnings.Count > 0 ? ResponseStatus.Warning : ResponseStatus.Ok, warnings);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in RunSingleExport: {Message}", ex.Message);
                _logger.LogDebug(ex.ToString());
                // Exceptions thrown anywhere above, including while deserializing settings or
                // resolving a region, end the export with a BackendError that names it.
                return new ServiceResponse<bool>(false, ResponseStatus.BackendError, $"Unexpected error encountered while running AWS Connector Export ({awsExport.Name}).");
            }
        }
    }
}
