/*
 * Builds the Suricata IP reputation categories file for a sensor host and serves it through a
 * shared generated-file cache. The method looks the host up by API key, validates it and its
 * instance, and checks the alerting setting. It then reads the newest UpdatedAt and the count of
 * enabled IP and IP_PORT indicators, and uses the pair as a freshness signature. An entry whose
 * stored lineage matches is returned directly; otherwise the method takes a per-key generation
 * lease, checks again, writes one numbered row per source name, commits and reads the entry back.
 * Every exception ends in a BackendError response rather than propagating.
 */
using BrameRix.Data;
using BrameRix.Dtos.HostDtos;
using BrameRix.Helpers;
using BrameRix.Infrastructure;
using BrameRix.Infrastructure.GeneratedFileCaching;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using BrameRix.Services.IDSRuleService;
using BrameRix.Services.Interfaces;
using BrameRix.Services.SettingsService;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;

namespace BrameRix.Services
{
    public partial class HostService(
        BrameRixContext dbcontext,
        IIDSRuleService idsRuleService,
        ISettingsService settingsService,
        IDateTimeProvider dateTimeProvider,
        IOptions<AppConfig> appConfig,
        IGeneratedFileCache generatedFileCache,
        ILogger<HostService> logger) : IHostService
    {
        private readonly BrameRixContext _dbcontext = dbcontext;
        private readonly IIDSRuleService _idsRuleService = idsRuleService;
        private readonly ISettingsService _settingsService = settingsService;
        private readonly IDateTimeProvider _dateTimeProvider = dateTimeProvider;
        private readonly IOptions<AppConfig> _appConfig = appConfig;
        private readonly IGeneratedFileCache _generatedFileCache = generatedFileCache;
        private readonly ILogger<HostService> _logger = logger;

        private const long IpRepIndicatorsCountNoSelectionHas = -1;

        private const string IpRepSourceNamesCacheKey = "cachedIPRepSourceNames";
        //The directory when neither the host nor the fleet-wide configuration names one.
        private const string DefaultSuricataConfigDir = "/etc/suricata";

        //How many indicator ids are materialized per chunk when building a payload.
        private int IndicatorFetchChunkSize => _appConfig.Value.AdvancedSettings.IndicatorsFetchChunkRows;


        /// <summary>
        /// Returns a payload on success, or a failed response carrying the status from validation,
        /// the settings lookup or the cache readback. Disabled alerting counts as success with a
        /// one-line comment file, so the host still receives a file it can parse.
        /// </summary>
        public async Task<ServiceResponse<GeneratedPayload>> GetHostSuricataIPrepCategoriesFileAsync(
            HostRulesInputDto input)
        {
            try
            {
                _logger.LogDebug("Running GetHostSuricataIPrepCategoriesFileAsync");
                //Capture the build-began-at clock before any read.
                var buildBeganAt = _dateTimeProvider.UtcNow;
                //get host, and extract api key
                var host = await _dbcontext.Hosts.AsNoTracking()
                    .Where(h => h.ApiKey == input.APIKEY)
                    .Include(h => h.ConfGroup)
                        .ThenInclude(cg => cg.Cluster)
                    .Include(h => h.ServicesInstances)
                    .FirstOrDefaultAsync();

                // The host query result is not null-checked before this call, so a key that
                // matches no host reaches validation as null. Any failure returns validation's own
                // status code and summary unchanged.
                var validationResult = ValidateHostAndSuricataInstanceAsync(host, input.InstanceName);
                if (!validationResult.Success)
                {
                    return new ServiceResponse<GeneratedPayload>(
                        false,
                        validationResult.StatusCode,
                        validationResult.ErrorSummary);
                }

                //get app settings to check if indicator alerting feature is enabled
                var appSettings = await _settingsService.GetAppSettingsAsync();

                if (!appSettings.Success)
                {
                    _logger.LogError("Could not get BrameRix settings.");
                    return new ServiceResponse<GeneratedPayload>(
                        false,
                        ResponseStatus.NotFound,
                        "Could not get BrameRix settings.");
                }

                // IndicatorsAlertingIsEnabled is nullable; if it has no value, .Value throws and
                // the catch below turns that into BackendError.
                if (appSettings.Data.IndicatorsAlertingIsEnabled.Value == false)
                {
                    _logger.LogDebug("Indicators Alerting is not Enabled.");
                    return new ServiceResponse<GeneratedPayload>(
                        true,
                        ResponseStatus.Ok,
                        GeneratedPayload.Inline("#Disabled: Indicators Alerting is not Enabled"));
                }

                //find the last enabled IP/IP_PORT indicator's UpdatedAt
                var lastSelectedIndicatorUpdatedAt = await _dbcontext.Indicators.AsNoTracking()
                    .Where(i => i.Status == IndicatorStatus.Enabled)
                    .Where(i => i.Type == IndicatorType.IP || i.Type == IndicatorType.IP_PORT)
                    .MaxAsync(i => (DateTime?)i.UpdatedAt);

                //2. get enabled IP indicators count.
                var enabledIpIndicatorsCount = await _dbcontext.Indicators.AsNoTracking()
                    .Where(i => i.Status == IndicatorStatus.Enabled)
                    .Where(i => i.Type == IndicatorType.IP || i.Type == IndicatorType.IP_PORT)
                    .CountAsync();

                //3. Build resulting IP feed categories. cached for efficiency.
                var cachedEntryName = $"cachedIPRepCategories_cluster{host?.ConfGroup.Cluster.Id}_confgroup{host?.ConfGroup.Id}";
                // The key is per cluster and configuration group, so every host in one group
                // shares one file. For example, cluster 2 and group 7 give
                // cachedIPRepCategories_cluster2_confgroup7.
                _logger.LogDebug("cache entry name is: {Name}", cachedEntryName);

                //4.cheap cache-hit fast path (no generation needed)
                if (_generatedFileCache.TryOpenFresh(
                        cachedEntryName,
                        entry => (lastSelectedIndicatorUpdatedAt is null ||
                                  entry.CreatedAt >= lastSelectedIndicatorUpdatedAt) &&
                                 entry.CachedItemsCount == enabledIpIndicatorsCount,
                        out var cachedPayloadContent,
                        out _))
                {
                    // Freshness requires the entry to have been built no earlier than the newest
                    // selected UpdatedAt, and the stored count to match. An edit moves the max
                    // UpdatedAt, while disabling an indicator that was not the newest changes only
                    // the count, say from 120 to 119, so each check catches what the other misses.
                    // With no enabled IP indicators the max is null and only the count is compared.
                    _logger.LogDebug("returning cached entry since it passed all checks.");
                    return new ServiceResponse<GeneratedPayload>(
                        true,
                        ResponseStatus.Ok,
                        GeneratedPayload.FromStream(cachedPayloadContent));
                }

                //5.not cached or stale with no one generating - take the generation lease, then recheck
                //(another request may have satisfied this key while we waited) before building
                using var generationLease = await _generatedFileCache.AcquireGenerationLeaseAsync(cachedEntryName, null);

                // The same predicate is checked again under the lease because another request may
                // have built this key while this one waited. Without this check the file would be
                // rebuilt once for every waiting request.
                if (_generatedFileCache.TryOpenFresh(
                        cachedEntryName,
                        entry => (lastSelectedIndicatorUpdatedAt is null ||
                                  entry.CreatedAt >= lastSelectedIndicatorUpdatedAt) &&
                                 entry.CachedItemsCount == enabledIpIndicatorsCount,
                        out var rebuiltPayloadContent,
                        out _))
                {
                    _logger.LogDebug(
                        "the categories file for cache entry: {Name} was generated while waiting for the lease, returning it.",
                        cachedEntryName);
                    return new ServiceResponse<GeneratedPayload>(
                        true,
                        ResponseStatus.Ok,
                        GeneratedPayload.FromStream(rebuiltPayloadContent));
                }

                //6.get the sorted source names of the enabled IP indicators
                var sourceNamesResult = await GetSortedEnabledIpIndicatorSourceNamesAsync(
                    buildBeganAt,
                    lastSelectedIndicatorUpdatedAt,
                    enabledIpIndicatorsCount);

                var sourceNames = sourceNamesResult.SourceNames;
                // The count the names were built from is what gets committed, not
                // enabledIpIndicatorsCount read earlier, because the two come from separate
                // queries.
                var namesBuiltFromCount = sourceNamesResult.Count;
                _logger.LogDebug("{Count} dynamic category found", sourceNames.Count);

                //add custom categories
                sourceNames.Add("BrameRix Indicator observed in multiple sources");
                // The two fixed categories go after the source-derived ones, so their ids shift
                // with the source count: with three sources they become 4 and 5.
                sourceNames.Add("BrameRix Indicator");

                //7.The file is a Suricata IP-REP category config: each row is IdNum,ShortName,LongName where
                //IdNum is the category's position in this list (starting from 1), ShortName is the fixed
                //bramerix_ioc_category_<IdNum> mnemonic, and LongName is the Source name.
                var payloadWriter = _generatedFileCache.BeginWrite(cachedEntryName);

                await using(payloadWriter)
                {
                    // leaveOpen keeps payloadWriter.Stream open when this StreamWriter is
                    // disposed. Disposal at the end of the inner block therefore flushes the text
                    // while the stream stays usable for CommitAsync.
                    var content = new StreamWriter(payloadWriter.Stream, PayloadEncoding, leaveOpen: true);

                    await using (content)
                    {
                        await content.WriteAsync($"#BrameRix Auto-generated IP Reputation Categories{Environment.NewLine}");

                        long categoryId = 1;

                        foreach (var categoryName in sourceNames)
                        {
                            // For the third name this writes "3,bramerix_ioc_category_3,<name>";
                            // the header line above starts with # and carries no id.
                            await content.WriteAsync($"{categoryId},bramerix_ioc_category_{categoryId},{categoryName}{Environment.NewLine}");
                            categoryId++;
                        }
                    }

                    // The commit runs only after the inner block has flushed every row, and it
                    // records buildBeganAt, the clock value captured before any database read.
                    await payloadWriter.CommitAsync(
                        buildBeganAt, 
                        namesBuiltFromCount,
                        null);
                }

                //read the committed payload back
                if (!_generatedFileCache.TryOpenFresh(
                        cachedEntryName,
                        _ => true,
                        out var categoriesContent,
                        out _))
                {
                    return new ServiceResponse<GeneratedPayload>(
                        false,
                        ResponseStatus.BackendError,
                        "Generated IP reputation categories file could not be read back from the cache.");
                }

                _logger.LogDebug("Exiting GetHostSuricataIPrepCategoriesFileAsync successfully");
                return new ServiceResponse<GeneratedPayload>(
                    true,
                    ResponseStatus.Ok,
                    GeneratedPayload.FromStream(categoriesContent));
            }
            catch (Exception ex)
            {
                // Any exception lands here, including failures in the database reads, lease
                // acquisition or cache. The message is logged at Error and the full exception text
                // at Debug, while the caller gets only a generic summary.
                var moreInfo = "Unexpected error encountered while trying to generate IP Reputation Categories file.";
                _logger.LogError(ex, $"Error in GetHostSuricataIPrepCategoriesFileAsync: {{Msg}}", ex.Message);
                _logger.LogDebug(ex.ToString());
                return new ServiceResponse<GeneratedPayload>(
                    false,
                    ResponseStatus.BackendError,
                    moreInfo);
            }
        }
    }
}
