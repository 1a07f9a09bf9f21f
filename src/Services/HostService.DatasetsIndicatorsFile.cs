/*
 * Builds or reuses a text file of enabled indicators of one type, filtered to one score or to all
 * scores when the score is 0, and returns it to the host that owns the given API key. The host and
 * its instance are checked first, and then the app settings. If alerting is off, or no indicator
 * matches, a short inline payload is returned instead. Otherwise a shared cached file is reused
 * when it is newer than the latest matching indicator change and holds as many indicators as
 * match, or it is rebuilt under a generation lease. Every successful path stamps the instance's
 * last indicators fetch.
 */
using System.Net.NetworkInformation;
using System.Text;

using BrameRix.Dtos;
using BrameRix.Dtos.HostDtos;
using BrameRix.Helpers;
using BrameRix.Infrastructure.GeneratedFileCaching;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using BrameRix.Services.Interfaces;

using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

using HostModel = BrameRix.Models.Host;
using User = BrameRix.Models.User;
using System.IO;

namespace BrameRix.Services;

public partial class HostService : IHostService
{
    public async Task<ServiceResponse<GeneratedPayload>> GetHostSuricataDatasetsIndicatorsFileAsync(HostRulesInputDto input, IndicatorType type, long score)
    {
        _logger.LogDebug("Running GetHostSuricataDatasetsIndicatorsFileAsync with type: {Type} and score: {Score}", type, score > 0 ? score.ToString() : "All Scores");
        try
        {
            // Taken before any query so the start time, not the finish time, is what gets
            // committed with the entry. If an indicator is updated at 10:00:05 while a file
            // started at 10:00:00 is being written, the freshness check 10:00:00 >= 10:00:05 fails
            // on the next call and the file is rebuilt.
            var generationStarted = _dateTimeProvider.UtcNow;
            // The includes supply the conf group and cluster ids used in the cache key and the
            // services instances that the instance check looks through.
            var host = await _dbcontext.Hosts.Where(h => h.ApiKey == input.APIKEY).Include(h => h.ConfGroup).ThenInclude(cg => cg.Cluster).Include(h => h.ServicesInstances).FirstOrDefaultAsync();
            var instanceResult = ValidateHostAndSuricataInstanceAsync(host, input.InstanceName);
            if (!instanceResult.Success)
            {
                return new ServiceResponse<GeneratedPayload>(false, instanceResult.StatusCode, instanceResult.ErrorSummary);
            }

            var settings = await _settingsService.GetAppSettingsAsync();
            if (!settings.Success)
            {
                _logger.LogError("Could not get BrameRix settings.");
                return new ServiceResponse<GeneratedPayload>(false, ResponseStatus.NotFound, "Could not get BrameRix settings.");
            }

            // A disabled switch still counts as a fetch, so the instance is stamped before the
            // inline notice is returned.
            if (!settings.Data.IndicatorsAlertingIsEnabled.Value)
            {
                await StampInstanceLastIndicatorsUpdateAsync(instanceResult.Data);
                _logger.LogDebug("Indicators Alerting is not Enabled.");
                return new ServiceResponse<GeneratedPayload>(true, ResponseStatus.Ok, GeneratedPayload.Inline("#Disabled: Indicators Alerting is not Enabled"));
            }

            // Uses the same three filters as the count and the chunk query, so freshness is judged
            // on exactly the rows the file would contain. A null result leaves only the count to
            // compare.
            DateTime? lastSelectedIndicatorUpdatedAt = await _dbcontext.Indicators.AsNoTracking().Where(i => i.Status == IndicatorStatus.Enabled).Where(i => (int)i.Type == (int)type).Where(i => score == 0 || i.Score == score).MaxAsync(i => (DateTime?)i.UpdatedAt);
            _logger.LogDebug("the last update of a {Type} indicator this file selects was at {UpdatedAt}", type, lastSelectedIndicatorUpdatedAt);

            long enabledIndicatorsCount = await _dbcontext.Indicators.AsNoTracking().Where(i => i.Status == IndicatorStatus.Enabled).Where(i => (int)i.Type == (int)type).Where(i => score == 0 || i.Score == score).CountAsync();
            _logger.LogDebug("{Count} Datasets Indicators for type: {Type} and score: {Score} are enabled", enabledIndicatorsCount, type, score > 0 ? score.ToString() : "All Scores");

            // This header line starts every generated file, and on its own it is the whole reply
            // when nothing matches.
            var emptyPayload = $"#BrameRix Auto-generated Datasets Indicators for type: {type} and score: {(score > 0 ? score.ToString() : "All Scores")}{Environment.NewLine}";

            if (enabledIndicatorsCount == 0)
            {
                await StampInstanceLastIndicatorsUpdateAsync(instanceResult.Data);
                _logger.LogDebug("Exiting GetHostSuricataDatasetsIndicatorsFileAsync with empty response since there is no indicators to work with.");
                return new ServiceResponse<GeneratedPayload>(true, ResponseStatus.Ok, GeneratedPayload.Inline(emptyPayload));
            }

            // Hosts that share a cluster and conf group share one file. For example FQDN, score 0,
            // cluster 2 and conf group 7 give
            // "cachedDatasetsIndicators_FQDN_score0_cluster2_confgroup7".
            string cacheKey = $"cachedDatasetsIndicators_{type}_score{score}_cluster{host?.ConfGroup.Cluster.Id}_confgroup{host?.ConfGroup.Id}";
            _logger.LogDebug("cache entry name is: {Name}", cacheKey);

            // An entry passes only if it was generated at or after the newest matching indicator
            // update and was built from as many indicators.
            bool IsFresh(GeneratedFileCacheEntry entry) =>
                (lastSelectedIndicatorUpdatedAt is null || entry.CreatedAt >= lastSelectedIndicatorUpdatedAt) && entry.CachedItemsCount == enabledIndicatorsCount;

            // A fast path without the lease.
            if (_generatedFileCache.TryOpenFresh(cacheKey, IsFresh, out var entryStream, out var cachedEntry))
            {
                _logger.LogDebug("returning cached entry since it passed all checks.");

                await StampInstanceLastIndicatorsUpdateAsync(instanceResult.Data);
                _logger.LogDebug("Exiting GetHostSuricataDatasetsIndicatorsFileAsync successfully");

                return new ServiceResponse<GeneratedPayload>(true, ResponseStatus.Ok, GeneratedPayload.FromStream(entryStream));
            }

            _logger.LogDebug("no fresh cached entry found.");

            // Only one caller per key regenerates at a time. The using keeps the lease until the
            // method returns, so it covers the write, the read-back and the stamp.
            using var generationLease = await _generatedFileCache.AcquireGenerationLeaseAsync(cacheKey, null);

            // Checked again under the lease because another request may have finished the same
            // file while this one waited. Without this check the file would be built twice.
            if (_generatedFileCache.TryOpenFresh(cacheKey, IsFresh, out var freshStream, out cachedEntry))
            {
                _logger.LogDebug("the indicators file for cache entry: {Name} was generated while waiting for the lease, returning it.", cacheKey);

                await StampInstanceLastIndicatorsUpdateAsync(instanceResult.Data);

                return new ServiceResponse<GeneratedPayload>(true, ResponseStatus.Ok, GeneratedPayload.FromStream(freshStream));
            }

            _logger.LogDebug("creating new cached entry for indicators.");

            long fetchedCount = 0;
            // The entry is committed below only after every chunk has been written.
            var entryWriter = _generatedFileCache.BeginWrite(cacheKey);

            await using (entryWriter)
            {
                // leaveOpen lets this writer flush and be disposed before CommitAsync while the
                // entry's stream stays open for the commit.
                await using (StreamWriter writer = new(entryWriter.Stream, PayloadEncoding, leaveOpen: true))
                {
                    await writer.WriteAsync(emptyPayload);

                    // Keyset paging on Id: each chunk starts after the last Id seen, so rows are
                    // never skipped or repeated the way offset paging can when rows change between
                    // queries.
                    long lastId = 0;
                    while (true)
                    {
                        var chunk = await _dbcontext.Indicators.AsNoTracking()
                            .Where(i => i.Status == IndicatorStatus.Enabled)
                            .Where(i => (int)i.Type == (int)type)
                            .Where(i => score == 0 || i.Score == score)
                            .Where(i => i.Id > lastId)
                            .OrderBy(i => i.Id)
                            .Take(IndicatorFetchChunkSize)
                            .Select(i => new { i.Id, i.Value, i.Score })
                            .ToListAsync();

                        if (chunk.Count == 0)
                        {
                            break;
                        }

                        // The query orders by Id, so the last row carries the highest Id and
                        // becomes the next lower bound.
                        lastId = chunk[^1].Id;
                        // Counts every fetched row, including blank values that the loop below
                        // leaves out of the file.
                        fetchedCount += chunk.Count;

                        foreach (var indicator in chunk.Where(i => !string.IsNullOrWhiteSpace(i.Value)))
                        {
                            if (type == IndicatorType.FQDN)
                            {
                                // Each domain is written as base64 of its UTF-8 bytes, then a
                                // comma and the score. For example "a.com" with score 80 gives
                                // "YS5jb20=,80".
                                await writer.WriteAsync($"{Convert.ToBase64String(Encoding.UTF8.GetBytes(indicator.Value))},{indicator.Score}{Environment.NewLine}");
                            }
                            else if (type == IndicatorType.SHA256)
                            {
                                await writer.WriteAsync($"{indicator.Value}{Environment.NewLine}");
                            }
                            else
                            {
                                // Any other type adds no lines, so the file holds the header only,
                                // while fetchedCount still counts those rows.
                                _logger.LogWarning("Unsupported type: {Type} for indicator with id: {Id}, and value: {Value}", type, indicator.Id, indicator.Value);
                            }
                        }
                    }
                }

                _logger.LogDebug("caching the indicators file built from {Count} fetched indicators.", fetchedCount);
                await entryWriter.CommitAsync(generationStarted, fetchedCount);
            }

            // The entry was just committed, so the freshness check is skipped and any entry is
            // accepted. If it cannot be opened, the caller gets a backend error and the instance
            // is not stamped.
            if (!_generatedFileCache.TryOpenFresh(cacheKey, _ => true, out var resultStream, out cachedEntry))
            {
                return new ServiceResponse<GeneratedPayload>(false, ResponseStatus.BackendError, "Generated indicators file could not be read back from the cache.");
            }

            await StampInstanceLastIndicatorsUpdateAsync(instanceResult.Data);

            _logger.LogDebug("Exiting GetHostSuricataDatasetsIndicatorsFileAsync successfully");
            return new ServiceResponse<GeneratedPayload>(true, ResponseStatus.Ok, GeneratedPayload.FromStream(resultStream));
        }
        catch (Exception ex)
        {
            // Any exception, including one while the file is being written, is logged and turned
            // into a generic backend error response.
            _logger.LogError(ex, "Error in GetHostSuricataDatasetsIndicatorsFileAsync: {Msg}", ex.Message);
            return new ServiceResponse<GeneratedPayload>(false, ResponseStatus.BackendError, "Unexpected error encountered while trying to generate suricata ip reputation list file.");
        }
    }
}
