/*
 * Serves a Suricata IP reputation list to the host identified by its API key, after checking the
 * host, the named instance and the alerting setting. It selects enabled IP and IP_PORT indicators,
 * filtered by score. It sends the result through a generated-file cache keyed by score, cluster
 * and conf group, and reuses an entry while its version is at least the newest UpdatedAt among the
 * selected indicators and its count is theirs. On a miss, a generation lease serializes builders
 * and the cache is checked again. The file is then streamed into the cache in Id-ordered chunks
 * and read back. Every successful return stamps the instance's last indicators update, and any
 * exception becomes a BackendError response.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using BrameRix.Dtos.HostDtos;
using BrameRix.Helpers;
using BrameRix.Infrastructure.GeneratedFileCaching;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using BrameRix.Services.Interfaces;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace BrameRix.Services
{
    public partial class HostService : IHostService
    {
        /// <summary>
        /// Returns either an inline text payload, for the disabled and empty cases, or a stream
        /// opened on the cached file. A score of 0 keeps indicators of every score, and any other
        /// value keeps only indicators whose Score equals it exactly.
        /// </summary>
        public async Task<ServiceResponse<GeneratedPayload>> GetHostSuricataIPrepIndicatorsFileAsync(HostRulesInputDto input, long score = 0)
        {
            try
            {
                _logger.LogDebug("Running GetHostSuricataIPrepIndicatorsFileAsync with score: {Score}",
                    score > 0 ? score.ToString() : "All Scores");
                // Captured before any indicator is read and later committed as the entry's
                // version, so an indicator updated while the file is built makes the entry stale.
                // Example: the request starts at T=100 and an indicator changes at T=105; the
                // entry is stored with version 100, and on the next call it fails the check
                // because 100 < 105.
                var requestStartTime = _dateTimeProvider.UtcNow;
                // ConfGroup and Cluster are loaded with the host because their ids form the cache
                // entry name. ServicesInstances is loaded before the host and instance name are
                // validated.
                var host = await _dbcontext.Hosts
                    .Include(h => h.ConfGroup).ThenInclude(cg => cg.Cluster)
                    .Include(h => h.ServicesInstances)
                    .FirstOrDefaultAsync(h => h.ApiKey == input.APIKEY);
                // On failure, the status code and summary are passed through unchanged. On
                // success, Data holds the Suricata instance that every successful path below
                // stamps.
                ServiceResponse<HostServiceInstance> validationResult = ValidateHostAndSuricataInstanceAsync(host, input.InstanceName);
                if (!validationResult.Success)
                {
                    return new ServiceResponse<GeneratedPayload>(success: false,
                        statusCode: validationResult.StatusCode, errorSummary: validationResult.ErrorSummary);
                }

                var settingsServiceResponse = await _settingsService.GetAppSettingsAsync();
                if (!settingsServiceResponse.Success)
                {
                    _logger.LogError("Could not get BrameRix settings.");
                    return new ServiceResponse<GeneratedPayload>(success: false,
                        statusCode: ResponseStatus.NotFound, errorSummary: "Could not get BrameRix settings.");
                }
                // When alerting is off, the instance is still stamped and a single comment line is
                // returned, without touching indicators or the cache. A null setting makes Value
                // throw, which the catch turns into a BackendError.
                if (!settingsServiceResponse.Data.IndicatorsAlertingIsEnabled!.Value)
                {
                    await StampInstanceLastIndicatorsUpdateAsync(validationResult.Data!);

                    _logger.LogDebug("Indicators Alerting is not Enabled.");
                    return new ServiceResponse<GeneratedPayload>(success: true, statusCode: ResponseStatus.Ok,
                        data: GeneratedPayload.Inline("#Disabled: Indicators Alerting is not Enabled"));
                }
                // Base filter shared by the max and count below. The chunked read further down
                // repeats these same conditions, so all three select the same rows while nothing
                // changes in between.
                var query = _dbcontext.Indicators
                    .AsNoTracking()
                    .Where(i => i.Status == IndicatorStatus.Enabled)
                    .Where(i => i.Type == IndicatorType.IP || i.Type == IndicatorType.IP_PORT);
                // The newest UpdatedAt among the selected indicators sets the freshness bar: a
                // cache entry is reused only when its CreatedAt is at least this value and its
                // count equals the count below.
                var lastSelectedIndicatorUpdatedAt = await query
                    .Where(i => score == 0 || i.Score == score)
                    .MaxAsync(i => (DateTime?)i.UpdatedAt);
                _logger.LogDebug("the last update of an indicator this file selects was at {UpdatedAt}", lastSelectedIndicatorUpdatedAt);

                // The count decides the empty case below and is passed to the source-name lookup,
                // whose own count is compared with the rows actually streamed.
                var enabledIpIndicatorsCount = await query
                    .Where(i => score == 0 || i.Score == score)
                    .CountAsync();
                _logger.LogDebug("{Count} IP Rep Indicators with score: {Score} are enabled", enabledIpIndicatorsCount,
                    score > 0 ? score.ToString() : "All Scores");

                // prepare the header of the suricata ip reputation file
                var iPRepIndicatorsFileBuilder = new StringBuilder($"#BrameRix Auto-generated IP Reputation Indicators with score: {(score > 0 ? score.ToString() : "All Scores")}{Environment.NewLine}");

                // With nothing selected, the header alone is returned inline, and no cache entry
                // is read or written.
                if (enabledIpIndicatorsCount == 0)
                {
                    // for the time being, keep the behavior of using the request timestamp as update if there is
                    // no existing indicators to work with, so that behavior is the same as not caching.
                    await StampInstanceLastIndicatorsUpdateAsync(validationResult.Data!);

                    _logger.LogDebug("Exiting GetHostSuricataIPrepIndicatorsFileAsync with empty response since there is no indicators to work with.");
                    return new ServiceResponse<GeneratedPayload>(success: true, statusCode: ResponseStatus.Ok,
                        data: GeneratedPayload.Inline(iPRepIndicatorsFileBuilder.ToString()));
                }

                // One entry is shared per score and per cluster and conf-group pair, so hosts in
                // the same conf group reuse one file. Example: score 0, cluster 3 and conf group 7
                // give cachedIPRepIndicators_score0_cluster3_confgroup7.
                string cacheEntryName = $"cachedIPRepIndicators_score{score}_cluster{host?.ConfGroup.Cluster.Id}_confgroup{host?.ConfGroup.Id}";
                _logger.LogDebug("cache entry name is: {Name}", cacheEntryName);

                bool IsFresh(GeneratedFileCacheEntry entry) =>
                    entry.CreatedAt >= lastSelectedIndicatorUpdatedAt && entry.CachedItemsCount == enabledIpIndicatorsCount;

                // use a fresh cache entry when possible
                if (_generatedFileCache.TryOpenFresh(
                        cacheEntryName,
                        isFresh: IsFresh,
                        entry: out var cached,
                        contentStream: out var cachedReadStream))
                {
                    _logger.LogDebug("returning cached entry since it passed all checks.");
                    // Stamping happens on every successful return, whether from the cache or
                    // freshly built, so it records when the host last received a list.
                    await StampInstanceLastIndicatorsUpdateAsync(validationResult.Data!);

                    _logger.LogDebug("Exiting GetHostSuricataIPrepIndicatorsFileAsync successfully");
                    return new ServiceResponse<GeneratedPayload>(success: true, statusCode: ResponseStatus.Ok,
                        data: GeneratedPayload.FromStream(cachedReadStream!));
                }
                _logger.LogDebug("no fresh cached entry found.");

                // at this point, generate and store the file as encountered. To prevent multiple threads
                // from racing into the expensive generation, hold a generation lease for this entry.
                using (var _ = await _generatedFileCache.AcquireGenerationLeaseAsync(cacheEntryName, null))
                {
                    // another thread may have populated the cache while we were waiting for the lease.
                    if (_generatedFileCache.TryOpenFresh(
                            cacheEntryName,
                            isFresh: IsFresh,
                            entry: out var refreshed,
                            contentStream: out var refreshedReadStream))
                    {
                        // This recheck under the lease keeps two concurrent misses from both
                        // regenerating: the second caller finds here the entry the first one
                        // committed.
                        _logger.LogDebug("the IP reputation indicators file for cache entry: {Name} was generated while waiting for the lease, returning it.", cacheEntryName);
                        await StampInstanceLastIndicatorsUpdateAsync(validationResult.Data!);
                        return new ServiceResponse<GeneratedPayload>(success: true, statusCode: ResponseStatus.Ok,
                            data: GeneratedPayload.FromStream(refreshedReadStream!));
                    }

                    // count the examined indicators while streaming the file out, to decide whether
                    // the entry is complete, commiting at the end.
                    _logger.LogDebug("creating new cached entry for indicators.");
                    (List<string> indicatorSourceNames, long categorizedIndicatorsCount) = await GetSortedEnabledIpIndicatorSourceNamesAsync(
                        requestStartTime, lastSelectedIndicatorUpdatedAt, enabledIpIndicatorsCount, score);

                    // The source names come already sorted from the earlier call and are numbered
                    // from 1 in list order, with the two fallback ids after the last one. Example:
                    // names [A, B, C] give A=1, B=2, C=3, multiple sources=4 and unknown=5. A
                    // duplicate name would make ToDictionary throw.
                    Dictionary<string, long> categoryIdByName = indicatorSourceNames
                        .Select((name, index) => (name, index: index + 1L))
                        .ToDictionary(x => x.name, x => x.index);

                    // fallback categories used when an indicator has no single known source/category.
                    int multipleSourcesCategoryId = indicatorSourceNames.Count + 1;
                    int unknownCategoryId = indicatorSourceNames.Count + 2;

                    // Counts every fetched row, including rows later skipped for having no
                    // writable IP, so it can be compared with the count behind the category names.
                    long totalIndicators = 0;

                    // stream the file to the cache
                    await using (var cacheWriter = _generatedFileCache.BeginWrite(cacheEntryName))
                    {
                        // leaveOpen lets disposing this writer flush the text without closing the
                        // cache writer's stream ahead of the commit. A bufferSize of -1 selects
                        // the default buffer size.
                        await using (var writer = new StreamWriter(cacheWriter.Stream, PayloadEncoding, bufferSize: -1,
                                         leaveOpen: true))
                        {
                            await writer.WriteAsync(iPRepIndicatorsFileBuilder.ToString());

                            // Keyset paging: each pass fetches up to IndicatorFetchChunkSize rows
                            // with an Id above the last one seen, ordered by Id. No row is
                            // repeated and only one chunk is held in memory.
                            long lastId = 0;
                            while (true)
                            {
                                // Only the columns needed to write a line are projected. Sources
                                // is included because the category depends on how many sources an
                                // indicator has and on the name of a single source.
                                var indicators = await _dbcontext.Indicators
                                    .AsNoTracking()
                                    .Where(i => i.Status == IndicatorStatus.Enabled)
                                    .Where(i => i.Type == IndicatorType.IP || i.Type == IndicatorType.IP_PORT)
                                    .Where(i => score == 0 || i.Score == score)
                                    .Where(i => i.Id > lastId)
                                    .OrderBy(i => i.Id)
                                    .Take(IndicatorFetchChunkSize)
                                    .Select(i => new
                                    {
                                        i.Id,
                                        i.Value,
                                        i.Type,
                                        i.Score,
                                        i.Sources
                                    })
                                    .ToListAsync();

                                // An empty chunk means every selected indicator has been read.
                                if (indicators.Count == 0) break;

                                // The chunk is ordered by Id, so its last element has the highest
                                // Id and becomes the lower bound for the next fetch.
                                lastId = indicators[^1].Id;
                                totalIndicators += indicators.Count;

                                foreach (var indicator in indicators)
                                {
                                    var writeIP = "";
                                    if (indicator.Type == IndicatorType.IP)
                                    {
                                        writeIP = indicator.Value;
                                    }
                                    else if (indicator.Type == IndicatorType.IP_PORT)
                                    {
                                        writeIP = indicator.Value.Split(":")[0];
                                    }
                                    else
                                    {
                                        _logger.LogWarning("Unknown type of IP indicator with id: {Id}, and value: {Value}",
                                            indicator.Id, indicator.Value);
                                    }

                                    // No sources gives the unknown id, and more than one gives the
                                    // multiple-sources id. A single source uses its number from
                                    // categoryIdByName. A single source whose name is not in the
                                    // map keeps the unknown id set here and logs a warning.
                                    long cat = unknownCategoryId;
                                    if (indicator.Sources == null || indicator.Sources.Count == 0)
                                    {
                                        cat = unknownCategoryId;
                                    }
                                    else if (indicator.Sources.Count > 1)
                                    {
                                        cat = multipleSourcesCategoryId;
                                    }
                                    else if (categoryIdByName.TryGetValue(indicator.Sources.First().Name, out var mappedCategoryId))
                                    {
                                        cat = mappedCategoryId;
                                    }
                                    else
                                    {
                                        _logger.LogWarning("IPRep category for indicator with id: {Id} and value: {Value} not found.",
                                            indicator.Id, indicator.Value);
                                    }

                                    // Rows left without an IP, as in the unknown-type branch
                                    // above, are counted in totalIndicators but not written.
                                    if (string.IsNullOrWhiteSpace(writeIP)) continue;

                                    await writer.WriteAsync($"{writeIP},{cat},{indicator.Score}{Environment.NewLine}");
                                }
                            }
                        } // writer is flushed and disposed here, before the commit below

                        // The category names and the rows come from separate queries, so their
                        // counts can differ if indicators change in between. The real count is
                        // committed only when both agree, and -1 is committed otherwise.
                        long committedCount = totalIndicators == categorizedIndicatorsCount ? totalIndicators : -1;
                        _logger.LogDebug("caching the IP reputation indicators file built from {Count} fetched indicators, with category names built from {NamesCount}.",
                            totalIndicators,
                            categorizedIndicatorsCount);

                        // The stored version is requestStartTime rather than the commit time, so
                        // changes made during generation are not hidden behind a later version.
                        await cacheWriter.CommitAsync(requestStartTime, cachedItemsCount: committedCount);
                    }

                    // The entry just committed is read back with a check that accepts any version,
                    // so the response is always served from the cache file. If the entry cannot be
                    // opened, the call fails with BackendError.
                    if (!_generatedFileCache.TryOpenFresh(cacheEntryName,
                            isFresh: _ => true, entry: out var stored, contentStream: out var storedReadStream))
                    {
                        return new ServiceResponse<GeneratedPayload>(success: false, statusCode: ResponseStatus.BackendError,
                            errorSummary: "Generated IP reputation indicators file could not be read back from the cache.");
                    }

                    // Stamping comes only after the read-back succeeds, so a failed read leaves
                    // the instance's last update as it was.
                    await StampInstanceLastIndicatorsUpdateAsync(validationResult.Data!);

                    _logger.LogDebug("Exiting GetHostSuricataIPrepIndicatorsFileAsync successfully");
                    return new ServiceResponse<GeneratedPayload>(success: true, statusCode: ResponseStatus.Ok,
                        data: GeneratedPayload.FromStream(storedReadStream!));
                }
            }
            catch (Exception ex)
            {
                // Exceptions from the database, settings or cache all end here. The caller gets a
                // generic BackendError summary, and the full exception text goes only to the logs.
                _logger.LogError(ex, "Error in GetHostSuricataIPrepIndicatorsFileAsync: {Msg}", ex.Message);
                _logger.LogDebug(ex.ToString());
                return new ServiceResponse<GeneratedPayload>(success: false, statusCode: ResponseStatus.BackendError,
                    errorSummary: "Unexpected error encountered while trying to generate suricata ip reputation list file.");
            }
        }
    }
}
