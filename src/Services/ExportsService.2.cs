/*
 * Serves configured exports of IDS rules or indicators as plain text or JSON, protected by a
 * per-export auth key and backed by an in-memory cache. GetExportAsync loads the export row and
 * checks its key and enabled flag. It then returns a cached string or calls GenerateExportAsync,
 * which reads the license type and dispatches by export type to the IDS-rule or indicator
 * generator. Each generator fetches items through its service, and a Convert method renders them
 * as text, a STIX 2.1 bundle, Suricata dataset lines or generated Suricata rules. Per-item
 * conversion runs in parallel into concurrent bags and is then re-sorted by id, so output order
 * follows ids. Failures travel back as ServiceResponse values, and the first failing status and
 * description are passed up to the caller.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.EntityFrameworkCore;
using BrameRix.Data;
using BrameRix.Helpers;
using BrameRix.Models;
using BrameRix.Services.SettingsService;
using BrameRix.Services.Interfaces;
using BrameRix.Services.IDSRuleService;
using BrameRix.Infrastructure.APILogging;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models.ThreatIntelFeeds.TAXII.v21.Dtos;
using System.Collections.Concurrent;
using System.Linq;
using BrameRix.Dtos.SettingsDto.ExportsDtos;
using Microsoft.Extensions.Caching.Memory;
using System.Text.Encodings.Web;
namespace BrameRix.Services
{
    /// <summary>
    /// Stateless apart from the injected cache. Each request rebuilds an export from the database
    /// unless a cache entry passes the checks in GetCachedExportAsync.
    /// </summary>
    public class ExportsService : IExportsService
    {
        private readonly BrameRixContext _dbcontext;
        private readonly ISettingsService _settingsService;
        private readonly IIDSRuleService _idsRuleService;
        private readonly IIndicatorService _indicatorService;
        private readonly ILicenseService _licenseService;
        private readonly IDateTimeProvider _dateTimeProvider;
        private readonly IGuidGenerator _guidGenerator;
        /// <summary>
        /// Holds at most one generated string per export, under the key cachedExport_id_{id}.
        /// CacheGeneratedExportAsync writes to that key, and GetCachedExportAsync reads it and
        /// evicts it.
        /// </summary>
        private IMemoryCache _cache;
        private readonly ILogger<ExportsService> _logger;

        public ExportsService(BrameRixContext dbcontext, ISettingsService settingsService, IIDSRuleService idsRuleService, IIndicatorService indicatorService, ILicenseService licenseService, IDateTimeProvider dateTimeProvider, IGuidGenerator guidGenerator, IMemoryCache cache, ILogger<ExportsService> logger)
        {
            _dbcontext = dbcontext;
            _settingsService = settingsService;
            _idsRuleService = idsRuleService;
            _indicatorService = indicatorService;
            _licenseService = licenseService;
            _dateTimeProvider = dateTimeProvider;
            _guidGenerator = guidGenerator;
            _cache = cache;
            _logger = logger;
        }

        /// <summary>
        /// Returns a tuple of (content type, export body): application/json for STIX 2.1 output,
        /// text/plain for every other format. The checks run in a fixed order: existence, non-empty
        /// key, key match, enabled flag. An unknown id therefore yields NotFound whatever key is
        /// given, and a disabled export is only reported after the key matches. Setting
        /// disableCache skips the cache read, but the freshly generated output is still written to
        /// the cache afterwards.
        /// </summary>
        public async Task<ServiceResponse<(string, string)>> GetExportAsync(long id, string authKey, bool disableCache)
        {
            try
            {
                _logger.LogDebug("Running GetExportAsync for export with id: {Id}, disableCache: {DisableCache}", id, disableCache);
                // AsNoTracking is enough because the row is only read. Its UpdatedAt is later
                // compared against the cache entry's creation time.
                var export = await _dbcontext.Exports.AsNoTracking().FirstOrDefaultAsync(e => e.Id == id);
                if (export is null)
                {
                    _logger.LogWarning("Could not find export with id: {Id}", id);
                    return new ServiceResponse<(string, string)>(false, ResponseStatus.NotFound, $"Could not find export with id: {id}");
                }
                if (string.IsNullOrWhiteSpace(authKey))
                {
                    _logger.LogWarning("authKey is required.");
                    return new ServiceResponse<(string, string)>(false, ResponseStatus.Unauthorized, $"authKey is required.");
                }
                if (export.AuthKey != authKey)
                {
                    _logger.LogWarning("Invalid auth key provided for export with id: {Id}", id);
                    return new ServiceResponse<(string, string)>(false, ResponseStatus.Unauthorized, $"Invalid auth key: {authKey}");
                }
                if (!export.IsEnabled)
                {
                    _logger.LogWarning("Export with id: {Id} is disabled.", id);
                    return new ServiceResponse<(string, string)>(false, ResponseStatus.BadRequest, $"Export with id: {id} is disabled.");
                }
                // The cache is only consulted when at least one item exists. The newest UpdatedAt
                // among the exported item kind is passed as a freshness bound, so an entry created
                // before any rule or indicator changed is rejected.
                if (!disableCache)
                {
                    _logger.LogDebug("Cache is enabled, returning cached export if it exists");
                    // Starts at the current time. For a type that is neither IdsRules nor IOCs it
                    // stays there, a stored entry's CreatedAt is almost always earlier, and so the
                    // cache is bypassed.
                    DateTime tempLastUpdatedAt = _dateTimeProvider.UtcNow;
                    if (export.Type == ExportType.IdsRules)
                    {
                        // This takes the newest UpdatedAt over all IDS rules, not only those the
                        // export's filters select. An edit to any rule therefore invalidates this
                        // export's cache entry.
                        DateTime lastUpdatedAt = await _dbcontext.IDSRules.AsNoTracking().OrderByDescending(r => r.UpdatedAt).Select(r => r.UpdatedAt).FirstOrDefaultAsync();
                        tempLastUpdatedAt = lastUpdatedAt;
                    }
                    else if (export.Type == ExportType.IOCs)
                    {
                        DateTime lastUpdatedAt = await _dbcontext.Indicators.AsNoTracking().OrderByDescending(r => r.UpdatedAt).Select(r => r.UpdatedAt).FirstOrDefaultAsync();
                        tempLastUpdatedAt = lastUpdatedAt;
                    }
                    // FirstOrDefaultAsync on an empty table yields default(DateTime). That value
                    // is treated as "no items", so no cache lookup happens and the export is
                    // generated fresh.
                    if (tempLastUpdatedAt == default(DateTime))
                    {
                        _logger.LogDebug("No IDS Rules or Indicators found in the database, not returning a cached export");
                    }
                    else
                    {
                        var cachedExport = await GetCachedExportAsync(export, tempLastUpdatedAt);
                        if (cachedExport is not null)
                        {
                            _logger.LogDebug("Returning cached export for export with id: {Id}", export.Id);
                            return new ServiceResponse<(string, string)>(true, ResponseStatus.Ok, (export.OutputFormat == ExportOutputFormat.Stix21 ? "application/json" : "text/plain", cachedExport));
                        }
                        _logger.LogDebug("No valid cached export found for export with id: {Id}", export.Id);
                    }
                }
                // GenerateExportAsync has no try/catch of its own. An exception from the license
                // service or from the dispatch lands in the catch below and becomes a
                // BackendError.
                var generatedExport = await GenerateExportAsync(export);
                if (!generatedExport.Success)
                {
                    _logger.LogWarning("Error generating export for export with id: {Id}, statusCode: {Code} description: {Desc}", export.Id, generatedExport.StatusCode, generatedExport.Description);
                    return new ServiceResponse<(string, string)>(false, generatedExport.StatusCode, generatedExport.Description); // Propagate the error
                }
                _logger.LogDebug("Caching generated export for export with id: {Id}", export.Id);
                // The result is ignored. CacheGeneratedExportAsync catches its own exceptions, so
                // a failure to cache never turns a successful generation into an error response.
                await CacheGeneratedExportAsync(export, generatedExport.Data!);
                _logger.LogDebug("Exiting GetExportAsync successfully");
                return new ServiceResponse<(string, string)>(generatedExport.Success, generatedExport.StatusCode, (export.OutputFormat == ExportOutputFormat.Stix21 ? "application/json" : "text/plain", generatedExport.Data!));
            }
            catch (Exception x)
            {
                _logger.LogError("Error in GetExportAsync: {Msg}", x.Message);
                _logger.LogDebug(x.ToString());
                return new ServiceResponse<(string, string)>(false, ResponseStatus.BackendError, $"Unexpected error encountered while retrieving export.");
            }
        }
        /// <summary>
        /// Stores the output with its creation time, for the freshness comparisons in
        /// GetCachedExportAsync. Writing to the same key replaces any earlier entry for this
        /// export.
        /// </summary>
        private async Task<ServiceResponse<bool>> CacheGeneratedExportAsync(Export export, string data)
        {
            try
            {
                _logger.LogDebug("Running CacheGeneratedExportAsync for export with id: {Id}", export.Id);
                var cacheEntryName = $"cachedExport_id_{export.Id}";
                _logger.LogDebug("cache entry name is: {CachedEntryName}", cacheEntryName);
                var cacheEntry = new CachedExportEntryDto
                {
                    CreatedAt = _dateTimeProvider.UtcNow,
                    FinalExportString = data
                };
                // This absolute expiry matches the 360-minute age check in GetCachedExportAsync.
                // The cache drops the entry on its own, and the manual check also rejects it if it
                // is still present.
                var cacheEntryModel = new MemoryCacheEntryOptions()
                    .SetAbsoluteExpiration(TimeSpan.FromMinutes(360));
                _cache.Set(cacheEntryName, cacheEntry, cacheEntryModel);
                _logger.LogDebug("Exiting CacheGeneratedExportAsync successfully");
                return new ServiceResponse<bool>(true, ResponseStatus.Ok, true);
            }
            catch (Exception x)
            {
                _logger.LogError("Error in CacheGeneratedExportAsync: {Msg}", x.Message);
                _logger.LogDebug(x.ToString());
                return new ServiceResponse<bool>(false, ResponseStatus.BackendError, $"Unexpected error encountered while caching export, message: {x.Message}");
            }
        }
        /// <summary>
        /// Resolves the license first and passes only a boolean limit flag down to the item
        /// services. How many items the flag allows is decided inside those services, not here. A
        /// license lookup failure is reported as BackendError, and an export type other than
        /// IdsRules or IOCs as BadRequest.
        /// </summary>
        private async Task<ServiceResponse<string>> GenerateExportAsync(Export export)
        {
            var licenseResponse = await _licenseService.GetLicenseTypeAsync();
            if (!licenseResponse.Success)
            {
                _logger.LogError("Error in GenerateExportAsync: {Msg}", licenseResponse.Description);
                return new ServiceResponse<string>(false, ResponseStatus.BackendError, $"Unexpected error encountered while generating export \"{export.Name}\" with id {export.Id}, error: {licenseResponse.Description}");
            }
            bool limitExportCount = false;
            // Only the Standard license type sets the limit; every other license type exports
            // without it.
            if (licenseResponse.Data == LicenseType.Standard)
            {
                _logger.LogDebug("License is Standard (Free), limiting the number of exported indicators to 10");
                limitExportCount = true;
            }
            if (export.Type == ExportType.IdsRules)
            {
                _logger.LogDebug("Generating IDS Rules export for export with id: {Id}", export.Id);
                var result = await GenerateIdsRulesExportAsync(export.Id, export.Settings, export.OutputFormat, limitExportCount);
                return result;
            }
            if (export.Type == ExportType.IOCs)
            {
                _logger.LogDebug("Generating IOCs export for export with id: {Id}", export.Id);
                var result = await GenerateIOCsExportAsync(export.Id, export.Settings, export.OutputFormat, limitExportCount);
                return result;
            }
            _logger.LogWarning("Unknown export type: {Type}", export.Type);
            return new ServiceResponse<string>(false, ResponseStatus.BadRequest, $"Unknown export type: {export.Type}");
        }

        /// <summary>
        /// Pipeline: fetch the filtered rules, pick the transformation settings, rewrite the rules
        /// with GetFinalRulesString, sort them by their first tuple element, then format.
        /// UseCustomFiltrationSettings and UseCustomIdsRulesTransformationSettings are nullable and
        /// read with .Value. A null there throws InvalidOperationException, which the catch reports
        /// as BackendError.
        /// </summary>
        public async Task<ServiceResponse<string>> GenerateIdsRulesExportAsync(long exportId, ExportSettings exportSettings, ExportOutputFormat exportOutputFormat, bool limitRulesCount)
        {
            try
            {
                _logger.LogDebug("Running GenerateIdsRulesExportAsync for export with id: {Id}", exportId);
                var idsRulesForExports = await _idsRuleService.GetIDSRulesForExportsAsync(exportSettings.UseCustomFiltrationSettings!.Value, exportSettings.CustomFiltrationSettings, limitRulesCount);
                if (!idsRulesForExports.Success)
                {
                    _logger.LogError("Error in GenerateIdsRulesExportAsync: {Msg}", idsRulesForExports.Description);
                    return new ServiceResponse<string>(false, ResponseStatus.BackendError, $"Unexpected error encountered while generating IDS Rules export, error: {idsRulesForExports.Description}");
                }
                AppSettings? settings = null;
                // With default settings, the application-wide AppSettings are used. Otherwise an
                // AppSettings is built that copies only the transformation fields from the
                // export's custom settings. Its other properties keep their initial values, and
                // only the copied fields come from the export.
                if (!exportSettings.UseCustomIdsRulesTransformationSettings!.Value)
                {
                    _logger.LogDebug("Using default transformation settings");
                    var tempSettings = await _settingsService.GetAppSettingsAsync();
                    settings = tempSettings.Data!;
                }
                else
                {
                    _logger.LogDebug("Using custom transformation settings, {Settings}", exportSettings.CustomIdsRulesTransformationSettings);
                    settings = new AppSettings()
                    {
                        TransformRuleAction = exportSettings.CustomIdsRulesTransformationSettings!.TransformRuleAction,
                        TransformPriorityKeyword = exportSettings.CustomIdsRulesTransformationSettings!.TransformPriorityKeyword,
                        TransformThresholdKeyword = exportSettings.CustomIdsRulesTransformationSettings!.TransformThresholdKeyword,
                        TransformTargetKeyword = exportSettings.CustomIdsRulesTransformationSettings!.TransformTargetKeyword,
                        UseHeuristicsToSetTargetKeyword = exportSettings.CustomIdsRulesTransformationSettings!.UseHeuristicsToSetTargetKeyword,
                        InjectUserAddedAttributesToRulesMetadataKeyword = exportSettings.CustomIdsRulesTransformationSettings!.InjectUserAddedAttributesToRulesMetadataKeyword,
                        InjectRuleIdToRulesMetadataKeyword = exportSettings.CustomIdsRulesTransformationSettings!.InjectRuleIdToRulesMetadataKeyword,
                        InjectRuleUrlToRulesMetadataKeyword = exportSettings.CustomIdsRulesTransformationSettings!.InjectRuleUrlToRulesMetadataKeyword,
                        InjectCategoryToRulesMetadataKeyword = exportSettings.CustomIdsRulesTransformationSettings!.InjectCategoryToRulesMetadataKeyword,
                        InjectExtractedReferencesToRulesMetadataKeyword = exportSettings.CustomIdsRulesTransformationSettings!.InjectExtractedReferencesToRulesMetadataKeyword,
                        TransformExternalNetToAny = exportSettings.CustomIdsRulesTransformationSettings!.TransformExternalNetToAny
                    };
                }
                var transformedRules = _idsRuleService.GetFinalRulesString(idsRulesForExports.Data!, settings, false);
                // Sorting by the first element gives a stable rule order in both formats.
                // ConvertIdsRulesToFormatAsync uses that element as the SID in STIX names and as
                // the sort key after parallel conversion.
                var rulesList = transformedRules.Data!.Item1.OrderBy(x => x.Item1).Select(x => new ValueTuple<long, string>(x.Item1, x.Item2)).ToList();
                var idsRulesAsFormattedString = await ConvertIdsRulesToFormatAsync(rulesList, exportOutputFormat);
                if (!idsRulesAsFormattedString.Success)
                {
                    _logger.LogError("Error in GenerateIdsRulesExportAsync: {Msg}", idsRulesAsFormattedString.Description);
                    return new ServiceResponse<string>(false, ResponseStatus.BackendError, $"Unexpected error encountered while generating IDS Rules export, error: {idsRulesAsFormattedString.Description}");
                }
                _logger.LogDebug("Successfully generated IDS Rules export for export with id: {Id}", exportId);
                return new ServiceResponse<string>(true, ResponseStatus.Ok, idsRulesAsFormattedString.Data!);
            }
            catch (Exception x)
            {
                _logger.LogError("Error in GenerateIdsRulesExportAsync: {Msg}", x.Message);
                _logger.LogDebug(x.ToString());
                return new ServiceResponse<string>(false, ResponseStatus.BackendError, $"Unexpected error encountered while generating IDS Rules export, error: {x.Message}");
            }
        }
        /// <summary>
        /// Mirrors the IDS-rule pipeline for indicators, without a transformation step. The limit
        /// flag is passed to the indicator service, and SidRangeStart is only used by the
        /// IOCsAsSuricataRules format.
        /// </summary>
        public async Task<ServiceResponse<string>> GenerateIOCsExportAsync(long exportId, ExportSettings exportSettings, ExportOutputFormat exportOutputFormat, bool limitRulesCount)
        {
            try
            {
                _logger.LogDebug("Running GenerateIOCsExportAsync for export with id: {Id}", exportId);
                var indicatorsForExports = await _indicatorService.GetIndicatorsForExportsAsync(exportSettings.UseCustomFiltrationSettings!.Value, exportSettings.CustomFiltrationSettings, limitRulesCount);
                if (!indicatorsForExports.Success)
                {
                    _logger.LogError("Error in GenerateIOCsExportAsync: {Msg}", indicatorsForExports.Description);
                    return new ServiceResponse<string>(false, ResponseStatus.BackendError, $"Unexpected error encountered while generating Indicators export, error: {indicatorsForExports.Description}");
                }
                var indicatorsAsFormattedString = await ConvertIndicatorsToFormatAsync(indicatorsForExports.Data!, exportOutputFormat, exportSettings.SidRangeStart);
                if (!indicatorsAsFormattedString.Success)
                {
                    _logger.LogError("Error in GenerateIOCsExportAsync: {Msg}", indicatorsAsFormattedString.Description);
                    return new ServiceResponse<string>(false, ResponseStatus.BackendError, $"Unexpected error encountered while generating Indicators export, error: {indicatorsAsFormattedString.Description}");
                }
                _logger.LogDebug("Successfully generated Indicators export for export with id: {Id}", exportId);
                return new ServiceResponse<string>(true, ResponseStatus.Ok, indicatorsAsFormattedString.Data!);
            }
            catch (Exception x)
            {
                _logger.LogError("Error in GenerateIOCsExportAsync: {Msg}", x.Message);
                _logger.LogDebug(x.ToString());
                return new ServiceResponse<string>(false, ResponseStatus.BackendError, $"Unexpected error encountered while generating Indicators export, error: {x.Message}");
            }
        }
        // Cache validity check. Returns cached entry if valid, otherwise null.
        private async Task<string?> GetCachedExportAsync(Export export, DateTime lastModificationTime)
        {
            var cacheEntryName = $"cachedExport_id_{export.Id}";
            _logger.LogDebug("cache entry name is: {CachedEntryName}", cacheEntryName);
            if (_cache.TryGetValue(cacheEntryName, out CachedExportEntryDto? cachedExportEntry))
            {
                // Repeats the cache's absolute expiry against the injected clock, so the decision
                // follows _dateTimeProvider rather than the cache's own clock.
                if (cachedExportEntry!.CreatedAt.AddMinutes(360) < _dateTimeProvider.UtcNow)
                {
                    _logger.LogDebug("Cached export is older than 360 minutes, it was created at {CreatedAt}, ignoring it", cachedExportEntry!.CreatedAt);
                    _cache.Remove(cacheEntryName);
                    return null;
                }
                // Any change to the export definition, such as its filters or format, makes older
                // output stale even when the items themselves are unchanged.
                if (cachedExportEntry!.CreatedAt < export.UpdatedAt)
                {
                    _logger.LogDebug("Cached export was created ({CreatedAt}) before the export was last modified ({LastModified}), ignoring it", cachedExportEntry!.CreatedAt, export.UpdatedAt);
                    _cache.Remove(cacheEntryName);
                    return null;
                }
                if (cachedExportEntry!.CreatedAt < lastModificationTime)
                {
                    _logger.LogDebug("Cached export was created ({CreatedAt}) before the items was last modified ({LastModified}), ignoring it", cachedExportEntry!.CreatedAt, lastModificationTime);
                    _cache.Remove(cacheEntryName);
                    return null;
                }
                _logger.LogDebug("Returning cached export for export with id: {Id}", export.Id);
                return cachedExportEntry!.FinalExportString;
            }
            else
            {
                _logger.LogDebug("No cached export found for export with id: {Id}", export.Id);
                return null;
            }
        }

        /// <summary>
        /// Text output is a "#" header line followed by one rule per line, joined without a
        /// trailing newline. STIX output is one indented JSON bundle. Any other format returns
        /// BadRequest. The header count is rulesList.Count.
        /// </summary>
        private async Task<ServiceResponse<string>> ConvertIdsRulesToFormatAsync(ICollection<(long, string)> rulesList, ExportOutputFormat format)
        {
            try
            {
                _logger.LogDebug("Running ConvertIdsRulesToFormatAsync with {Count} indicators and format {Format}", rulesList.Count, format);
                // The timestamp uses millisecond precision and a literal Z. The letters T and Z
                // are not format specifiers and are copied as written, so the value is only UTC
                // because UtcNow is.
                var topComment = $"This export is generated by BrameRix on {_dateTimeProvider.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")} and contains {rulesList.Count} rules.";
                var output = "";
                if (format == ExportOutputFormat.Text)
                {
                    _logger.LogDebug("Generating text output...");
                    output += $"# {topComment}" + System.Environment.NewLine;
                    output += string.Join(System.Environment.NewLine, rulesList.Select(r => r.Item2).ToList());
                }
                else if (format == ExportOutputFormat.Stix21)
                {
                    _logger.LogDebug("Generating STIX 2.1 output...");
                    // The bundle id is a fresh GUID on every generation, so two bundles built from
                    // the same rules differ in their id. Each indicator id, by contrast, comes
                    // from GenerateGuidFromSeed applied to the rule text.
                    var bundleId = _guidGenerator.NewGuid().ToString();
                    var finalBundle = new Stix21Bundle()
                    {
                        Type = "bundle",
                        Id = $"bundle--{bundleId}",
                        Objects = Enumerable.Empty<Stix21IndicatorSDO>().ToList()
                    };
                    var rulesAsStixObjects = new ConcurrentBag<(long, Stix21IndicatorSDO)>();
                    // Convert each rule to Stix21IndicatorSDO in parallel
                    Parallel.ForEach(rulesList, async (rule) =>
                    {
                        // Each SDO uses the rule text as its pattern with pattern type suricata.
                        // Created, Modified and ValidFrom all carry the generation time, not the
                        // rule's own timestamps. The tuple keeps the SID alongside, so the bag can
                        // be re-sorted afterwards.
                        rulesAsStixObjects.Add((rule.Item1, new Stix21IndicatorSDO()
                        {
                            Type = "indicator",
                            SpecVersion = "2.1",
                            Id = $"indicator--{_guidGenerator.GenerateGuidFromSeed(rule.Item2)}",
                            Created = _dateTimeProvider.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
                            Modified = _dateTimeProvider.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
                            IndicatorTypes = new List<string> { "malicious-activity" },
                            Name = $"Suricata IDS Rule, SID: {rule.Item1}",
                            Pattern = rule.Item2,
                            PatternType = "suricata",
                            ValidFrom = _dateTimeProvider.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
                        }));
                    });
                    // ConcurrentBag has no defined order, so sorting by SID here restores the
                    // order set in GenerateIdsRulesExportAsync.
                    var allRules = rulesAsStixObjects.OrderBy(r => r.Item1).Select(r => r.Item2).ToList();
                    finalBundle.Objects = allRules;
                    _logger.LogDebug("Serializing STIX 2.1 bundle...");
                    try
                    {
                        // Relaxed escaping keeps quotes, angle brackets and similar characters of
                        // rule text literal in the JSON. Null properties are omitted, for example
                        // Description, which is never set on IDS-rule SDOs.
                        output = JsonSerializer.Serialize(finalBundle, new JsonSerializerOptions
                        {
                            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
                            WriteIndented = true,
                            DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
                        });
                    }
                    catch (Exception x)
                    {
                        _logger.LogError("Error serializing STIX 2.1 bundle: {Msg}", x.Message);
                        _logger.LogDebug(x.ToString());
                        return new ServiceResponse<string>(false, ResponseStatus.BackendError, $"Unexpected error encountered while serializing STIX 2.1 bundle, error: {x.Message}");
                    }
                }
                else
                {
                    _logger.LogDebug("Unknown format for IDS Rules: {Format}", format);
                    return new ServiceResponse<string>(false, ResponseStatus.BadRequest, $"Unknown format for IDS Rules: {format}");
                }
                _logger.LogDebug("Returning output of length {OutputLength}", output.Length);
                return new ServiceResponse<string>(success: true, statusCode: ResponseStatus.Ok, data: output!);
            }
            catch (Exception x)
            {
                _logger.LogError("Error in GetExportAsync: {Msg}", x.Message);
                _logger.LogDebug(x.ToString());
                return new ServiceResponse<string>(false, ResponseStatus.BackendError, $"Failed to convert export to format \"{format}\", error: {x.Message}");
            }
        }
        /// <summary>
        /// Dispatches on format: Text lists raw values, Stix21 builds a bundle with typed patterns,
        /// SuricataDataSets and SuricataDataReps emit one line per supported indicator, and
        /// IOCsAsSuricataRules emits generated rules. The header count is always indicators.Count.
        /// It can differ from the number of lines when types are skipped or yield several rules
        /// each.
        /// </summary>
        private async Task<ServiceResponse<string>> ConvertIndicatorsToFormatAsync(ICollection<Indicator> indicators, ExportOutputFormat format, long? sidRangeStart)
        {
            try
            {
                _logger.LogDebug("Running ConvertIndicatorsToFormatAsync with {Count} indicators and format {Format}", indicators.Count, format);
                var topComment = $"This export is generated by BrameRix on {_dateTimeProvider.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")} and contains {indicators.Count} indicators.";
                var output = "";
                if (format == ExportOutputFormat.Text)
                {
                    _logger.LogDebug("Generating text output...");
                    output += $"# {topComment}" + System.Environment.NewLine;
                    output += string.Join(System.Environment.NewLine, indicators.Select(i => i.Value).ToList());
                }
                else if (format == ExportOutputFormat.Stix21)
                {
                    _logger.LogDebug("Generating STIX 2.1 output...");
                    var bundleId = _guidGenerator.NewGuid().ToString();
                    var finalBundle = new Stix21Bundle()
                    {
                        Type = "bundle",
                        Id = $"bundle--{bundleId}",
                        Objects = Enumerable.Empty<Stix21IndicatorSDO>().ToList()
                    };
                    var indicatorsAsStixObjects = new ConcurrentBag<(long, Stix21IndicatorSDO)>();
                    // Each indicator becomes one SDO whose pattern comes from GetStixPatternValue.
                    // The indicator id is kept in the tuple so the bag can be sorted back into id
                    // order.
                    Parallel.ForEach(indicators, (ioc) =>
                    {
                        indicatorsAsStixObjects.Add((ioc.Id, new Stix21IndicatorSDO()
                        {
                            Type = "indicator",
                            SpecVersion = "2.1",
                            Id = $"indicator--{_guidGenerator.GenerateGuidFromSeed(ioc.Value)}",
                            Created = _dateTimeProvider.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
                            Modified = _dateTimeProvider.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
                            IndicatorTypes = new List<string> { "malicious-activity" },
                            Name = "Indicator of Compromise",
                            Description = $"Indicator of Compromise, ID: {ioc.Id}",
                            Pattern = GetStixPatternValue(ioc),
                            PatternType = "stix",
                            ValidFrom = _dateTimeProvider.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
                        }));
                    });
                    var allIndicators = indicatorsAsStixObjects.OrderBy(i => i.Item1).Select(i => i.Item2).ToList();
                    finalBundle.Objects = allIndicators;
                    _logger.LogDebug("Serializing STIX 2.1 bundle...");
                    try
                    {
                        output = JsonSerializer.Serialize(finalBundle, new JsonSerializerOptions
                        {
                            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
                            WriteIndented = true,
                            DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
                        });
                    }
                    catch (Exception x)
                    {
                        _logger.LogError("Error serializing STIX 2.1 bundle: {Msg}", x.Message);
                        _logger.LogDebug(x.ToString());
                        return new ServiceResponse<string>(false, ResponseStatus.BackendError, $"Unexpected error encountered while serializing STIX 2.1 bundle, error: {x.Message}");
                    }
                }
                else if (format == ExportOutputFormat.SuricataDataSets || format == ExportOutputFormat.SuricataDataReps)
                {
                    var indicatorsAsDataSetItems = new ConcurrentBag<(long, string)>();
                    Parallel.ForEach(indicators, (ioc) =>
                    {
                        if (ioc.Type == IndicatorType.IP)
                        {
                            if (format == ExportOutputFormat.SuricataDataSets)
                            {
                                indicatorsAsDataSetItems.Add((ioc.Id, $"{ioc.Value}"));
                            }
                            else
                            {
                                indicatorsAsDataSetItems.Add((ioc.Id, $"{ioc.Value},{ioc.Score}"));
                            }
                        }
                        else if (ioc.Type == IndicatorType.IP_PORT)
                        {
                            // The IP is cut at the last colon, so an IPv6 value with a port keeps
                            // its inner colons. For example, "2001:db8::1:443" yields
                            // "2001:db8::1". A value with no colon makes Substring throw, and the
                            // outer catch reports that as BackendError.
                            var ipAddressOnly = ioc.Value.Substring(0, ioc.Value.LastIndexOf(":"));
                            if (format == ExportOutputFormat.SuricataDataSets)
                            {
                                indicatorsAsDataSetItems.Add((ioc.Id, $"{ipAddressOnly}"));
                            }
                            else
                            {
                                indicatorsAsDataSetItems.Add((ioc.Id, $"{ipAddressOnly},{ioc.Score}"));
                            }
                        }
                        else if (ioc.Type == IndicatorType.FQDN || ioc.Type == IndicatorType.EmailAddress || ioc.Type == IndicatorType.URL)
                        {
                            if (format == ExportOutputFormat.SuricataDataSets)
                            {
                                // These textual values are written as base64 of their UTF-8 bytes
                                // rather than raw. Commas or line breaks in a URL therefore cannot
                                // break the one-item-per-line, comma-separated layout.
                                indicatorsAsDataSetItems.Add((ioc.Id, Convert.ToBase64String(Encoding.UTF8.GetBytes(ioc.Value))));
                            }
                            else
                            {
                                var base64Encoded = Convert.ToBase64String(Encoding.UTF8.GetBytes(ioc.Value));
                                indicatorsAsDataSetItems.Add((ioc.Id, $"{base64Encoded},{ioc.Score}"));
                            }
                        }
                        else if (ioc.Type == IndicatorType.MD5 || ioc.Type == IndicatorType.SHA1 || ioc.Type == IndicatorType.SHA256)
                        {
                            if (format == ExportOutputFormat.SuricataDataSets)
                            {
                                indicatorsAsDataSetItems.Add((ioc.Id, $"{ioc.Value}"));
                            }
                            else
                            {
                                indicatorsAsDataSetItems.Add((ioc.Id, $"{ioc.Value},{ioc.Score}"));
                            }
                        }
                        else
                        {
                            _logger.LogWarning("Unsupported indicator type: {Type} observed in ConvertIndicatorsToFormatAsync, value: {Value}", ioc.Type, ioc.Value);
                        }
                    });
                    // Both dataset formats get this same suffix on the header line.
                    topComment += $" SURICATA DATASETS FORMAT";
                    output += $"# {topComment}" + System.Environment.NewLine;
                    output += string.Join(System.Environment.NewLine, indicatorsAsDataSetItems.OrderBy(i => i.Item1).Select(i => i.Item2).ToList());
                }
                else if (format == ExportOutputFormat.IOCsAsSuricataRules)
                {
                    // When the export has no SID range start configured, 500000000 is used as the
                    // first SID.
                    if (sidRangeStart is null)
                    {
                        sidRangeStart = 500000000;
                    }
                    var rules = await ConvertIndicatorToSuricataRule(indicators, sidRangeStart.Value);
                    topComment += $" SURICATA RULES FORMAT";
                    output += $"# {topComment}" + System.Environment.NewLine;
                    output += string.Join(System.Environment.NewLine, rules);
                }
                else
                {
                    _logger.LogDebug("Unknown format for Indicators: {Format}", format);
                    return new ServiceResponse<string>(false, ResponseStatus.BadRequest, $"Unknown format for Indicators: {format}");
                }
                _logger.LogDebug("Returning output of length {OutputLength}", output.Length);
                return new ServiceResponse<string>(success: true, statusCode: ResponseStatus.Ok, data: output!);
            }
            catch (Exception x)
            {
                _logger.LogError("Error in GetExportAsync: {Msg}", x.Message);
                _logger.LogDebug(x.ToString());
                return new ServiceResponse<string>(false, ResponseStatus.BackendError, $"Failed to convert export to format \"{format}\", error: {x.Message}");
            }
        }
        /// <summary>
        /// Doubles backslashes before escaping single quotes, so the added escape backslashes are
        /// not doubled again. For example, o'b\c becomes o\'b\\c, which keeps the value inside the
        /// quoted STIX string literal.
        /// </summary>
        private static string EscapeStixStringLiteral(string value)
        {
            return value.Replace("\\", "\\\\").Replace("'", "\\'");
        }
        /// <summary>
        /// Maps each indicator type to a STIX comparison expression in square brackets. Only FQDN,
        /// email and URL values go through EscapeStixStringLiteral; IP, port and hash values are
        /// inserted unchanged. An unknown type falls back to the raw value and logs a warning.
        /// </summary>
        private string GetStixPatternValue(Indicator indicator)
        {
            // https://groups.oasis-open.org/higherlogic/ws/public/download/17158/stix-v2.0-csprd01.html#_Toc496709230
            if (indicator.Type == IndicatorType.IP)
            {
                // Any colon marks the address as IPv6; a plain dotted address stays IPv4.
                if (indicator.Value.Contains(":"))
                    return $"[ipv6-addr:value = '{indicator.Value}']";
                return $"[ipv4-addr:value = '{indicator.Value}']";
            }
            else if (indicator.Type == IndicatorType.IP_PORT)
            {
                var portSeparatorIndex = indicator.Value.LastIndexOf(":");
                var ipAddressValue = indicator.Value.Substring(0, portSeparatorIndex);
                var portValue = indicator.Value.Substring(portSeparatorIndex + 1);
                if (ipAddressValue.Contains(":"))
                    return $"[network-traffic:dst_ref.type = 'ipv6-addr' AND network-traffic:dst_ref.value = '{ipAddressValue}' AND network-traffic:dst_port = {portValue}]";
                return $"[network-traffic:dst_ref.type = 'ipv4-addr' AND network-traffic:dst_ref.value = '{ipAddressValue}' AND network-traffic:dst_port = {portValue}]";
            }
            else if (indicator.Type == IndicatorType.FQDN)
            {
                return $"[domain-name:value = '{EscapeStixStringLiteral(indicator.Value)}']";
            }
            else if (indicator.Type == IndicatorType.EmailAddress)
            {
                return $"[email-addr:value = '{EscapeStixStringLiteral(indicator.Value)}']";
            }
            else if (indicator.Type == IndicatorType.URL)
            {
                return $"[url:value = '{EscapeStixStringLiteral(indicator.Value)}']";
            }
            else if (indicator.Type == IndicatorType.MD5)
            {
                return $"[file:hashes.'MD5' = '{indicator.Value}']";
            }
            else if (indicator.Type == IndicatorType.SHA1)
            {
                return $"[file:hashes.'SHA-1' = '{indicator.Value}']";
            }
            else if (indicator.Type == IndicatorType.SHA256)
            {
                return $"[file:hashes.'SHA-256' = '{indicator.Value}']";
            }
            else
            {
                _logger.LogWarning("Unknown indicator type: {Type} observed in GetStixPatternValue, value: {Value}", indicator.Type, indicator.Value);
                return indicator.Value;
            }
        }
        /// <summary>
        /// Builds two rules per IP or IP_PORT indicator (outbound and inbound) and three per FQDN
        /// (DNS, HTTP host, TLS SNI), each with a ___SID___ placeholder. Email, URL, MD5 and SHA1
        /// indicators are logged and yield no rule. After sorting by indicator id, placeholders are
        /// replaced with consecutive numbers from sidRangeStart. SIDs therefore depend on position:
        /// adding or removing an indicator shifts the SIDs of every later rule.
        /// </summary>
        private async Task<ICollection<string>> ConvertIndicatorToSuricataRule(ICollection<Indicator> indicators, long sidRangeStart)
        {
            // Create the rule and append it to concurrent bag with the SID number taken from the SIDS list
            var rules = new ConcurrentBag<(long, string)>();
            // Convert each indicator to ellements of the rule and then into the rule format
            Parallel.ForEach(indicators, async (i) =>
            {
                if (i.Type == IndicatorType.IP)
                {
                    rules.Add((i.Id, $"alert ip $HOME_NET any -> {i.Value} any (msg:\"ThreatIntel: Outbound Connection to Malicious IP: {i.Value}\"; flow:to_server, established; priority:{i.Score}; classtype: trojan-activity; target: src_ip; sid:___SID___; rev:1;)"));
                    rules.Add((i.Id, $"alert ip {i.Value} any -> $HOME_NET any (msg:\"ThreatIntel: Inbound Connection from Malicious IP: {i.Value}\"; flow:to_server, established; priority:{i.Score}; classtype: trojan-activity; target: dest_ip; sid:___SID___; rev:1;)"));
                }
                else if (i.Type == IndicatorType.IP_PORT)
                {
                    var ipAddress = i.Value.Substring(0, i.Value.LastIndexOf(":"));
                    var port = i.Value.Substring(i.Value.LastIndexOf(":") + 1);
                    rules.Add((i.Id, $"alert ip $HOME_NET any -> {ipAddress} {port} (msg:\"ThreatIntel: Outbound Connection to Malicious IP: {i.Value}\"; flow:to_server, established; priority:{i.Score}; classtype: trojan-activity; target: src_ip; sid:___SID___; rev:1;)"));
                    rules.Add((i.Id, $"alert ip {ipAddress} any -> $HOME_NET any (msg:\"ThreatIntel: Inbound Connection from Malicious IP: {i.Value}\"; flow:to_server, established; priority:{i.Score}; classtype: trojan-activity; target: dest_ip; sid:___SID___; rev:1;)"));
                }
                else if (i.Type == IndicatorType.FQDN)
                {
                    // The dot prefixed to the value, together with dotprefix and endswith, matches
                    // the domain itself and any of its subdomains in the DNS query, the HTTP host
                    // or the TLS SNI.
                    rules.Add((i.Id, $"alert dns $HOME_NET any -> any any (msg:\"ThreatIntel: Outbound DNS Query to Malicious FQDN: {i.Value}\"; dns.query; dotprefix; content:\".{i.Value}\"; nocase; endswith; priority: {i.Score}; classtype: trojan-activity; target: src_ip;sid:___SID___; rev:1;)"));
                    rules.Add((i.Id, $"alert http $HOME_NET any -> $EXTERNAL_NET any (msg:\"ThreatIntel: Outbound HTTP Request to Malicious FQDN: {i.Value}\"; flow: established,to_server; http.host; dotprefix; content:\".{i.Value}\"; endswith; priority: {i.Score}; classtype: trojan-activity; target: src_ip;sid:___SID___; rev:1;)"));
                    rules.Add((i.Id, $"alert tls $HOME_NET any -> $EXTERNAL_NET any (msg:\"ThreatIntel: Outbound TLS Connection to Malicious FQDN: {i.Value}\"; flow: established,to_server; tls.sni; dotprefix; content:\".{i.Value}\"; endswith; priority: {i.Score}; classtype: trojan-activity; target: src_ip;sid:___SID___; rev:1;)"));
                }
                else if (i.Type == IndicatorType.SHA256)
                {
                }
                else
                {
                    _logger.LogWarning("Unknown indicator type: {Type} observed in ConvertIndicatorToSuricataRuleAsync, value: {Value}", i.Type, i.Value);
                }
            });
            // sort the rules by id
            var rulesList = rules.OrderBy(r => r.Item1).ToList();
            var finalRules = new List<string>();

            // SIDs are assigned in list order. For example, with start 500000000, an IP indicator
            // with the lowest id gets 500000000 and 500000001, and a following FQDN indicator gets
            // 500000002 to 500000004.
            for (var i = 0; i < rulesList.Count; i++)
            {
                finalRules.Add(rulesList.ElementAt(i).Item2.Replace("___SID___", (sidRangeStart + i).ToString()));
            }

            return finalRules;
        }
    }
}
