/*
 * Reads cloud firewall export connectors from the database, lists the SDK's known regions, and
 * runs exports. An export run starts either from RunAwsConnectorExportsAsync, which covers every
 * AWS connector and only logs failures, or from RunAwsExportAsync, which covers one connector by
 * id and stops at the first failure; both go through RunSingleExport. RunSingleExport checks the
 * licensed region limit, then for each enabled region exports IDS rules, malicious domains and
 * malicious addresses in that order, each only when its setting is on. Warnings from every step go
 * into one list, and any warning turns a success into a Warning status. Helpers map the
 * configured stateful rule order to the SDK's RuleOrder.
 */
using Amazon;
using Amazon.NetworkFirewall;
using Amazon.NetworkFirewall.Model;
using Microsoft.EntityFrameworkCore;
using Amazon.SecurityToken.Model;
using BrameRix.Data;
using BrameRix.Dtos.SettingsDto;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using BrameRix.Services.Interfaces;

namespace BrameRix.Services;

public partial class AWSConnectorService : IAWSConnectorService
{
    /// <summary>
    /// Loads every AWS-type connector with its credential and builds one output entry per
    /// connector. Any exception, including one thrown while deserializing a connector's settings,
    /// is caught and returned as a BackendError with a generic message instead of being thrown.
    /// </summary>
    public async Task<ServiceResponse<ICollection<AWSExportOutputDto>>>  /* Success list */
        GetAWSExportsAsync()
    {
        try
        {
            _logger.LogDebug("Running GetAWSExportsAsync");

            // The entities are only read and projected, never saved, so they are loaded without
            // change tracking; ordering by Id keeps the list order stable between calls.
            var awsExports = await _dbcontext.Connectors
                .Include(c => c.ConnectorCredential)
                .Where(c => c.Type == ConnectorType.AWS)
                .AsNoTracking()
                .OrderBy(c => c.Id)
                .ToListAsync();

            _logger.LogDebug("{Count} AWS Exports found.", awsExports.Count);

            _logger.LogDebug("Exiting GetAWSExportsAsync successfully");
            // The projection runs in memory after ToListAsync, so DeserializeConnectorSettings
            // runs as ordinary C# and is not translated to SQL. The settings string is
            // deserialized once per field, and every field still comes from the same stored
            // Settings value.
            return new ServiceResponse<ICollection<AWSExportOutputDto>>(true, ResponseStatus.Ok, awsExports.Select(x =>
                new AWSExportOutputDto()
                {
                    Id = x.Id,
                    Name = x.Name,
                    UsedAwsCredentials = new AWSCredentialOutputDto()
                    {
                        Id = x.ConnectorCredential.Id,
                        Name = x.ConnectorCredential?.Name,
                        AwsAccessKeyId = x.ConnectorCredential?.UserName
                    },
                    SelectedAwsRegions = DeserializeConnectorSettings<AwsConnectorSettings>(x.Settings).GetEnabledRegions(),
                    Capacity = DeserializeConnectorSettings<AwsConnectorSettings>(x.Settings).Capacity,
                    StatefulRuleOrder = DeserializeConnectorSettings<AwsConnectorSettings>(x.Settings).StatefulRuleOrder,

                    ExportIDSRules = DeserializeConnectorSettings<AwsConnectorSettings>(x.Settings).ExportIDSRules,
                    ExportMaliciousDomains = DeserializeConnectorSettings<AwsConnectorSettings>(x.Settings).ExportMaliciousDomains,
                    ExportMaliciousIPs = DeserializeConnectorSettings<AwsConnectorSettings>(x.Settings).ExportMaliciousIPs,
                    RulesVariables = DeserializeConnectorSettings<AwsConnectorSettings>(x.Settings).RulesVariables
                }
            ).ToList());
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in GetAWSExportsAsync: {Message}", ex.Message);
            _logger.LogDebug(ex.ToString());

            return new ServiceResponse<ICollection<AWSExportOutputDto>>(
                false,
                ResponseStatus.BackendError,
                "Unexpected error encountered while retrieving AWS Exports list.");
        }
    }

    /// <summary>
    /// The region list comes from the SDK's static RegionEndpoint table, so no network call is
    /// made. The entries are sorted by display name in memory before being returned.
    /// </summary>
    public async Task<ServiceResponse<ICollection<AWSRegionOutputDto>>>  /* Success list */
        GetAWSRegionsAsync()
    {
        try
        {
            _logger.LogDebug("Running GetAWSRegionsAsync");

            var awsRegions = RegionEndpoint.EnumerableAllRegions;

            // Count() enumerates the region sequence once here, and the Select below enumerates it
            // again.
            _logger.LogDebug("{Count} AWS regions found.", awsRegions.Count());

            _logger.LogDebug("Exiting GetAWSRegionsAsync successfully");
            return new ServiceResponse<ICollection<AWSRegionOutputDto>>(true, ResponseStatus.Ok, awsRegions.Select(x => new AWSRegionOutputDto()
            {
                SystemName = x.SystemName,
                DisplayName = x.DisplayName,
                FullName = $"{x.DisplayName} - {x.SystemName}"
            }).OrderBy(x => x.DisplayName).ToList());
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in GetAWSRegionsAsync: {Message}", ex.Message);
            _logger.LogDebug(ex.ToString());

            return new ServiceResponse<ICollection<AWSRegionOutputDto>>(
                false,
                ResponseStatus.BackendError,
                "Unexpected error encountered while retrieving AWS regions list.");
        }
    }

    /// <summary>
    /// Maps the stored rule order setting to the SDK value: Default becomes DEFAULT_ACTION_ORDER
    /// and Strict becomes STRICT_ORDER. Any other enum value is logged and raises an
    /// ArgumentException.
    /// </summary>
    private async Task<RuleOrder> GetRuleOrder(AwsConnectorStatefulRuleOrder ruleOrder)
    {
        if (ruleOrder == AwsConnectorStatefulRuleOrder.Default)
        {
            return RuleOrder.DEFAULT_ACTION_ORDER;
        }

        if (ruleOrder == AwsConnectorStatefulRuleOrder.Strict)
        {
            return RuleOrder.STRICT_ORDER;
        }

        _logger.LogError("Unknown Rule Order: {RuleOrder}.", ruleOrder); // Should never happen
        throw new ArgumentException($"Unknown Rule Order: {ruleOrder}.");
    }
    /// <summary>
    /// Both GetRuleOrderAsWord overloads return the same words, "Default" and "Strict". A value
    /// from either enum therefore maps to the same text, and any other value throws.
    /// </summary>
    private async Task<string> GetRuleOrderAsWord(RuleOrder ruleOrder)
    {
        if (ruleOrder == RuleOrder.DEFAULT_ACTION_ORDER)
        {
            return "Default";
        }

        if (ruleOrder == RuleOrder.STRICT_ORDER)
        {
            return "Strict";
        }

        _logger.LogError("Unknown Rule Order: {RuleOrder}.", ruleOrder); // Should never happen
        throw new ArgumentException($"Unknown Rule Order: {ruleOrder}.");
    }
    private async Task<string> GetRuleOrderAsWord(AwsConnectorStatefulRuleOrder ruleOrder)
    {
        if (ruleOrder == AwsConnectorStatefulRuleOrder.Default)
        {
            return "Default";
        }

        if (ruleOrder == AwsConnectorStatefulRuleOrder.Strict)
        {
            return "Strict";
        }

        _logger.LogError("Unknown Rule Order: {RuleOrder}.", ruleOrder); // Should never happen
        throw new ArgumentException($"Unknown Rule Order: {ruleOrder}.");
    }

    /// <summary>
    /// Runs every AWS connector in soft mode. A failed export is only logged, and the loop moves on
    /// to the next connector. The method returns Ok even when some exports failed. It returns
    /// BackendError only when loading the connectors throws, because RunSingleExport catches its
    /// own exceptions.
    /// </summary>
    public async Task<ServiceResponse<bool>>  /* Success */
        RunAwsConnectorExportsAsync()
    {
        try
        {
            _logger.LogDebug("Running RunAwsConnectorExports");

            // Unlike the listing query, this query keeps change tracking on the loaded connectors.
            List<Connector> awsExports = await _dbcontext.Connectors
                .Include(c => c.ConnectorCredential)
                .Where(c => c.Type == ConnectorType.AWS)
                .ToListAsync();

            _logger.LogDebug("Found {Count} AWS Exports", awsExports.Count);

            foreach (Connector export in awsExports)
            {
                _logger.LogInformation("Running AWS Connector Export: {Name}.", export.Name);

                // hardFail is left at its default of false here. A failed step in one region is
                // logged, and the export carries on with the remaining steps and regions.
                if ((await RunSingleExport(export)).Success)
                {
                    _logger.LogInformation("AWS Connector Export: {Name} Finished.", export.Name);
                }
                else
                {
                    _logger.LogInformation("AWS Connector Export: {Name} Failed.", export.Name);
                }
            }

            _logger.LogDebug("Exiting RunAwsConnectorExports.");
            return new ServiceResponse<bool>(true, ResponseStatus.Ok);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in RunAwsConnectorExports: {Message}", ex.Message);
            _logger.LogDebug(ex.ToString());

            return new ServiceResponse<bool>(
                false,
                ResponseStatus.BackendError,
                "Unexpected error encountered while running AWS Connector Exports.");
        }
    }

    /// <summary>
    /// Runs one connector in hard-fail mode. It returns NotFound when no connector has this id with
    /// the AWS type, and it surfaces license and export failures to the caller as a failed
    /// response.
    /// </summary>
    public async Task<ServiceResponse<bool>>  /* Success */
        RunAwsExportAsync(long id)
    {
        try
        {
            _logger.LogDebug("Running RunAwsExportAsync with id: {Id}", id);

            var awsExport = await _dbcontext.Connectors
                .Where(c => c.Id == id && c.Type == ConnectorType.AWS)
                .Include(c => c.ConnectorCredential)
                .FirstOrDefaultAsync();

            if (awsExport == null)
            {
                _logger.LogWarning("AWS Export with Id: {Id} not found.", id);
                return new ServiceResponse<bool>(false, ResponseStatus.NotFound, $"AWS Export with Id: {id} not found.");
            }

            // These settings feed only the license check below. RunSingleExport deserializes the
            // same stored string again for the export itself.
            var settings = DeserializeConnectorSettings<AwsConnectorSettings>(awsExport.Settings);

            // The license result's status code is passed on unchanged. RunSingleExport repeats
            // this same check with the same values, so the batch path is also limited.
            var licenseCheckResult = await VerifyAwsConnectorLicenseLimits(id, settings.EnabledRegions, settings.ExportIDSRules, settings.ExportMaliciousDomains, settings.ExportMaliciousIPs);

            if (!(licenseCheckResult).Success)
            {
                return new ServiceResponse<bool>(false, licenseCheckResult.StatusCode, $"License Limits check failed, you exceeded you Licensed AWS Regions Count of ({_licenseService.GetLicensedAwsRegionsCount()}), please visit https://vendor-portal.example to upgrade your license.");
            }

            ServiceResponse<bool> result = await RunSingleExport(awsExport, true);

            if (!result.Success)
            {
                // On failure only the error summary is returned. On success the collected warnings
                // are returned instead, with Ok or Warning as decided inside RunSingleExport.
                return new ServiceResponse<bool>(false, result.StatusCode, result.ErrorSummary, false);
            }

            _logger.LogDebug("Exiting RunAwsExportAsync with id: {Id} successfully.", id);
            return new ServiceResponse<bool>(result.Success, result.StatusCode, result.Warnings, true);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in RunAwsExportAsync: {Message}", ex.Message);
            _logger.LogDebug(ex.ToString());

            return new ServiceResponse<bool>(
                false,
                ResponseStatus.BackendError,
                $"Unexpected error encountered while running AWS Export with Id: {id}.");
        }
    }

    /// <summary>
    /// Performs the actual export for one connector. With hardFail set, the first failing step
    /// returns at once, so later steps and regions are not run. Exports already pushed to earlier
    /// regions are not undone here.
    /// </summary>
    private async Task<ServiceResponse<bool>> RunSingleExport(Connector awsExport, bool hardFail = false)
    {
        try
        {
            _logger.LogDebug("Running RunExport for AWS Connector Export: ({Name})", awsExport.Name);

            AwsConnectorSettings exportSettings = DeserializeConnectorSettings<AwsConnectorSettings>(awsExport.Settings);

            _logger.LogDebug("Found {RegionCount} Regions enabled, iterating through them...", exportSettings.EnabledRegions.Count);

            var licenseCheckResult = await VerifyAwsConnectorLicenseLimits(
                awsExport.Id,
                exportSettings.EnabledRegions,
                exportSettings.ExportIDSRules,
                exportSettings.ExportMaliciousDomains,
                exportSettings.ExportMaliciousIPs);

            if (!licenseCheckResult.Success)
            {
                _logger.LogWarning(
                    "License Limits check failed, you exceeded you Licensed AWS Regions Count of ({LicenseCount}), please visit https://vendor-portal.example to upgrade your license.",
                    _licenseService.GetLicensedAwsRegionsCount());

                return new ServiceResponse<bool>(false, licenseCheckResult.StatusCode, $"License Limits check failed, you exceeded you Licensed AWS Regions Count of ({_licenseService.GetLicensedAwsRegionsCount()}), please visit https://vendor-portal.example to upgrade your license.");
            }

            var warnings = new List<string>();

            // Each stored system name is resolved through RegionEndpoint.GetBySystemName. Any
            // exception during the loop ends up in the catch below.
            foreach (string regionSystemName in exportSettings.EnabledRegions)
            {
                RegionEndpoint resolvedAwsRegion = RegionEndpoint.GetBySystemName(regionSystemName);

                _logger.LogDebug("Working on AWS Region: {DisplayName} ({SystemName})", resolvedAwsRegion.DisplayName, resolvedAwsRegion.SystemName);

                // These results are declared fresh for each region, so a result from one region is
                // never read in another.
                ServiceResponse<bool>? idsRulesExportResult = null;
                ServiceResponse<bool>? maliciousDomainsExportResult = null;
                ServiceResponse<bool>? maliciousIPsExportResult = null;

                // ✅ Only export IDS Rules if enabled
                if (exportSettings.ExportIDSRules)
                {
                    // The IDS export does not receive hardFail. It reports its outcome only
                    // through the returned response, which is then checked below.
                    idsRulesExportResult = await ExportIDSRulesToAwsNetworkFirewallAsStatefulRuleGroup(
                        awsExport,
                        resolvedAwsRegion,
                        exportSettings);

                    // Warnings are collected before the success check, so a step that fails in
                    // soft mode still adds its warnings to the final result.
                    if (idsRulesExportResult.Warnings is not null)
                    {
                        warnings.AddRange(idsRulesExportResult.Warnings);
                    }

                    if (!idsRulesExportResult.Success)
                    {
                        var errMsg = $"Error While exporting IDS Rules to AWS for region {regionSystemName}, errorSummary: {idsRulesExportResult.ErrorSummary}";
                        _logger.LogError(errMsg);

                        if (hardFail)
                        {
                            return new ServiceResponse<bool>(false, idsRulesExportResult.StatusCode, errMsg, idsRulesExportResult.Warnings);
                        }
                    }

                    // A response carrying the IDSRulesCompilationUnderProcess status stops a
                    // hard-fail run even when Success is true, and the domain and address steps
                    // are skipped. In soft mode this status is ignored and the loop goes on.
                    if (hardFail && idsRulesExportResult.StatusCode == ResponseStatus.IDSRulesCompilationUnderProcess)
                    {
                        return new ServiceResponse<bool>(false, idsRulesExportResult.StatusCode, idsRulesExportResult.ErrorSummary);
                    }
                }
                else
                {
                    _logger.LogDebug("IDS Rules Export is disabled.");
                }

                // ✅ Only export Malicious Domains if enabled
                if (exportSettings.ExportMaliciousDomains)
                {
                    // The domain and address exports receive hardFail and may use it internally.
                    // The result is still checked here the same way as for the IDS step.
                    maliciousDomainsExportResult = await ExportMaliciousFQDNsToAwsNetworkFirewallAsStatefulRuleGroup(
                        awsExport,
                        resolvedAwsRegion,
                        exportSettings,
                        hardFail);

                    if (maliciousDomainsExportResult.Warnings is not null)
                    {
                        warnings.AddRange(maliciousDomainsExportResult.Warnings);
                    }

                    if (!maliciousDomainsExportResult.Success)
                    {
                        // The error message names the region and wraps the step's own summary.
                        // This text is logged, and in hard-fail mode it is returned as the error.
                        var errMsg = $"Error While exporting malicious FQDNs to AWS for region {regionSystemName}, errorSummary: {maliciousDomainsExportResult.ErrorSummary}";
                        _logger.LogError(errMsg);

                        if (hardFail)
                        {
                            return new ServiceResponse<bool>(false, maliciousDomainsExportResult.StatusCode, errMsg,
                                warnings);
                        }
                    }
                }
                else
                {
                    _logger.LogDebug("Malicious Domains Export is disabled.");
                }

                // ✅ Only export Malicious IPs if enabled
                if (exportSettings.ExportMaliciousIPs)
                {
                    maliciousIPsExportResult = await ExportMaliciousIPsToAwsNetworkFirewallAsStatefulRuleGroup(
                        awsExport,
                        resolvedAwsRegion,
                        exportSettings,
                        hardFail);

                    if (maliciousIPsExportResult.Warnings is not null)
                    {
                        warnings.AddRange(maliciousIPsExportResult.Warnings);
                    }

                    if (!maliciousIPsExportResult.Success)
                    {
                        // Same handling as the domain step. In hard-fail mode this failure ends
                        // the whole export, before any remaining regions are processed.
                        var errMsg = $"Error While exporting malicious IP/IP_PORT IOCs to AWS for region {regionSystemName}, errorSummary: {maliciousIPsExportResult.ErrorSummary}";
                        _logger.LogError(errMsg);

                        if (hardFail)
                        {
                            return new ServiceResponse<bool>(false, maliciousIPsExportResult.StatusCode, errMsg,
                                warnings);
                        }
                    }
                }
                else
                {
                    _logger.LogDebug("Malicious IPs Export is disabled.");
                }

                idsRulesExportResult = null;
            }

            _logger.LogDebug("Finished Running RunExport for AWS Connector Export: ({Name}).", awsExport.Name);
            // Example: with two regions, where only the domain step of each returns one warning,
            // the list holds two entries and the status is Warning. With no warnings the status is
            // Ok. In soft mode a run whose steps failed still reaches this point and reports
            // success.
            return new ServiceResponse<bool>(true,
                warnings.Count > 0 ? ResponseStatus.Warning : ResponseStatus.Ok, warnings);
        }
        catch (Exception ex)
        {
            // Any exception, whether from resolving a region or thrown out of an export step,
            // becomes a BackendError whatever hardFail is set to. Warnings gathered before the
            // exception are not included in this response.
            _logger.LogError(ex, "Error in RunSingleExport: {Message}", ex.Message);
            _logger.LogDebug(ex.ToString());

            return new ServiceResponse<bool>(
                false,
                ResponseStatus.BackendError,
                $"Unexpected error encountered while running AWS Connector Export ({awsExport.Name}).");
        }
    }
}
