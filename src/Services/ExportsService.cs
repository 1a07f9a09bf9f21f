/*
 * Builds one downloadable export and writes it straight into a caller-supplied stream, either as
 * detection rules or as indicators of compromise. A private dispatcher turns the license into a
 * 10-item cap flag and sends the export to the rules path or the indicators path. Each path
 * fetches filtered items from its own service, then hands them to a format converter that writes a
 * "#" header line followed by one item per line, or a serialized STIX 2.1 bundle. Items gathered
 * in parallel land in concurrent bags and are sorted by their database id before writing, so
 * output order does not depend on thread scheduling. Every stage reports failure through
 * ServiceResponse<bool> rather than by throwing to the caller.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading.Tasks;
using BrameRix.Data;
using BrameRix.Dtos.IndicatorsDtos;
using BrameRix.Dtos.SettingsDto.ExportsDtos;
using BrameRix.Infrastructure.GeneratedFileCaching;
using BrameRix.Helpers;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using BrameRix.Models.ThreatIntelFeeds.TAXII.v21.Dtos;
using BrameRix.Services.IDSRuleService;
using BrameRix.Services.Interfaces;
using BrameRix.Services.LicenseService;
using BrameRix.Services.SettingsService;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace BrameRix.Services
{
    /// <summary>
    /// Holds no per-export state of its own: everything an export needs arrives as arguments, and
    /// the output stream stays owned by the caller.
    /// </summary>
    public class ExportsService : IExportsService
    {
        private readonly BrameRixContext _dbcontext;
        private readonly ISettingsService _settingsService;
        private readonly IIDSRuleService _idsRuleService;
        private readonly IIndicatorService _indicatorService;
        private readonly ILicenseService _licenseService;
        /// <summary>
        /// Supplies every header timestamp and every STIX created, modified and valid_from value;
        /// it is read again at each use, so values within one bundle can differ by a few
        /// milliseconds.
        /// </summary>
        private readonly IDateTimeProvider _dateTimeProvider;
        /// <summary>
        /// Provides the random bundle id and the seeded indicator ids used in STIX output.
        /// </summary>
        private readonly IGuidGenerator _guidGenerator;
        private readonly IGeneratedFileCache _generatedFileCache;
        private readonly ILogger<ExportsService> _logger;
        /// <summary>
        /// Separates the "Name=value" pairs that HashIdsRulesTransformationSettings joins into one
        /// string before digesting it.
        /// </summary>
        private const string IdsRulesTransformationSettingsSeparator = "\n";
        /// <summary>
        /// Built once per type by reflection: it reads every public constant string in
        /// SettingNames.IdsRulesTransformation, sorts those values ordinally so the hash input does
        /// not depend on declaration order, and maps each value to the AppSettings property of the
        /// same name. A constant with no matching property throws during type initialization, so
        /// any use of this class fails until the two types agree.
        /// </summary>
        private static readonly PropertyInfo[] IdsRulesTransformationSettingProperties = typeof(SettingNames.IdsRulesTransformation)
            .GetFields(BindingFlags.Public | BindingFlags.Static)
            .Where(field => field.IsLiteral && field.FieldType == typeof(string))
            .Select(field => (string)field.GetRawConstantValue()!)
            .Order(StringComparer.Ordinal)
            .Select(name => typeof(BrameRix.Helpers.AppSettings).GetProperty(name)
                ?? throw new InvalidOperationException($"The transformation setting {name} has no {nameof(BrameRix.Helpers.AppSettings)} property."))
            .ToArray();
        /// <summary>
        /// UTF-8 without a byte-order mark, so text payloads begin directly with the "#" of the
        /// header line.
        /// </summary>
        private static readonly UTF8Encoding PayloadEncoding = new(encoderShouldEmitUTF8Identifier: false);
        private static readonly JsonSerializerOptions StixSerializerOptions = new()
        {
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            WriteIndented = true,
            DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
        };

        public ExportsService(BrameRixContext dbcontext, ISettingsService settingsService, IIDSRuleService idsRuleService, IIndicatorService indicatorService, ILicenseService licenseService, IDateTimeProvider dateTimeProvider, IGuidGenerator guidGenerator, IGeneratedFileCache generatedFileCache, ILogger<ExportsService> logger)
        {
            _dbcontext = dbcontext;
            _settingsService = settingsService;
            _idsRuleService = idsRuleService;
            _indicatorService = indicatorService;
            _licenseService = licenseService;
            _dateTimeProvider = dateTimeProvider;
            _guidGenerator = guidGenerator;
            _generatedFileCache = generatedFileCache;
            _logger = logger;
        }

        /// <summary>
        /// Checks the export's id, auth key and state, then answers with its payload and content
        /// type: from the generated-file cache when the cached file is fresh, otherwise generated
        /// into the cache and read back from it. A fresh file was built after the export's own
        /// last update and after the last update of the items it selects, from as many items as it
        /// selects now. disableCache skips the freshness check, so the file is rebuilt and cached
        /// anew.
        /// </summary>
        public async Task<ServiceResponse<(string ExportFileName, GeneratedPayload ExportFile)>> GetExportAsync(long id, string authKey, bool disableCache)
        {
            try
            {
                _logger.LogDebug("Running GetExportAsync for export with id: {Id}, disableCache: {DisableCache}", id, disableCache);
                var export = await _dbcontext.Exports.AsNoTracking().FirstOrDefaultAsync(e => e.Id == id);
                if (export is null)
                {
                    _logger.LogWarning("Could not find export with id: {Id}", id);
                    return new ServiceResponse<(string, GeneratedPayload)>(false, ResponseStatus.NotFound, $"Could not find export with id: {id}");
                }
                if (string.IsNullOrWhiteSpace(authKey))
                {
                    _logger.LogWarning("authKey is required.");
                    return new ServiceResponse<(string, GeneratedPayload)>(false, ResponseStatus.Unauthorized, $"authKey is required.");
                }
                if (export.AuthKey != authKey)
                {
                    _logger.LogWarning("Invalid auth key provided for export with id: {Id}", id);
                    return new ServiceResponse<(string, GeneratedPayload)>(false, ResponseStatus.Unauthorized, $"Invalid auth key: {authKey}");
                }
                if (!export.IsEnabled)
                {
                    _logger.LogWarning("Export with id: {Id} is disabled.", id);
                    return new ServiceResponse<(string, GeneratedPayload)>(false, ResponseStatus.BadRequest, $"Export with id: {id} is disabled.");
                }
                string contentType = export.OutputFormat == ExportOutputFormat.Stix21 ? "application/json" : "text/plain";

                // Taken before any item is read, so an item changed while the file is built counts
                // as newer than the file.
                DateTime buildBeganAt = _dateTimeProvider.UtcNow;

                BrameRix.Helpers.AppSettings? idsRulesTransformationSettings = null;
                ServiceResponse<ExportItemsCountAndLastUpdateDto> itemsRes;
                var cacheEntryName = $"cachedExport_id_{export.Id}";
                if (export.Type == ExportType.IdsRules)
                {
                    idsRulesTransformationSettings = await ResolveIdsRulesTransformationSettingsAsync(export.Settings!);
                    // The transformation settings are part of the key, so a change to them, which
                    // touches neither the rules nor the export, leads to a new file.
                    cacheEntryName += $"_{HashIdsRulesTransformationSettings(idsRulesTransformationSettings)}";
                    itemsRes = await _idsRuleService.GetIDSRulesForExportsCountAndLastUpdateAsync(export.Settings!.UseCustomFiltrationSettings!.Value, export.Settings.CustomFiltrationSettings!);
                }
                else
                {
                    itemsRes = await _indicatorService.GetIndicatorsForExportsCountAndLastUpdateAsync(export.Settings!.UseCustomFiltrationSettings!.Value, export.Settings.CustomFiltrationSettings!);
                }
                if (!itemsRes.Success)
                {
                    _logger.LogError("Error in GetExportAsync: {Msg}", itemsRes.ErrorSummary);
                    return new ServiceResponse<(string, GeneratedPayload)>(false, itemsRes.StatusCode, itemsRes.ErrorSummary);
                }
                ExportItemsCountAndLastUpdateDto items = itemsRes.Data!;
                _logger.LogDebug("cache entry name is: {CachedEntryName}", cacheEntryName);

                bool IsFresh(GeneratedFileCacheEntry entry) =>
                    entry.CreatedAt >= export.UpdatedAt
                    && entry.CreatedAt >= items.LastUpdatedAt
                    && entry.CachedItemsCount == items.ItemsCount;

                // With nothing selected there is no last update to compare with, so no cached
                // file is returned.
                bool useCache = !disableCache && items.LastUpdatedAt is not null;
                if (items.LastUpdatedAt is null)
                {
                    _logger.LogDebug("No IDS Rules or Indicators found in the database, not returning a cached export");
                }
                if (useCache && _generatedFileCache.TryOpenFresh(cacheEntryName, IsFresh, out var cachedStream, out _))
                {
                    _logger.LogDebug("Returning cached export for export with id: {Id}", export.Id);
                    return new ServiceResponse<(string, GeneratedPayload)>(true, ResponseStatus.Ok, (contentType, GeneratedPayload.FromStream(cachedStream)));
                }

                using var generationLease = await _generatedFileCache.AcquireGenerationLeaseAsync(cacheEntryName, null);

                // Another request may have built the file while this one waited for the lease.
                if (useCache && _generatedFileCache.TryOpenFresh(cacheEntryName, IsFresh, out var builtWhileWaitingStream, out _))
                {
                    _logger.LogDebug("Returning the export generated while waiting, for export with id: {Id}", export.Id);
                    return new ServiceResponse<(string, GeneratedPayload)>(true, ResponseStatus.Ok, (contentType, GeneratedPayload.FromStream(builtWhileWaitingStream)));
                }

                await using (var payloadWriter = _generatedFileCache.BeginWrite(cacheEntryName)!)
                {
                    var generatedExport = await GenerateExportAsync(export, idsRulesTransformationSettings, _licenseService.GetLicenseType(), payloadWriter.Stream);
                    if (!generatedExport.Success)
                    {
                        _logger.LogWarning("Error generating export for export with id: {Id}, statusCode: {Code} errorSummary: {Summary}", export.Id, generatedExport.StatusCode, generatedExport.ErrorSummary);
                        return new ServiceResponse<(string, GeneratedPayload)>(false, generatedExport.StatusCode, generatedExport.ErrorSummary); // Propagate the error
                    }
                    _logger.LogDebug("Caching generated export for export with id: {Id}", export.Id);
                    await payloadWriter.CommitAsync(buildBeganAt, items.ItemsCount);
                }

                if (!_generatedFileCache.TryOpenFresh(cacheEntryName, _ => true, out var generatedStream, out _))
                {
                    return new ServiceResponse<(string, GeneratedPayload)>(false, ResponseStatus.BackendError, "Generated export could not be read back from the cache.");
                }
                _logger.LogDebug("Exiting GetExportAsync successfully");
                return new ServiceResponse<(string, GeneratedPayload)>(true, ResponseStatus.Ok, (contentType, GeneratedPayload.FromStream(generatedStream)));
            }
            catch (Exception x)
            {
                _logger.LogError("Error in GetExportAsync: {Msg}", x.Message);
                _logger.LogDebug(x.ToString());
                return new ServiceResponse<(string, GeneratedPayload)>(false, ResponseStatus.BackendError, $"Unexpected error encountered while retrieving export.");
            }
        }

        /// <summary>
        /// Returns the sentence appended to the header about the Standard license cap. It is empty
        /// unless the cap is on and the cap was reached: with the cap on, 10 written items give the
        /// notice and 9 give "", because fewer than 10 shows nothing was cut off.
        /// </summary>
        private static string StandardLicenseCapNotice(bool limitRulesCount, int writtenCount)
        {
            // The literal 10 here has to match the cap that the rule and indicator services apply
            // when limitRulesCount is true.
            if (!limitRulesCount || writtenCount < 10)
                return "";

            return $" This export is limited to 10 items by the Standard license," +
                   $" so it may not contain everything matching its filters.";
        }

        /// <summary>
        /// Turns the license type into the cap flag and routes by export type. Only the rules path
        /// receives the transformation settings, and an unrecognized type returns BadRequest
        /// without writing anything to the stream.
        /// </summary>
        private async Task<ServiceResponse<bool>> GenerateExportAsync(Models.Export export, BrameRix.Helpers.AppSettings? idsRulesTransformationSettings, LicenseType licenseType, Stream output)
        {
            // Any license other than Standard leaves the cap off, so every matching item is
            // exported.
            bool limitRulesCount = false;
            if (licenseType == LicenseType.Standard)
            {
                _logger.LogDebug("License is Standard (Free), limiting the number of exported indicators to 10");
                limitRulesCount = true;
            }
            if (export.Type == ExportType.IdsRules)
            {
                _logger.LogDebug("Generating IDS Rules export for export with id: {Id}", export.Id);
                ServiceResponse<bool> idsRulesExportRes = await GenerateIdsRulesExportAsync(export.Id, export.Settings, idsRulesTransformationSettings, export.OutputFormat, limitRulesCount, output);
                return idsRulesExportRes;
            }
            else if (export.Type == ExportType.IOCs)
            {
                _logger.LogDebug("Generating IOCs export for export with id: {Id}", export.Id);
                ServiceResponse<bool> iocsExportRes = await GenerateIOCsExportAsync(export.Id, export.Settings, export.OutputFormat, limitRulesCount, output);
                return iocsExportRes;
            }
            else
            {
                _logger.LogWarning("Unknown export type: {Type}", export.Type);
                return new ServiceResponse<bool>(false, ResponseStatus.BadRequest, $"Unknown export type: {export.Type}");
            }
        }

        /// <summary>
        /// Fetches rules that are already filtered and transformed, then converts them into the
        /// requested format on the output stream. A failure from either stage is wrapped as
        /// BackendError with the inner error summary appended, and any exception, including one
        /// thrown by the converter, is caught and reported the same way.
        /// </summary>
        public async Task<ServiceResponse<bool>> GenerateIdsRulesExportAsync(long exportId, ExportSettings exportSettings, BrameRix.Helpers.AppSettings? transformationSettings, ExportOutputFormat exportOutputFormat, bool limitRulesCount, Stream output)
        {
            try
            {
                _logger.LogDebug("Running GenerateIdsRulesExportAsync for export with id: {Id}", exportId);
                // UseCustomFiltrationSettings must be set on the saved export; reading .Value on a
                // null throws InvalidOperationException, which the catch below turns into a
                // BackendError response.
                ServiceResponse<ICollection<(long Id, string Rule)>> rulesRes = await _idsRuleService.GetTransformedIDSRulesForExportsAsync(exportSettings.UseCustomFiltrationSettings!.Value, exportSettings.CustomFiltrationSettings, limitRulesCount, transformationSettings);

                if (!rulesRes.Success)
                {
                    _logger.LogError("Error in GenerateIdsRulesExportAsync: {Msg}", rulesRes.ErrorSummary);
                    return new ServiceResponse<bool>(false, ResponseStatus.BackendError, "Unexpected error encountered while generating IDS Rules export, error: " + rulesRes.ErrorSummary);
                }
                // Data is treated as non-null once Success is true, since the service pairs
                // success with a collection.
                var conversionRes = await ConvertIdsRulesToFormatAsync(rulesRes.Data!, exportOutputFormat, limitRulesCount, output);

                if (!conversionRes.Success)
                {
                    _logger.LogError("Error in GenerateIdsRulesExportAsync: {Msg}", conversionRes.ErrorSummary);
                    return new ServiceResponse<bool>(false, ResponseStatus.BackendError, "Unexpected error encountered while generating IDS Rules export, error: " + conversionRes.ErrorSummary);
                }

                _logger.LogDebug("Successfully generated IDS Rules export for export with id: {Id}", exportId);
                return new ServiceResponse<bool>(true, ResponseStatus.Ok, true); 
            } 
            catch (Exception e) 
            {
                _logger.LogError(e, "Error in GenerateIdsRulesExportAsync: {Msg}", e.Message);
                _logger.LogDebug(e.ToString());
                return new ServiceResponse<bool>(false, ResponseStatus.BackendError, "Unexpected error encountered while generating IDS Rules export, error: " + e.Message);
            }
        }

        /// <summary>
        /// Returns true when the export relies on the global settings, that is, when
        /// UseCustomIdsRulesTransformationSettings is false. A null choice throws instead of
        /// quietly defaulting to either side.
        /// </summary>
        private static bool UsesGlobalIdsRulesTransformationSettings(ExportSettings exportSettings)
        {
            // The ?? binds tighter than ?:, so the null check runs first and its bool result then
            // picks false for custom and true for global.
            return exportSettings.UseCustomIdsRulesTransformationSettings
                ?? throw new InvalidOperationException("The export has no IDS rules transformation choice saved.")
                ? false
                : true;
        }

        /// <summary>
        /// Produces the AppSettings object that the rule service reads its rewriting options from:
        /// the stored global settings, or a fresh object holding the export's own choices. It
        /// returns null when the global settings cannot be read, and that null is passed along as
        /// the transformation settings.
        /// </summary>
        public async Task<BrameRix.Helpers.AppSettings?> ResolveIdsRulesTransformationSettingsAsync(ExportSettings exportSettings)
        {
            if (UsesGlobalIdsRulesTransformationSettings(exportSettings))
            {
                _logger.LogDebug("Using default transformation settings");
                // In the global case the whole AppSettings object is returned, not just the
                // transformation properties.
                ServiceResponse<BrameRix.Helpers.AppSettings> appSettingsRes = await _settingsService.GetAppSettingsAsync();
                if (!appSettingsRes.Success)
                {
                    _logger.LogWarning("Could not read the global transformation settings: {Msg}", appSettingsRes.ErrorSummary);
                    return null;
                }

                return appSettingsRes.Data;
            }

            _logger.LogDebug("Using custom transformation settings, {Settings}", exportSettings.CustomIdsRulesTransformationSettings);
            // Precondition: when the custom choice is saved, CustomIdsRulesTransformationSettings
            // must be present. Only these eleven properties are copied; every other AppSettings
            // property keeps its default value on this new object.
            return new BrameRix.Helpers.AppSettings()
            {
                TransformRuleAction = exportSettings.CustomIdsRulesTransformationSettings!.TransformRuleAction,
                TransformPriorityKeyword = exportSettings.CustomIdsRulesTransformationSettings.TransformPriorityKeyword,
                TransformThresholdKeyword = exportSettings.CustomIdsRulesTransformationSettings.TransformThresholdKeyword,
                TransformTargetKeyword = exportSettings.CustomIdsRulesTransformationSettings.TransformTargetKeyword,
                UseHeuristicsToSetTargetKeyword = exportSettings.CustomIdsRulesTransformationSettings.UseHeuristicsToSetTargetKeyword,
                InjectUserAddedAttributesToRulesMetadataKeyword = exportSettings.CustomIdsRulesTransformationSettings.InjectUserAddedAttributesToRulesMetadataKeyword,
                InjectRuleIdToRulesMetadataKeyword = exportSettings.CustomIdsRulesTransformationSettings.InjectRuleIdToRulesMetadataKeyword,
                InjectRuleUrlToRulesMetadataKeyword = exportSettings.CustomIdsRulesTransformationSettings.InjectRuleUrlToRulesMetadataKeyword,
                InjectCategoryToRulesMetadataKeyword = exportSettings.CustomIdsRulesTransformationSettings.InjectCategoryToRulesMetadataKeyword,
                InjectExtractedReferencesToRulesMetadataKeyword = exportSettings.CustomIdsRulesTransformationSettings.InjectExtractedReferencesToRulesMetadataKeyword,
                TransformExternalNetToAny = exportSettings.CustomIdsRulesTransformationSettings.TransformExternalNetToAny,
            };
        }

        /// <summary>
        /// Derives a fingerprint of the transformation choices, so that two settings objects with
        /// equal values for every listed property produce the same digest.
        /// </summary>
        private static string HashIdsRulesTransformationSettings(BrameRix.Helpers.AppSettings? transformationSettings)
        {
            // Builds one "PropertyName=json" pair per reflected property in the sorted order and
            // joins them with "\n". For null settings every pair reads "Name=null", which still
            // gives a fixed, repeatable input.
            string serializedSettings = string.Join(
                IdsRulesTransformationSettingsSeparator,
                IdsRulesTransformationSettingProperties.Select(property =>
                    $"{property.Name}={JsonSerializer.Serialize(transformationSettings is null ? null : property.GetValue(transformationSettings))}"));

            // The digest itself comes from GeneratedFileCacheEntryNames; this method only fixes
            // what text goes into it.
            return GeneratedFileCacheEntryNames.Digest(serializedSettings);
        }

        /// <summary>
        /// Mirrors the rules path for indicators: it fetches filtered indicators, converts them
        /// with the export's SID range start, and wraps any failure or exception as BackendError.
        /// </summary>
        public async Task<ServiceResponse<bool>> GenerateIOCsExportAsync(long exportId, ExportSettings exportSettings, ExportOutputFormat exportOutputFormat, bool limitRulesCount, Stream output)
        {
            try
            {
                _logger.LogDebug("Running GenerateIOCsExportAsync for export with id: {Id}", exportId);
                // The same non-null requirement on UseCustomFiltrationSettings applies here; no
                // transformation settings are involved for indicators.
                ServiceResponse<ICollection<ExportIndicatorDto>> indicatorsRes = await _indicatorService.GetIndicatorsForExportsAsync(exportSettings.UseCustomFiltrationSettings!.Value, exportSettings.CustomFiltrationSettings, limitRulesCount);

                if (!indicatorsRes.Success)
                {
                    _logger.LogError("Error in GenerateIOCsExportAsync: {Msg}", indicatorsRes.ErrorSummary);
                    return new ServiceResponse<bool>(false, ResponseStatus.BackendError, "Unexpected error encountered while generating Indicators export, error: " + indicatorsRes.ErrorSummary);
                }
                // SidRangeStart only matters for the IOCsAsSuricataRules format; the other formats
                // ignore it.
                var conversionRes = await ConvertIndicatorsToFormatAsync(indicatorsRes.Data!, exportOutputFormat, exportSettings.SidRangeStart, limitRulesCount, output);

                if (!conversionRes.Success)
                {
                    _logger.LogError("Error in GenerateIOCsExportAsync: {Msg}", conversionRes.ErrorSummary);
                    return new ServiceResponse<bool>(false, ResponseStatus.BackendError, "Unexpected error encountered while generating Indicators export, error: " + conversionRes.ErrorSummary);
                }

                _logger.LogDebug("Successfully generated Indicators export for export with id: {Id}", exportId);
                return new ServiceResponse<bool>(true, ResponseStatus.Ok, true);
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error in GenerateIOCsExportAsync: {Msg}", e.Message);
                _logger.LogDebug(e.ToString());
                return new ServiceResponse<bool>(false, ResponseStatus.BackendError, "Unexpected error encountered while generating Indicators export, error: " + e.Message);
            }
        }

        /// <summary>
        /// Writes rules as plain text or as a STIX 2.1 bundle. The header carries a UTC timestamp,
        /// the rule count and the license notice, and text output uses it as its first line; STIX
        /// output has no header.
        /// </summary>
        private async Task<ServiceResponse<bool>> ConvertIdsRulesToFormatAsync(ICollection<(long Id, string Rule)> rulesList, ExportOutputFormat format, bool limitRulesCount, Stream output)
        {
            _logger.LogDebug("Running ConvertIdsRulesToFormatAsync with {Count} indicators and format {Format}", rulesList.Count, format);
            // The count is the number of rules received, so under the Standard cap 10 rules in the
            // list trigger the notice.
            string headerMsg = $"This export is generated by BrameRix on {_dateTimeProvider.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")} and contains {rulesList.Count} rules." + StandardLicenseCapNotice(limitRulesCount, rulesList.Count);
            // Text layout is "# header", a newline, then rules separated by Environment.NewLine
            // with no trailing newline: two rules give three lines and no line break after the
            // last.
            if (format == ExportOutputFormat.Text)
            {
                _logger.LogDebug("Generating text output...");
                // The await using flushes and disposes the writer when this branch returns, while
                // leaveOpen keeps the caller's stream usable afterwards.
                await using StreamWriter writer = CreatePayloadWriter(output);
                await writer.WriteAsync($"# {headerMsg}");
                await writer.WriteAsync(Environment.NewLine);
                // The flag puts separators only between rules, which is why the last rule ends
                // without a line break.
                bool wroteRule = false;
                foreach (var (_, ruleStr) in rulesList)
                {
                    if (wroteRule)
                    {
                        await writer.WriteAsync(Environment.NewLine);
                    }

                    await writer.WriteAsync(ruleStr);
                    wroteRule = true;
                }
                return new ServiceResponse<bool>(true, ResponseStatus.Ok, true);
            }
            else if (format == ExportOutputFormat.Stix21)
            {
                _logger.LogDebug("Generating STIX 2.1 output...");

                // Create a Stix21Bundle object
                string typePart = _guidGenerator.NewGuid().ToString();
                var bundleObj = new Stix21Bundle
                {
                    Type = "bundle",
                    Id = $"bundle--{typePart}",
                    Objects = Enumerable.Empty<Stix21IndicatorSDO>().ToList()
                };
                // The bag pairs each STIX object with its rule id, because it enumerates in no
                // fixed order and the ids are needed for sorting afterwards.
                var rulesAsStixObjects = new ConcurrentBag<(long ruleId, Stix21IndicatorSDO stixIndicator)>();

                // Each rule becomes one STIX indicator object built independently of the others;
                // the results are gathered in the bag and ordered below.
                Parallel.ForEach(rulesList, async rule =>
                {
                    // The indicator id comes from a GUID seeded with the rule text, while the SID
                    // shown in the name is the rule's database id. The pattern is the transformed
                    // rule text, and pattern_type "suricata" marks it as a Suricata rule rather
                    // than a STIX pattern.
                    rulesAsStixObjects.Add(new(
                        rule.Id,
                        new Stix21IndicatorSDO
                        {
                            Type = "indicator",
                            SpecVersion = "2.1",
                            Id = $"indicator--{_guidGenerator.GenerateGuidFromSeed(rule.Rule)}",
                            Created = _dateTimeProvider.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
                            Modified = _dateTimeProvider.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
                            IndicatorTypes = new List<string> { "malicious-activity" },
                            Name = $"Suricata IDS Rule, SID: {rule.Id}",
                            Pattern = rule.Rule,
                            PatternType = "suricata",
                            ValidFrom = _dateTimeProvider.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
                        }));
                });

                // Sorting by rule id gives the bundle the same order the text output would use,
                // whatever order the parallel loop filled the bag in.
                bundleObj.Objects = rulesAsStixObjects
                    .OrderBy(r => r.ruleId)
                    .Select(r => r.stixIndicator)
                    .ToList();

                // Serialize the bundle object to JSON
                _logger.LogDebug("Serializing STIX 2.1 bundle...");
                // Serialization errors are reported as their own BackendError, so callers can tell
                // them apart from errors in fetching the rules.
                try
                {
                    // Writes the JSON directly to the output stream without a StreamWriter, so the
                    // PayloadEncoding settings do not apply to this branch.
                    await JsonSerializer.SerializeAsync(output, bundleObj, StixSerializerOptions);
                }
                catch (Exception e)
                {
                    _logger.LogError(e, "Error serializing STIX 2.1 bundle: {Msg}", e.Message);
                    _logger.LogDebug(e.ToString());
                    return new ServiceResponse<bool>(false, ResponseStatus.BackendError, "Unexpected error encountered while serializing STIX 2.1 bundle, error: " + e.Message);
                }
            }
            else
            {
                _logger.LogError("Unknown format for IDS Rules: {Format}", format);
                return new ServiceResponse<bool>(false, ResponseStatus.BadRequest, $"Unknown format for IDS Rules: {format}");
            }
            // Reached only after the STIX branch succeeds; the text branch returns earlier and an
            // unknown format returns BadRequest.
            return new ServiceResponse<bool>(true, ResponseStatus.Ok, true);
        }

        /// <summary>
        /// Every text-based writer goes through here so that all payloads share the BOM-less
        /// encoding and leave the stream open for the caller, which owns it.
        /// </summary>
        private static StreamWriter CreatePayloadWriter(Stream output)
        {
            return new StreamWriter(output, PayloadEncoding, leaveOpen: true);
        }

        /// <summary>
        /// Writes indicators in one of four shapes: plain values, a STIX 2.1 bundle with STIX
        /// patterns, dataset or reputation lines, or generated Suricata rules. All shapes except
        /// STIX begin with the same "#" header line.
        /// </summary>
        private async Task<ServiceResponse<bool>> ConvertIndicatorsToFormatAsync(ICollection<ExportIndicatorDto> indicators, ExportOutputFormat format, long? sidRangeStart, bool limitRulesCount, Stream output)
        {
            _logger.LogDebug("Running ConvertIndicatorsToFormatAsync with {Count} indicators and format {Format}", indicators.Count, format);
            // The header count is the number of indicators received, not the number of lines
            // written; dataset output skips unsupported types and rule output can write two or
            // three rules per indicator.
            string headerMsg = $"This export is generated by BrameRix on {_dateTimeProvider.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")} and contains {indicators.Count} indicators." + StandardLicenseCapNotice(limitRulesCount, indicators.Count);
            if (format == ExportOutputFormat.Text)
            {
                _logger.LogDebug("Generating text output...");
                await using StreamWriter writer = CreatePayloadWriter(output);
                await writer.WriteAsync($"# {headerMsg}");
                await writer.WriteAsync(Environment.NewLine);
                bool wroteIndicator = false;
                foreach (ExportIndicatorDto indicator in indicators)
                {
                    if (wroteIndicator)
                    {
                        await writer.WriteAsync(Environment.NewLine);
                    }

                    await writer.WriteAsync(indicator.Value);
                    wroteIndicator = true;
                }
                return new ServiceResponse<bool>(true, ResponseStatus.Ok, true);
            }
            else if (format == ExportOutputFormat.Stix21)
            {
                _logger.LogDebug("Generating STIX 2.1 output...");

                // Create a Stix21Bundle object
                string typePart = _guidGenerator.NewGuid().ToString();
                var bundleObj = new Stix21Bundle
                {
                    Type = "bundle",
                    Id = $"bundle--{typePart}",
                    Objects = Enumerable.Empty<Stix21IndicatorSDO>().ToList()
                };
                // As with rules, each STIX object is paired with its indicator id so the bag's
                // unordered contents can be sorted afterwards.
                var indicatorsAsStixObjects = new ConcurrentBag<(long iocId, Stix21IndicatorSDO stixIndicator)>();

                Parallel.ForEach(indicators, async ioc =>
                {
                    // Unlike rule objects, these use pattern_type "stix" with a pattern built by
                    // GetStixPatternValue, and the indicator id is seeded with the indicator
                    // value, so repeated values share a seed.
                    indicatorsAsStixObjects.Add(new(
                        ioc.Id,
                        new Stix21IndicatorSDO
                        {
                            Type = "indicator",
                            SpecVersion = "2.1",
                            Id = $"indicator--{_guidGenerator.GenerateGuidFromSeed(ioc.Value)}",
                            Created = _dateTimeProvider.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
                            Modified = _dateTimeProvider.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
                            IndicatorTypes = new List<string> { "malicious-activity" },
                            Name = $"Indicator of Compromise",
                            Description = $"Indicator of Compromise, ID: {ioc.Id}",
                            Pattern = GetStixPatternValue(ioc),
                            PatternType = "stix",
                            ValidFrom = _dateTimeProvider.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
                        }));
                });

                // Ordering by indicator id makes the bundle order repeatable from one run to the
                // next.
                bundleObj.Objects = indicatorsAsStixObjects
                    .OrderBy(i => i.iocId)
                    .Select(i => i.stixIndicator)
                    .ToList();

                // Serialize the bundle object to JSON
                _logger.LogDebug("Serializing STIX 2.1 bundle...");
                try
                {
                    await JsonSerializer.SerializeAsync(output, bundleObj, StixSerializerOptions);
                }
                catch (Exception e)
                {
                    _logger.LogError(e, "Error serializing STIX 2.1 bundle: {Msg}", e.Message);
                    _logger.LogDebug(e.ToString());
                    return new ServiceResponse<bool>(false, ResponseStatus.BackendError, "Unexpected error encountered while serializing STIX 2.1 bundle, error: " + e.Message);
                }
            }
            else if (format == ExportOutputFormat.SuricataDataSets || format == ExportOutputFormat.SuricataDataReps)
            {
                // Dataset lines hold just the value, while reputation lines append ",score" to it;
                // both formats share the type handling below.
                var indicatorsAsDataSetItems = new ConcurrentBag<(long iocId, string dataSetItem)>();

                // Each indicator yields at most one line, and indicators of unsupported types
                // yield none.
                Parallel.ForEach(indicators, async ioc =>
                {
                    if (ioc.Type == IndicatorType.IP)
                    {
                        if (format == ExportOutputFormat.SuricataDataSets)
                        {
                            indicatorsAsDataSetItems.Add(new(ioc.Id, $"{ioc.Value}"));
                        }
                        else
                        {
                            indicatorsAsDataSetItems.Add(new(ioc.Id, $"{ioc.Value},{ioc.Score}"));
                        }
                    }
                    else if (ioc.Type == IndicatorType.IP_PORT)
                    {
                        string endpointWithoutPort = ioc.Value.Substring(0, ioc.Value.LastIndexOf(":"));
                        if (format == ExportOutputFormat.SuricataDataSets)
                        {
                            indicatorsAsDataSetItems.Add(new(ioc.Id, $"{endpointWithoutPort}"));
                        }
                        else
                        {
                            indicatorsAsDataSetItems.Add(new(ioc.Id, $"{endpointWithoutPort},{ioc.Score}"));
                        }
                    }
                    else if (ioc.Type == IndicatorType.FQDN || ioc.Type == IndicatorType.EmailAddress || ioc.Type == IndicatorType.URL)
                    {
                        if (format == ExportOutputFormat.SuricataDataSets)
                        {
                            // Names, email addresses and URLs are written as Base64 of their UTF-8
                            // bytes, for example "example.com" becomes "ZXhhbXBsZS5jb20=", while
                            // IPs and hashes stay in plain text.
                            indicatorsAsDataSetItems.Add(new(ioc.Id, $"{Convert.ToBase64String(Encoding.UTF8.GetBytes(ioc.Value))}"));
                        }
                        else
                        {
                            string valueAsBase64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(ioc.Value));
                            indicatorsAsDataSetItems.Add(new(ioc.Id, $"{valueAsBase64},{ioc.Score}"));
                        }
                    }
                    else if (ioc.Type == IndicatorType.MD5 || ioc.Type == IndicatorType.SHA1 || ioc.Type == IndicatorType.SHA256)
                    {
                        if (format == ExportOutputFormat.SuricataDataSets)
                        {
                            indicatorsAsDataSetItems.Add(new(ioc.Id, $"{ioc.Value}"));
                        }
                        else
                        {
                            indicatorsAsDataSetItems.Add(new(ioc.Id, $"{ioc.Value},{ioc.Score}"));
                        }
                    }
                    else
                    {
                        // Any type not listed above, for example a future indicator type, is
                        // logged and left out of the list, while the header still counts it.
                        _logger.LogWarning("Unsupported indicator type: {Type} observed in ConvertIndicatorsToFormatAsync, value: {Value}", ioc.Type, ioc.Value);
                        return;
                    }
                });

                // Writing happens only after every line is built and sorted by indicator id, using
                // the same separator-between-lines layout as text output.
                await using StreamWriter writer = CreatePayloadWriter(output);
                await writer.WriteAsync($"# {headerMsg}");
                await writer.WriteAsync(Environment.NewLine);
                bool wroteDataSetItem = false;
                foreach (string dataSetItem in indicatorsAsDataSetItems.OrderBy(i => i.iocId).Select(i => i.dataSetItem))
                {
                    if (wroteDataSetItem)
                    {
                        await writer.WriteAsync(Environment.NewLine);
                    }

                    await writer.WriteAsync(dataSetItem);
                    wroteDataSetItem = true;
                }
                return new ServiceResponse<bool>(true, ResponseStatus.Ok, true);
            }
            else if (format == ExportOutputFormat.IOCsAsSuricataRules)
            {
                // Used when the export has no SidRangeStart of its own.
                long startSidValue = sidRangeStart ?? 500000000;
                // Rules come back already ordered and numbered, so they are written in the order
                // received.
                ICollection<string> iocsAsSuricataRules = await ConvertIndicatorToSuricataRule(indicators, startSidValue);
                await using StreamWriter writer = CreatePayloadWriter(output);
                await writer.WriteAsync($"# {headerMsg}");
                await writer.WriteAsync(Environment.NewLine);
                bool wroteRule = false;
                foreach (string rule in iocsAsSuricataRules)
                {
                    if (wroteRule)
                    {
                        await writer.WriteAsync(Environment.NewLine);
                    }

                    await writer.WriteAsync(rule);
                    wroteRule = true;
                }
                return new ServiceResponse<bool>(true, ResponseStatus.Ok, true);
            }
            else
            {
                _logger.LogError("Unknown format for Indicators: {Format}", format);
                return new ServiceResponse<bool>(false, ResponseStatus.BadRequest, $"Unknown format for Indicators: {format}");
            }
            // Only the STIX branch falls through to this line; every other branch returns on its
            // own.
            return new ServiceResponse<bool>(true, ResponseStatus.Ok, true);
        }

        private static string EscapeStixStringLiteral(string value)
        {
            return value.Replace("\\", "\\\\").Replace("'", "\\'");
        }

        private string GetStixPatternValue(ExportIndicatorDto indicator)
        {
            if (indicator.Type == IndicatorType.IP)
            {
                // Any colon in a bare IP marks it as IPv6, as in "2001:db8::1"; IPv4 addresses
                // never contain one.
                if (indicator.Value.Contains(":"))
                {
                    return $"[ipv6-addr:value = '{indicator.Value}']";
                }
                else
                {
                    return $"[ipv4-addr:value = '{indicator.Value}']";
                }
            }
            else if (indicator.Type == IndicatorType.IP_PORT)
            {
                // Splitting at the last colon keeps the colons of an IPv6 address in the IP part,
                // and the IPv6 check below then runs on that part.
                string ipOnly = indicator.Value.Substring(0, indicator.Value.LastIndexOf(":"));
                string portOnly = indicator.Value.Substring(indicator.Value.LastIndexOf(":") + 1);

                if (ipOnly.Contains(":"))
                {
                    return $"[network-traffic:dst_ref.type = 'ipv6-addr' AND network-traffic:dst_ref.value = '{ipOnly}' AND network-traffic:dst_port = {portOnly}]";
                }
                else
                {
                    return $"[network-traffic:dst_ref.type = 'ipv4-addr' AND network-traffic:dst_ref.value = '{ipOnly}' AND network-traffic:dst_port = {portOnly}]";
                }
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
                // Unknown types return their raw value as the pattern, so the indicator still
                // appears in the bundle with a pattern string that is not STIX syntax.
                return indicator.Value;
            }
        }

        /// <summary>
        /// Converts a collection of indicators to a collection of Suricata rules. <br/>
        /// The new rule SIDs will start with the <paramref name="sidRangeStart"/> value, the rules are ordered by the ID of their indicator before the SIDs are assigned, <br/>
        /// In details, this method handles the iocs (indicators) as follows:
        /// 
        /// If the indicator is an IP, the method creates two rules: <br/> 1. ip: source = HOME_NET, destination = indicator IP <br/>
        /// 2. ip: source = indicator IP, destination = HOME_NET
        /// 
        ///  If the indicator is an IP with port, the method creates two rules: 
        ///  1. ip: source = HOME_NET, destination = indicator IP:port <br/>
        ///  2. ip: source = indicator IP (any port), destination = HOME_NET
        ///  
        /// If the indicator is an FQDN, the method creates three rules: 
        /// 1. dns: source: HOME_NET, destination: any dns query ending with the indicator value <br/>
        /// 2. http: source: HOME_NET, destination: external networks, http host ending with the indicator value <br/>
        /// 3. tls: source: HOME_NET, destination: external networks, tls sni ending with the indicator value <br/>
        /// 
        /// Every rule gets the following static behaviors:<br/>
        /// classtype: trojan-activity;<br/>
        /// sid:___SID___; // Dynamic at runtime, ___SID___ is replaced with actual SID values starting from `sidRangeStart` parameter value<br/>
        /// rev:1;<br/>
        /// 
        ///SHA256 indicators are skipped silently; for any other indicator type no rule is generated and a warning is logged.
        ///</summary>
        /// <param name="indicators">Collection of eligible indicators</param>
        /// <param name="sidRangeStart">Starting SID value for the new Suricata rules, incremented by 1 of each newly encountered rule</param>
        /// <returns>Collection of strings, each having a Suricata rule</returns>
        private async Task<ICollection<string>> ConvertIndicatorToSuricataRule(ICollection<ExportIndicatorDto> indicators, long sidRangeStart)
        {
            // Rules carry their indicator id so they can be ordered before SIDs are handed out;
            // SIDs are added only after that sort, so numbering does not depend on thread timing.
            var rules = new ConcurrentBag<(long Id, string Rule)>();

            // Each indicator adds zero to three templated rules whose SIDs are still the ___SID___
            // placeholder.
            Parallel.ForEach(indicators, async i =>
            {
                switch (i.Type)
                {
                    case IndicatorType.IP: // IP
                        // Outbound and inbound directions each get a rule, and target marks the
                        // HOME_NET side: src_ip when home is the source, dest_ip when it is the
                        // destination. The indicator's score is used directly as the priority.
                        rules.Add(new(i.Id, $"alert ip $HOME_NET any -> {i.Value} any (msg:\"ThreatIntel: Outbound Connection to Malicious IP: {i.Value}\"; flow:to_server, established; priority:{i.Score}; classtype: trojan-activity; target: src_ip; sid:___SID___; rev:1;)"));
                        rules.Add(new(i.Id, $"alert ip {i.Value} any -> $HOME_NET any (msg:\"ThreatIntel: Inbound Connection from Malicious IP: {i.Value}\"; flow:to_server, established; priority:{i.Score}; classtype: trojan-activity; target: dest_ip; sid:___SID___; rev:1;)"));
                        break;
                    case IndicatorType.IP_PORT: // IP:Port
                        // Only the outbound rule is limited to the indicator's port; the inbound
                        // rule matches any source port from that IP.
                        string ipv4NoPort = i.Value.Substring(0, i.Value.LastIndexOf(":"));
                        string portNumber = i.Value.Substring(i.Value.LastIndexOf(":") + 1);
                        rules.Add(new(i.Id, $"alert ip $HOME_NET any -> {ipv4NoPort} {portNumber} (msg:\"ThreatIntel: Outbound Connection to Malicious IP: {i.Value}\"; flow:to_server, established; priority:{i.Score}; classtype: trojan-activity; target: src_ip; sid:___SID___; rev:1;)"));
                        rules.Add(new(i.Id, $"alert ip {ipv4NoPort} any -> $HOME_NET any (msg:\"ThreatIntel: Inbound Connection from Malicious IP: {i.Value}\"; flow:to_server, established; priority:{i.Score}; classtype: trojan-activity; target: dest_ip; sid:___SID___; rev:1;)"));
                        break;
                    case IndicatorType.FQDN: // FQDN
                        // dotprefix puts a dot in front of the buffer, so content ".name" with
                        // endswith matches both the name itself and its subdomains. The DNS rule
                        // adds nocase, while the HTTP and TLS rules compare case-sensitively.
                        rules.Add(new(i.Id, $"alert dns $HOME_NET any -> any any (msg:\"ThreatIntel: Outbound DNS Query to Malicious FQDN: {i.Value}\"; dns.query; dotprefix; content:\".{i.Value}\"; nocase; endswith; priority: {i.Score}; classtype: trojan-activity; target: src_ip;sid:___SID___; rev:1;)"));
                        rules.Add(new(i.Id, $"alert http $HOME_NET any -> $EXTERNAL_NET any (msg:\"ThreatIntel: Outbound HTTP Request to Malicious FQDN: {i.Value}\"; flow: established,to_server; http.host; dotprefix; content:\".{i.Value}\"; endswith; priority: {i.Score}; classtype: trojan-activity; target: src_ip;sid:___SID___; rev:1;)"));
                        rules.Add(new(i.Id, $"alert tls $HOME_NET any -> $EXTERNAL_NET any (msg:\"ThreatIntel: Outbound TLS Connection to Malicious FQDN: {i.Value}\"; flow: established,to_server; tls.sni; dotprefix; content:\".{i.Value}\"; endswith; priority: {i.Score}; classtype: trojan-activity; target: src_ip;sid:___SID___; rev:1;)"));
                        break;
                    // SHA256 indicators get no rule and no log entry; MD5, SHA1, URL and email
                    // fall to the default branch and are logged instead.
                    case IndicatorType.SHA256:
                        break;
                    default:
                        _logger.LogWarning("Unknown indicator type: {Type} observed in ConvertIndicatorToSuricataRuleAsync, value: {Value}", i.Type, i.Value);
                        break;
                }
            });

            // OrderBy groups the rules by indicator id, so each indicator's rules receive
            // consecutive SIDs.
            var orderedRules = rules
                .OrderBy(r => r.Id)
                .ToList();

            List<string> suricataRules = new();
            // SIDs increase by one per rule from the start value: an IP with id 3 and an FQDN with
            // id 7, starting at 500000000, get 500000000 to 500000001 and 500000002 to 500000004.
            for (int i = 0; i < orderedRules.Count; i++)
            {
                // Replace the placeholder SIDs with the new unique SIDs
                var replacedSid = orderedRules[i].Rule.Replace("___SID___", (sidRangeStart + i).ToString());
                // Every occurrence of the placeholder is replaced, but each template holds exactly
                // one.
                suricataRules.Add(replacedSid);
            }

            // The list stays in SID order, which is the order the caller writes it in.
            return suricataRules;
        }
    }
}
