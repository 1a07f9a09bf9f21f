/*
 * Downloads threat-intelligence feeds, detects unchanged content and imports the result as IDS
 * rules or indicators, while keeping per-feed failure state in the database. Two entry points,
 * DownloadFeedUpdatesAsync for a single manual run and UpdateOutdatedFeeds for the scheduled
 * sweep, both claim a process-wide per-feed lock and then call UpdateFeed, which routes by feed
 * type to the rules, IOC, MISP API or TAXII method and handles MISP feeds itself. Every path runs
 * in the same order: pause check, download through the resource manager's I/O semaphore, hash or
 * paginate, import, then reset the failure count and stamp the feed as updated. Any failure goes
 * instead to RecordFeedErrorAndPauseFeedIfNeededAsync, which counts it and pauses the feed at
 * three. All methods share one DbContext whose change tracker holds the feed entity, and
 * properties are flagged one at a time so only the touched columns are written; VerifyNewFeedAsync
 * stands apart and only tests a first download of an unsaved Feed.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using BrameRix.Data;
using BrameRix.Dtos;
using BrameRix.Dtos.IDSRuleDtos;
using BrameRix.Dtos.IndicatorsDtos;
using BrameRix.Dtos.SettingsDto.Feeds;
using BrameRix.Helpers;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using BrameRix.Models.ThreatIntelFeeds;
using BrameRix.Models.ThreatIntelFeeds.TAXII;
using BrameRix.Services.FeedService;
using BrameRix.Services.IDSRuleService;
using BrameRix.Services.Interfaces;
using BrameRix.Services.SettingsService;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System.Security;

namespace BrameRix.Services.FeedService;

/// <summary>
/// Holds one DbContext per instance, so every helper method reads and writes through the same
/// change tracker and sees the same tracked Feed object. Only the update lock is static, so it is
/// shared by every instance in the process but not across processes.
/// </summary>
public class FeedService : IFeedService
{
    /// <summary>
    /// The feed entity passed between methods is tracked by this context. Most writes set
    /// IsModified on single properties before SaveChangesAsync, so a save also persists any other
    /// property that an earlier step flagged but did not yet save.
    /// </summary>
    private readonly BrameRixContext _dbcontext;
    private readonly ISettingsService _settingsService;
    private readonly IIDSRuleService _idsRuleService;
    private readonly IIndicatorService _indicatorService;
    /// <summary>
    /// Each update method builds a fresh feed helper and hands it this factory, so no helper
    /// instance or its state survives between calls.
    /// </summary>
    private readonly IHttpClientFactory _httpClientFactory;
    /// <summary>
    /// Pause windows, error timestamps, UpdatedAt and the LastSuccessful* stamps all come from this
    /// provider. The initial-download range calculations in the MISP API and TAXII methods read
    /// DateTimeOffset.UtcNow directly instead.
    /// </summary>
    private readonly IDateTimeProvider _dateTimeProvider;
    private readonly ILogger<FeedService> _logger;
    /// <summary>
    /// Every scheduled or manual download except the TAXII discovery call and the verification
    /// download is wrapped in ExecuteWithIoSemaphoreAsync with a name built from the feed. The
    /// constructor rejects a null value for this dependency only.
    /// </summary>
    private readonly IResourceManager _resourceManager;

    // Per-process guard against overlapping updates of the same feed. The
    // manual, on-demand update path and the periodic background scheduler can
    // otherwise both run against the same feed row at the same time and trample
    // each other's state. TryAdd is atomic, so the manual trigger and the
    // scheduled tick can race safely — only one of them gets the lock.
    private static readonly ConcurrentDictionary<long, byte> feedsBeingUpdated = new();

    // Attempts to claim the update lock for the given feed. Returns false if
    // another thread is already updating this feed, in which case the caller
    // should skip rather than run a second, concurrent update.
    internal static bool TryAcquireFeedUpdateLock(long feedId) =>
        feedsBeingUpdated.TryAdd(feedId, 0);

    /// <summary>
    /// Removing a key that is not present does nothing, so calling this twice is harmless. It must
    /// only follow a successful TryAcquireFeedUpdateLock by the same caller, otherwise it would
    /// free a lock another task still relies on.
    /// </summary>
    internal static void ReleaseFeedUpdateLock(long feedId) =>
        feedsBeingUpdated.TryRemove(feedId, out _);

    /// <summary>
    /// Only resourceManager is null-checked. Every other dependency is stored as given.
    /// </summary>
    public FeedService(BrameRixContext dbcontext, ISettingsService settingsService,
        IIDSRuleService idsRuleService, IIndicatorService indicatorService,
        IHttpClientFactory httpClientFactory, IDateTimeProvider dateTimeProvider,
        IResourceManager resourceManager, ILogger<FeedService> logger)
    {
        _dbcontext = dbcontext;
        _settingsService = settingsService;
        _idsRuleService = idsRuleService;
        _indicatorService = indicatorService;
        _httpClientFactory = httpClientFactory;
        _dateTimeProvider = dateTimeProvider;
        _resourceManager = resourceManager ?? throw new ArgumentNullException(nameof(resourceManager));
        _logger = logger;
    }

    /// <summary>
    /// Manual entry point for one feed. It loads the feed with its DeploymentTemplate, refuses
    /// missing or disabled feeds, takes the per-feed lock, and runs UpdateFeed with forceUpdate
    /// set. The UpdateFeed response is returned unchanged; the status checks below only choose a
    /// log message.
    /// </summary>
    public async Task<ServiceResponse<bool>> DownloadFeedUpdatesAsync(long feedId)
    {
        try
        {
            _logger.LogDebug("Running UpdateFeed for feed with id: {Id}", feedId);
            // No AsNoTracking here, so the loaded Feed is tracked by _dbcontext. The update
            // methods then flag its properties directly without attaching it first.
            var feed = await _dbcontext.Feeds
                .Include(f => f.DeploymentTemplate)
                .FirstOrDefaultAsync(f => f.Id == feedId);

            if (feed == null)
            {
                return new ServiceResponse<bool>(false, ResponseStatus.NotFound, $"feed with id: {feedId} was not found.");
            }
            // The not-found and disabled checks run before the lock is taken, so these early
            // returns never leave a lock held.
            if (feed.Status == FeedStatus.Disabled)
            {
                return new ServiceResponse<bool>(false, ResponseStatus.BadRequest, $"feed with id: {feedId} is disabled.");
            }

            // Refuse the manual update while the background scheduler (or a previous
            // manual run) already holds the update lock for this feed. Otherwise two
            // updates against the same feed row can race each other to completion.
            if (!TryAcquireFeedUpdateLock(feedId))
            {
                _logger.LogInformation("Feed: ({Name}) is already being updated by another task, thus rejecting the manually triggered update...", feed.Name);
                return new ServiceResponse<bool>(false, ResponseStatus.FeedUpdateAlreadyInProgress, "An update for this feed is already running in the background, it will finish on its own — please wait for it to complete before triggering another update.");
            }
            // The inner try/finally sits inside the outer try, so the lock is released before the
            // outer catch turns an exception into a BackendError response.
            try
            {
                _logger.LogInformation("Running manually triggered update for feed: {Name}...", feed.Name);
                // forceUpdate true skips the one-hour pause window and the ten-failure skip in the
                // MISP API and TAXII methods. In the hash-based methods it also re-imports content
                // whose hash matches the stored one.
                var updateResult = await UpdateFeed(feed, forceUpdate: true);
                if (updateResult.Success)
                {
                    // A successful result carries one of three statuses. FeedIsPaused is reported
                    // with Success true, so a paused feed still ends in this branch rather than
                    // the warning branch.
                    if (updateResult.StatusCode == ResponseStatus.FeedUpdatedSuccessfully)
                    {
                        _logger.LogInformation("Feed: ({Name}) updated successfully.", feed.Name);
                    }
                    else if (updateResult.StatusCode == ResponseStatus.FeedIsAlreadyUpToDate)
                    {
                        _logger.LogInformation("Feed: ({Name}) is already up-to-date.", feed.Name);
                    }
                    else if (updateResult.StatusCode == ResponseStatus.FeedIsPaused)
                    {
                        _logger.LogInformation("Feed: ({Name}) is paused after repeated failures, it will be retried automatically once the pause cooldown elapses.", feed.Name);
                    }
                    else
                    {
                        _logger.LogWarning("Unknown Feed update results status.");
                    }
                }
                else
                {
                    _logger.LogWarning("Feed: ({Name}) was not updated, {Description}", feed.Name, updateResult.ErrorSummary);
                }
                return updateResult;
            }
            finally
            {
                // Always release so a later manual update or background scheduler
                // tick can pick this feed up — exceptions must not leave the lock held.
                ReleaseFeedUpdateLock(feedId);
            }
        }
        catch (Exception ex)
        {
            // This catch covers failures in the feed lookup itself and anything thrown past the
            // inner finally. By this point the lock has already been released.
            _logger.LogError(ex, "Error in UpdateFeed: {Msg}", ex.Message);
            return new ServiceResponse<bool>(false, ResponseStatus.BackendError, $"Unexpected error encountered while running UpdateFeed for feed with id: {feedId}");
        }
    }

    /// <summary>
    /// Records feed error and pauses the feed if consecutive failures reach threshold
    /// </summary>
    /// <param name="feed">The feed to record error for</param>
    /// <param name="errorMessage">Error message (will be limited to 500 chars)</param>
    /// <param name="exception">Optional exception that caused the error</param>
    /// <param name="httpStatusCode">Optional HTTP status code from failed request</param>
    /// <param name="pageNumber">Optional page number (for MISP API feeds)</param>
    /// <param name="context">Optional additional context about where error occurred</param>
    /// <returns>Service response indicating success or failure</returns>
    private async Task<ServiceResponse<bool>> RecordFeedErrorAndPauseFeedIfNeededAsync(
        Feed feed,
        string errorMessage,
        Exception? exception = null,
        int? httpStatusCode = null,
        int? pageNumber = null,
        string? context = null)
    {
        // Called by every update path when a step fails. It increments ConsecutiveFailureCount,
        // appends a FeedErrorMessage, keeps the ten newest, pauses the feed at three or more
        // failures, and saves. Its own failure is logged and returned but never thrown, and
        // callers ignore the returned response, so they still return their original error.
        try
        {
            _logger.LogDebug("Recording error for feed: ({Name}), Error: {ErrorMessage}", feed.Name, errorMessage);

            // Ensure entity is being tracked
            if (_dbcontext.Entry(feed).State == EntityState.Detached)
            {
                // The catch blocks that call ChangeTracker.Clear leave the feed detached. Attach
                // brings it back in the Unchanged state, so only the properties flagged below are
                // written.
                _dbcontext.Feeds.Attach(feed);
            }

            // Increment consecutive failure count
            feed.ConsecutiveFailureCount++;
            // Flagging the single property makes the save write this column without marking the
            // whole entity modified.
            _dbcontext.Entry(feed).Property(f => f.ConsecutiveFailureCount).IsModified = true;
            _logger.LogDebug("Feed ({Name}) ConsecutiveFailureCount incremented to: {Count}",
                feed.Name, feed.ConsecutiveFailureCount);

            // Initialize DownloadErrorMessages if it's null
            if (feed.DownloadErrorMessages == null)
            {
                // A feed that has never failed can have a null list. It is created here so the Add
                // below always has a target.
                feed.DownloadErrorMessages = new List<FeedErrorMessage>();
            }

            // Create error message object
            var errorObject = new FeedErrorMessage
            {
                Timestamp = _dateTimeProvider.UtcNow,
                Message = TruncateString(errorMessage, 500),
                HttpStatus = httpStatusCode,
                Page = pageNumber,
                ExceptionType = exception?.GetType().Name,
                Context = context
            };

            // Add error to collection
            feed.DownloadErrorMessages.Add(errorObject);

            // Keep only last 10 error messages
            if (feed.DownloadErrorMessages.Count > 10)
            {
                // Example: with 10 stored errors and a new one, Count is 11. The list is sorted
                // newest first, the first 10 are kept, and the oldest is dropped. The replacement
                // list is stored newest-first, whatever order it had before.
                feed.DownloadErrorMessages = feed.DownloadErrorMessages
                    .OrderByDescending(e => e.Timestamp)
                    .Take(10)
                    .ToList();
            }

            // Both the in-place Add and the reassignment above are only persisted because this
            // property is flagged explicitly.
            _dbcontext.Entry(feed).Property(f => f.DownloadErrorMessages).IsModified = true;

            // Pause feed if it has accumulated 3 or more consecutive failures
            if (feed.ConsecutiveFailureCount >= FeedCircuitBreaker.PauseAfterConsecutiveFailures)
            {
                // Example: a count going from 2 to 3 sets PausedAt to now. Every later failure, at
                // 4, 5 and so on, sets it to now again, so each new failure restarts the one-hour
                // window checked by the update methods.
                feed.PausedAt = _dateTimeProvider.UtcNow;
                _dbcontext.Entry(feed).Property(f => f.PausedAt).IsModified = true;
                _logger.LogWarning("Feed ({Name}) has been paused due to {Count} consecutive failures.",
                    feed.Name, feed.ConsecutiveFailureCount);
            }

            // Unpause feed if consecutive failures are reset
            if (feed.ConsecutiveFailureCount < 3 && feed.PausedAt != null)
            {
                // After the increment the count is at least 1. This branch therefore only runs
                // when the count is 1 or 2 while a PausedAt value is still stored, for example
                // when a count reset happened without the pause being cleared. It clears the pause
                // in that case.
                feed.PausedAt = null;
                _dbcontext.Entry(feed).Property(f => f.PausedAt).IsModified = true;
                _logger.LogInformation("Feed ({Name}) has been unpaused as its consecutive failure count is now {Count}.",
                    feed.Name, feed.ConsecutiveFailureCount);
            }

            // UpdatedAt is stamped on every recorded failure. The secret-code check in
            // UpdateOutdatedFeeds compares against the value this property held before the update.
            feed.UpdatedAt = _dateTimeProvider.UtcNow;
            _dbcontext.Entry(feed).Property(f => f.UpdatedAt).IsModified = true;

            // Save changes
            await _dbcontext.SaveChangesAsync();
            _logger.LogInformation("Error recorded for feed: ({Name}), ConsecutiveFailureCount: {Count}, Error: {ErrorMessage}",
                feed.Name, feed.ConsecutiveFailureCount, errorMessage);
            return new ServiceResponse<bool>(true, ResponseStatus.Ok, true);
        }
        catch (Exception ex)
        {
            // A failed save while recording is only logged here. The returned BackendError is
            // ignored by the callers, so the feed's failure count may stay unchanged in the
            // database.
            _logger.LogError(ex, "Failed to record error for feed: ({Name}), Original Error: {OriginalError}, Recording Error: {RecordingError}",
                feed.Name, errorMessage, ex.Message);
            return new ServiceResponse<bool>(false, ResponseStatus.BackendError, $"Failed to record error for feed: ({feed.Name}). Error: {ex.Message}");
        }
    }

    /// <summary>
    /// Resets the consecutive failure count and unpauses the feed if it was paused
    /// </summary>
    /// <param name="feed">The feed to reset</param>
    /// <returns>Service response indicating success or failure</returns>
    private async Task<ServiceResponse<bool>> ResetFeedErrorCountAndUnpauseIfNeededAsync(Feed feed)
    {
        // Called after a successful import or an unchanged-hash check. It zeroes the failure count
        // and clears any pause, and each of these is saved separately, only when it actually
        // changes something.
        try
        {
            _logger.LogDebug("Resetting ConsecutiveFailureCount for feed: ({Name})", feed.Name);

            // Ensure entity is being tracked
            if (_dbcontext.Entry(feed).State == EntityState.Detached)
            {
                _dbcontext.Feeds.Attach(feed);
            }

            // When the count is already 0 nothing is written, so the per-page calls from the MISP
            // API and TAXII loops cost no database round trip on a healthy feed.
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

            // Unpause feed if it was paused due to errors
            if (feed.PausedAt != null)
            {
                // Success always ends a pause, even inside the one-hour window. This happens
                // whatever the failure count was, because this check is independent of the block
                // above.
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
            _logger.LogError(ex, "Failed to reset ConsecutiveFailureCount for feed: ({Name}), Error: {Error}",
                feed.Name, ex.Message);
            return new ServiceResponse<bool>(false, ResponseStatus.BackendError, $"Failed to reset error count for feed: ({feed.Name}). Error: {ex.Message}");
        }
    }

    /// <summary>
    /// Truncates a string to specified maximum length, preserving "..." at the end
    /// </summary>
    private static string TruncateString(string? value, int maxLength)
    {
        // Null and empty input come back as they are. The null-forgiving operator only silences
        // the compiler for the null case.
        if (string.IsNullOrEmpty(value))
        {
            return value!;
        }

        if (value.Length <= maxLength)
        {
            return value;
        }

        // Keeps maxLength - 3 characters and appends three dots, so the result is exactly
        // maxLength long. Example: a 600-character message with maxLength 500 becomes the first
        // 497 characters plus "...". A maxLength below 3 would give a negative range.
        return value[..(maxLength - 3)] + "...";
    }

    /// <summary>
    /// Writes only the arguments that are not null; a null argument leaves the stored column
    /// unchanged. The MISP API and TAXII paths pass a null hash, so their LastDownloadedVersionHash
    /// is never changed here.
    /// </summary>
    public async Task<ServiceResponse<bool>> MarkFeedAsUpdatedAsync(long id, DateTime? lastSuccessfulCheck = null, DateTime? lastSuccessfulUpdate = null, string? lastDownloadedFeedContentHash = null)
    {
        try
        {
            _logger.LogDebug("Running MarkFeedAsUpdatedAsync");
            // FindAsync first returns an entity already tracked by the context. During an update
            // this is the same Feed object the caller has been modifying, so the SaveChangesAsync
            // below also writes any properties the caller flagged earlier.
            var feed = await _dbcontext.Feeds.FindAsync(id);
            if (feed == null)
            {
                _logger.LogWarning("Could not find feed with id: {Id}.", id);
                // A missing feed is reported as BackendError here, unlike the NotFound used by
                // DownloadFeedUpdatesAsync.
                return new ServiceResponse<bool>(false, ResponseStatus.BackendError, $"Could not find feed with id: {id}.");
            }
            _dbcontext.Attach(feed);

            if (lastSuccessfulCheck != null)
            {
                feed.LastSuccessfulCheck = lastSuccessfulCheck.Value;
                _dbcontext.Entry(feed).Property(f => f.LastSuccessfulCheck).IsModified = true;
            }
            if (lastSuccessfulUpdate != null)
            {
                feed.LastSuccessfulUpdate = lastSuccessfulUpdate.Value;
                _dbcontext.Entry(feed).Property(f => f.LastSuccessfulUpdate).IsModified = true;
            }
            if (lastDownloadedFeedContentHash != null)
            {
                feed.LastDownloadedVersionHash = lastDownloadedFeedContentHash;
                _dbcontext.Entry(feed).Property(f => f.LastDownloadedVersionHash).IsModified = true;
            }

            // One save covers all three optional stamps together with any other pending flagged
            // changes on the tracked feed.
            await _dbcontext.SaveChangesAsync();

            _logger.LogDebug("Exiting MarkFeedAsUpdatedAsync successfully");
            return new ServiceResponse<bool>(true, ResponseStatus.Ok);
        }
        catch (Exception ex)
        {

            _logger.LogError(ex, "Error in MarkFeedAsUpdatedAsync: {Msg}", ex.Message);
            _logger.LogDebug(ex.ToString());
            return new ServiceResponse<bool>(false, ResponseStatus.BackendError, "Unexpected error encountered while running MarkFeedAsUpdatedAsync.");
        }
    }

    /// <summary>
    /// Routes by feed type. Rules, IOC, MISP API and TAXII feeds go to their own methods and return
    /// directly. Only MISP_Feed sets feedHelper and continues into the pause, download, hash and
    /// import steps that follow. Any other type returns BackendError.
    /// </summary>
    private async Task<ServiceResponse<bool>> UpdateFeed(Feed feed, bool forceUpdate = false)
    {
        try
        {
            _logger.LogDebug("Running UpdateFeed for feed: ({Name})", feed.Name);
            ThreatIntelligenceFeed? feedHelper;

            if (feed.Type == FeedType.Rules)
            {
                var updateRulesFeedResult = await UpdateRulesFeed(feed, forceUpdate);
                return updateRulesFeedResult;
            }
            else if (feed.Type == FeedType.IOC)
            {
                var updateIOCsFeedResult = await UpdateIOCsFeed(feed, forceUpdate);
                return updateIOCsFeedResult;
            }
            else if (feed.Type == FeedType.MISP_Feed)
            {
                // MispFeed is the only helper built here that also receives the resource manager.
                feedHelper = new MispFeed(_httpClientFactory, _logger, _resourceManager);
            }
            else if (feed.Type == FeedType.MISP_API)
            {
                var updateMispApiFeedResult = await UpdateMispApiFeed(feed, forceUpdate);
                return updateMispApiFeedResult;
            }
            else if (feed.Type == FeedType.TAXII)
            {
                var updateTaxiiFeedResult = await UpdateTaxiiFeed(feed, forceUpdate);
                return updateTaxiiFeedResult;
            }
            else
            {
                _logger.LogWarning("Unknown Feed: {Name}.", feed.Name);
                return new ServiceResponse<bool>(false, ResponseStatus.BackendError, "Unknown Feed: " + feed.Name + ".");
            }

            // Example: PausedAt 10:00. At 10:30, 11:00 is later than now, so the feed is skipped.
            // From 11:00 on the comparison is false and the update runs. The skip returns Success
            // true with FeedIsPaused, so callers log it as information.
            if (!forceUpdate)
            {
                // if a feed is Paused skip the update for 1 hour (3600 seconds)
                if (feed.PausedAt != null)
                {
                    if (feed.PausedAt.Value.AddHours(FeedCircuitBreaker.PauseCooldownHours) > _dateTimeProvider.UtcNow)
                    {
                        _logger.LogWarning("Feed: ({Name}) is Paused. Skipping update.", feed.Name);
                        return new ServiceResponse<bool>(true, ResponseStatus.FeedIsPaused, "Feed: (" + feed.Name + ") is Paused.");
                    }
                }
            }

            // Download Feed Content
            var feedContent = await _resourceManager.ExecuteWithIoSemaphoreAsync(
                async () => await feedHelper.DownloadFeedContentAsync(feed),
                "DownloadFeed-" + feed.Name);
            // A failed download is counted through RecordFeedErrorAndPauseFeedIfNeededAsync, and
            // the helper's status and summary are passed back unchanged.
            if (feedContent.Success == false)
            {
                _logger.LogDebug("Exiting UpdateFeed without updating the feed: ({Name}), {Description}", feed.Name, feedContent.ErrorSummary);

                // Record error and pause feed if threshold reached
                await RecordFeedErrorAndPauseFeedIfNeededAsync(feed,
                    feedContent.ErrorSummary ?? "Feed content download failed",
                    exception: null,
                    httpStatusCode: null,
                    pageNumber: null,
                    context: "Feed download");

                return new ServiceResponse<bool>(false, feedContent.StatusCode, feedContent.ErrorSummary);
            }
            // Data maps a file key to its content. The hash and import steps below both iterate it
            // in its enumeration order.
            _logger.LogDebug("Downloaded feed: ({Name}) content successfully, found {Count} file(s).", feed.Name, feedContent.Data!.Count);

            // calculate hash for downloaded feed content and create a "combined" hash
            // to compare with the last downloaded version's hash, so we can skip importing
            // the feed if the content hasn't changed since the last download, this helps
            // to reduce unnecessary processing and database write operations for feeds
            // that don't change frequently, especially for large feeds with many rules.
            string finalHash = "";
            // With one file the stored hash is the content hash itself, H(A). With several files
            // the hashes are chained in enumeration order: for files A and B, h = H("" + H(A)) and
            // then H(h + H(B)). The IOC and rules methods always use the chained form, even for
            // one file.
            if (feedContent.Data!.Count == 1)
            {
                finalHash = feedHelper.GetSHA256Hash(feedContent.Data.First().Value);
                _logger.LogDebug("feed file ({Key}) content hash: {FinalHash}", feedContent.Data!.First().Key, finalHash);
            }
            else
            {
                foreach (var file in feedContent.Data!)
                {
                    var hash = feedHelper.GetSHA256Hash(file.Value);
                    finalHash = feedHelper.GetSHA256Hash(finalHash + hash);
                }
            }
            // A first run, or one after the stored hash was cleared, never matches and always
            // imports. On a match the feed is still stamped as checked and updated, and the
            // failure count is reset.
            if (finalHash == feed.LastDownloadedVersionHash)
            {
                // Feed content hasn't changed, skip import and mark as up-to-date

                // Reset failure tracking on successful check (content unchanged)
                await ResetFeedErrorCountAndUnpauseIfNeededAsync(feed);

                await MarkFeedAsUpdatedAsync(feed.Id, _dateTimeProvider.UtcNow, _dateTimeProvider.UtcNow, finalHash);

                // Only the scheduled path returns here. A forced run continues and re-imports the
                // unchanged content.
                if (!forceUpdate)
                {
                    _logger.LogDebug("Skipping the import of feed: ({Name}) since the feed content hash is the same as the one downloaded last time.", feed.Name);
                    return new ServiceResponse<bool>(true, ResponseStatus.FeedIsAlreadyUpToDate, "Skipping the import of feed: (" + feed.Name + ") since the feed content hash is the same as the one downloaded last time.");
                }
            }

            // The IOC multiple-file warning applies only when Type is IOC. The list built next
            // still holds the content of every file, in Data's order.
            if (feed.Type == FeedType.IOC || feed.Type == FeedType.MISP_Feed || feed.Type == FeedType.MISP_API || feed.Type == FeedType.TAXII)
            {
                if (feed.Type == FeedType.IOC && feedContent.Data!.Count > 1)
                {
                    _logger.LogWarning("Got multiple files {Count} for IOC feed: {Name}, we were expecting a single file, only the first file ({Key}) will be used, files list: {List}", feedContent.Data!.Count, feed.Name, feedContent.Data!.First().Key, string.Join(",", feedContent.Data.Select(x => x.Key)));
                }
                var feedContents = feedContent.Data!.Select(f => f.Value).ToList();


                // Get Indicators in Generic Indicators Format (title, pattern, originalPattern, patternType)
                var indicatorsResult = await feedHelper.GetIndicatorsAsync(feedContents, feed.FormatSettings);
                // A parse failure is counted as a feed failure just like a download failure, and
                // nothing is imported.
                if (!indicatorsResult.Success)
                {
                    // Record error and pause feed if threshold reached
                    await RecordFeedErrorAndPauseFeedIfNeededAsync(feed,
                        indicatorsResult.ErrorSummary ?? "Extracting indicators from feed content failed",
                        exception: null,
                        httpStatusCode: null,
                        pageNumber: null,
                        context: "Feed indicators extraction");

                    return new ServiceResponse<bool>(false, indicatorsResult.StatusCode, indicatorsResult.ErrorSummary);
                }

                // Create Indicators
                _logger.LogInformation("Started Importing Indicators of Feed: ({Name})...", feed.Name);
                // Imported indicators carry the feed's score and expiry, and the feed's name as
                // sourceName. Status is left null, and KeepLater is passed as
                // existingExpiryHandling; how both are applied is decided inside the indicator
                // service.
                var importResult = await _indicatorService.CreateIndicatorsAsync(indicatorsResult.Data!.Indicators,
                    status: null,
                    score: feed.IndicatorsScore,
                    expireAfter: feed.ExpireIndicatorsAfter,
                    sourceName: feed.Name,
                    existingExpiryHandling: ExistingExpiryHandling.KeepLater);
                _logger.LogInformation("Finished Importing Indicators of Feed: ({Name})...", feed.Name);
                if (!importResult.Success)
                {
                    _logger.LogDebug("Feed import failed, {Description}.", importResult.ErrorSummary);

                    // Record error and pause feed if threshold reached
                    await RecordFeedErrorAndPauseFeedIfNeededAsync(feed,
                        importResult.ErrorSummary ?? "Feed import failed",
                        exception: null,
                        httpStatusCode: null,
                        pageNumber: null,
                        context: "Feed import");

                    return new ServiceResponse<bool>(false, importResult.StatusCode, importResult.ErrorSummary);
                }

                // Reset failure tracking on successful update
                await ResetFeedErrorCountAndUnpauseIfNeededAsync(feed);

                // The reset runs before the stamp, so a successful import clears the pause and
                // failure count before the new hash is stored. The stored hash lets the next
                // scheduled run skip identical content.
                await MarkFeedAsUpdatedAsync(feed.Id, _dateTimeProvider.UtcNow, _dateTimeProvider.UtcNow, finalHash);
                _logger.LogDebug("Feed import Succeeded.");
                return new ServiceResponse<bool>(true, ResponseStatus.FeedUpdatedSuccessfully);
            }
            else
            {
                _logger.LogWarning("Unknown Type for Feed: {Name}.", feed.Name);
                return new ServiceResponse<bool>(false, ResponseStatus.BackendError, "Unknown Type for Feed: " + feed.Name + ".");
            }
        }
        catch (Exception ex)
        {
            // The change tracker is cleared below, which discards any flagged but unsaved changes
            // from this attempt and detaches the feed. RecordFeedErrorAndPauseFeedIfNeededAsync
            // then re-attaches it through its detached-state check, so only the failure fields are
            // written.
            _logger.LogError(ex, "Error in UpdateFeed: {Msg}", ex.Message);
            _logger.LogDebug(ex.ToString());

            // Clear change tracker to prevent issues with detached entities
            _dbcontext.ChangeTracker.Clear();

            // Record error for exceptions that propagate here (not captured by helper methods)
            await RecordFeedErrorAndPauseFeedIfNeededAsync(feed,
                ex.Message,
                exception: ex,
                httpStatusCode: null,
                pageNumber: null,
                context: "Feed update");

            return new ServiceResponse<bool>(false, ResponseStatus.BackendError, "Unexpected error encountered while updating (" + feed.Name + ") feed.");
        }
        finally
        {
            _logger.LogDebug("Exiting UpdateFeed for feed: ({Name})", feed.Name);
        }
    }

    /// <summary>
    /// Handles plain IOC feeds. It checks the pause, picks a helper from the feed's CodeName or
    /// URL, downloads, compares the chained content hash, and imports the indicators. The failure
    /// and success bookkeeping follows the same order as UpdateFeed.
    /// </summary>
    private async Task<ServiceResponse<bool>> UpdateIOCsFeed(Feed feed, bool forceUpdate = false)
    {
        try
        {
            _logger.LogDebug("Running UpdateIOCsFeed for feed: ({Name})", feed.Name);

            if (!forceUpdate)
            {
                // if a feed is Paused skip the update for 1 hour (3600 seconds)
                if (feed.PausedAt != null)
                {
                    if (feed.PausedAt.Value.AddHours(FeedCircuitBreaker.PauseCooldownHours) > _dateTimeProvider.UtcNow)
                    {
                        _logger.LogWarning("Feed: ({Name}) is Paused. Skipping update.", feed.Name);
                        return new ServiceResponse<bool>(true, ResponseStatus.FeedIsPaused, "Feed: (" + feed.Name + ") is Paused.");
                    }
                }
            }
            ThreatIntelligenceFeed? feedHelper;
            // Checks run in order and the first match wins: a matching CodeName or a URL ending in
            // the given path selects a specific abuse.ch helper. Any other IOC feed falls to
            // GenericIOCsFeed.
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
                feedHelper = new GenericIOCsFeed(_httpClientFactory, _logger);
            }
            else
            {
                _logger.LogWarning("Unknown Feed: {Name}.", feed.Name);
                return new ServiceResponse<bool>(false, ResponseStatus.BackendError, "Unknown Feed: " + feed.Name + ".");
            }

            // The download is queued behind the resource manager's I/O semaphore under a per-feed
            // name. The helper is captured by the lambda.
            var feedContent = await _resourceManager.ExecuteWithIoSemaphoreAsync(
                async () => await feedHelper.DownloadFeedContentAsync(feed),
                "DownloadFeed-" + feed.Name);
            if (feedContent.Success == false)
            {
                _logger.LogDebug("Exiting UpdateIOCsFeed without updating the feed: ({Name}), {Description}", feed.Name, feedContent.ErrorSummary);

                // Record error and pause feed if threshold reached
                await RecordFeedErrorAndPauseFeedIfNeededAsync(feed,
                    feedContent.ErrorSummary ?? "IOC feed content download failed",
                    exception: null,
                    httpStatusCode: null,
                    pageNumber: null,
                    context: "IOC feed download");

                return new ServiceResponse<bool>(false, feedContent.StatusCode, feedContent.ErrorSummary);
            }
            _logger.LogDebug("Downloaded feed: ({Name}) content successfully, found {Count} file(s).", feed.Name, feedContent.Data!.Count);

            // calculate hash for downloaded feed content and create a "combined" hash
            // to compare with the last downloaded version's hash, so we can skip importing
            // the feed if the content hasn't changed since the last download, this helps
            // to reduce unnecessary processing and database write operations for feeds
            // that don't change frequently, especially for large feeds with many rules.
            string finalHash = "";
            // Always chained, even for a single file: one file A gives H("" + H(A)). This is why
            // the stored hash is not comparable with the single-file form used in UpdateFeed.
            foreach (var file in feedContent.Data!)
            {
                var hash = feedHelper.GetSHA256Hash(file.Value);
                finalHash = feedHelper.GetSHA256Hash(finalHash + hash);
            }
            if (finalHash == feed.LastDownloadedVersionHash)
            {
                // Feed content hasn't changed, skip import and mark as up-to-date

                // Reset failure tracking on successful check (content unchanged)
                await ResetFeedErrorCountAndUnpauseIfNeededAsync(feed);

                await MarkFeedAsUpdatedAsync(feed.Id, _dateTimeProvider.UtcNow, _dateTimeProvider.UtcNow, finalHash);

                if (!forceUpdate)
                {
                    _logger.LogDebug("Skipping the import of feed: ({Name}) since the feed content hash is the same as the one downloaded last time.", feed.Name);
                    return new ServiceResponse<bool>(true, ResponseStatus.FeedIsAlreadyUpToDate, "Skipping the import of feed: (" + feed.Name + ") since the feed content hash is the same as the one downloaded last time.");
                }
            }
            // The warning is informational only. The list built on the next line still contains
            // every file's content.
            if (feedContent.Data!.Count > 1)
            {
                _logger.LogWarning("Got multiple files {Count} for IOC feed: {Name}, we were expecting a single file, only the first file ({Key}) will be used, files list: {List}", feedContent.Data!.Count, feed.Name, feedContent.Data!.First().Key, string.Join(",", feedContent.Data.Select(x => x.Key)));
            }
            var feedContents = feedContent.Data!.Select(f => f.Value).ToList(); ;

            // Get Indicators in Generic Indicators Format (title, pattern, originalPattern, patternType)
            var indicatorsResult = await feedHelper.GetIndicatorsAsync(feedContents, feed.FormatSettings);
            if (!indicatorsResult.Success)
            {
                // Record error and pause feed if threshold reached
                await RecordFeedErrorAndPauseFeedIfNeededAsync(feed,
                    indicatorsResult.ErrorSummary ?? "Extracting indicators from IOC feed content failed",
                    exception: null,
                    httpStatusCode: null,
                    pageNumber: null,
                    context: "IOC feed indicators extraction");

                return new ServiceResponse<bool>(false, indicatorsResult.StatusCode, indicatorsResult.ErrorSummary);
            }

            // Create Indicators
            _logger.LogInformation("Started Importing Indicators of Feed: ({Name})...", feed.Name);
            // The same import options are used as in UpdateFeed: feed score, feed expiry, feed
            // name as sourceName, null status, KeepLater.
            var importResult = await _indicatorService.CreateIndicatorsAsync(indicatorsResult.Data!.Indicators,
                                                                status: null,
                                                                score: feed.IndicatorsScore,
                                                                expireAfter: feed.ExpireIndicatorsAfter,
                                                                sourceName: feed.Name,
                                                                existingExpiryHandling: ExistingExpiryHandling.KeepLater);
            _logger.LogInformation("Finished Importing Indicators of Feed: ({Name})...", feed.Name);
            if (!importResult.Success)
            {
                _logger.LogDebug("Feed import failed, {Description}.", importResult.ErrorSummary);

                // Record error and pause feed if threshold reached
                await RecordFeedErrorAndPauseFeedIfNeededAsync(feed,
                    importResult.ErrorSummary ?? "IOC feed import failed",
                    exception: null,
                    httpStatusCode: null,
                    pageNumber: null,
                    context: "IOC feed import");

                return new ServiceResponse<bool>(false, importResult.StatusCode, importResult.ErrorSummary);
            }

            // Reset failure tracking on successful update
            await ResetFeedErrorCountAndUnpauseIfNeededAsync(feed);

            // The reset and the stamp are separate saves. If the stamp fails after the reset, the
            // failure count is already zero but the new hash is not stored, so the next run
            // imports again.
            await MarkFeedAsUpdatedAsync(feed.Id, _dateTimeProvider.UtcNow, _dateTimeProvider.UtcNow, finalHash);
            _logger.LogDebug("Feed import Succeeded.");
            return new ServiceResponse<bool>(true, ResponseStatus.FeedUpdatedSuccessfully);
        }
        catch (Exception ex)
        {
            // The same recovery as UpdateFeed: clear the tracker, then record the exception's
            // message and type name under the "IOC feed update" context.
            _logger.LogError(ex, "Error in UpdateIOCsFeed: {Msg}", ex.Message);
            _logger.LogDebug(ex.ToString());

            // Clear change tracker to prevent issues with detached entities
            _dbcontext.ChangeTracker.Clear();

            // Record error for exceptions that propagate here (not captured by helper methods)
            await RecordFeedErrorAndPauseFeedIfNeededAsync(feed,
                ex.Message,
                exception: ex,
                httpStatusCode: null,
                pageNumber: null,
                context: "IOC feed update");

            return new ServiceResponse<bool>(false, ResponseStatus.BackendError, "Unexpected error encountered while updating (" + feed.Name + ") feed.");
        }
        finally
        {
            _logger.LogDebug("Exiting UpdateIOCsFeed for feed: ({Name})", feed.Name);
        }
    }

    /// <summary>
    /// Pages through a MISP API feed by time window. A new feed starts an initial download with
    /// status InProgress. CurrentPage records the last imported page so an interrupted run resumes
    /// there. The last page, empty or short, marks the download Completed and stores
    /// LastDownloadedItemTimestamp as the cursor for later incremental runs. Nothing is hashed;
    /// progress is tracked only by these fields.
    /// </summary>
    private async Task<ServiceResponse<bool>> UpdateMispApiFeed(Feed feed, bool forceUpdate = false)
    {
        try
        {
            _logger.LogDebug("Running UpdateMispApiFeed for feed: ({Name})", feed.Name);

            var feedHelper = new MispAPI(_httpClientFactory, _logger);

            // Check if feed has too many consecutive failures and should be skipped (unless force update)
            if (!forceUpdate && feed.ConsecutiveFailureCount >= 10)
            {
                // Example: ConsecutiveFailureCount 10 and LastSuccessfulUpdate yesterday at 12:00.
                // Any time before today 12:00 the feed is skipped, reported as
                // FeedIsAlreadyUpToDate with Success true. After that it is tried again. A forced
                // run skips this check.
                var lastCheck = feed.LastSuccessfulUpdate;
                if (lastCheck.AddDays(1) > _dateTimeProvider.UtcNow)
                {
                    _logger.LogWarning("Feed: ({Name}) has {FailureCount} consecutive failures and was last checked at {LastCheck}. Skipping update to avoid repeated failures. Manual intervention may be required.",
                        feed.Name, feed.ConsecutiveFailureCount, feed.LastSuccessfulCheck);
                    return new ServiceResponse<bool>(true, ResponseStatus.FeedIsAlreadyUpToDate, $"Feed: ({feed.Name}) has {feed.ConsecutiveFailureCount} consecutive failures. Skipping update.");
                }
            }

            if (!forceUpdate)
            {
                // if a feed is Paused skip the update for 1 hour (3600 seconds)
                if (feed.PausedAt != null)
                {
                    if (feed.PausedAt.Value.AddHours(FeedCircuitBreaker.PauseCooldownHours) > _dateTimeProvider.UtcNow)
                    {
                        _logger.LogWarning("Feed: ({Name}) is Paused. Skipping update.", feed.Name);
                        return new ServiceResponse<bool>(true, ResponseStatus.FeedIsPaused, "Feed: (" + feed.Name + ") is Paused.");
                    }
                }
            }

            // Validate InitialDownloadRangeDays before calculation
            if (feed.InitialDownloadRangeDays < 0)
            {
                // The corrected value is only flagged here. It is written by whichever
                // SaveChangesAsync runs next on this feed.
                _logger.LogWarning("Feed: ({Name}) has negative InitialDownloadRangeDays: {Days}. Resetting to 0.",
                    feed.Name, feed.InitialDownloadRangeDays);
                feed.InitialDownloadRangeDays = 0;
                _dbcontext.Entry(feed).Property(f => f.InitialDownloadRangeDays).IsModified = true;
            }

            // handle initial download of MISP API feeds
            long? downloadFromTimestamp;
            int currentPageNumber;
            if (feed.Type == FeedType.MISP_API && (feed.InitialDownloadStatus == null || feed.InitialDownloadStatus == InitialDownloadStatus.NotStarted))
            {
                _logger.LogInformation("Starting Initial Download for Feed: ({Name})...", feed.Name);
                // Example: 30 days gives the Unix seconds of now minus 30 days. With 0 days the
                // offset is zero, so the timestamp is the current time. DateTimeOffset.UtcNow is
                // read directly here, not through the provider.
                downloadFromTimestamp = DateTimeOffset.UtcNow.AddDays(-(feed.InitialDownloadRangeDays > 0 ? feed.InitialDownloadRangeDays : 0)).ToUnixTimeSeconds();
                _logger.LogDebug("Initial Download for Feed: ({Name}) will start from timestamp: {Timestamp} (Last {Days} days).",
                    feed.Name, downloadFromTimestamp, feed.InitialDownloadRangeDays);
                // The InProgress status set next is only flagged. It is persisted by the first
                // page save, the completion save, or the failure record.
                currentPageNumber = 1;

                // mark initial download as Started
                feed.InitialDownloadStatus = InitialDownloadStatus.InProgress;
                _dbcontext.Entry(feed).Property(f => f.InitialDownloadStatus).IsModified = true;
            }
            else if (feed.InitialDownloadStatus == InitialDownloadStatus.InProgress)
            {
                // CurrentPage holds the last page that imported successfully, so a resumed run
                // starts on that same page and imports it again. Example: pages 1 to 4 imported,
                // failure on page 5, next run starts at page 4. The window start is recomputed
                // from the current time on every resume.
                currentPageNumber = feed.CurrentPage ?? 1;

                // When InitialDownloadRangeDays is 0, use 0 timestamp (from beginning), otherwise use calculated timestamp
                downloadFromTimestamp =
                    DateTimeOffset.UtcNow.AddDays(-(feed.InitialDownloadRangeDays > 0 ? feed.InitialDownloadRangeDays : 0)).ToUnixTimeSeconds();
            }
            else if (feed.InitialDownloadStatus == InitialDownloadStatus.Completed)
            {
                // Use the earlier of downloadLastSuccessfulUpdate or downloadFromTimestamp to ensure we don't miss any
                // new entries that may have been added to the feed since the last successful update
                // and to avoid missing any entries due to potential discrepancies between the feed's last
                // update time and the timestamp of the last downloaded item in the feed.
                var lastSuccessfulUpdateTimestamp = new DateTimeOffset(feed.LastSuccessfulUpdate).ToUnixTimeSeconds();
                // Takes the earlier of the two cursors. Example: LastSuccessfulUpdate at
                // 1,700,000,500 and LastDownloadedItemTimestamp at 1,700,000,000 gives
                // 1,700,000,000. A null item timestamp becomes 0, so the whole feed is requested
                // from the Unix epoch.
                downloadFromTimestamp = Math.Min(lastSuccessfulUpdateTimestamp, feed.LastDownloadedItemTimestamp ?? 0);
                currentPageNumber = 1;
            }
            else
            {
                // Any other stored status value stops the update without recording a failure.
                _logger.LogError("Invalid InitialDownloadStatus for Feed: ({Name}).", feed.Name);
                return new ServiceResponse<bool>(false, ResponseStatus.BackendError, $"Invalid InitialDownloadStatus for Feed: ({feed.Name}).");
            }


            // Download Feed Content page by page
            DateTime? lastSuccessfulDownload = null;
            DateTime? lastSuccessfulImport = null;
            long? lastEntryTimestamp = null;
            bool hasMorePages = false;

            // Each pass downloads, parses and imports one page. The loop runs again only while a
            // page comes back full.
            do
            {
                _logger.LogDebug("Downloading Feed Content for Feed: ({Name}), Page: {PageNumber}, Items Per Page: {Limit}, From Timestamp: {Timestamp}...",
                    feed.Name, currentPageNumber, feed.ItemsPerPage, downloadFromTimestamp);

                var feedContent = await _resourceManager.ExecuteWithIoSemaphoreAsync(
                    async () => await feedHelper.DownloadFeedContentAsync(
                        feed,
                        get100Rows: false,
                        downloadFromTimestamp: downloadFromTimestamp,
                        pageNumber: currentPageNumber,
                        limit: feed.ItemsPerPage),
                    "DownloadFeed-" + feed.Name);
                // The ResponseStatus value is cast to int and stored as the error's HttpStatus,
                // except when it is BackendError, which is stored as null. The page number is
                // recorded as well.
                if (feedContent.Success == false)
                {
                    // Record error and pause feed if threshold reached
                    await RecordFeedErrorAndPauseFeedIfNeededAsync(feed,
                        feedContent.ErrorSummary ?? "Feed download failed",
                        exception: null,
                        httpStatusCode: feedContent.StatusCode != ResponseStatus.BackendError ? (int?)feedContent.StatusCode : null,
                        pageNumber: currentPageNumber,
                        context: $"MISP API download failed for page {currentPageNumber}");

                    _logger.LogDebug("Exiting UpdateMispApiFeed without updating the feed: ({Name}), {Description}",
                        feed.Name, feedContent.ErrorSummary);
                    return new ServiceResponse<bool>(false, feedContent.StatusCode, feedContent.ErrorSummary);
                }
                lastSuccessfulDownload = _dateTimeProvider.UtcNow;

                var feedContents = feedContent.Data!.Select(f => f.Value).ToList();

                // Get Indicators in Generic Indicators Format (title, pattern, originalPattern, patternType)
                var indicatorsResult = await feedHelper.GetIndicatorsAsync(feedContents, feed.FormatSettings);
                if (!indicatorsResult.Success)
                {
                    // Record error and pause feed if threshold reached
                    await RecordFeedErrorAndPauseFeedIfNeededAsync(feed,
                        indicatorsResult.ErrorSummary ?? "Failed to parse indicators",
                        exception: null,
                        httpStatusCode: null,
                        pageNumber: currentPageNumber,
                        context: $"Failed to parse indicators from page {currentPageNumber}");

                    return new ServiceResponse<bool>(false, indicatorsResult.StatusCode, indicatorsResult.ErrorSummary);
                }

                // A missing Data counts as 0 objects. The page-size comparison below then ends the
                // loop.
                var indicatorsCountInPage = indicatorsResult.Data?.TotalIndicatorObjects ?? 0;
                // Example: ItemsPerPage 100. A page of 100 objects requests another page, while 99
                // ends the loop after this page's import. TotalIndicatorObjects is compared rather
                // than the parsed indicator count.
                hasMorePages = indicatorsCountInPage >= feed.ItemsPerPage;

                _logger.LogDebug("MISP API page {PageNumber}: received {ReceivedCount} indicators, page size limit {Limit}, has more pages: {HasMorePages}",
                    currentPageNumber, indicatorsCountInPage, feed.ItemsPerPage, hasMorePages);

                if (indicatorsResult.Data?.Indicators?.Count > 0)
                {
                    // The newest UpdatedAt among this page's indicators, as Unix seconds. Each
                    // page with indicators overwrites the value, so the last such page decides the
                    // cursor rather than the largest across all pages.
                    lastEntryTimestamp = indicatorsResult.Data.Indicators.Max(i => Utils.DateTimeToUnixTimestamp(i.Key.UpdatedAt));
                    _logger.LogDebug("Last Downloaded Item Timestamp for page {PageNumber} is {Timestamp}.", currentPageNumber, lastEntryTimestamp);
                }

                // An empty page ends the download
                if (indicatorsResult.Data?.TotalIndicatorObjects == 0)
                {
                    _logger.LogDebug("No new indicators were found in feed: ({Name}) for page {PageNumber}.",
                        feed.Name, currentPageNumber);

                    // Keeps the time of an earlier successful page import. Only a run whose first
                    // page is empty gets the current time here.
                    lastSuccessfulImport ??= _dateTimeProvider.UtcNow;
                    break;
                }

                // Create Indicators
                _logger.LogDebug("Started Importing Indicators of Feed: ({Name})...", feed.Name);
                // The same import options as the other indicator paths. Data is passed with the
                // null-conditional operator, unlike the non-null assertions used elsewhere.
                var importResult = await _indicatorService.CreateIndicatorsAsync(indicatorsResult.Data?.Indicators,
                    status: null,
                    score: feed.IndicatorsScore,
                    expireAfter: feed.ExpireIndicatorsAfter,
                    sourceName: feed.Name,
                    existingExpiryHandling: ExistingExpiryHandling.KeepLater);
                _logger.LogInformation("Finished Importing Indicators of Feed: ({Name})...", feed.Name);

                if (!importResult.Success)
                {
                    _logger.LogDebug("Feed import failed, {Description}.", importResult.ErrorSummary);

                    // Record error and pause feed if threshold reached
                    await RecordFeedErrorAndPauseFeedIfNeededAsync(feed,
                        importResult.ErrorSummary ?? "Failed to import indicators",
                        exception: null,
                        httpStatusCode: null,
                        pageNumber: currentPageNumber,
                        context: $"Failed to import indicators from page {currentPageNumber}");

                    return new ServiceResponse<bool>(false, importResult.StatusCode, importResult.ErrorSummary);
                }

                lastSuccessfulImport = _dateTimeProvider.UtcNow;
                _logger.LogDebug("Feed import Succeeded for page {PageNumber}.", currentPageNumber);

                // Update CurrentPage AFTER import succeeds
                feed.CurrentPage = currentPageNumber;
                // The page is saved right after its import so a crash or later failure resumes
                // from it. Saving before the import would skip a page that never landed.
                _dbcontext.Entry(feed).Property(f => f.CurrentPage).IsModified = true;
                await _dbcontext.SaveChangesAsync();

                // Reset failure tracking on successful import
                await ResetFeedErrorCountAndUnpauseIfNeededAsync(feed);

                // Cleanup - help GC
                currentPageNumber++;
                // Clearing the references lets each page's downloaded content and parsed
                // indicators be collected before the next page is fetched.
                feedContent = null;
                indicatorsResult = null;
                importResult = null;

            } while (hasMorePages); // Continue while there are more pages

            // The last page (empty or short) was reached: mark the initial download as completed
            if (feed.InitialDownloadStatus == InitialDownloadStatus.InProgress)
            {
                feed.InitialDownloadStatus = InitialDownloadStatus.Completed;
                _dbcontext.Entry(feed).Property(f => f.InitialDownloadStatus).IsModified = true;
            }

            // Reset pagination tracking and store the download cursor
            feed.CurrentPage = null;
            _dbcontext.Entry(feed).Property(f => f.CurrentPage).IsModified = true;
            // When no page in this run had indicators, the cursor moves to the current
            // time instead.
            feed.LastDownloadedItemTimestamp = lastEntryTimestamp ?? Utils.DateTimeToUnixTimestamp(_dateTimeProvider.UtcNow);
            _dbcontext.Entry(feed).Property(f => f.LastDownloadedItemTimestamp).IsModified = true;
            // This save writes the status, page and cursor changes together.
            await _dbcontext.SaveChangesAsync();

            // The hash argument is null, so LastDownloadedVersionHash stays unchanged. The
            // download and import times of the last successful page become LastSuccessfulCheck and
            // LastSuccessfulUpdate.
            await MarkFeedAsUpdatedAsync(feed.Id, lastSuccessfulDownload, lastSuccessfulImport, lastDownloadedFeedContentHash: null);

            _logger.LogDebug("Feed import Succeeded.");
            return new ServiceResponse<bool>(true, ResponseStatus.FeedUpdatedSuccessfully);
        }
        catch (Exception ex)
        {
            // Unlike the rules and IOC paths, the change tracker is not cleared here. The failure
            // record's SaveChangesAsync therefore also writes any still-pending flagged
            // properties, such as InitialDownloadStatus or InitialDownloadRangeDays.
            _logger.LogError(ex, "Error in UpdateMispApiFeed: {Msg}", ex.Message);
            _logger.LogDebug(ex.ToString());

            // Record error for exceptions that propagate here
            await RecordFeedErrorAndPauseFeedIfNeededAsync(feed,
                ex.Message,
                exception: ex,
                httpStatusCode: null,
                pageNumber: null,
                context: "Unexpected exception in UpdateMispApiFeed");

            return new ServiceResponse<bool>(false, ResponseStatus.BackendError, "Unexpected error encountered while updating (" + feed.Name + ") feed.");
        }
        finally
        {
            _logger.LogDebug("Exiting UpdateMispApiFeed for feed: ({Name})", feed.Name);
        }
    }

    /// <summary>
    /// Scheduled sweep. It asks the settings service for the outdated feeds and updates each one in
    /// turn without forcing. Feeds whose lock is held elsewhere are skipped, and the change tracker
    /// is cleared between feeds. The result is Ok even when individual feeds fail.
    /// </summary>
    public async Task<ServiceResponse<bool>> UpdateOutdatedFeeds()
    {
        try
        {
            _logger.LogDebug("Running UpdateOutdatedFeeds");
            var AllFeeds = await _settingsService.GetOutdatedFeedsAsync();
            // A failed lookup or an empty list returns NotFound. A successful response with null
            // Data passes this check and the loop below runs over an empty collection.
            if (!AllFeeds.Success || AllFeeds.Data?.Count == 0)
            {
                _logger.LogDebug("No enabled feeds were found.");
                return new ServiceResponse<bool>(false, ResponseStatus.NotFound, "No enabled feeds were found.");
            }

            foreach (var feed in AllFeeds.Data ?? [])
            {
                _logger.LogInformation("Running scheduled update for feed: {Name}...", feed.Name);

                // Atomic claim — scheduler ticks may overlap, so without this two
                // overlapping ticks could both pick the same due feed and update it
                // twice at the same time.
                if (!TryAcquireFeedUpdateLock(feed.Id))
                {
                    // A skipped feed is simply left for a later sweep. Nothing is recorded against
                    // it.
                    _logger.LogInformation("Feed: ({Name}) is already being updated by another task, thus skipping it...", feed.Name);
                    continue;
                }

                try
                {
                    // forceUpdate false applies the one-hour pause window, the hash skip, and the
                    // ten-failure skip of the MISP API and TAXII paths.
                    var updatedAtBeforeUpdate = feed.UpdatedAt;
                    var updateResult = await UpdateFeed(feed, forceUpdate: false);
                    if (updateResult.Success)
                    {
                        if (updateResult.StatusCode == ResponseStatus.FeedUpdatedSuccessfully)
                        {
                            _logger.LogInformation("Feed: ({Name}) updated successfully.", feed.Name);
                        }
                        else if (updateResult.StatusCode == ResponseStatus.FeedIsAlreadyUpToDate)
                        {
                            _logger.LogInformation("Feed: ({Name}) is already up-to-date.", feed.Name);
                        }
                        else if (updateResult.StatusCode == ResponseStatus.FeedIsPaused)
                        {
                            _logger.LogInformation("Feed: ({Name}) is paused after repeated failures, it will be retried automatically once the pause cooldown elapses.", feed.Name);
                        }
                        else
                        {
                            _logger.LogWarning("Unknown Feed update results status.");
                        }
                    }
                    else
                    {
                        _logger.LogWarning("Feed: ({Name}) was not updated, {Description}", feed.Name, updateResult.ErrorSummary);

                        // handle removed secret code
                        if (feed.AuthData?.AuthType == FeedAuthType.SecretCode)
                        {
                            // A feed set to secret-code authentication whose code is now blank is
                            // disabled, but only once UpdatedAt, as read before this run, is more
                            // than 15 minutes old.
                            // Example: UpdatedAt 10:00 and now 10:20, so 10:15 is earlier than now
                            // and the feed is disabled.
                            if (string.IsNullOrWhiteSpace(feed.AuthData?.SecretCode))
                            {
                                if (updatedAtBeforeUpdate.AddMinutes(15) < _dateTimeProvider.UtcNow)
                                {
                                    // The feed comes from the settings service and may not be
                                    // tracked by this context. It is attached before Status and
                                    // UpdatedAt are flagged so the save writes just those two
                                    // columns.
                                    _dbcontext.Attach(feed);
                                    feed.Status = FeedStatus.Disabled;
                                    _dbcontext.Entry(feed).Property(f => f.Status).IsModified = true;
                                    feed.UpdatedAt = _dateTimeProvider.UtcNow;
                                    _dbcontext.Entry(feed).Property(f => f.UpdatedAt).IsModified = true;
                                    await _dbcontext.SaveChangesAsync();
                                }
                            }
                        }
                    }
                }
                finally
                {
                    // Start the next feed with a clean change tracker
                    try
                    {
                        // Clearing after each feed means the next feed starts with no leftover
                        // tracked entities. Failures of the clear itself are only logged, so the
                        // lock release below still runs.
                        _dbcontext.ChangeTracker.Clear();
                    }
                    catch (Exception clearEx)
                    {
                        _logger.LogDebug(clearEx, "Could not clear the change tracker after updating feed ({Name}): {Msg}", feed.Name, clearEx.Message);
                    }

                    // An exception thrown above must not leave the lock held, or the
                    // feed would stay unschedulable until the process restarts.
                    ReleaseFeedUpdateLock(feed.Id);
                }
            }

            _logger.LogDebug("Exiting UpdateOutdatedFeeds Successfully");
            return new ServiceResponse<bool>(true, ResponseStatus.Ok);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in UpdateOutdatedFeeds: {Msg}", ex.Message);
            _logger.LogDebug(ex.ToString());
            return new ServiceResponse<bool>(false, ResponseStatus.BackendError, "Unexpected error encountered while running UpdateOutdatedFeeds.");
        }
    }


    /// <summary>
    /// Downloads a Suricata-style ruleset and imports it through the IDS rule service. It checks
    /// the pause, hashes the downloaded files, skips unchanged content unless forced, resolves the
    /// deployment template, imports, then resets failures and stores the new hash.
    /// </summary>
    private async Task<ServiceResponse<bool>> UpdateRulesFeed(Feed feed, bool forceUpdate = false)
    {
        try
        {
            _logger.LogDebug("Running UpdateRulesFeed for feed: ({Name})", feed.Name);
            if (!forceUpdate)
            {
                // if a feed is Paused skip the update for 1 hour (3600 seconds)
                if (feed.PausedAt != null)
                {
                    if (feed.PausedAt.Value.AddHours(FeedCircuitBreaker.PauseCooldownHours) > _dateTimeProvider.UtcNow)
                    {
                        _logger.LogWarning("Feed: ({Name}) is Paused. Skipping update.", feed.Name);
                        return new ServiceResponse<bool>(true, ResponseStatus.FeedIsPaused, "Feed: (" + feed.Name + ") is Paused.");
                    }
                }
            }
            var feedHelper = new GenericSuricataRulsetFeed(_httpClientFactory, _logger);

            // Download Feed Content
            var feedContent = await _resourceManager.ExecuteWithIoSemaphoreAsync(
                async () => await feedHelper.DownloadFeedContentAsync(feed),
                "DownloadFeed-" + feed.Name);
            if (feedContent.Success == false)
            {
                _logger.LogDebug("Exiting UpdateRulesFeed without updating the feed: ({Name}), {Description}", feed.Name, feedContent.ErrorSummary);

                // Record error and pause feed if threshold reached
                await RecordFeedErrorAndPauseFeedIfNeededAsync(feed,
                    feedContent.ErrorSummary ?? "Rules feed content download failed",
                    exception: null,
                    httpStatusCode: null,
                    pageNumber: null,
                    context: "Rules feed download");

                return new ServiceResponse<bool>(false, feedContent.StatusCode, feedContent.ErrorSummary);
            }
            _logger.LogDebug("Downloaded feed: ({Name}) content successfully, found {Count} file(s).", feed.Name, feedContent.Data!.Count);

            // calculate hash for downloaded feed content and create a "combined" hash
            // to compare with the last downloaded version's hash, so we can skip importing
            // the feed if the content hasn't changed since the last download, this helps
            // to reduce unnecessary processing and database write operations for feeds
            // that don't change frequently, especially for large feeds with many rules.
            string finalHash = "";
            // The same chained hash as the IOC path: each file hash is folded into the running
            // value in Data's enumeration order. Reordering files changes the result even when
            // their content is identical.
            foreach (var file in feedContent.Data!)
            {
                var hash = feedHelper.GetSHA256Hash(file.Value);
                finalHash = feedHelper.GetSHA256Hash(finalHash + hash);
            }
            if (finalHash == feed.LastDownloadedVersionHash)
            {
                // Feed content hasn't changed, skip import and mark as up-to-date

                // Reset failure tracking on successful check (content unchanged)
                await ResetFeedErrorCountAndUnpauseIfNeededAsync(feed);

                await MarkFeedAsUpdatedAsync(feed.Id, _dateTimeProvider.UtcNow, _dateTimeProvider.UtcNow, finalHash);

                if (!forceUpdate)
                {
                    _logger.LogDebug("Skipping the import of feed: ({Name}) since the feed content hash is the same as the one downloaded last time.", feed.Name);
                    return new ServiceResponse<bool>(true, ResponseStatus.FeedIsAlreadyUpToDate, "Skipping the import of feed: (" + feed.Name + ") since the feed content hash is the same as the one downloaded last time.");
                }
            }

            // Convert the downloaded feed content into a list of files to be imported.
            var filesList = new List<IFormFile>();
            foreach (var add in feedContent.Data!)
            {
                // Each downloaded file becomes a FormFile covering its whole content from offset
                // 0. The dictionary key is used for both the form name and the file name.
                filesList.Add(new FormFile(add.Value, 0, add.Value.Length, add.Key, add.Key));
            }

            // Determine DeploymentMode based on Feed's DeploymentTemplateId
            // If Feed has a DeploymentTemplateId, check if the template exists
            // If template exists, use Custom mode with that template
            // If template doesn't exist, use Default mode
            DeploymentMode deploymentMode = DeploymentMode.Default;
            IdsRuleDeploymentTemplate? deploymentTemplate = null;

            // A DeploymentTemplateId selects Custom mode with a freshly queried template, even
            // when the feed was loaded with its template included. An id that matches no template
            // falls back to Default mode with a null template, and the import still goes ahead.
            if (feed.DeploymentTemplateId.HasValue)
            {
                deploymentMode = DeploymentMode.Custom;
                deploymentTemplate = await _dbcontext.IdsRuleDeploymentTemplates
                    .FirstOrDefaultAsync(t => t.Id == feed.DeploymentTemplateId.Value);

                if (deploymentTemplate == null)
                {
                    _logger.LogWarning("Deployment template with ID {TemplateId} for feed {FeedName} was not found. Using default deployment mode.",
                        feed.DeploymentTemplateId.Value, feed.Name);
                    deploymentMode = DeploymentMode.Default;
                }
            }

            // Include feed name in solution name
            var solutionName = $"Feed: {feed.Name}";
            // The feed's three status settings and its ImportOldRuleRev flag are passed through
            // unchanged. The feed name is passed alongside the "Feed: <name>" solution name built
            // above.
            var importResult = await _idsRuleService.ImportRulesFromFileAsync(filesList,
                                                                feed.StatusForNewRule,
                                                                feed.StatusForNewRuleRev,
                                                                feed.StatusForCurrentRuleRev,
                                                                feed.ImportOldRuleRev,
                                                                feed.Name,
                                                                deploymentMode,
                                                                deploymentTemplate,
                                                                solutionName);
            if (!importResult.Success)
            {
                _logger.LogDebug("Feed import failed, {Description}.", importResult.ErrorSummary);

                // Record error and pause feed if threshold reached
                await RecordFeedErrorAndPauseFeedIfNeededAsync(feed,
                    importResult.ErrorSummary ?? "Rules feed import failed",
                    exception: null,
                    httpStatusCode: null,
                    pageNumber: null,
                    context: "Rules feed import");

                return new ServiceResponse<bool>(false, importResult.StatusCode, importResult.ErrorSummary);
            }

            // Reset failure tracking on successful update
            await ResetFeedErrorCountAndUnpauseIfNeededAsync(feed);

            // Mark as updated
            await MarkFeedAsUpdatedAsync(feed.Id, _dateTimeProvider.UtcNow, _dateTimeProvider.UtcNow, finalHash);

            // Import statistics are only logged. Data is assumed non-null on success.
            _logger.LogInformation("Feed import Succeeded, Total number of lines: {TotalNumberOfLines}, Commented or empty lines: {CommentedOrEmptyLines}, Successfully parsed rules: {SuccessfullyParsedRules}, Rules failed parsing: {RulesFailedParsing}, Rules added: {RulesAdded}, Rules skipped: {RulesSkipped}, Duplicated rules in file: {DuplicatedRulesInFile}", importResult.Data!.TotalNumberOfLines, importResult.Data.CommentedOrEmptyLines, importResult.Data.SuccessfullyParsedRules, importResult.Data.RulesFailedParsing, importResult.Data.RulesAdded, importResult.Data.RulesSkipped, importResult.Data.DuplicatedRulesInFile);

            return new ServiceResponse<bool>(true, ResponseStatus.FeedUpdatedSuccessfully, true);
        }
        catch (Exception ex)
        {
            // The same recovery as the other hash-based paths: discard unsaved changes, then
            // record the failure under the "Rules feed update" context.
            _logger.LogError(ex, "Error in UpdateRulesFeed: {Msg}", ex.Message);
            _logger.LogDebug(ex.ToString());

            // Clear change tracker to prevent issues with detached entities
            _dbcontext.ChangeTracker.Clear();

            // Record error for exceptions that propagate here (not captured by helper methods)
            await RecordFeedErrorAndPauseFeedIfNeededAsync(feed,
                ex.Message,
                exception: ex,
                httpStatusCode: null,
                pageNumber: null,
                context: "Rules feed update");

            return new ServiceResponse<bool>(false, ResponseStatus.BackendError, "Unexpected error encountered while updating (" + feed.Name + ") feed.");
        }
        finally
        {
            _logger.LogDebug("Exiting UpdateRulesFeed for feed: ({Name})", feed.Name);
        }
    }



    /// <summary>
    /// Walks every readable collection on a TAXII server. It first runs discovery, then for each
    /// collection asks the server for its page limit and pages through objects added since the
    /// computed timestamp. CurrentCollectionPath and CurrentPage let an interrupted run resume
    /// inside the collection where it stopped. After all collections the initial download is marked
    /// Completed and LastDownloadedItemTimestamp becomes the cursor for the next run.
    /// </summary>
    private async Task<ServiceResponse<bool>> UpdateTaxiiFeed(Feed feed, bool forceUpdate = false)
    {
        try
        {
            _logger.LogDebug("Running UpdateTaxiiFeed for feed: ({Name})", feed.Name);
            var feedHelper = new TaxiiFeed(_httpClientFactory, _logger);

            // Check feed health
            if (!forceUpdate && feed.ConsecutiveFailureCount >= 10)
            {
                // The same rule as the MISP API path: at ten or more failures, scheduled runs are
                // skipped until a day after LastSuccessfulUpdate.
                var lastCheck = feed.LastSuccessfulUpdate;
                if (lastCheck.AddDays(1) > _dateTimeProvider.UtcNow)
                {
                    _logger.LogWarning("Feed: ({Name}) has {FailureCount} consecutive failures and was last checked at {LastCheck}. Skipping update to avoid repeated failures. Manual intervention may be required.",
                        feed.Name, feed.ConsecutiveFailureCount, feed.LastSuccessfulCheck);
                    return new ServiceResponse<bool>(true, ResponseStatus.FeedIsAlreadyUpToDate, $"Feed: ({feed.Name}) has {feed.ConsecutiveFailureCount} consecutive failures. Skipping update.");
                }
            }

            if (!forceUpdate)
            {
                if (feed.PausedAt != null && feed.PausedAt.Value.AddHours(FeedCircuitBreaker.PauseCooldownHours) > _dateTimeProvider.UtcNow)
                {
                    _logger.LogWarning("Feed: ({Name}) is Paused. Skipping update.", feed.Name);
                    return new ServiceResponse<bool>(true, ResponseStatus.FeedIsPaused, "Feed: (" + feed.Name + ") is Paused.");
                }
            }

            // Validate InitialDownloadRangeDays (same logic as MISP API)
            if (feed.InitialDownloadRangeDays < 0)
            {
                _logger.LogWarning("Feed: ({Name}) has negative InitialDownloadRangeDays: {Days}. Resetting to 0.",
                    feed.Name, feed.InitialDownloadRangeDays);
                feed.InitialDownloadRangeDays = 0;
                _dbcontext.Entry(feed).Property(f => f.InitialDownloadRangeDays).IsModified = true;
            }

            // Discover TAXII server and collections
            _logger.LogDebug("Discovering TAXII server and collections for feed: ({Name})...", feed.Name);
            // Discovery uses get100Rows true and is not wrapped in the I/O semaphore. Only its
            // success is checked; its content is not used.
            var discoveryResult = await feedHelper.DownloadFeedContentAsync(feed, get100Rows: true);

            if (!discoveryResult.Success)
            {
                await RecordFeedErrorAndPauseFeedIfNeededAsync(feed,
                    discoveryResult.ErrorSummary ?? "TAXII server discovery failed",
                    exception: null,
                    httpStatusCode: null,
                    pageNumber: null,
                    context: "TAXII server discovery");

                return new ServiceResponse<bool>(false, discoveryResult.StatusCode, discoveryResult.ErrorSummary);
            }

            // Get collection information
            var collectionsResult = await feedHelper.GetCollectionsAsync();

            if (!collectionsResult.Success)
            {
                // A failure to list collections counts as a feed failure.
                await RecordFeedErrorAndPauseFeedIfNeededAsync(feed,
                    collectionsResult.ErrorSummary ?? "Failed to get TAXII collections",
                    exception: null,
                    httpStatusCode: null,
                    pageNumber: null,
                    context: "TAXII collections discovery");

                return new ServiceResponse<bool>(false, collectionsResult.StatusCode, collectionsResult.ErrorSummary);
            }

            var collections = collectionsResult.Data;
            // An empty collection list is also recorded as a failure, so a server that exposes
            // nothing readable is paused after three runs.
            if (collections == null || collections.Count == 0)
            {
                var message = $"No readable collections found in TAXII server for feed: ({feed.Name})";
                _logger.LogDebug(message);

                await RecordFeedErrorAndPauseFeedIfNeededAsync(feed,
                    message,
                    exception: null,
                    httpStatusCode: null,
                    pageNumber: null,
                    context: "TAXII collections discovery");

                return new ServiceResponse<bool>(false, ResponseStatus.BackendError, message);
            }

            _logger.LogDebug("Found {Count} collections in TAXII server for feed: ({Name})", collections.Count, feed.Name);

            // Determine download timestamp
            long? downloadFromTimestamp;

            // === INITIAL DOWNLOAD STATUS DETECTION (same as MISP API) ===
            if (feed.Type == FeedType.TAXII && (feed.InitialDownloadStatus == null || feed.InitialDownloadStatus == InitialDownloadStatus.NotStarted))
            {
                _logger.LogDebug("Starting Initial Download for Feed: ({Name})...", feed.Name);
                // Same calculation as the MISP API path, using DateTimeOffset.UtcNow directly. A
                // range of 0 gives the current time.
                downloadFromTimestamp = DateTimeOffset.UtcNow.AddDays(-(feed.InitialDownloadRangeDays > 0 ? feed.InitialDownloadRangeDays : 0)).ToUnixTimeSeconds();
                _logger.LogDebug("Initial Download for Feed: ({Name}) will start from timestamp: {Timestamp} (Last {Days} days).",
                    feed.Name, downloadFromTimestamp, feed.InitialDownloadRangeDays);
                feed.InitialDownloadStatus = InitialDownloadStatus.InProgress;
                _dbcontext.Entry(feed).Property(f => f.InitialDownloadStatus).IsModified = true;
            }
            else if (feed.InitialDownloadStatus == InitialDownloadStatus.InProgress)
            {
                // Unlike the MISP API path, no page is chosen here. The resume page is read per
                // collection below.
                downloadFromTimestamp = DateTimeOffset.UtcNow.AddDays(-(feed.InitialDownloadRangeDays > 0 ? feed.InitialDownloadRangeDays : 0)).ToUnixTimeSeconds();
            }
            else if (feed.InitialDownloadStatus == InitialDownloadStatus.Completed)
            {
                var lastSuccessfulUpdateTimestamp = new DateTimeOffset(feed.LastSuccessfulUpdate).ToUnixTimeSeconds();
                // Example: update time 1,700,000,500 and item cursor 1,700,000,000 give
                // 1,700,000,000. A null cursor gives 0, so every object is requested.
                downloadFromTimestamp = Math.Min(lastSuccessfulUpdateTimestamp, feed.LastDownloadedItemTimestamp ?? 0);
            }
            else
            {
                _logger.LogError("Invalid InitialDownloadStatus for Feed: ({Name}).", feed.Name);
                return new ServiceResponse<bool>(false, ResponseStatus.BackendError, $"Invalid InitialDownloadStatus for Feed: ({feed.Name}).");
            }

            DateTime? lastSuccessfulDownload = null;
            DateTime? lastSuccessfulImport = null;
            long? lastEntryTimestamp = null;
            // Set when a resumed run skips collections, which this run then does not walk.
            var skippedCollections = false;

            // Process each collection
            foreach (var collection in collections)
            {
                // Skip collections we've already processed if resuming
                if (!string.IsNullOrWhiteSpace(feed.CurrentCollectionPath) &&
                    collection.CollectionPath != feed.CurrentCollectionPath)
                {
                    // Example: collections A, B and C with CurrentCollectionPath set to B. A is
                    // skipped, B resumes from CurrentPage, and the path is cleared once B
                    // finishes, so C is then processed from page 1.
                    _logger.LogDebug("Skipping collection {Title} ({Id}) - not the resume point",
                        collection.Title, collection.Id);
                    skippedCollections = true;
                    continue;
                }

                _logger.LogDebug("Processing collection: {Title} ({Id}) for feed: ({Name})",
                    collection.Title, collection.Id, feed.Name);

                // Discover effective limit by requesting objects
                var limitDiscovery = await feedHelper.DiscoverServerLimitAsync(
                    collection.CollectionPath,
                    downloadFromTimestamp,
                    feed.ItemsPerPage);

                long effectiveLimit;
                // A failed discovery falls back to the feed's ItemsPerPage. A discovered limit
                // lower than requested is used as it is, so page-size checks match what the server
                // actually returns.
                if (!limitDiscovery.Success)
                {
                    _logger.LogWarning("Failed to discover server limit for collection {Collection}: {Error}. Using default limit {Limit}.",
                        collection.Title, limitDiscovery.ErrorSummary, feed.ItemsPerPage);
                    // Continue with default limit
                    effectiveLimit = feed.ItemsPerPage;
                }
                else
                {
                    effectiveLimit = limitDiscovery.Data;

                    if (effectiveLimit < feed.ItemsPerPage)
                    {
                        _logger.LogWarning(
                            "TAXII server imposed a lower limit ({ServerLimit}) than requested ({Requested}) for collection {Collection} of feed ({Feed}). " +
                            "This may result in slower downloads due to smaller page sizes.",
                            effectiveLimit, feed.ItemsPerPage, collection.Title, feed.Name);
                    }
                    else
                    {
                        _logger.LogDebug(
                            "Using discovered server limit: {Limit} items per page for collection {Collection}",
                            effectiveLimit, collection.Title);
                    }
                }

                // Resume from CurrentPage if resuming this collection, otherwise start from page 1
                int currentPageNumber = (collection.CollectionPath == feed.CurrentCollectionPath)
                    ? (feed.CurrentPage ?? 1)
                    : 1;

                // CurrentPage holds the last page that imported successfully, so a resumed
                // collection re-imports that page first.
                _logger.LogDebug("Starting from page {Page} for collection {Title}", currentPageNumber, collection.Title);

                // Paginate through this collection
                bool hasMorePages = false;
                do
                {
                    _logger.LogDebug("Downloading Feed Content for Feed: ({Name}), Collection: {Collection}, Page: {PageNumber}, Items Per Page: {Limit}, From Timestamp: {Timestamp}...",
                        feed.Name, collection.Title, currentPageNumber, effectiveLimit, downloadFromTimestamp);

                    var collectionPath = collection.CollectionPath;
                    // The limit is cast to int and, like the collection path, copied into a local
                    // so the lambda below captures fixed values.
                    var currentLimit = (int)effectiveLimit;
                    // The semaphore name includes the collection id and page, so each page
                    // download is a separately named unit of work.
                    var feedContent = await _resourceManager.ExecuteWithIoSemaphoreAsync(
                        async () => await feedHelper.DownloadFeedContentAsync(
                            feed,
                            get100Rows: false,
                            downloadFromTimestamp: downloadFromTimestamp,
                            pageNumber: currentPageNumber,
                            limit: currentLimit,
                            collectionPath: collectionPath),
                        $"DownloadFeed-{feed.Name}-{collection.Id}-Page{currentPageNumber}");

                    if (feedContent.Success == false)
                    {
                        // The ResponseStatus is cast to int and stored as HttpStatus unless it is
                        // BackendError. The collection title and page go into the context text.
                        await RecordFeedErrorAndPauseFeedIfNeededAsync(feed,
                            feedContent.ErrorSummary ?? "Feed download failed",
                            exception: null,
                            httpStatusCode: feedContent.StatusCode != ResponseStatus.BackendError ? (int?)feedContent.StatusCode : null,
                            pageNumber: currentPageNumber,
                            context: $"TAXII download failed for collection {collection.Title}, page {currentPageNumber}");

                        _logger.LogDebug("Exiting UpdateTaxiiFeed without updating the feed: ({Name}), {Description}",
                            feed.Name, feedContent.ErrorSummary);
                        return new ServiceResponse<bool>(false, feedContent.StatusCode, feedContent.ErrorSummary);
                    }

                    lastSuccessfulDownload = _dateTimeProvider.UtcNow;
                    var feedContents = feedContent.Data!.Select(f => f.Value).ToList();

                    // Get Indicators in Generic Indicators Format
                    var indicatorsResult = await feedHelper.GetIndicatorsAsync(feedContents, feed.FormatSettings);
                    if (!indicatorsResult.Success)
                    {
                        await RecordFeedErrorAndPauseFeedIfNeededAsync(feed,
                            indicatorsResult.ErrorSummary ?? "Failed to parse indicators",
                            exception: null,
                            httpStatusCode: null,
                            pageNumber: currentPageNumber,
                            context: $"Failed to parse indicators from collection {collection.Title}, page {currentPageNumber}");

                        return new ServiceResponse<bool>(false, indicatorsResult.StatusCode, indicatorsResult.ErrorSummary);
                    }

                    var rawObjectCount = indicatorsResult.Data!.TotalIndicatorObjects;
                    // Compared against the raw object count so objects the parser drops do not end
                    // pagination. Example: limit 50, 50 raw objects and 12 valid indicators still
                    // request the next page.
                    hasMorePages = rawObjectCount >= effectiveLimit;

                    _logger.LogDebug(
                        "Collection {Collection}, page {PageNumber}: received {RawCount} raw objects, parsed {ParsedCount} valid indicators, effective limit {Limit}, has more pages: {HasMorePages}",
                        collection.Title, currentPageNumber, rawObjectCount, indicatorsResult.Data.Indicators.Count, effectiveLimit, hasMorePages);

                    if (indicatorsResult.Data!.Indicators.Count > 0)
                    {
                        // Overwritten by every page with indicators, across all collections, so
                        // the last such page processed sets the value used for the cursor.
                        lastEntryTimestamp = indicatorsResult.Data.Indicators.Max(i => Utils.DateTimeToUnixTimestamp(i.Key.UpdatedAt));
                        _logger.LogDebug(
                            "Last Downloaded Item Timestamp for collection {Collection}, page {PageNumber} is {Timestamp}.",
                            collection.Title, currentPageNumber, lastEntryTimestamp);
                    }

                    // An empty page ends this collection. It is not recorded as a failure.
                    if (indicatorsResult.Data.TotalIndicatorObjects == 0)
                    {
                        _logger.LogDebug("No objects found in collection {Title}, page {PageNumber} for feed: ({Name}).",
                            collection.Title, currentPageNumber, feed.Name);

                        // Track last successful update even with no objects (up-to-date check)
                        lastSuccessfulImport ??= _dateTimeProvider.UtcNow;
                        break;
                    }
                    else
                    {
                        // Continue pagination based on RAW object count, not just valid indicators.
                        // Some raw objects may be skipped by the parser, so no valid indicators
                        // may be left while the server still has more pages to serve.
                        if (indicatorsResult.Data.Indicators.Count == 0)
                        {
                            // Inside a do-while, continue jumps to the hasMorePages test. A full
                            // page with no valid indicators therefore moves on to the next page,
                            // while a short one ends the collection, and no progress is saved for
                            // the page.
                            _logger.LogDebug(
                                "No valid indicators found in collection {Title}, page {PageNumber} for feed: ({Name}), but received {RawCount} raw objects. Continuing pagination.",
                                collection.Title, currentPageNumber, feed.Name, rawObjectCount);
                            currentPageNumber++;
                            continue;
                        }

                        _logger.LogDebug(
                            "Extracted {Count} valid indicators from {RawCount} raw objects in collection {Collection}, page {Page} of Feed: ({Name}).",
                            indicatorsResult.Data.Indicators.Count, rawObjectCount, collection.Title, currentPageNumber, feed.Name);

                        _logger.LogDebug(
                            "Started Importing {Count} Indicators from collection {Collection}, page {Page} of Feed: ({Name})...",
                            indicatorsResult.Data.Indicators.Count, collection.Title, currentPageNumber, feed.Name);

                        // The same import options as the other indicator paths.
                        var importResult = await _indicatorService.CreateIndicatorsAsync(
                            indicatorsResult.Data.Indicators,
                            status: null,
                            score: feed.IndicatorsScore,
                            expireAfter: feed.ExpireIndicatorsAfter,
                            sourceName: feed.Name,
                            existingExpiryHandling: ExistingExpiryHandling.KeepLater);

                        _logger.LogDebug(
                            "Finished Importing Indicators from collection {Collection}, page {Page} of Feed: ({Name})...",
                            collection.Title, currentPageNumber, feed.Name);

                        if (!importResult.Success)
                        {
                            _logger.LogDebug("Feed import failed, {Description}.", importResult.ErrorSummary);

                            await RecordFeedErrorAndPauseFeedIfNeededAsync(feed,
                                importResult.ErrorSummary ?? "Failed to import indicators",
                                exception: null,
                                httpStatusCode: null,
                                pageNumber: currentPageNumber,
                                context: $"Failed to import indicators from collection {collection.Title}, page {currentPageNumber}");

                            return new ServiceResponse<bool>(false, importResult.StatusCode, importResult.ErrorSummary);
                        }

                        lastSuccessfulImport = _dateTimeProvider.UtcNow;
                        _logger.LogDebug("Feed import Succeeded for collection {Collection}, page {PageNumber}.", collection.Title, currentPageNumber);

                        // Update pagination tracking
                        feed.CurrentCollectionPath = collection.CollectionPath;
                        // Saving the collection, page and cursor after every imported page is what
                        // lets a failed run resume at this collection and page.
                        feed.CurrentPage = currentPageNumber;
                        // Keeps the stored cursor when no page in this run has produced a
                        // timestamp yet.
                        feed.LastDownloadedItemTimestamp = lastEntryTimestamp ?? feed.LastDownloadedItemTimestamp;
                        _dbcontext.Entry(feed).Property(f => f.CurrentCollectionPath).IsModified = true;
                        _dbcontext.Entry(feed).Property(f => f.CurrentPage).IsModified = true;
                        _dbcontext.Entry(feed).Property(f => f.LastDownloadedItemTimestamp).IsModified = true;

                        await _dbcontext.SaveChangesAsync();

                        // Reset failure tracking on successful import
                        await ResetFeedErrorCountAndUnpauseIfNeededAsync(feed);

                        currentPageNumber++;
                        feedContent = null;
                        indicatorsResult = null;
                        importResult = null;
                    }

                } while (hasMorePages);

                _logger.LogDebug("Finished processing collection: {Title} ({Id}) for feed: ({Name})",
                    collection.Title, collection.Id, feed.Name);

                // Reset pagination tracking for this collection before moving to the next
                if (collection.CollectionPath == feed.CurrentCollectionPath)
                {
                    // Clearing the path here is what stops the skip check above from skipping the
                    // remaining collections. A collection that never imported a page never set the
                    // path, so nothing is saved for it here.
                    feed.CurrentCollectionPath = null;
                    feed.CurrentPage = null;
                    _dbcontext.Entry(feed).Property(f => f.CurrentCollectionPath).IsModified = true;
                    _dbcontext.Entry(feed).Property(f => f.CurrentPage).IsModified = true;
                    await _dbcontext.SaveChangesAsync();
                }
            }

            _logger.LogDebug("Completed processing all collections for feed: ({Name})", feed.Name);

            // Mark initial download as completed
            if (feed.InitialDownloadStatus == InitialDownloadStatus.InProgress)
            {
                // TAXII marks the initial download Completed once every collection has been
                // walked, whether or not any page came back empty.
                feed.InitialDownloadStatus = InitialDownloadStatus.Completed;
                _dbcontext.Entry(feed).Property(f => f.InitialDownloadStatus).IsModified = true;
            }

            // Clear resume tracking (all collections processed)
            feed.CurrentCollectionPath = null;
            // Resume fields are cleared and flagged here, and saved together with the status and
            // cursor by the SaveChangesAsync below.
            feed.CurrentPage = null;
            _dbcontext.Entry(feed).Property(f => f.CurrentCollectionPath).IsModified = true;
            _dbcontext.Entry(feed).Property(f => f.CurrentPage).IsModified = true;

            // A run that skipped collections keeps the cursor where it started, so the next run
            // walks the skipped ones again and gets what they gained since the failed run.
            if (skippedCollections) lastEntryTimestamp = downloadFromTimestamp;

            // Update the download cursor: store the last entry timestamp seen
            // during this pass.
            if (lastEntryTimestamp.HasValue)
            {
                // Becomes the lower bound, together with LastSuccessfulUpdate, for the next
                // Completed run's timestamp.
                feed.LastDownloadedItemTimestamp = lastEntryTimestamp.Value;
                _dbcontext.Entry(feed).Property(f => f.LastDownloadedItemTimestamp).IsModified = true;
            }
            else
            {
                // No entries seen in this poll. Advance the cursor to "now" so the
                // next poll doesn't re-walk the same window.
                var nowTimestamp = Utils.DateTimeToUnixTimestamp(_dateTimeProvider.UtcNow);
                // With no indicators seen in any collection, the cursor moves to the current time
                // so the next run starts from here.
                feed.LastDownloadedItemTimestamp = nowTimestamp;
                _dbcontext.Entry(feed).Property(f => f.LastDownloadedItemTimestamp).IsModified = true;
            }

            await _dbcontext.SaveChangesAsync();

            // The hash argument is null, so LastDownloadedVersionHash is untouched. Null download
            // or import times also leave their columns unchanged.
            await MarkFeedAsUpdatedAsync(feed.Id, lastSuccessfulDownload, lastSuccessfulImport, lastDownloadedFeedContentHash: null);

            _logger.LogDebug("Feed import Succeeded.");
            return new ServiceResponse<bool>(true, ResponseStatus.FeedUpdatedSuccessfully);
        }
        catch (Exception ex)
        {
            // The change tracker is not cleared here, so the failure record's save also writes any
            // pending flagged changes, including resume fields from pages that had not yet been
            // saved.
            _logger.LogError(ex, "Error in UpdateTaxiiFeed: {Msg}", ex.Message);
            _logger.LogDebug(ex.ToString());

            await RecordFeedErrorAndPauseFeedIfNeededAsync(feed,
                ex.Message,
                exception: ex,
                httpStatusCode: null,
                pageNumber: null,
                context: "Unexpected exception in UpdateTaxiiFeed");

            return new ServiceResponse<bool>(false, ResponseStatus.BackendError, "Unexpected error encountered while updating (" + feed.Name + ") feed.");
        }
        finally
        {
            _logger.LogDebug("Exiting UpdateTaxiiFeed for feed: ({Name})", feed.Name);
        }
    }

    /// <summary>
    /// Checks a new feed definition before it is stored. It normalizes MISP feed URLs, rejects name
    /// or URL duplicates, requires paging settings for MISP API and TAXII feeds, builds an unsaved
    /// Feed with matching format settings and auth data, and tries one download. Nothing is added
    /// to the context.
    /// </summary>
    public async Task<ServiceResponse<bool>> VerifyNewFeedAsync(addNewFeedInputDto input)
    {
        try
        {
            _logger.LogDebug("Running VerifyNewFeedAsync for feed: ({Name}) with URL: {Url}", input.Name, input.Url);

            // check if similar feeds (name or URL) already exists to avoid duplicates
            if (input.Type == FeedType.MISP_Feed)
            {
                // TrimEnd removes every trailing slash before one is added back. Example:
                // ".../feed//" and ".../feed" both become ".../feed/". The duplicate check below
                // therefore compares MISP URLs in this form.
                input.Url = input.Url.TrimEnd('/') + "/";
            }

            // Names are compared case-insensitively through ToLower, while URLs must match
            // exactly. AsNoTracking keeps the lookup out of the change tracker.
            var existingFeed = await _dbcontext.Feeds.AsNoTracking().Where(f => f.Name.ToLower() == input.Name.ToLower() || f.Url == input.Url).FirstOrDefaultAsync();
            if (existingFeed != null)
            {
                _logger.LogWarning("Feed with the same Name or URL already exists.");
                return new ServiceResponse<bool>(false, ResponseStatus.BadRequest, "Feed with the same Name or URL already exists.");
            }

            // Validate additional required parameters for MISP API and TAXII feeds
            if (input.Type == FeedType.MISP_API || input.Type == FeedType.TAXII)
            {
                // Only presence is checked here; the values themselves are not used in the
                // verification download.
                if (!input.ItemsPerPage.HasValue)
                {
                    return new ServiceResponse<bool>(false, ResponseStatus.BadRequest, "Items Per Page is required for MISP API and TAXII feeds.");
                }
                if (!input.InitialDownloadRangeDays.HasValue)
                {
                    return new ServiceResponse<bool>(false, ResponseStatus.BadRequest, "Initial Download Range Days is required for MISP API and TAXII feeds.");
                }
            }

            // IgnoreTlsErrors is cast from a nullable bool, so a null value throws
            // InvalidOperationException. The catch below turns that into a BackendError response.
            var feed = new Feed
            {
                Name = input.Name,
                Url = input.Url,
                IgnoreTlsErrors = (bool)input.IgnoreTlsErrors!,
                Type = input.Type
            };

            // Non-IOC feeds get default format settings. For IOC feeds a null FormatSettings input
            // throws, and that also ends in the catch.
            var formatSettings = new FeedFormatSettings();
            if (input.Type == FeedType.IOC)
            {
                if (input.FormatSettings!.Format == FeedFormatSettings.FeedFormat.Text)
                {
                    formatSettings.Format = FeedFormatSettings.FeedFormat.Text;
                }
                else if (input.FormatSettings.Format == FeedFormatSettings.FeedFormat.GenericCSV)
                {
                    formatSettings.Format = FeedFormatSettings.FeedFormat.GenericCSV;
                    formatSettings.MapIocColumnBy = input.FormatSettings.MapIocColumnBy;
                    formatSettings.IocColumnIdentifier = input.FormatSettings.IocColumnIdentifier;
                }
                else if (input.FormatSettings.Format == FeedFormatSettings.FeedFormat.GenericJSON)
                {
                    formatSettings.Format = FeedFormatSettings.FeedFormat.GenericJSON;
                    formatSettings.IocJsonPath = input.FormatSettings.IocJsonPath;
                }
                else
                {
                    return new ServiceResponse<bool>(false, ResponseStatus.BadRequest, $"Unknown Feed Format: {input.FormatSettings.Format}.");
                }
            }
            // The settings copy only the fields relevant to the chosen format: column mapping for
            // CSV, the JSON path for JSON, nothing extra for text.
            feed.FormatSettings = formatSettings;
            feed.AuthData = input.AuthData;

            ThreatIntelligenceFeed? feedHelper = null;
            int? pageNumber = null;
            int? itemsPerPage = null;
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
                feedHelper = new MispFeed(_httpClientFactory, _logger, _resourceManager);
            }
            else if (feed.Type == FeedType.MISP_API)
            {
                feedHelper = new MispAPI(_httpClientFactory, _logger);
                // Only MISP API verification asks for a specific page, page 1 with 10 items. Every
                // other type passes null for both.
                pageNumber = 1;
                itemsPerPage = 10;
            }
            else if (feed.Type == FeedType.TAXII)
            {
                feedHelper = new TaxiiFeed(_httpClientFactory, _logger);
            }
            else
            {
                return new ServiceResponse<bool>(false, ResponseStatus.BadRequest, $"Unknown Feed Type: {input.Type}.");
            }

            // Runs outside the I/O semaphore, with get100Rows true and a start timestamp of 0.
            // Only success or failure is used from the download.
            var feedContent = await feedHelper.DownloadFeedContentAsync(feed, get100Rows: true, downloadFromTimestamp: 0, pageNumber: pageNumber, limit: itemsPerPage);
            if (feedContent.Success == false)
            {
                _logger.LogDebug("Feed Content Downloaded Failed for new feed: ({Name}) with URL: {Url}, errorSummary: {Description}",
                    input.Name, input.Url, feedContent.ErrorSummary);
                return new ServiceResponse<bool>(false, feedContent.StatusCode, "An error occurred while attempting to download the feed content, error message: " + feedContent.ErrorSummary + ". Please ensure that the feed URL is accurate, accessible and authentication settings are set if needed.");
            }
            _logger.LogDebug("Feed Content Downloaded Successfully for new feed: ({Name}) with URL: {Url}", input.Name, input.Url);
            // On success the helper's status and ErrorSummary are passed through, so a helper can
            // attach a message to a successful check.
            return new ServiceResponse<bool>(true, feedContent.StatusCode, feedContent.ErrorSummary);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in VerifyNewFeedAsync: {Msg}", ex.Message);
            _logger.LogDebug(ex.ToString());

            // The input's name and URL are put into the response text. For MISP feeds the URL is
            // the normalized one, since input.Url was reassigned above.
            return new ServiceResponse<bool>(false, ResponseStatus.BackendError, "Unexpected error encountered while verifying new feed: (" + input.Name + ") with URL: " + input.Url);
        }
        finally
        {
            _logger.LogDebug("Finished Running VerifyNewFeedAsync for feed: ({Name}) with URL: {Url}", input.Name, input.Url);
        }
    }
}
