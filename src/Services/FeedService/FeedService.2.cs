/*
 * Pulls threat-intelligence feeds, decides whether their content changed, and imports the results
 * as indicators or IDS rules, keeping per-feed progress and failure state in the database.
 * Scheduled runs (UpdateOutdatedFeeds) and manual runs (DownloadFeedUpdatesAsync) both take an
 * in-memory per-feed lock, call UpdateFeed, then release the lock. UpdateFeed routes by feed type
 * either to a dedicated updater or to a generic download, hash and import path. Whole-file feeds
 * skip re-import when the combined SHA-256 of their files matches the stored hash. MISP API and
 * TAXII feeds page through items from a start timestamp and save page and collection cursors after
 * each imported page, so an interrupted run can resume. Failures go through
 * RecordFeedErrorAndPauseFeedIfNeededAsync, which counts consecutive errors and pauses a feed at
 * three, and each saved page calls ResetFeedErrorCountAndUnpauseIfNeededAsync.
 */
using BrameRix.Data;
using BrameRix.Dtos.IDSRuleDtos;
using BrameRix.Dtos.IndicatorsDtos;
using BrameRix.Dtos.SettingsDto.Feeds;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using BrameRix.Models.ThreatIntelFeeds;
using BrameRix.Services.IDSRuleService;
using BrameRix.Services.Interfaces;
using BrameRix.Services.SettingsService;
using BrameRix.Helpers;
using BrameRix.Infrastructure.Extensions;
using BrameRix.Models.ThreatIntelFeeds.TAXII;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;

namespace BrameRix.Services.FeedService;

/// <summary>
/// Implements IFeedService on top of the database context, a memory cache used as a per-feed lock,
/// the HTTP client factory handed to each feed helper, and the resource manager that bounds
/// concurrent downloads. Feed helpers such as MispFeed or TaxiiFeed are created fresh for each
/// update and are not kept in fields, so all state that must outlive one run lives on the Feed
/// entity.
/// </summary>
public class FeedService : IFeedService
{
    /// <summary>
    /// Prefix of the memory-cache key that marks a feed as busy; the full key appends the numeric
    /// feed id, so feed 42 is locked under this prefix followed by 42.
    /// </summary>
    private static readonly string feedUpdateLockKeyPrefix = "feed_update_lock_feed_id_";
    /// <summary>
    /// One context is shared by every method here. The MISP API and TAXII updaters change
    /// properties on the feed entity they were given and rely on later SaveChangesAsync calls on
    /// this same context to persist them.
    /// </summary>
    private readonly BrameRixContext _dbcontext;
    private readonly ISettingsService _settingsService;
    private readonly IIDSRuleService _idsRuleService;
    private readonly IIndicatorService _indicatorService;
    /// <summary>
    /// Holds only the update-lock entries. The presence of an entry, not its value, marks a feed as
    /// busy, and because this is an in-process cache it only coordinates callers running in the
    /// same process.
    /// </summary>
    private readonly Microsoft.Extensions.Caching.Memory.IMemoryCache _cache;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IDateTimeProvider _dateTimeProvider;
    private readonly Microsoft.Extensions.Logging.ILogger<FeedService> _logger;
    /// <summary>
    /// Supplies the semaphores and the ExecuteWithIoSemaphoreAsync wrapper used for the feed
    /// content downloads; the TAXII discovery, collection and limit calls and the new-feed
    /// verification download run without it.
    /// </summary>
    private readonly IResourceManager _resourceManager;

    public FeedService(BrameRixContext dbcontext,
                        ISettingsService settingsService,
                        IIDSRuleService idsRuleService,
                        IIndicatorService indicatorService,
                        Microsoft.Extensions.Caching.Memory.IMemoryCache memoryCache,
                        IHttpClientFactory httpClientFactory,
                        IDateTimeProvider dateTimeProvider,
                        IResourceManager resourceManager,
                        Microsoft.Extensions.Logging.ILogger<FeedService> logger)
    {
        this._dbcontext = dbcontext;
        this._settingsService = settingsService;
        this._idsRuleService = idsRuleService;
        this._indicatorService = indicatorService;
        this._cache = memoryCache;
        this._httpClientFactory = httpClientFactory;
        this._dateTimeProvider = dateTimeProvider;
        // This is the only dependency the constructor null-checks, and the trace call below reads
        // its three semaphores straight away.
        this._resourceManager = resourceManager ?? throw new ArgumentNullException(nameof(resourceManager));
        this._logger = logger;

        // Log configured limits for debugging
        _logger.LogTraceIfDebugBuild("FeedService initialized with Global ResourceManager (CPU: {CpuLimit}, I/O: {IoLimit}, DB: {DbLimit})",
            _resourceManager.CpuIntensiveOperationsSemaphore.CurrentCount + 1,
            _resourceManager.IoIntensiveOperationsSemaphore.CurrentCount + 1,
            _resourceManager.DatabaseOperationsSemaphore.CurrentCount + 1);
    }

    #region Private methods

    /// <summary>
    /// Returns true while a lock entry for the feed exists, whatever value it stores. An entry
    /// disappears on ClearFeedUpdateLock or when the 60-minute expiry set in SetFeedUpdateLock runs
    /// out.
    /// </summary>
    private bool IsFeedBeingUpdated(long feedId)
    {
        var cacheKey = $"{feedUpdateLockKeyPrefix}{feedId}";
        return _cache.TryGetValue(cacheKey, out bool _);
    }

    private void SetFeedUpdateLock(long feedId)
    {
        var cacheKey = $"{feedUpdateLockKeyPrefix}{feedId}";
        // The 60-minute absolute expiry limits how long a feed can stay blocked if the holder
        // never clears the entry, for example when the process stops in the middle of an update.
        _cache.Set(cacheKey, true, TimeSpan.FromMinutes(60));
    }

    private void ClearFeedUpdateLock(long feedId)
    {
        var cacheKey = $"{feedUpdateLockKeyPrefix}{feedId}";
        // Removing a key that is not present does nothing, so this can run on every exit path,
        // including the catch block of DownloadFeedUpdatesAsync.
        _cache.Remove(cacheKey);
    }

    #endregion

    /// <summary>
    /// Manual update entry point. It loads the feed with its deployment template and rejects a
    /// missing feed (NotFound), a disabled feed (BadRequest) or a currently locked feed
    /// (BadRequest). It then runs UpdateFeed with forceUpdate true, so an unchanged hash, the
    /// failure backoff and the pause window do not stop it, and returns UpdateFeed's response
    /// unchanged.
    /// </summary>
    public async Task<ServiceResponse<bool>> DownloadFeedUpdatesAsync(long feedId)
    {
        try
        {
            _logger.LogDebug("Running UpdateFeed for feed with id: {Id}", feedId);
            // The query result is tracked by the context, so when MarkFeedAsUpdatedAsync later
            // calls FindAsync with the same id it gets this same instance back.
            var feed = await _dbcontext.Feeds.Include(f => f.DeploymentTemplate).FirstOrDefaultAsync(f => f.Id == feedId);
            if (feed == null)
            {
                return new ServiceResponse<bool>(false, ResponseStatus.NotFound, $"feed with id: {feedId} was not found.");
            }

            // Only the Disabled status is refused. A paused feed still passes this check, because
            // forceUpdate bypasses the pause check inside the paging updaters.
            if (feed.Status == FeedStatus.Disabled)
            {
                return new ServiceResponse<bool>(false, ResponseStatus.BadRequest, $"feed with id: {feedId} is disabled.");
            }

            // If a scheduled UpdateOutdatedFeeds run or an earlier manual call holds the lock,
            // this call fails at once instead of starting a second update of the same feed.
            if (IsFeedBeingUpdated(feedId))
            {
                return new ServiceResponse<bool>(false, ResponseStatus.BadRequest, $"feed is already being updated by a background task, please wait for the update to finish before attempting to run it again.");
            }

            // set lock to prevent other tasks from trying to update the feed if their run at the same time with this one
            SetFeedUpdateLock(feedId);

            _logger.LogInformation("Running manually triggered update for feed: {Name}...", feed.Name);
            // With forceUpdate true, whole-file feeds are re-imported even when their content hash
            // matches the stored one.
            var updateFeedRes = await UpdateFeed(feed, true);
            // Success with FeedUpdatedSuccessfully or FeedIsAlreadyUpToDate is the normal result;
            // any other success code only produces a warning log.
            if (updateFeedRes.Success)
            {
                if (updateFeedRes.StatusCode == ResponseStatus.FeedUpdatedSuccessfully)
                {
                    _logger.LogInformation("Feed: ({Name}) updated successfully.", feed.Name);
                }
                else if (updateFeedRes.StatusCode == ResponseStatus.FeedIsAlreadyUpToDate)
                {
                    _logger.LogInformation("Feed: ({Name}) is already up-to-date.", feed.Name);
                }
                else
                {
                    _logger.LogWarning("Unknown Feed update results status.");
                }
            }
            else
            {
                _logger.LogWarning("Feed: ({Name}) was not updated, {Description}", feed.Name, updateFeedRes.Description);
            }

            // clear the lock
            ClearFeedUpdateLock(feedId);

            // The lock was already removed just above, so a failure response returned here still
            // leaves the feed free for the next attempt.
            return updateFeedRes;
        }
        catch (Exception ex)
        {
            // Ensure the feed lock is cleared even if an unexpected exception occurs
            try
            {
                // The lock is cleared inside its own try, so a cache error cannot hide the
                // original exception, which is logged next and returned as a BackendError
                // response.
                ClearFeedUpdateLock(feedId);
            }
            catch (Exception lockEx)
            {
                _logger.LogError(lockEx, "Error clearing feed update lock for feed with id: {Id}", feedId);
            }

            _logger.LogError(ex, "Error in UpdateFeed: {Msg}", ex.Message);
            return new ServiceResponse<bool>(false, ResponseStatus.BackendError, $"Unexpected error encountered while running UpdateFeed for feed with id: {feedId}");
        }
    }

    /// <summary>
    /// Records an error on a feed and manages pause status based on consecutive failures
    /// </summary>
    /// <param name="feed">The feed to record the error for</param>
    /// <param name="errorMessage">The error message to record</param>
    /// <param name="exception">Optional exception object</param>
    /// <param name="httpStatusCode">Optional HTTP status code</param>
    /// <param name="pageNumber">Optional page number where error occurred</param>
    /// <param name="context">Optional context description</param>
    /// <returns>ServiceResponse indicating success or failure</returns>
    private async Task<ServiceResponse<bool>> RecordFeedErrorAndPauseFeedIfNeededAsync(
        Feed feed,
        string errorMessage,
        Exception? exception = null,
        int? httpStatusCode = null,
        int? pageNumber = null,
        string? context = null)
    {
        // The counter, the error list, the pause time and UpdatedAt are all written in one
        // SaveChangesAsync. Any exception is caught and returned as BackendError, so the paging
        // loops that call this can ignore the result and still return their own failure.
        try
        {
            _logger.LogDebug("Recording error for feed: ({Name}), Error: {ErrorMessage}", feed.Name, errorMessage);

            // Attach feed to context if not already attached
            if (_dbcontext.Entry(feed).State == EntityState.Detached)
            {
                // Attach puts a detached feed into the Unchanged state, so only the properties
                // flagged IsModified below are written, not the whole row.
                _dbcontext.Feeds.Attach(feed);
            }

            // Increment consecutive failure count
            feed.ConsecutiveFailureCount++;
            // Each changed column is flagged explicitly, which fixes exactly which columns the
            // single save at the end of this method writes.
            _dbcontext.Entry(feed).Property(f => f.ConsecutiveFailureCount).IsModified = true;
            _logger.LogDebug("Feed ({Name}) ConsecutiveFailureCount incremented to: {Count}", feed.Name, feed.ConsecutiveFailureCount);

            // Add new error message (keep only last 10)
            if (feed.DownloadErrorMessages == null)
            {
                // A null collection is replaced, so the first recorded error starts a new list.
                feed.DownloadErrorMessages = new List<FeedErrorMessage>();
            }

            // The message is cut to at most 500 characters by TruncateString. ExceptionType holds
            // only the short type name, and HttpStatus and Page stay null unless the caller passes
            // them.
            var newErrorMessage = new FeedErrorMessage
            {
                Timestamp = _dateTimeProvider.UtcNow,
                Message = TruncateString(errorMessage, 500),
                HttpStatus = httpStatusCode,
                Page = pageNumber,
                ExceptionType = exception?.GetType().Name,
                Context = context
            };

            feed.DownloadErrorMessages.Add(newErrorMessage);

            // Keep only the last 10 error messages
            if (feed.DownloadErrorMessages.Count > 10)
            {
                // When an eleventh entry arrives, the list is rebuilt from the ten newest by
                // Timestamp, so the oldest entry is dropped. After trimming the list is ordered
                // newest first, while plain additions still append at the end.
                feed.DownloadErrorMessages = feed.DownloadErrorMessages
                    .OrderByDescending(e => e.Timestamp)
                    .Take(10)
                    .ToList();
            }

            // The list goes through Property(), which EF Core accepts only for mapped properties,
            // so it is stored as one column value; marking it modified makes the save include the
            // changed list.
            _dbcontext.Entry(feed).Property(f => f.DownloadErrorMessages).IsModified = true;

            // Check if feed needs to be paused (3+ consecutive failures)
            if (feed.ConsecutiveFailureCount >= 3)
            {
                // Three or more consecutive failures pause the feed, but PausedAt is set only the
                // first time. Later failures keep the original pause time, which the 3-hour retry
                // window in UpdateMispApiFeed and UpdateTaxiiFeed counts from. Example: the third
                // failure pauses the feed, and a fourth leaves PausedAt unchanged.
                if (feed.PausedAt == null)
                {
                    feed.PausedAt = _dateTimeProvider.UtcNow;
                    _dbcontext.Entry(feed).Property(f => f.PausedAt).IsModified = true;
                    _logger.LogWarning("Feed ({Name}) has been paused due to {Count} consecutive failures.",
                        feed.Name, feed.ConsecutiveFailureCount);
                }
            }

            // Clear pause if consecutive failures reduced below threshold
            if (feed.ConsecutiveFailureCount < 3 && feed.PausedAt != null)
            {
                // After the increment the count is at least 1, so this only runs for a paused feed
                // whose count is now 1 or 2. Example: a paused feed whose count was 0 fails once,
                // reaches 1, and is unpaused.
                feed.PausedAt = null;
                _dbcontext.Entry(feed).Property(f => f.PausedAt).IsModified = true;
                _logger.LogInformation("Feed ({Name}) has been unpaused as its consecutive failure count is now {Count}.",
                    feed.Name, feed.ConsecutiveFailureCount);
            }

            // Update feed timestamp
            feed.UpdatedAt = _dateTimeProvider.UtcNow;
            // UpdatedAt is refreshed on every recorded error. The same column is read by the
            // 15-minute disable check in UpdateOutdatedFeeds.
            _dbcontext.Entry(feed).Property(f => f.UpdatedAt).IsModified = true;

            // Save changes
            await _dbcontext.SaveChangesAsync();

            _logger.LogInformation("Error recorded for feed: ({Name}), ConsecutiveFailureCount: {Count}, Error: {ErrorMessage}",
                feed.Name, feed.ConsecutiveFailureCount, errorMessage);

            // Success here only means the error was stored; it says nothing about whether the feed
            // operation itself succeeded.
            return new ServiceResponse<bool>(true, ResponseStatus.Ok, true);
        }
        catch (Exception recordingException)
        {
            // If recording the error itself fails, log it but don't throw
            _logger.LogError(recordingException, "Failed to record error for feed: ({Name}), Original Error: {OriginalError}, Recording Error: {RecordingError}",
                feed.Name, errorMessage, recordingException.Message);

            // The caller is told that recording failed. The incremented count and any new PausedAt
            // stay flagged in the context and are written by the next successful SaveChangesAsync
            // on it.
            return new ServiceResponse<bool>(false, ResponseStatus.BackendError,
                $"Failed to record error for feed: ({feed.Name}). Error: {recordingException.Message}");
        }
    }

    /// <summary>
    /// Resets error count and unpauses a feed after successful download
    /// </summary>
    /// <param name="feed">The feed to reset</param>
    /// <returns>ServiceResponse indicating success or failure</returns>
    private async Task<ServiceResponse<bool>> ResetFeedErrorCountAndUnpauseIfNeededAsync(Feed feed)
    {
        // Performs up to two separate saves, one for the counter and one for the pause, and each
        // also stamps UpdatedAt. When the count is already 0 and the feed is not paused, nothing
        // is written. Example: a feed with count 4 that is paused gets two saves and ends with
        // count 0 and PausedAt null.
        try
        {
            _logger.LogDebug("Resetting ConsecutiveFailureCount for feed: ({Name})", feed.Name);

            // Attach feed to context if not already attached
            if (_dbcontext.Entry(feed).State == EntityState.Detached)
            {
                _dbcontext.Feeds.Attach(feed);
            }

            // Reset consecutive failure count
            if (feed.ConsecutiveFailureCount > 0)
            {
                var previousCount = feed.ConsecutiveFailureCount;
                feed.ConsecutiveFailureCount = 0;
                _dbcontext.Entry(feed).Property(f => f.ConsecutiveFailureCount).IsModified = true;
                feed.UpdatedAt = _dateTimeProvider.UtcNow;
                _dbcontext.Entry(feed).Property(f => f.UpdatedAt).IsModified = true;
                await _dbcontext.SaveChangesAsync();
                _logger.LogDebug("ConsecutiveFailureCount reset for feed: ({Name}), Previous count: {PreviousCount}",
                    feed.Name, previousCount);
            }
            else
            {
                _logger.LogDebug("ConsecutiveFailureCount already 0 for feed: ({Name})", feed.Name);
            }

            // Unpause feed if it was paused
            if (feed.PausedAt != null)
            {
                // Unpausing does not depend on the counter branch above, so a feed that is paused
                // with a count of 0 is still unpaused.
                feed.PausedAt = null;
                _dbcontext.Entry(feed).Property(f => f.PausedAt).IsModified = true;
                feed.UpdatedAt = _dateTimeProvider.UtcNow;
                _dbcontext.Entry(feed).Property(f => f.UpdatedAt).IsModified = true;
                await _dbcontext.SaveChangesAsync();
                _logger.LogInformation("Feed ({Name}) has been unpaused after successful update.", feed.Name);
            }

            return new ServiceResponse<bool>(true, ResponseStatus.Ok, true);
        }
        catch (Exception ex)
        {
            // The exception is logged and returned as BackendError instead of being rethrown, so
            // the paging loops that call this after a saved page go on to the next page even if
            // the reset fails.
            _logger.LogError(ex, "Failed to reset ConsecutiveFailureCount for feed: ({Name}), Error: {Error}",
                feed.Name, ex.Message);

            return new ServiceResponse<bool>(false, ResponseStatus.BackendError,
                $"Failed to reset error count for feed: ({feed.Name}). Error: {ex.Message}");
        }
    }

    /// <summary>
    /// Truncates a string to the specified maximum length
    /// </summary>
    /// <param name="value">The string to truncate</param>
    /// <param name="maxLength">Maximum length</param>
    /// <returns>Truncated string</returns>
    private static string? TruncateString(string? value, int maxLength)
    {
        // Null and empty input is returned unchanged, which is why the signature accepts and
        // returns null.
        if (string.IsNullOrEmpty(value))
            return value;

        // Longer strings keep maxLength minus 3 characters plus three dots, so the result is
        // exactly maxLength long. Example: 600 characters with maxLength 500 give the first 497
        // characters followed by three dots, 500 in total.
        return value.Length <= maxLength ? value : value.Substring(0, maxLength - 3) + "...";
    }

    #region Mark feed as updated (update last check date and content version as needed)

    /// <summary>
    /// Writes only the values that are supplied; a null date or hash leaves that column as it was.
    /// The hash-based updaters pass the current time for both dates and the new combined hash. The
    /// paging updaters pass a null hash, and their update time can be null when no page was
    /// imported.
    /// </summary>
    public async Task<ServiceResponse<bool>> MarkFeedAsUpdatedAsync(
        long id,
        DateTime? lastSuccessfulCheck = null,
        DateTime? lastSuccessfulUpdate = null,
        string? lastDownloadedFeedContentHash = null
    )
    {
        try
        {
            _logger.LogDebug("Running MarkFeedAsUpdatedAsync");
            // FindAsync looks in the change tracker first. When the caller's feed is tracked by
            // this same context, it returns that same instance, and the changes below also appear
            // on the caller's object.
            var feed = await _dbcontext.Feeds.FindAsync(id);
            if (feed == null)
            {
                _logger.LogWarning("Could not find feed with id: {Id}.", id);
                // A missing feed is reported as BackendError, not NotFound. The updaters in this
                // class ignore the returned response either way.
                return new ServiceResponse<bool>(false, ResponseStatus.BackendError, $"Could not find feed with id: {id}.");
            }

            _dbcontext.Attach(feed);

            if (lastSuccessfulCheck.HasValue)
            {
                feed.LastSuccessfulCheck = lastSuccessfulCheck.Value;
                _dbcontext.Entry(feed).Property(f => f.LastSuccessfulCheck).IsModified = true;
            }

            if (lastSuccessfulUpdate.HasValue)
            {
                feed.LastSuccessfulUpdate = lastSuccessfulUpdate.Value;
                _dbcontext.Entry(feed).Property(f => f.LastSuccessfulUpdate).IsModified = true;
            }

            // Only null skips the hash, so an empty string is still written.
            if (lastDownloadedFeedContentHash != null)
            {
                feed.LastDownloadedVersionHash = lastDownloadedFeedContentHash;
                _dbcontext.Entry(feed).Property(f => f.LastDownloadedVersionHash).IsModified = true;
            }

            // SaveChangesAsync writes every pending change in the context, not only the columns
            // set here, including anything the caller flagged earlier.
            await _dbcontext.SaveChangesAsync();
            _logger.LogDebug("Exiting MarkFeedAsUpdatedAsync successfully");
            return new ServiceResponse<bool>(true, ResponseStatus.Ok);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in MarkFeedAsUpdatedAsync: {Msg}", ex.Message);
            _logger.LogDebug(ex.ToString()); // safe, we won't be logging feed content in the production/release builds.
            return new ServiceResponse<bool>(false, ResponseStatus.BackendError, $"Unexpected error encountered while running MarkFeedAsUpdatedAsync.");
        }
    }

    #endregion
    #region UpdateFeed

    /// <summary>
    /// Routes by feed.Type. Rules, IOC, MISP_API and TAXII return the result of their own updater,
    /// and only MISP_Feed continues into the generic path below. That path downloads under the I/O
    /// semaphore, hashes the files, skips unchanged content unless forced, then parses the content
    /// and imports indicators. Any other type ends with BackendError.
    /// </summary>
    private async Task<ServiceResponse<bool>> UpdateFeed(Feed feed, bool forceUpdate = false)
    {
        try
        {
            _logger.LogDebug("Running UpdateFeed for feed: ({Name})", feed.Name);

            ThreatIntelligenceFeed? feedHelper = null;
            if (feed.Type == FeedType.Rules)
            {
                return await UpdateRulesFeed(feed, forceUpdate);
            }
            else if (feed.Type == FeedType.IOC)
            {
                return await UpdateIOCsFeed(feed, forceUpdate);
            }
            else if (feed.Type == FeedType.MISP_Feed)
            {
                // MISP_Feed is the only branch that sets feedHelper and falls through; every other
                // branch returns.
                feedHelper = new MispFeed(_httpClientFactory, _logger);
            }
            else if (feed.Type == FeedType.MISP_API)
            {
                return await UpdateMispApiFeed(feed, forceUpdate);
            }
            else if (feed.Type == FeedType.TAXII)
            {
                return await UpdateTaxiiFeed(feed, forceUpdate);
            }
            else
            {
                _logger.LogWarning("Unknown Feed: {Name}.", feed.Name);
                return new ServiceResponse<bool>(false, ResponseStatus.BackendError, $"Unknown Feed: {feed.Name}.");
            }

            // The download runs under the resource manager's I/O semaphore, with a label that
            // names the feed. Data holds pairs of a key and a MemoryStream, one pair per
            // downloaded file.
            var feedContent = await _resourceManager.ExecuteWithIoSemaphoreAsync(async () =>
            {
                return await feedHelper.DownloadFeedContentAsync(feed);
            }, $"DownloadFeed-{feed.Name}");
            if (!feedContent.Success)
            {
                _logger.LogDebug("Exiting UpdateFeed without updating the feed: ({Name}), {Description}", feed.Name, feedContent.Description);
                return new ServiceResponse<bool>(false, feedContent.StatusCode, feedContent.Description);
            }

            _logger.LogDebug("Downloaded feed: ({Name}) content successfully, found {Count} file(s).", feed.Name, feedContent.Data.Count);

            string finalHash = "";
            // A single file's hash is used directly, while several files are chained. Each step
            // hashes the previous result joined to the next file's hash, starting from an empty
            // string. One file gives H(content), two files give H(H("" + h1) + h2), and a
            // different file order changes the result. UpdateIOCsFeed and UpdateRulesFeed chain
            // even a single file.
            if (feedContent.Data.Count == 1)
            {
                finalHash = feedHelper.GetSHA256Hash(feedContent.Data.First().Value);
                _logger.LogDebug("feed file ({Key}) content hash: {FinalHash}", feedContent.Data.First().Key, finalHash);
            }
            else
            {
                foreach (var file in feedContent.Data)
                {
                    var hash = feedHelper.GetSHA256Hash(file.Value);
                    _logger.LogTraceIfDebugBuild($"feed file ({file.Key}) content hash: " + hash);
                    finalHash = feedHelper.GetSHA256Hash(finalHash + hash);
                }
            }

            // avoid reimporting the file if the feed has already been imported and doesn't contain any updates
            if (finalHash == feed.LastDownloadedVersionHash)
            {
                // update the feed table's feed last check and update dates as needed
                await MarkFeedAsUpdatedAsync(id: feed.Id, lastSuccessfulCheck: _dateTimeProvider.UtcNow, lastSuccessfulUpdate: _dateTimeProvider.UtcNow, lastDownloadedFeedContentHash: finalHash);

                // The dates and hash were refreshed just above, even for a forced run. Only
                // without forceUpdate does an unchanged hash end the run, as a success with
                // FeedIsAlreadyUpToDate; a forced run goes on to re-import.
                if (!forceUpdate)
                {
                    _logger.LogDebug("Skipping the import of feed: ({Name}) since the feed content hash is the same as the one downloaded last time.", feed.Name);
                    return new ServiceResponse<bool>(true, ResponseStatus.FeedIsAlreadyUpToDate, "Skipping the import of feed: (" + feed.Name + ") since the feed content hash is the same as the one downloaded last time.");
                }
            }

            // import the parsed data
            if (feed.Type == FeedType.IOC || feed.Type == FeedType.MISP_Feed || feed.Type == FeedType.MISP_API || feed.Type == FeedType.TAXII)
            {
                if (feed.Type == FeedType.IOC && feedContent.Data.Count > 1)
                {
                    _logger.LogWarning("Got multiple files {Count} for IOC feed: {Name}, we were expecting a single file, only the first file ({Key}) will be used, files list: {List}", feedContent.Data.Count, feed.Name, feedContent.Data.First().Key, string.Join(",", feedContent.Data.Select(x => x.Key)));
                }

                // All streams are handed to the parser together, and the helper decides how to
                // combine them.
                ICollection<MemoryStream> recordsStreams = feedContent.Data.Select(f => f.Value).ToList();
                // Parsing uses the feed's FormatSettings. A parse failure returns the parser's
                // status and description and leaves the stored hash and dates untouched, so the
                // next run tries again.
                ServiceResponse<FeedParsingResult> parsingResult = await feedHelper.GetIndicatorsAsync(recordsStreams, feed.FormatSettings);
                if (!parsingResult.Success)
                {
                    return new ServiceResponse<bool>(false, parsingResult.StatusCode, parsingResult.Description);
                }

                _logger.LogInformation("Started Importing Indicators of Feed: ({Name})...", feed.Name);
                // Indicators receive the feed's score and expiry and are tagged with the feed name
                // as their import source; status null is passed to CreateIndicatorsAsync as is.
                ServiceResponse<CreateIndicatorsOutputDto> res = await _indicatorService.CreateIndicatorsAsync(parsingResult.Data.Indicators,
                            status: null,
                            score: feed.IndicatorsScore,
                            expireAfterSeconds: feed.ExpireIndicatorsAfter,
                            importedFrom: feed.Name);
                _logger.LogInformation("Finished Importing Indicators of Feed: ({Name})...", feed.Name);

                if (!res.Success)
                {
                    _logger.LogDebug("Feed import failed, {Description}.", res.Description);
                    return new ServiceResponse<bool>(false, res.StatusCode, res.Description);
                }

                // The new hash is stored only after a successful import. A failed import leaves
                // the old hash in place, so the next scheduled run downloads and imports the same
                // content again.
                await MarkFeedAsUpdatedAsync(
                    id: feed.Id,
                    lastSuccessfulCheck: _dateTimeProvider.UtcNow,
                    lastSuccessfulUpdate: _dateTimeProvider.UtcNow,
                    lastDownloadedFeedContentHash: finalHash
                );

                _logger.LogDebug("Feed import Succeeded.");
                return new ServiceResponse<bool>(true, ResponseStatus.FeedUpdatedSuccessfully);
            }
            else
            {
                _logger.LogWarning("Unknown Type for Feed: {Name}.", feed.Name);
                return new ServiceResponse<bool>(false, ResponseStatus.BackendError, $"Unknown Type for Feed: {feed.Name}.");
            }
        }
        catch (Exception ex)
        {
            // Any exception ends as BackendError. The finally block logs the exit on every path,
            // including the early returns from the dedicated updaters.
            _logger.LogError(ex, "Error in UpdateFeed: {Msg}", ex.Message);
            _logger.LogDebug(ex.ToString()); // safe, we won't be logging feed content in the production/release builds.
            return new ServiceResponse<bool>(false, ResponseStatus.BackendError, $"Unexpected error encountered while updating ({feed.Name}) feed.");
        }
        finally
        {
            _logger.LogDebug("Exiting UpdateFeed for feed: ({Name})", feed.Name);
        }
    }

    /// <summary>
    /// Picks a helper by CodeName or by URL suffix for three known abuse.ch feeds, or the generic
    /// IOC helper otherwise. It then follows the same sequence as the generic path in UpdateFeed:
    /// download, hash, skip if unchanged, parse and import.
    /// </summary>
    private async Task<ServiceResponse<bool>> UpdateIOCsFeed(Feed feed, bool forceUpdate = false)
    {
        try
        {
            _logger.LogDebug("Running UpdateIOCsFeed for feed: ({Name})", feed.Name);

            ThreatIntelligenceFeed? feedHelper;
            // A matching CodeName or a URL ending in the known path selects the specific helper,
            // so a feed added by URL alone still gets that helper. The checks run in order and the
            // first match wins.
            if (feed.CodeName == "abuse_ch_FeodoTrackerBotnetC2" || feed.Url.EndsWith("://feodotracker.abuse.ch/downloads/ipblocklist.csv"))
            {
                feedHelper = new AbuseChFeodoTrackerFeed(_httpClientFactory, _logger);
            }
            else if (feed.CodeName == "abuse_ch_SSLBL_Botnet_C2_IP_Blacklist" || feed.Url.EndsWith("://sslbl.abuse.ch/blacklist/sslipblacklist.csv"))
            {
                feedHelper = new AbuseChSSLBLBotnetC2IPBlacklistFeed(_httpClientFactory, _logger);
            }
            else if (feed.CodeName == "abuse_ch_ThreatFox" || feed.Url.EndsWith("://threatfox-api.abuse.ch/api/v1/"))
            {
                feedHelper = new AbuseChThreatFoxFeed(_httpClientFactory, _logger);
            }
            else if (feed.Type == FeedType.IOC)
            {
                // UpdateFeed calls this method only for FeedType.IOC, so every IOC feed not
                // matched above gets the generic helper here.
                feedHelper = new GenericIOCsFeed(_httpClientFactory, _logger);
            }
            else
            {
                _logger.LogWarning("Unknown Feed: {Name}.", feed.Name);
                return new ServiceResponse<bool>(false, ResponseStatus.BackendError, $"Unknown Feed: {feed.Name}.");
            }

            var feedContent = await _resourceManager.ExecuteWithIoSemaphoreAsync(async () =>
            {
                return await feedHelper.DownloadFeedContentAsync(feed);
            }, $"DownloadFeed-{feed.Name}");
            if (!feedContent.Success)
            {
                _logger.LogDebug("Exiting UpdateIOCsFeed without updating the feed: ({Name}), {Description}", feed.Name, feedContent.Description);
                return new ServiceResponse<bool>(false, feedContent.StatusCode, feedContent.Description);
            }

            _logger.LogDebug("Downloaded feed: ({Name}) content successfully, found {Count} file(s).", feed.Name, feedContent.Data.Count);

            string finalHash = "";
            // Files are always chained, even a single one. One file therefore stores H("" +
            // H(content)), not the H(content) that UpdateFeed's generic path stores.
            foreach (var file in feedContent.Data)
            {
                var hash = feedHelper.GetSHA256Hash(file.Value);
                _logger.LogTraceIfDebugBuild($"feed file ({file.Key}) content hash: " + hash);
                finalHash = feedHelper.GetSHA256Hash(finalHash + hash);
            }

            // avoid reimporting the file if the feed has already been imported and doesn't contain any updates
            if (finalHash == feed.LastDownloadedVersionHash)
            {
                // update the feed table's feed last check and update dates as needed
                await MarkFeedAsUpdatedAsync(id: feed.Id, lastSuccessfulCheck: _dateTimeProvider.UtcNow, lastSuccessfulUpdate: _dateTimeProvider.UtcNow, lastDownloadedFeedContentHash: finalHash);

                // With forceUpdate the run does not return here; it refreshes the dates and goes
                // on to re-import.
                if (!forceUpdate)
                {
                    _logger.LogDebug("Skipping the import of feed: ({Name}) since the feed content hash is the same as the one downloaded last time.", feed.Name);
                    return new ServiceResponse<bool>(true, ResponseStatus.FeedIsAlreadyUpToDate, "Skipping the import of feed: (" + feed.Name + ") since the feed content hash is the same as the one downloaded last time.");
                }
            }

            // only the first file in the feed would be considered
            if (feedContent.Data.Count > 1)
            {
                // This only logs a warning; the full list of streams is still passed to
                // GetIndicatorsAsync below.
                _logger.LogWarning("Got multiple files {Count} for IOC feed: {Name}, we were expecting a single file, only the first file ({Key}) will be used, files list: {List}", feedContent.Data.Count, feed.Name, feedContent.Data.First().Key, string.Join(",", feedContent.Data.Select(x => x.Key)));
            }

            ICollection<MemoryStream> recordsStreams = feedContent.Data.Select(f => f.Value).ToList();
            ServiceResponse<FeedParsingResult> parsingResult = await feedHelper.GetIndicatorsAsync(recordsStreams, feed.FormatSettings);
            if (!parsingResult.Success)
            {
                return new ServiceResponse<bool>(false, parsingResult.StatusCode, parsingResult.Description);
            }

            _logger.LogInformation("Started Importing Indicators of Feed: ({Name})...", feed.Name);
            ServiceResponse<CreateIndicatorsOutputDto> res = await _indicatorService.CreateIndicatorsAsync(parsingResult.Data.Indicators,
                        status: null,
                        score: feed.IndicatorsScore,
                        expireAfterSeconds: feed.ExpireIndicatorsAfter,
                        importedFrom: feed.Name);
            _logger.LogInformation("Finished Importing Indicators of Feed: ({Name})...", feed.Name);

            if (!res.Success)
            {
                _logger.LogDebug("Feed import failed, {Description}.", res.Description);
                return new ServiceResponse<bool>(false, res.StatusCode, res.Description);
            }

            await MarkFeedAsUpdatedAsync(
                id: feed.Id,
                lastSuccessfulCheck: _dateTimeProvider.UtcNow,
                lastSuccessfulUpdate: _dateTimeProvider.UtcNow,
                lastDownloadedFeedContentHash: finalHash
            );

            _logger.LogDebug("Feed import Succeeded.");
            return new ServiceResponse<bool>(true, ResponseStatus.FeedUpdatedSuccessfully);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in UpdateIOCsFeed: {Msg}", ex.Message);
            _logger.LogDebug(ex.ToString()); // safe, we won't be logging feed content in the production/release builds.
            return new ServiceResponse<bool>(false, ResponseStatus.BackendError, $"Unexpected error encountered while updating ({feed.Name}) feed.");
        }
        finally
        {
            _logger.LogDebug("Exiting UpdateIOCsFeed for feed: ({Name})", feed.Name);
        }
    }

    /// <summary>
    /// Pages through a MISP API from a start timestamp, importing and saving each page before
    /// requesting the next. NotStarted and InProgress start from now minus
    /// InitialDownloadRangeDays; Completed starts from the earlier of LastSuccessfulUpdate and
    /// LastDownloadedItemTimestamp. The status, page cursor and item timestamp are written as pages
    /// complete. Each failure is recorded through RecordFeedErrorAndPauseFeedIfNeededAsync before
    /// the method returns.
    /// </summary>
    private async Task<ServiceResponse<bool>> UpdateMispApiFeed(Feed feed, bool forceUpdate = false)
    {
        try
        {
            _logger.LogDebug("Running UpdateMispApiFeed for feed: ({Name})", feed.Name);

            // A new helper for every run; everything that must survive between runs is kept on the
            // feed entity.
            var feedHelper = new MispAPI(_httpClientFactory, _logger);

            // MISP APIs will be selectively updated to download last X days events only
            // First load will download X days events, then each update will keep track of last event's date and download related events only

            // determine if we should skip this update (backoff strategy)
            if (!forceUpdate && feed.ConsecutiveFailureCount >= 10)
            {
                var daysSinceLastUpdate = feed.LastSuccessfulUpdate;
                // The backoff applies at 10 or more consecutive failures. The run is skipped while
                // LastSuccessfulUpdate is less than a day old and is reported as success with
                // FeedIsAlreadyUpToDate, so callers log it as up to date. Example: last success at
                // 08:00 and now 20:00 the same day; 08:00 plus one day is later than now, so the
                // run is skipped.
                if (daysSinceLastUpdate.AddDays(1) > _dateTimeProvider.UtcNow)
                {
                    _logger.LogWarning("Feed: ({Name}) has {FailureCount} consecutive failures and was last checked at {LastCheck}. Skipping update to avoid repeated failures. Manual intervention may be required.",
                        feed.Name, feed.ConsecutiveFailureCount, feed.LastSuccessfulCheck);
                    return new ServiceResponse<bool>(true, ResponseStatus.FeedIsAlreadyUpToDate,
                        $"Feed: ({feed.Name}) has {feed.ConsecutiveFailureCount} consecutive failures. Skipping update.");
                }
            }

            // determine if we should skip this update (Paused if the feed encountered too many consecutive errors)
            // If feed is paused it'll always attempt an update at least once every 3 hours, and if successful will unpause it
            if (!forceUpdate && feed.PausedAt is not null)
            {
                // A paused feed is skipped for 3 hours from PausedAt. Failures do not move
                // PausedAt, so after that window every run proceeds until a page is imported and
                // ResetFeedErrorCountAndUnpauseIfNeededAsync clears the pause. Example: paused at
                // 09:00, a run at 11:30 is skipped and a run at 12:05 proceeds.
                if (feed.PausedAt.Value.AddHours(3) > _dateTimeProvider.UtcNow)
                {
                    _logger.LogWarning("Feed: ({Name}) is Paused. Skipping update.", feed.Name);
                    return new ServiceResponse<bool>(true, ResponseStatus.FeedIsAlreadyUpToDate, $"Feed: ({feed.Name}) is Paused.");
                }
            }

            // defensive: dont allow negative since this doesn't make sense
            if (feed.InitialDownloadRangeDays < 0)
            {
                _logger.LogWarning("Feed: ({Name}) has negative InitialDownloadRangeDays: {Days}. Resetting to 0.", feed.Name, feed.InitialDownloadRangeDays);
                feed.InitialDownloadRangeDays = 0;
                // The correction is only flagged here; it reaches the database with the next
                // SaveChangesAsync on the context.
                _dbcontext.Entry(feed).Property(f => f.InitialDownloadRangeDays).IsModified = true;
            }

            // determine initial download timestamp and if it's the actual initial download or an incremental one
            // store current status in the database in case the feed encounters errors and the download gets paused, so the next attempt resumes from the last succeeded page
            long? downloadFromTimestamp = null;
            // Page numbers start at 1; the branches below choose the actual start page and
            // timestamp.
            int currentPageNumber = 1;

            // NotStarted begins the initial download. The start is now minus
            // InitialDownloadRangeDays in Unix seconds, for example 30 days before now, and a
            // range of 0 starts from now. The status becomes InProgress in memory and is saved by
            // the first save inside the loop.
            if ((feed.Type == FeedType.MISP_API && feed.InitialDownloadStatus == InitialDownloadStatus.NotStarted) ||
                feed.InitialDownloadStatus == InitialDownloadStatus.NotStarted)
            {
                _logger.LogInformation("Starting Initial Download for Feed: ({Name})...", feed.Name);
                downloadFromTimestamp = new DateTimeOffset(_dateTimeProvider.UtcNow.AddDays(feed.InitialDownloadRangeDays > 0 ? -feed.InitialDownloadRangeDays : 0)).ToUnixTimeSeconds();
                _logger.LogDebug("Initial Download for Feed: ({Name}) will start from timestamp: {Timestamp} (Last {Days} days).", feed.Name, downloadFromTimestamp, feed.InitialDownloadRangeDays);

                currentPageNumber = 1;
                feed.InitialDownloadStatus = InitialDownloadStatus.InProgress;
                _dbcontext.Entry(feed).Property(f => f.InitialDownloadStatus).IsModified = true;
            }
            else if (feed.InitialDownloadStatus == InitialDownloadStatus.InProgress)
            {
                // A resumed initial download restarts at CurrentPage, which is the last page whose
                // import was saved, so that page is fetched again. The start timestamp is
                // recomputed from the current time, so it moves forward by the time between runs.
                currentPageNumber = feed.CurrentPage ?? 1;
                // Always use the range days setting for the initial download timestamp during InitialDownload.
                downloadFromTimestamp = new DateTimeOffset(_dateTimeProvider.UtcNow.AddDays(feed.InitialDownloadRangeDays > 0 ? -feed.InitialDownloadRangeDays : 0)).ToUnixTimeSeconds();
            }
            else if (feed.InitialDownloadStatus == InitialDownloadStatus.Completed)
            {
                // incremental download (after initial single page initial download timestamp check the feed last update timestamp and only download items added since then, or the last download time
                downloadFromTimestamp = Math.Min(new DateTimeOffset(feed.LastSuccessfulUpdate).ToUnixTimeSeconds(), feed.LastDownloadedItemTimestamp.GetValueOrDefault());
                // The incremental start is the earlier of LastSuccessfulUpdate and
                // LastDownloadedItemTimestamp, and a missing item timestamp counts as 0. Example:
                // 1,700,000,000 and 1,699,990,000 give 1,699,990,000, while a null item timestamp
                // gives 0, the Unix epoch.
                currentPageNumber = 1;
            }
            else
            {
                // Reached only for a status value outside the three known ones.
                _logger.LogError("Invalid InitialDownloadStatus for Feed: ({Name}).", feed.Name);
                return new ServiceResponse<bool>(false, ResponseStatus.BackendError, $"Invalid InitialDownloadStatus for Feed: ({feed.Name}).");
            }

            // These hold the time of the latest successful download and of the latest saved page,
            // and are passed to MarkFeedAsUpdatedAsync at the end of the run.
            DateTime? successfullyCompletedCheck = null;
            DateTime? lastSuccessfulCompletedUpdate = null;
            // Each page that has indicators overwrites this with that page's newest UpdatedAt.
            // After the loop it holds the newest value of the last such page, not the newest
            // across all pages.
            long? lastIndicatorUpdatedAtTimestamp = null;
            bool hasMorePages = false;

            // Download and process feed content with pagination showing complete results per page
            do
            {
                _logger.LogDebug("Downloading Feed Content for Feed: ({Name}), Page: {PageNumber}, Items Per Page: {Limit}, From Timestamp: {Timestamp}...",
                    feed.Name, currentPageNumber, feed.ItemsPerPage, downloadFromTimestamp);

                // Each page download takes the I/O semaphore separately, so other work can run
                // between pages.
                var feedContent = await _resourceManager.ExecuteWithIoSemaphoreAsync(async () =>
                {
                    return await feedHelper.DownloadFeedContentAsync(feed, downloadFromTimestamp: downloadFromTimestamp, page: currentPageNumber, limit: feed.ItemsPerPage);
                }, $"DownloadFeed-{feed.Name}-Page{currentPageNumber}");

                // A failed download is recorded with the page number, and the response status is
                // stored as an int in HttpStatus unless it is BackendError. Pages already imported
                // and saved keep their progress for the next run.
                if (!feedContent.Success)
                {
                    // Record error and manage pause status
                    await RecordFeedErrorAndPauseFeedIfNeededAsync(
                        feed,
                        feedContent.Description ?? "Feed download failed",
                        httpStatusCode: feedContent.StatusCode != ResponseStatus.BackendError ? (int?)feedContent.StatusCode : null,
                        pageNumber: currentPageNumber,
                        context: $"MISP API download failed for page {currentPageNumber}"
                    );

                    _logger.LogDebug("Exiting UpdateMispApiFeed without updating the feed: ({Name}), {Description}", feed.Name, feedContent.Description);
                    return new ServiceResponse<bool>(false, feedContent.StatusCode, feedContent.Description);
                }

                // Marks a successful contact with the server even if parsing or importing this
                // page fails afterwards.
                successfullyCompletedCheck = _dateTimeProvider.UtcNow;

                var recordsStreams = feedContent.Data.Select(f => f.Value).ToList();

                // Process this single page
                var parsingResult = await feedHelper.GetIndicatorsAsync(recordsStreams, feed.FormatSettings);
                // A parse failure is recorded and ends the run. CurrentPage still holds the last
                // saved page, so the next run fetches again from there.
                if (!parsingResult.Success)
                {
                    // Record error and manage pause status
                    await RecordFeedErrorAndPauseFeedIfNeededAsync(
                        feed,
                        parsingResult.Description ?? "Failed to parse indicators",
                        pageNumber: currentPageNumber,
                        context: $"Failed to parse indicators from page {currentPageNumber}"
                    );

                    return new ServiceResponse<bool>(false, parsingResult.StatusCode, parsingResult.Description);
                }

                // Track if this page has more data to continue processing
                int totalIndicatorsFromAllPageObjects = parsingResult.Data?.TotalIndicatorObjects ?? 0;
                // A page counts as full when it held at least ItemsPerPage objects, measured by
                // TotalIndicatorObjects rather than by valid indicators; a null Data counts as 0.
                // Example: ItemsPerPage 100, then 100 objects lead to the next page and 37 end the
                // loop.
                hasMorePages = (totalIndicatorsFromAllPageObjects >= feed.ItemsPerPage);

                _logger.LogDebug("MISP API page {PageNumber}: received {ReceivedCount} indicators, page size limit {Limit}, has more pages: {HasMorePages}",
                    currentPageNumber, totalIndicatorsFromAllPageObjects, feed.ItemsPerPage, hasMorePages);

                // track timestamps
                if (parsingResult.Data?.Indicators?.Count > 0)
                {
                    // track latest Indicator Updated At timestamp, which will be stored as last downloaded item timestamp after importing done
                    lastIndicatorUpdatedAtTimestamp = parsingResult.Data.Indicators.Max(i => i.Key.UpdatedAt.DateTimeToUnixTimestamp());
                    _logger.LogDebug("Last Downloaded Item Timestamp for page {PageNumber} is {Timestamp}.", currentPageNumber, lastIndicatorUpdatedAtTimestamp);
                }

                // check if no data in this page then we are done, even if hasMorePages is true (incomplete page that isnt full).. no point in attempting to go to next page.
                if (parsingResult.Data?.TotalIndicatorObjects == 0)
                {
                    // An empty page ends the run's paging. With a positive ItemsPerPage,
                    // hasMorePages is already false here.
                    _logger.LogDebug("No new indicators were found in feed: ({Name}) for page {PageNumber}.", feed.Name, currentPageNumber);

                    // Setting Completed here means the next run is incremental, even before the
                    // end-of-run bookkeeping after the loop.
                    if (feed.InitialDownloadStatus == InitialDownloadStatus.InProgress)
                    {
                        // switch from initial download to incremental
                        feed.InitialDownloadStatus = InitialDownloadStatus.Completed;
                        _dbcontext.Entry(feed).Property(f => f.InitialDownloadStatus).IsModified = true;
                    }

                    // during incremental download the current page marker needs to be reset to 1 until all updates are downloaded
                    feed.CurrentPage = null;
                    _dbcontext.Entry(feed).Property(f => f.CurrentPage).IsModified = true;

                    // only if we did not store last timestamp yet store either the last indicator timestamp, orverwise the last operaiton succesuflly ended timestamp
                    feed.LastDownloadedItemTimestamp = lastIndicatorUpdatedAtTimestamp ?? _dateTimeProvider.UtcNow.DateTimeToUnixTimestamp();
                    // Falls back to now when no earlier page in this run had indicators. Example:
                    // an incremental run whose first page is empty records the current time as the
                    // next start.
                    _dbcontext.Entry(feed).Property(f => f.LastDownloadedItemTimestamp).IsModified = true;

                    // An earlier value is kept, so the time reflects the last page that actually
                    // imported.
                    if (lastSuccessfulCompletedUpdate == null)
                        lastSuccessfulCompletedUpdate = _dateTimeProvider.UtcNow;

                    // Save page last tracker state after successful full page processing (here with 0 indicators received, nothing to import during this operaiton)
                    // This ensures that if the process crashes during the next page, we can resume from this successfully confirmed page
                    await _dbcontext.SaveChangesAsync();
                }
                else
                {
                    _logger.LogDebug("Started Importing Indicators of Feed: ({Name})...", feed.Name);
                    // Every page whose object count is not exactly zero is imported here, even one
                    // whose objects yielded no valid indicators. Indicators receive the feed's
                    // score, expiry and name.
                    ServiceResponse<CreateIndicatorsOutputDto> res = await _indicatorService.CreateIndicatorsAsync(parsingResult.Data?.Indicators,
                                status: null,
                                score: feed.IndicatorsScore,
                                expireAfterSeconds: feed.ExpireIndicatorsAfter,
                                importedFrom: feed.Name);
                    _logger.LogDebug("Finished Importing Indicators of Feed: ({Name})...", feed.Name);

                    // An import failure is recorded and returned. CurrentPage has not moved
                    // forward, so the next run retries from the previously saved page.
                    if (!res.Success)
                    {
                        // Record error and manage pause status
                        await RecordFeedErrorAndPauseFeedIfNeededAsync(
                            feed,
                            res.Description ?? "Failed to import indicators",
                            pageNumber: currentPageNumber,
                            context: $"Failed to import indicators from page {currentPageNumber}"
                        );

                        _logger.LogDebug("Feed import failed, {Description}.", res.Description);
                        return new ServiceResponse<bool>(false, res.StatusCode, res.Description);
                    }

                    lastSuccessfulCompletedUpdate = _dateTimeProvider.UtcNow;

                    _logger.LogDebug("Feed import Succeeded for page {PageNumber}.", currentPageNumber);

                    // Update feed progress tracking after successful page processing
                    feed.CurrentPage = currentPageNumber;
                    _dbcontext.Entry(feed).Property(f => f.CurrentPage).IsModified = true;

                    // Saving after each page makes the page cursor, any pending status change and
                    // any other flagged columns durable before the next download, which is what
                    // allows an interrupted run to resume.
                    await _dbcontext.SaveChangesAsync();

                    // after successful page download and database saving, reset the failure count and unpause the feed if needed
                    await ResetFeedErrorCountAndUnpauseIfNeededAsync(feed);
                }

                // Incremented after both branches; if the page was not full, the loop then ends on
                // hasMorePages.
                currentPageNumber++;

            } while (hasMorePages);

            // Reaching this point means the last page was not full, so an initial download still
            // marked InProgress is finished.
            if (feed.InitialDownloadStatus == InitialDownloadStatus.InProgress)
            {
                // switch from initial download to incremental
                feed.InitialDownloadStatus = InitialDownloadStatus.Completed;
                _dbcontext.Entry(feed).Property(f => f.InitialDownloadStatus).IsModified = true;
            }

            // Download end - reset current page tracking
            feed.CurrentPage = null;
            // With the cursor cleared, the next run starts at page 1.
            _dbcontext.Entry(feed).Property(f => f.CurrentPage).IsModified = true;

            // Store the last downloaded item timestamp for incremental downloads
            if (lastIndicatorUpdatedAtTimestamp.HasValue)
            {
                // The next incremental run starts from the earlier of this value and
                // LastSuccessfulUpdate.
                feed.LastDownloadedItemTimestamp = lastIndicatorUpdatedAtTimestamp.Value;
                _dbcontext.Entry(feed).Property(f => f.LastDownloadedItemTimestamp).IsModified = true;
            }
            else
            {
                // If no indicators processed, set to the download completion time
                var completionTimestamp = _dateTimeProvider.UtcNow.DateTimeToUnixTimestamp();
                // With no indicators in the whole run, the cursor moves to now. The next
                // incremental start is still the earlier of this value and LastSuccessfulUpdate.
                feed.LastDownloadedItemTimestamp = completionTimestamp;
                _dbcontext.Entry(feed).Property(f => f.LastDownloadedItemTimestamp).IsModified = true;
            }

            // Saves the status, cursor and timestamp before MarkFeedAsUpdatedAsync performs its
            // own save.
            await _dbcontext.SaveChangesAsync();

            // Note: Feed error count and pause status are tracked per page. Initial/incremental diffs per operaiton and resume on next cycle page as needed.
            await MarkFeedAsUpdatedAsync(
                id: feed.Id,
                lastSuccessfulCheck: successfullyCompletedCheck,
                lastSuccessfulUpdate: lastSuccessfulCompletedUpdate,
                lastDownloadedFeedContentHash: null
            );

            _logger.LogDebug("Feed import Succeeded.");
            return new ServiceResponse<bool>(true, ResponseStatus.FeedUpdatedSuccessfully);
        }
        catch (Exception ex)
        {
            // Unexpected exceptions, including ones raised by saves inside the loop, are recorded
            // as a feed failure like any other, so they also count toward the three-failure pause.
            _logger.LogError(ex, "Error in UpdateMispApiFeed: {Msg}", ex.Message);
            _logger.LogDebug(ex.ToString());

            // Record error and manage pause status
            await RecordFeedErrorAndPauseFeedIfNeededAsync(
                feed,
                ex.Message,
                exception: ex,
                context: "Unexpected exception in UpdateMispApiFeed"
            );

            return new ServiceResponse<bool>(false, ResponseStatus.BackendError, $"Unexpected error encountered while updating ({feed.Name}) feed.");
        }
        finally
        {
            _logger.LogDebug("Exiting UpdateMispApiFeed for feed: ({Name})", feed.Name);
        }
    }

    /// <summary>
    /// Scheduled entry point. It asks SettingsService for the feeds that are due and updates them
    /// one at a time under the same memory-cache lock as DownloadFeedUpdatesAsync. Updates are not
    /// forced, so the unchanged-hash skip, the backoff and the pause window all apply.
    /// </summary>
    public async Task<ServiceResponse<bool>> UpdateOutdatedFeeds()
    {
        try
        {
            _logger.LogDebug("Running UpdateOutdatedFeeds");
            // updated feeds are the ones that are enabled and their last check date has been passed based on their respective interval configuration. See SettingsService.GetOutdatedFeedsAsync
            var outdatedFeedsRes = await _settingsService.GetOutdatedFeedsAsync();
            // A failed lookup and an empty list both return a NotFound failure. A successful
            // response with null Data passes this check, and the loop below then runs over an
            // empty list.
            if (!outdatedFeedsRes.Success || outdatedFeedsRes.Data?.Count == 0)
            {
                _logger.LogDebug("No enabled feeds were found.");
                return new ServiceResponse<bool>(false, ResponseStatus.NotFound, "No enabled feeds were found.");
            }

            foreach (var feed in outdatedFeedsRes.Data ?? new List<Feed>())
            {
                _logger.LogInformation("Running scheduled update for feed: {Name}...", feed.Name);

                // check if the feed is already being updated by another task
                if (IsFeedBeingUpdated(feed.Id))
                {
                    // A feed locked by a manual run or another scheduled run is skipped, not
                    // waited for.
                    _logger.LogInformation("Feed: ({Name}) is already being updated by another task, thus skipping it...", feed.Name);
                    continue;
                }

                // set lock to prevent other tasks from trying to update the feed if their run at the same time with this one
                SetFeedUpdateLock(feed.Id);

                // UpdateFeed catches its own exceptions and returns a response, so a failing feed
                // does not stop the loop from moving to the next one.
                var updateFeedRes = await UpdateFeed(feed, false);
                if (updateFeedRes.Success)
                {
                    if (updateFeedRes.StatusCode == ResponseStatus.FeedUpdatedSuccessfully)
                    {
                        _logger.LogInformation("Feed: ({Name}) updated successfully.", feed.Name);
                    }
                    else if (updateFeedRes.StatusCode == ResponseStatus.FeedIsAlreadyUpToDate)
                    {
                        _logger.LogInformation("Feed: ({Name}) is already up-to-date.", feed.Name);
                    }
                    else
                    {
                        _logger.LogWarning("Unknown Feed update results status.");
                    }
                }
                else
                {
                    _logger.LogWarning("Feed: ({Name}) was not updated, {Description}", feed.Name, updateFeedRes.Description);
                    // disable the feed if it was not authorized to update for 15 minutes, this feed could have been deleted or have had its access revoked
                    if (feed.AuthData?.AuthType == FeedAuthType.SecretCode)
                    {
                        // The feed is disabled only when all of these hold: the update failed, the
                        // feed uses SecretCode auth, its SecretCode is blank, and UpdatedAt is
                        // more than 15 minutes old. Example: with UpdatedAt at 12:00, a failure at
                        // 12:16 disables the feed and a failure at 12:10 does not.
                        if (string.IsNullOrWhiteSpace(feed.AuthData?.SecretCode) && feed.UpdatedAt.AddMinutes(15) < _dateTimeProvider.UtcNow)
                        {
                            // Attaching before the changes lets the explicit IsModified flags
                            // write only Status and UpdatedAt.
                            _dbcontext.Attach(feed);
                            feed.Status = FeedStatus.Disabled; // disable the feed. We do not handle MFA validation from within the app, so if the feed MFA code becomes invalid after a certain time then the feed would never be updated, and won't be of any use, as a security precaution if an admin forgot to disable the feed it'll do it on its own after 15 minutes.
                            _dbcontext.Entry(feed).Property(f => f.Status).IsModified = true;
                            feed.UpdatedAt = _dateTimeProvider.UtcNow;
                            _dbcontext.Entry(feed).Property(f => f.UpdatedAt).IsModified = true;
                            await _dbcontext.SaveChangesAsync();
                        }
                    }
                }

                // clear the lock
                ClearFeedUpdateLock(feed.Id);
            }

            _logger.LogDebug("Exiting UpdateOutdatedFeeds Successfully");
            return new ServiceResponse<bool>(true, ResponseStatus.Ok);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in UpdateOutdatedFeeds: {Msg}", ex.Message);
            _logger.LogDebug(ex.ToString()); // safe, we won't be logging feed content in the production/release builds.
            return new ServiceResponse<bool>(false, ResponseStatus.BackendError, $"Unexpected error encountered while running UpdateOutdatedFeeds.");
        }
    }

    /// <summary>
    /// Downloads a rule set through GenericSuricataRulsetFeed and chains the file hashes as
    /// UpdateIOCsFeed does, so unchanged content is skipped. It wraps each file as an IFormFile,
    /// resolves the deployment template, and passes everything to ImportRulesFromFileAsync with the
    /// feed's rule-status settings.
    /// </summary>
    private async Task<ServiceResponse<bool>> UpdateRulesFeed(Feed feed, bool forceUpdate = false)
    {
        try
        {
            _logger.LogDebug("Running UpdateRulesFeed for feed: ({Name})", feed.Name);

            ThreatIntelligenceFeed? feedHelper = new GenericSuricataRulsetFeed(_httpClientFactory, _logger);

            var feedContent = await _resourceManager.ExecuteWithIoSemaphoreAsync(async () =>
            {
                return await feedHelper.DownloadFeedContentAsync(feed);
            }, $"DownloadFeed-{feed.Name}");
            if (!feedContent.Success)
            {
                _logger.LogDebug("Exiting UpdateRulesFeed without updating the feed: ({Name}), {Description}", feed.Name, feedContent.Description);
                return new ServiceResponse<bool>(false, feedContent.StatusCode, feedContent.Description);
            }

            _logger.LogDebug("Downloaded feed: ({Name}) content successfully, found {Count} file(s).", feed.Name, feedContent.Data.Count);

            string finalHash = "";
            foreach (var file in feedContent.Data)
            {
                var hash = feedHelper.GetSHA256Hash(file.Value);
                _logger.LogTraceIfDebugBuild($"feed file ({file.Key}) content hash: " + hash);
                finalHash = feedHelper.GetSHA256Hash(finalHash + hash);
            }

            // avoid reimporting the file if the feed has already been imported and doesn't contain any updates
            if (finalHash == feed.LastDownloadedVersionHash)
            {
                // update the feed table's feed last check and update dates as needed
                await MarkFeedAsUpdatedAsync(id: feed.Id, lastSuccessfulCheck: _dateTimeProvider.UtcNow, lastSuccessfulUpdate: _dateTimeProvider.UtcNow, lastDownloadedFeedContentHash: finalHash);

                if (!forceUpdate)
                {
                    _logger.LogDebug("Skipping the import of feed: ({Name}) since the feed content hash is the same as the one downloaded last time.", feed.Name);
                    return new ServiceResponse<bool>(true, ResponseStatus.FeedIsAlreadyUpToDate, "Skipping the import of feed: (" + feed.Name + ") since the feed content hash is the same as the one downloaded last time.");
                }
            }

            // build the necessary parameters then send an ImportRulesFromFile request
            List<IFormFile> filesList = new();
            // Each file becomes a FormFile covering its whole stream, offset 0 to Length, with the
            // file key used as both form name and file name. The import service therefore receives
            // the same files the hash was computed from.
            foreach (var file in feedContent.Data)
            {
                filesList.Add(new FormFile(file.Value, 0, file.Value.Length, file.Key, file.Key));
            }

            // determine deployment mode based on feed configuration
            var deploymentMode = DeploymentMode.Default;
            IdsRuleDeploymentTemplate? deploymentTemplate = null;

            // A DeploymentTemplateId switches the mode to Custom and loads the template by id.
            // This query works whether or not the caller loaded the DeploymentTemplate navigation.
            if (feed.DeploymentTemplateId.HasValue)
            {
                deploymentMode = DeploymentMode.Custom;
                deploymentTemplate = await _dbcontext.IdsRuleDeploymentTemplates
                    .FirstOrDefaultAsync(t => t.Id == feed.DeploymentTemplateId.Value);

                // An id with no matching template falls back to Default with a null template
                // instead of failing the update.
                if (deploymentTemplate == null)
                {
                    _logger.LogWarning("Deployment template with ID {TemplateId} for feed {FeedName} was not found. Using default deployment mode.",
                        feed.DeploymentTemplateId.Value, feed.Name);
                    deploymentMode = DeploymentMode.Default;
                }
            }

            // import the parsed data
            var importResult = await _idsRuleService.ImportRulesFromFileAsync(filesList,
                                                                            feed.StatusForNewRule,
                                                                            feed.StatusForNewRuleRev,
                                                                            feed.StatusForCurrentRuleRev,
                                                                            feed.ImportOldRuleRev,
                                                                            feed.Name,
                                                                            deploymentMode,
                                                                            deploymentTemplate,
                                                                            comment: "Feed: " + feed.Name);

            // On failure the stored hash is left as it was, so the next run downloads and imports
            // the same content again.
            if (!importResult.Success)
            {
                _logger.LogDebug("Feed import failed, {Description}.", importResult.Description);
                return new ServiceResponse<bool>(false, importResult.StatusCode, importResult.Description);
            }

            await MarkFeedAsUpdatedAsync(
                id: feed.Id,
                lastSuccessfulCheck: _dateTimeProvider.UtcNow,
                lastSuccessfulUpdate: _dateTimeProvider.UtcNow,
                lastDownloadedFeedContentHash: finalHash
            );

            _logger.LogInformation("Feed import Succeeded, Total number of lines: {TotalNumberOfLines}, Commented or empty lines: {CommentedOrEmptyLines}, Successfully parsed rules: {SuccessfullyParsedRules}, Rules failed parsing: {RulesFailedParsing}, Rules added: {RulesAdded}, Rules skipped: {RulesSkipped}, Duplicated rules in file: {DuplicatedRulesInFile}", importResult.Data.TotalNumberOfLines, importResult.Data.CommentedOrEmptyLines, importResult.Data.SuccessfullyParsedRules, importResult.Data.RulesFailedParsing, importResult.Data.RulesAdded, importResult.Data.RulesSkipped, importResult.Data.DuplicatedRulesInFile);
            return new ServiceResponse<bool>(true, ResponseStatus.FeedUpdatedSuccessfully, true);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in UpdateRulesFeed: {Msg}", ex.Message);
            _logger.LogDebug(ex.ToString()); // safe, we won't be logging feed content in the production/release builds.
            return new ServiceResponse<bool>(false, ResponseStatus.BackendError, $"Unexpected error encountered while updating ({feed.Name}) feed.");
        }
        finally
        {
            _logger.LogDebug("Exiting UpdateRulesFeed for feed: ({Name})", feed.Name);
        }
    }

    /// <summary>
    /// Walks every collection on a TAXII server with the same backoff, pause and start-timestamp
    /// rules as UpdateMispApiFeed, paging each collection with a page size discovered for that
    /// collection. Progress is kept as CurrentCollectionPath plus CurrentPage, so a run resumes at
    /// the collection and page last saved and skips the collections before it. One
    /// LastDownloadedItemTimestamp is shared by all collections.
    /// </summary>
    private async Task<ServiceResponse<bool>> UpdateTaxiiFeed(Feed feed, bool forceUpdate = false)
    {
        try
        {
            _logger.LogDebug("Running UpdateTaxiiFeed for feed: ({Name})", feed.Name);

            // This one helper instance is used for discovery, collection listing, limit discovery
            // and every page download, in that order.
            var feedHelper = new TaxiiFeed(_httpClientFactory, _logger);

            // TAXII 2.1 feeds can have multiple collections, each collection is treated independently
            // First load will download configured days events, then each update will track last event date per collection

            // determine if we should skip this update (backoff strategy)
            if (!forceUpdate && feed.ConsecutiveFailureCount >= 10)
            {
                var daysSinceLastUpdate = feed.LastSuccessfulUpdate;
                // Same one-day backoff after 10 or more failures as in UpdateMispApiFeed.
                if (daysSinceLastUpdate.AddDays(1) > _dateTimeProvider.UtcNow)
                {
                    _logger.LogWarning("Feed: ({Name}) has {FailureCount} consecutive failures and was last checked at {LastCheck}. Skipping update to avoid repeated failures. Manual intervention may be required.",
                        feed.Name, feed.ConsecutiveFailureCount, feed.LastSuccessfulCheck);
                    return new ServiceResponse<bool>(true, ResponseStatus.FeedIsAlreadyUpToDate,
                        $"Feed: ({feed.Name}) has {feed.ConsecutiveFailureCount} consecutive failures. Skipping update.");
                }
            }

            // determine if we should skip this update (Paused if the feed encountered too many consecutive errors)
            // If feed is paused it'll always attempt an update at least once every 3 hours, and if successful will unpause it
            if (!forceUpdate && feed.PausedAt is not null)
            {
                // Same 3-hour pause window as in UpdateMispApiFeed, counted from the first pause.
                if (feed.PausedAt.Value.AddHours(3) > _dateTimeProvider.UtcNow)
                {
                    _logger.LogWarning("Feed: ({Name}) is Paused. Skipping update.", feed.Name);
                    return new ServiceResponse<bool>(true, ResponseStatus.FeedIsAlreadyUpToDate, $"Feed: ({feed.Name}) is Paused.");
                }
            }

            // defensive: dont allow negative since this doesn't make sense
            if (feed.InitialDownloadRangeDays < 0)
            {
                _logger.LogWarning("Feed: ({Name}) has negative InitialDownloadRangeDays: {Days}. Resetting to 0.", feed.Name, feed.InitialDownloadRangeDays);
                feed.InitialDownloadRangeDays = 0;
                _dbcontext.Entry(feed).Property(f => f.InitialDownloadRangeDays).IsModified = true;
            }

            // Discover the TAXII server, then all collections in it
            _logger.LogDebug("Discovering TAXII server and collections for feed: ({Name})...", feed.Name);
            // Discovery runs outside the I/O semaphore and has to come before GetCollectionsAsync.
            // That call takes no arguments, so it works from what this call left on the helper.
            var discoveryResult = await feedHelper.DownloadFeedContentAsync(feed, true);
            if (!discoveryResult.Success)
            {
                await RecordFeedErrorAndPauseFeedIfNeededAsync(
                    feed,
                    discoveryResult.Description ?? "TAXII server discovery failed",
                    context: "TAXII server discovery"
                );
                return new ServiceResponse<bool>(false, discoveryResult.StatusCode, discoveryResult.Description);
            }

            var collectionsResult = await feedHelper.GetCollectionsAsync();
            if (!collectionsResult.Success)
            {
                await RecordFeedErrorAndPauseFeedIfNeededAsync(
                    feed,
                    collectionsResult.Description ?? "Failed to get TAXII collections",
                    context: "TAXII collections discovery"
                );
                return new ServiceResponse<bool>(false, collectionsResult.StatusCode, collectionsResult.Description);
            }

            var collections = collectionsResult.Data;
            // Finding no readable collections counts as a failure and increments the consecutive
            // failure count, so three such runs in a row pause the feed.
            if (collections == null || !collections.Any())
            {
                var noCollectionsMessage = $"No readable collections found in TAXII server for feed: ({feed.Name})";
                _logger.LogDebug(noCollectionsMessage);
                await RecordFeedErrorAndPauseFeedIfNeededAsync(
                    feed,
                    noCollectionsMessage,
                    context: "TAXII collections discovery"
                );
                return new ServiceResponse<bool>(false, ResponseStatus.BackendError, noCollectionsMessage);
            }

            _logger.LogDebug("Found {Count} collections in TAXII server for feed: ({Name})", collections.Count, feed.Name);

            // Determine initial download timestamp for the entire feed (shared across all collections)
            long? downloadFromTimestamp = null;

            // One start timestamp is computed for the whole feed and used for every collection, by
            // the same rules as in UpdateMispApiFeed. No start page is chosen here because that is
            // decided per collection.
            if ((feed.Type == FeedType.TAXII && feed.InitialDownloadStatus == InitialDownloadStatus.NotStarted) ||
                feed.InitialDownloadStatus == InitialDownloadStatus.NotStarted)
            {
                _logger.LogDebug("Starting Initial Download for Feed: ({Name})...", feed.Name);
                downloadFromTimestamp = new DateTimeOffset(_dateTimeProvider.UtcNow.AddDays(feed.InitialDownloadRangeDays > 0 ? -feed.InitialDownloadRangeDays : 0)).ToUnixTimeSeconds();
                _logger.LogDebug("Initial Download for Feed: ({Name}) will start from timestamp: {Timestamp} (Last {Days} days).", feed.Name, downloadFromTimestamp, feed.InitialDownloadRangeDays);

                feed.InitialDownloadStatus = InitialDownloadStatus.InProgress;
                _dbcontext.Entry(feed).Property(f => f.InitialDownloadStatus).IsModified = true;
            }
            else if (feed.InitialDownloadStatus == InitialDownloadStatus.InProgress)
            {
                // Always use the range days setting for the initial download timestamp during InitialDownload
                downloadFromTimestamp = new DateTimeOffset(_dateTimeProvider.UtcNow.AddDays(feed.InitialDownloadRangeDays > 0 ? -feed.InitialDownloadRangeDays : 0)).ToUnixTimeSeconds();
            }
            else if (feed.InitialDownloadStatus == InitialDownloadStatus.Completed)
            {
                // incremental download (after initial single page initial download timestamp check the feed last update timestamp and only download items added since then, or the last download time
                downloadFromTimestamp = Math.Min(new DateTimeOffset(feed.LastSuccessfulUpdate).ToUnixTimeSeconds(), feed.LastDownloadedItemTimestamp.GetValueOrDefault());
            }
            else
            {
                _logger.LogError("Invalid InitialDownloadStatus for Feed: ({Name}).", feed.Name);
                return new ServiceResponse<bool>(false, ResponseStatus.BackendError, $"Invalid InitialDownloadStatus for Feed: ({feed.Name}).");
            }

            // lastIndicatorUpdatedAtTimestamp is overwritten by each page with indicators across
            // all collections, so it ends as the newest UpdatedAt of the last such page processed.
            DateTime? successfullyCompletedCheck = null;
            DateTime? lastSuccessfulCompletedUpdate = null;
            long? lastIndicatorUpdatedAtTimestamp = null;
            // Set when a resumed run skips collections, which this run then does not walk.
            var skippedCollections = false;

            // process each collection independently for downloading only
            foreach (var collection in collections)
            {
                // Resume logic: skip collections until the one recorded in CurrentCollectionPath is reached
                if (!string.IsNullOrWhiteSpace(feed.CurrentCollectionPath) && collection.CollectionPath != feed.CurrentCollectionPath)
                {
                    // When a resume point is stored, each collection before it in the server's
                    // order is skipped. Once that collection finishes the path is cleared, and
                    // later collections are processed normally. If no listed collection matches
                    // the stored path, all of them are skipped.
                    _logger.LogDebug("Skipping collection {Title} ({Id}) - not the resume point", collection.Title, collection.Id);
                    skippedCollections = true;
                    continue;
                }

                _logger.LogDebug("Processing collection: {Title} ({Id}) for feed: ({Name})", collection.Title, collection.Id, feed.Name);

                // Discover server item limit for this collection
                var serverLimitResult = await feedHelper.DiscoverServerLimitAsync(
                    collection.CollectionPath,
                    downloadFromTimestamp,
                    feed.ItemsPerPage);

                // The page size is the server's discovered limit when discovery succeeds,
                // otherwise ItemsPerPage. Example: ItemsPerPage 1000 and a server limit of 500
                // give pages of 500, and only a page with 500 or more objects leads to another
                // request.
                long effectiveLimit;
                if (!serverLimitResult.Success)
                {
                    _logger.LogWarning("Failed to discover server limit for collection {Collection}: {Error}. Using default limit {Limit}.",
                        collection.Title, serverLimitResult.Description, feed.ItemsPerPage);
                    effectiveLimit = feed.ItemsPerPage;
                }
                else
                {
                    effectiveLimit = serverLimitResult.Data;
                    // Warning if server limit is lower than requested
                    if (effectiveLimit < feed.ItemsPerPage)
                    {
                        _logger.LogWarning("TAXII server imposed a lower limit ({ServerLimit}) than requested ({Requested}) for collection {Collection} of feed ({Feed}). This may result in slower downloads due to smaller page sizes.",
                            effectiveLimit, feed.ItemsPerPage, collection.Title, feed.Name);
                    }
                    else
                    {
                        _logger.LogDebug("Using discovered server limit: {Limit} items per page for collection {Collection}", effectiveLimit, collection.Title);
                    }
                }

                // Determine starting page for this collection (resume logic or fresh start)
                var currentPageNumber = collection.CollectionPath == feed.CurrentCollectionPath && feed.CurrentPage.HasValue
                    ? feed.CurrentPage.Value
                    : 1;

                // Only the resume collection starts at the saved CurrentPage, its last saved page,
                // which is fetched again; every other collection starts at page 1.
                _logger.LogDebug("Starting from page {Page} for collection {Title}", currentPageNumber, collection.Title);

                var hasMorePages = false;

                // Download and process feed content with pagination
                do
                {
                    _logger.LogDebug("Downloading Feed Content for Feed: ({Name}), Collection: {Collection}, Page: {PageNumber}, Items Per Page: {Limit}, From Timestamp: {Timestamp}...",
                        feed.Name, collection.Title, currentPageNumber, effectiveLimit, downloadFromTimestamp);

                    // The long limit is cast to int for the download, and each page takes the I/O
                    // semaphore separately.
                    var feedContent = await _resourceManager.ExecuteWithIoSemaphoreAsync(async () =>
                    {
                        return await feedHelper.DownloadFeedContentAsync(feed, downloadFromTimestamp: downloadFromTimestamp, page: currentPageNumber, limit: (int)effectiveLimit, collectionPath: collection.CollectionPath);
                    }, $"DownloadFeed-{feed.Name}-{collection.Id}-Page{currentPageNumber}");

                    // The failure is recorded with the collection and page in its context. Pages
                    // already saved keep CurrentCollectionPath and CurrentPage for the next run.
                    if (!feedContent.Success)
                    {
                        await RecordFeedErrorAndPauseFeedIfNeededAsync(
                            feed,
                            feedContent.Description ?? "Feed download failed",
                            httpStatusCode: feedContent.StatusCode != ResponseStatus.BackendError ? (int?)feedContent.StatusCode : null,
                            pageNumber: currentPageNumber,
                            context: $"TAXII download failed for collection {collection.Title}, page {currentPageNumber}"
                        );

                        _logger.LogDebug("Exiting UpdateTaxiiFeed without updating the feed: ({Name}), {Description}", feed.Name, feedContent.Description);
                        return new ServiceResponse<bool>(false, feedContent.StatusCode, feedContent.Description);
                    }

                    successfullyCompletedCheck = _dateTimeProvider.UtcNow;

                    var recordsStreams = feedContent.Data.Select(f => f.Value).ToList();

                    // Process this page
                    var parsingResult = await feedHelper.GetIndicatorsAsync(recordsStreams, feed.FormatSettings);
                    if (!parsingResult.Success)
                    {
                        await RecordFeedErrorAndPauseFeedIfNeededAsync(
                            feed,
                            parsingResult.Description ?? "Failed to parse indicators",
                            pageNumber: currentPageNumber,
                            context: $"Failed to parse indicators from collection {collection.Title}, page {currentPageNumber}"
                        );

                        return new ServiceResponse<bool>(false, parsingResult.StatusCode, parsingResult.Description);
                    }

                    // Track if this page has more data to continue processing
                    // Compare the total TAXII objects on the page (not only the valid indicators) against the effective limit,
                    // so pagination continues even if a page had 0 valid indicators but the server returned a full page of objects
                    var rawObjectsCount = parsingResult.Data.TotalIndicatorObjects;
                    // Example: with a limit of 500, a page of 500 raw objects of which none are
                    // valid still requests the next page, while 120 objects stop after this page.
                    hasMorePages = (rawObjectsCount >= effectiveLimit);

                    _logger.LogDebug("Collection {Collection}, page {PageNumber}: received {RawCount} raw objects, parsed {ParsedCount} valid indicators, effective limit {Limit}, has more pages: {HasMorePages}",
                        collection.Title, currentPageNumber, rawObjectsCount, parsingResult.Data.Indicators.Count, effectiveLimit, hasMorePages);

                    // Track timestamps
                    if (parsingResult.Data.Indicators.Count > 0)
                    {
                        lastIndicatorUpdatedAtTimestamp = parsingResult.Data.Indicators.Max(i => i.Key.UpdatedAt.DateTimeToUnixTimestamp());
                        _logger.LogDebug("Last Downloaded Item Timestamp for collection {Collection}, page {PageNumber} is {Timestamp}.", collection.Title, currentPageNumber, lastIndicatorUpdatedAtTimestamp);
                    }

                    // If no objects downloaded from this collection page or no valid indicators parsed, handle accordingly
                    if (parsingResult.Data.TotalIndicatorObjects == 0)
                    {
                        // An empty page ends this collection's loop, because 0 is below any
                        // positive limit; nothing is imported or saved for it.
                        _logger.LogDebug("No objects found in collection {Title}, page {PageNumber} for feed: ({Name}).", collection.Title, currentPageNumber, feed.Name);

                        // Mark this collection as completed
                        if(!lastSuccessfulCompletedUpdate.HasValue)
                        {
                            lastSuccessfulCompletedUpdate = _dateTimeProvider.UtcNow; // mark as successful update if we reached the end of this collection without errors
                        }

                    }
                    else if (parsingResult.Data.Indicators.Count == 0)
                    {
                        // Raw objects received but none valid (e.g., all deleted/revoked), but pagination continues due to count-based indicator
                        _logger.LogDebug("No valid indicators found in collection {Title}, page {PageNumber} for feed: ({Name}), but received {RawCount} raw objects. Continuing pagination.", collection.Title, currentPageNumber, feed.Name, rawObjectsCount);
                        // In a do-while loop, continue jumps to the while condition. The page
                        // number is advanced here, and hasMorePages, computed above, decides
                        // whether the next page is fetched. No cursor is saved for such pages.
                        currentPageNumber++;
                        continue; // Skip import and progress save, go to next page
                    }
                    else
                    {
                        _logger.LogDebug("Extracted {Count} valid indicators from {RawCount} raw objects in collection {Collection}, page {Page} of Feed: ({Name}).", parsingResult.Data.Indicators.Count, rawObjectsCount, collection.Title, currentPageNumber, feed.Name);

                        _logger.LogDebug("Started Importing {Count} Indicators from collection {Collection}, page {Page} of Feed: ({Name})...", parsingResult.Data.Indicators.Count, collection.Title, currentPageNumber, feed.Name);

                        ServiceResponse<CreateIndicatorsOutputDto> res = await _indicatorService.CreateIndicatorsAsync(parsingResult.Data.Indicators,
                                    status: null,
                                    score: feed.IndicatorsScore,
                                    expireAfterSeconds: feed.ExpireIndicatorsAfter,
                                    importedFrom: feed.Name);

                        _logger.LogDebug("Finished Importing Indicators from collection {Collection}, page {Page} of Feed: ({Name})...", collection.Title, currentPageNumber, feed.Name);

                        // An import failure stops the whole feed run and leaves the cursor at the
                        // last saved page of this collection.
                        if (!res.Success)
                        {
                            await RecordFeedErrorAndPauseFeedIfNeededAsync(
                                feed,
                                res.Description ?? "Failed to import indicators",
                                pageNumber: currentPageNumber,
                                context: $"Failed to import indicators from collection {collection.Title}, page {currentPageNumber}"
                            );

                            _logger.LogDebug("Feed import failed, {Description}.", res.Description);
                            return new ServiceResponse<bool>(false, res.StatusCode, res.Description);
                        }

                        lastSuccessfulCompletedUpdate = _dateTimeProvider.UtcNow;

                        _logger.LogDebug("Feed import Succeeded for collection {Collection}, page {PageNumber}.", collection.Title, currentPageNumber);

                        // Update feed progress tracking after successful page processing
                        feed.CurrentCollectionPath = collection.CollectionPath;
                        feed.CurrentPage = currentPageNumber;
                        feed.LastDownloadedItemTimestamp = lastIndicatorUpdatedAtTimestamp ?? feed.LastDownloadedItemTimestamp; // preserve existing if no new items
                        _dbcontext.Entry(feed).Property(f => f.CurrentCollectionPath).IsModified = true;
                        _dbcontext.Entry(feed).Property(f => f.CurrentPage).IsModified = true;
                        _dbcontext.Entry(feed).Property(f => f.LastDownloadedItemTimestamp).IsModified = true;
                        // Saving the collection path, page and item timestamp after each imported
                        // page lets an interrupted run resume at this collection and page.
                        await _dbcontext.SaveChangesAsync();

                        // after successful page download and database saving, reset the failure count and unpause the feed if needed
                        await ResetFeedErrorCountAndUnpauseIfNeededAsync(feed);
                    }

                    currentPageNumber++;

                } while (hasMorePages);

                _logger.LogDebug("Finished processing collection: {Title} ({Id}) for feed: ({Name})", collection.Title, collection.Id, feed.Name);

                // Clear collection tracking after completing a collection successfully
                if (collection.CollectionPath == feed.CurrentCollectionPath)
                {
                    // Clearing the resume point here lets the skip check at the top of the loop
                    // process every later collection.
                    feed.CurrentCollectionPath = null;
                    feed.CurrentPage = null;
                    _dbcontext.Entry(feed).Property(f => f.CurrentCollectionPath).IsModified = true;
                    _dbcontext.Entry(feed).Property(f => f.CurrentPage).IsModified = true;
                    await _dbcontext.SaveChangesAsync();
                }
            }
            // END TAXII feed download is finished at this point
            _logger.LogDebug("Completed processing all collections for feed: ({Name})", feed.Name);

            // Every collection was walked without an early return, so a pending initial download
            // becomes Completed.
            if (feed.InitialDownloadStatus == InitialDownloadStatus.InProgress)
            {
                // switch from initial download to incremental
                feed.InitialDownloadStatus = InitialDownloadStatus.Completed;
                _dbcontext.Entry(feed).Property(f => f.InitialDownloadStatus).IsModified = true;
            }

            // Download end - reset current page tracking
            feed.CurrentCollectionPath = null;
            feed.CurrentPage = null;
            _dbcontext.Entry(feed).Property(f => f.CurrentCollectionPath).IsModified = true;
            _dbcontext.Entry(feed).Property(f => f.CurrentPage).IsModified = true;

            // A run that skipped collections keeps the cursor where it started, so the next run
            // walks the skipped ones again and gets what they gained since the failed run.
            if (skippedCollections) lastIndicatorUpdatedAtTimestamp = downloadFromTimestamp;

            // Store the last downloaded item timestamp for incremental downloads
            if (lastIndicatorUpdatedAtTimestamp.HasValue)
            {
                // Without skipped collections, this is the newest UpdatedAt of the last page with
                // indicators; after a run that skipped collections, it is this run's start
                // timestamp.
                feed.LastDownloadedItemTimestamp = lastIndicatorUpdatedAtTimestamp.Value;
                _dbcontext.Entry(feed).Property(f => f.LastDownloadedItemTimestamp).IsModified = true;
            }
            else
            {
                // If no indicators processed, set to the download completion time
                var completionTimestamp = _dateTimeProvider.UtcNow.DateTimeToUnixTimestamp();
                // With no indicators and no skipped collections, the cursor moves to now. The next
                // incremental start is still the earlier of this value and LastSuccessfulUpdate.
                feed.LastDownloadedItemTimestamp = completionTimestamp;
                _dbcontext.Entry(feed).Property(f => f.LastDownloadedItemTimestamp).IsModified = true;
            }

            await _dbcontext.SaveChangesAsync();

            // Note: Feed error count and pause status are tracked per page. Download and import are paginated, it resumes on next cycle from recorded page/collection/limit/timestamp information.
            await MarkFeedAsUpdatedAsync(
                id: feed.Id,
                lastSuccessfulCheck: successfullyCompletedCheck,
                lastSuccessfulUpdate: lastSuccessfulCompletedUpdate,
                lastDownloadedFeedContentHash: null
            );

            _logger.LogDebug("Feed import Succeeded.");
            return new ServiceResponse<bool>(true, ResponseStatus.FeedUpdatedSuccessfully);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in UpdateTaxiiFeed: {Msg}", ex.Message);
            _logger.LogDebug(ex.ToString());

            // Exceptions, including ones from saves and from the discovery calls, are recorded as
            // a feed failure and count toward the pause.
            await RecordFeedErrorAndPauseFeedIfNeededAsync(
                feed,
                ex.Message,
                exception: ex,
                context: "Unexpected exception in UpdateTaxiiFeed"
            );

            return new ServiceResponse<bool>(false, ResponseStatus.BackendError, $"Unexpected error encountered while updating ({feed.Name}) feed.");
        }
        finally
        {
            _logger.LogDebug("Exiting UpdateTaxiiFeed for feed: ({Name})", feed.Name);
        }
    }

    /// <summary>
    /// Checks a feed definition before it is stored. It normalises MISP_Feed URLs, rejects
    /// duplicate names or URLs and missing paging settings, builds a temporary Feed with format and
    /// auth settings, and runs one download with the matching helper. Only the download result is
    /// returned, and nothing is written to the database.
    /// </summary>
    public async Task<ServiceResponse<bool>> VerifyNewFeedAsync(addNewFeedInputDto input)
    {
        try
        {
            _logger.LogDebug("Running VerifyNewFeedAsync for feed: ({Name}) with URL: {Url}", input.Name, input.Url);

            // MISP_Feed URLs are normalised to exactly one trailing slash before the duplicate
            // check, so a path ending in feed, feed/ or feed// compares as the same URL.
            if (input.Type == FeedType.MISP_Feed)
            {
                // Ensure URL ends with trailing slash for MISP Feed (text-based feed)
                input.Url = input.Url.TrimEnd('/') + '/';
            }

            // make sure another feed with same name or URL don't already exist
            var previousFeed = await _dbcontext.Feeds.AsNoTracking()
                                    .Where(f => f.Name.ToLower() == input.Name.ToLower() || f.Url == input.Url)
                                    .FirstOrDefaultAsync();
            // Names are compared case-insensitively by lowering both sides, and URLs exactly; a
            // match on either rejects the new feed.
            if (previousFeed != null)
            {
                _logger.LogWarning("Feed with the same Name or URL already exists.");
                return new ServiceResponse<bool>(false, ResponseStatus.BadRequest, "Feed with the same Name or URL already exists.");
            }

            // Validate MISP/Taxii-specific fields
            if (input.Type == FeedType.MISP_API || input.Type == FeedType.TAXII)
            {
                // Both values only have to be present. They are not copied onto the test feed,
                // which is verified with the page and limit chosen below.
                if (!input.ItemsPerPage.HasValue)
                {
                    return new ServiceResponse<bool>(false, ResponseStatus.BadRequest, "Items Per Page is required for MISP API and TAXII feeds.");
                }
                if (!input.InitialDownloadRangeDays.HasValue)
                {
                    return new ServiceResponse<bool>(false, ResponseStatus.BadRequest, "Initial Download Range Days is required for MISP API and TAXII feeds.");
                }
            }

            // init a feed object to run feed operations later
            var feed = new Feed();
            feed.Name = input.Name;
            feed.Url = input.Url;
            // The null-forgiving operator only silences the compiler. A null IgnoreTlsErrors
            // throws at .Value and ends in the catch block's BackendError response.
            feed.IgnoreTlsErrors = input.IgnoreTlsErrors!.Value;
            feed.Type = input.Type;

            var feedFormatSettings = new FeedFormatSettings();
            // Only IOC feeds copy format settings from the input, and only the fields that belong
            // to the chosen format; other types keep a default FeedFormatSettings.
            if (input.Type == FeedType.IOC)
            {
                if (input.FormatSettings.Format == FeedFormatSettings.FeedFormat.Text)
                {
                    feedFormatSettings.Format = FeedFormatSettings.FeedFormat.Text;
                }
                else if (input.FormatSettings.Format == FeedFormatSettings.FeedFormat.GenericCSV)
                {
                    feedFormatSettings.Format = FeedFormatSettings.FeedFormat.GenericCSV;
                    feedFormatSettings.MapIocColumnBy = input.FormatSettings.MapIocColumnBy;
                    feedFormatSettings.IocColumnIdentifier = input.FormatSettings.IocColumnIdentifier;
                }
                else if (input.FormatSettings.Format == FeedFormatSettings.FeedFormat.GenericJSON)
                {
                    feedFormatSettings.Format = FeedFormatSettings.FeedFormat.GenericJSON;
                    feedFormatSettings.IocJsonPath = input.FormatSettings.IocJsonPath;
                }
                else
                {
                    return new ServiceResponse<bool>(false, ResponseStatus.BadRequest, $"Unknown Feed Format: {input.FormatSettings.Format}.");
                }
            }
            feed.FormatSettings = feedFormatSettings;
            feed.AuthData = input.AuthData;

            // Try to download the new feed content, to verify it can be downloaded without errors
            ThreatIntelligenceFeed? feedHelper = null;
            // download a single small page for MISP API feeds as we just want to verify that the feed is downloadable without errors
            int? limit = null;
            // page and limit stay null except for MISP_API, where the check asks for page 1 with
            // 10 items.
            int? page = null;
            if (feed.Type == FeedType.Rules)
            {
                feedHelper = new GenericSuricataRulsetFeed(_httpClientFactory, _logger);
            }
            else if (feed.Type == FeedType.IOC)
            {
                feedHelper = new GenericIOCsFeed(_httpClientFactory, _logger);
            }
            else if (feed.Type == FeedType.MISP_Feed)
            {
                feedHelper = new MispFeed(_httpClientFactory, _logger);
            }
            else if (feed.Type == FeedType.MISP_API)
            {
                feedHelper = new MispAPI(_httpClientFactory, _logger);
                // For new feed creation verification, download just the first page with a small limit
                limit = 10;
                page = 1;
            }
            else if (feed.Type == FeedType.TAXII)
            {
                feedHelper = new TaxiiFeed(_httpClientFactory, _logger);
            }
            else
            {
                return new ServiceResponse<bool>(false, ResponseStatus.BadRequest, $"Unknown Feed Type: {input.Type}.");
            }
            // This download runs outside the I/O semaphore with downloadFromTimestamp 0, and true
            // is passed as the second argument, as in the TAXII discovery call.
            var feedContent = await feedHelper.DownloadFeedContentAsync(feed, true, downloadFromTimestamp: 0, page: page, limit: limit);

            if (feedContent.Success)
            {
                _logger.LogDebug("Feed Content Downloaded Successfully for new feed: ({Name}) with URL: {Url}", input.Name, input.Url);
                // On success the helper's own status code and description are returned to the
                // caller.
                return new ServiceResponse<bool>(true, feedContent.StatusCode, feedContent.Description);
            }

            _logger.LogDebug("Feed Content Downloaded Failed for new feed: ({Name}) with URL: {Url}, description: {Description}", input.Name, input.Url, feedContent.Description);
            // On failure the helper's status code is kept, and its description is wrapped in
            // guidance text for the user.
            return new ServiceResponse<bool>(false, feedContent.StatusCode, $"An error occurred while attempting to download the feed content, error message: {feedContent.Description}. Please ensure that the feed URL is accurate, accessible and authentication settings are set if needed.");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in VerifyNewFeedAsync: {Msg}", ex.Message);
            _logger.LogDebug(ex.ToString());
            return new ServiceResponse<bool>(false, ResponseStatus.BackendError, $"Unexpected error encountered while verifying new feed: ({input.Name}) with URL: {input.Url}");
        }
        finally
        {
            _logger.LogDebug("Finished Running VerifyNewFeedAsync for feed: ({Name}) with URL: {Url}", input.Name, input.Url);
        }
    }
    #endregion
}
