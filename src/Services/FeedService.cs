/*
 * Refreshes threat-intelligence feeds, either on a schedule for each feed the settings service
 * reports as outdated or on demand for one feed, and test-downloads a proposed feed before it is
 * added. Both update paths take a per-feed lock kept as an entry in the in-memory cache, call
 * UpdateFeed, then remove the entry. UpdateFeed picks a downloader helper from the feed's code
 * name, URL or type and hashes the downloaded files. It skips the import when the hash matches the
 * last one unless forced. Otherwise it hands rules to the IDS rule service or indicators to the
 * indicator service, and it reports the new hash to the settings service only after the import
 * succeeds.
 */
using BrameRix.Data;
using BrameRix.Dtos.IDSRuleDtos;
using BrameRix.Dtos.IndicatorsDtos;
using BrameRix.Dtos.SettingsDto;
using BrameRix.Infrastructure.Extensions;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using BrameRix.Models.ThreatIntelFeeds;
using BrameRix.Services.Interfaces;

using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Primitives;
using Microsoft.OpenApi.Expressions;


namespace BrameRix.Services;

/// <summary>
/// Methods report outcomes through ServiceResponse values instead of throwing: each public method
/// wraps its work in a catch-all that logs the error and returns BackendError.
/// </summary>
public class FeedService : IFeedService
{
    private readonly BrameRixContext _dbcontext;
    private readonly ISettingsService _settingsService;
    private readonly IIDSRuleService _idsRuleService;
    private readonly IIndicatorService _indicatorService;
    /// <summary>
    /// Holds the per-feed lock entries. A key's presence alone marks a feed as being updated, and
    /// the stored bool is never read.
    /// </summary>
    private IMemoryCache _cache;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<FeedService> _logger;
    // Constants for cache keys
    private static readonly string feedUpdateLockKeyPrefix = "feed_update_lock_feed_id_";
    /// <summary>
    /// Static, so the check-and-set in TryLockFeedUpdate is serialized across every FeedService
    /// instance in the process, not only within one.
    /// </summary>
    private static readonly object feedUpdateLockSync = new object();

    /// <summary>
    /// Keeps the injected services. Every download helper built later in UpdateFeed and
    /// VerifyNewFeedAsync receives this same HTTP client factory and logger.
    /// </summary>
    public FeedService(BrameRixContext dbcontext, ISettingsService settingsService, IIDSRuleService idsRuleService, IIndicatorService indicatorService,
        IMemoryCache memoryCache, IHttpClientFactory httpClientFactory, ILogger<FeedService> logger)
    {
        _dbcontext = dbcontext;
        _settingsService = settingsService;
        _idsRuleService = idsRuleService;
        _indicatorService = indicatorService;
        _cache = memoryCache;
        _httpClientFactory = httpClientFactory;
        _logger = logger;
    }
    /// <summary>
    /// Feeds are processed one after another, never in parallel. A feed whose lock is held
    /// elsewhere is skipped for this run rather than waited on. Per-feed failures are only logged,
    /// so the method returns Ok once the loop finishes, and only an exception escaping the loop
    /// yields BackendError.
    /// </summary>
    public async Task<ServiceResponse<bool>> UpdateOutdatedFeeds()
    {
        try
        {
            _logger.LogDebug("Running UpdateOutdatedFeeds");
            var outdatedFeedsResult = await _settingsService.GetOutdatedFeedsAsync();
            // A failed lookup and an empty list both end here as NotFound with the same message,
            // so a caller cannot tell them apart from the response.
            if (!outdatedFeedsResult.Success || outdatedFeedsResult.Data?.Count == 0)
            {
                _logger.LogDebug("No enabled feeds were found.");
                return new ServiceResponse<bool>(
                   false,
                   ResponseStatus.NotFound,
                   "No enabled feeds were found."
               );
            }

            foreach (var feed in outdatedFeedsResult.Data)
            {
                // TryLockFeedUpdate below both checks and takes the lock. The following
                // SetFeedUpdateLockAsync rewrites that same entry, which restarts its 60-minute
                // expiry.
                _logger.LogInformation("Running scheduled update for feed: {Name}...", feed.Name);

                // Check if feed ID is locked
                if (!TryLockFeedUpdate(feed.Id))
                {
                    _logger.LogInformation("Feed: ({Name}) is is already being updated by another task, thus skipping it...", feed.Name);
                    continue;
                }

                // Lock feed ID
                await SetFeedUpdateLockAsync(feed.Id);

                // Not forced, so an unchanged content hash ends in FeedIsAlreadyUpToDate without
                // an import. UpdateFeed catches its own exceptions and returns a failure response,
                // so the lock removal below is reached for failed updates too.
                var updateResult = await UpdateFeed(feed);
                if (updateResult.Success)
                {
                    // Success covers two outcomes that only StatusCode separates: a real import,
                    // or a skip because the content hash was unchanged.
                    if (updateResult.StatusCode == ResponseStatus.FeedUpdatedSuccessfully)
                    {
                        _logger.LogInformation("Feed: ({Name}) updated successfully.", feed.Name);
                    }
                    else if (updateResult.StatusCode == ResponseStatus.FeedIsAlreadyUpToDate)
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
                    _logger.LogWarning("Feed: ({Name}) was not updated, {Description}", feed.Name, updateResult.Description);
                }

                // Unlock feed ID
                await ClearFeedUpdateLockAsync(feed.Id);

            }
            _logger.LogDebug("Exiting UpdateOutdatedFeeds Successfully");
            return new ServiceResponse<bool>(
                  true,
                  ResponseStatus.Ok
              );
        }
        catch (Exception e)
        {
            _logger.LogError("Error in UpdateOutdatedFeeds: {Msg}", e.Message);
            _logger.LogDebug(e.ToString());
            return new ServiceResponse<bool>(false, ResponseStatus.BackendError, "Unexpected error encountered while running UpdateOutdatedFeeds.");
        }
    }

    /// <summary>
    /// Manual update of a single feed. Unlike the scheduled path it passes forceUpdate, so content
    /// whose hash matches the last download is imported again. Missing and disabled feeds are
    /// refused before any lock is taken. UpdateFeed's response is returned to the caller unchanged.
    /// </summary>
    public async Task<ServiceResponse<bool>> DownloadFeedUpdatesAsync(long feedId)
    {
        // Set only once this call holds the lock, so an exception thrown earlier, for example by
        // FindAsync, leaves a lock owned by another task in place.
        bool lockTaken = false;
        try
        {
            _logger.LogDebug("Running UpdateFeed for feed with id: {Id}", feedId);

            var feed = await _dbcontext.Feeds.FindAsync(feedId);
            if (feed == null)
            {
                return new ServiceResponse<bool>(
                    false,
                    ResponseStatus.NotFound,
                    $"feed with id: {feedId} was not found."
                );
            }

            if (feed.Status == FeedStatus.Disabled)
            {
                return new ServiceResponse<bool>(
                    false,
                    ResponseStatus.BadRequest,
                    $"feed with id: {feedId} is disabled."
                );
            }

            // Check if feed ID is locked
            if (!TryLockFeedUpdate(feedId))
            {
                // Because the check-and-set is atomic, two simultaneous requests for the same feed
                // cannot both get past this point; the later one gets BadRequest.
                return new ServiceResponse<bool>(
                    false,
                    ResponseStatus.BadRequest,
                    $"feed is is already being updated by a background task, please wait for the update to finish before attempting to run it again."
                );
            }

            lockTaken = true;

            // Lock feed ID
            await SetFeedUpdateLockAsync(feedId);

            _logger.LogInformation("Running manually triggered update for feed: {Name}...", feed.Name);
            var feedUpdateResult = await UpdateFeed(feed, forceUpdate: true);
            if (feedUpdateResult.Success)
            {
                if (feedUpdateResult.StatusCode == ResponseStatus.FeedUpdatedSuccessfully)
                {
                    _logger.LogInformation("Feed: ({Name}) updated successfully.", feed.Name);
                }
                else if (feedUpdateResult.StatusCode == ResponseStatus.FeedIsAlreadyUpToDate)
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
                _logger.LogWarning("Feed: ({Name}) was not updated, {Description}", feed.Name, feedUpdateResult.Description);
            }

            // Unlock feed ID
            await ClearFeedUpdateLockAsync(feedId);

            return feedUpdateResult;
        }
        catch (Exception e)
        {
            // Errors while clearing are swallowed so the original exception is the one logged and
            // reported. If clearing fails, the cache entry still expires 60 minutes after it was
            // set.
            try
            {
                // Unlock feed ID in case of an exception
                if (lockTaken)
                {
                    await ClearFeedUpdateLockAsync(feedId);
                }
            }
            catch
            {
                // Best effort to clear the updating_feed_id
            }

            _logger.LogError("Error in UpdateFeed: {Msg}", e.Message);
            _logger.LogDebug(e.ToString());
            return new ServiceResponse<bool>(
                    false,
                    ResponseStatus.BackendError,
                    $"Unexpected error encountered while running UpdateFeed for feed with id: {feedId}"
                );
        }
    }

    /// <summary>
    /// Returns FeedUpdatedSuccessfully after an import, or FeedIsAlreadyUpToDate when the hash is
    /// unchanged and forceUpdate is false. Otherwise it returns a failure response carrying the
    /// status and description of the step that failed, and exceptions become BackendError.
    /// </summary>
    private async Task<ServiceResponse<bool>> UpdateFeed(Feed feed, bool forceUpdate = false)
    {
        try
        {
            _logger.LogDebug("Running UpdateFeed for feed: ({Name})", feed.Name);

            ThreatIntelligenceFeed feedHelper;
            // Order matters here. Rules feeds always get the Suricata ruleset helper. The abuse.ch
            // checks match by code name or URL ending before the generic type checks, so an
            // IOC-typed feed pointing at one of those URLs gets the dedicated helper rather than
            // GenericIOCsFeed.
            if (feed.Type == FeedType.Rules)
            {
                feedHelper = new GenericSuricataRulsetFeed(_httpClientFactory, _logger);
            }
            else if (feed.CodeName == "abuse_ch_FeodoTrackerBotnetC2" || feed.Url.EndsWith("://feodotracker.abuse.ch/downloads/ipblocklist.csv"))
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
            else if (feed.Type == FeedType.MISP_Feed)
            {
                feedHelper = new MispFeed(_httpClientFactory, _logger);
            }
            else if (feed.Type == FeedType.MISP_API)
            {
                feedHelper = new MispAPI(_httpClientFactory, _logger);
            }
            else if (feed.Type == FeedType.TAXII)
            {
                feedHelper = new TaxiiFeed(_httpClientFactory, _logger);
            }
            else
            {
                _logger.LogWarning("Unknown Feed: {Name}.", feed.Name);
                return new ServiceResponse<bool>(
                    false,
                    ResponseStatus.BackendError,
                    $"Unknown Feed: {feed.Name}."
                );
            }

            // The download yields name and stream pairs, one per file. The names become file names
            // for rule imports and appear in log lines.
            var feedContent = await feedHelper.DownloadFeedAsync(feed);
            if (!feedContent.Success)
            {
                _logger.LogDebug("Exiting UpdateFeed without updating the feed: ({Name}), {Description}", feed.Name, feedContent.Description);
                return new ServiceResponse<bool>(false, feedContent.StatusCode, feedContent.Description);
            }
            _logger.LogDebug("Downloaded feed: ({Name}) content successfully, found {Count} file(s).", feed.Name, feedContent.Data.Count);
            string finalHash = "";
            // A single file's hash is used as is. With several files the hashes are chained in
            // download order: for files A then B with hashes hA and hB, the result is H(H(hA) +
            // hB). A change to any file, or to the order of the files, therefore changes the final
            // value.
            if (feedContent.Data.Count == 1)
            {
                finalHash = feedHelper.GetSHA256Hash(feedContent.Data.First().Value);
                _logger.LogDebug("feed file ({Key}) content hash: {FinalHash}", feedContent.Data.First().Key, finalHash);
            }
            else
            {
                foreach (var fileContent in feedContent.Data)
                {
                    var tempHash = feedHelper.GetSHA256Hash(fileContent.Value);
                    _logger.LogTraceIfDebugBuild("feed file (" + fileContent.Key + ") content hash: " + tempHash);
                    // Concatenate the current hash with the new hash
                    finalHash = feedHelper.GetSHA256Hash(finalHash + tempHash);
                }
            }

            // On a match SetFeedAsUpdatedAsync is called with the unchanged hash even when no
            // import follows. With forceUpdate the method carries on and imports the same content
            // again.
            if (finalHash == feed.LastDownloadedVersionHash)
            {
                await _settingsService.SetFeedAsUpdatedAsync(feed.Id, finalHash);
                if (!forceUpdate)
                {
                    _logger.LogDebug("Skipping the import of feed: ({Name}) since the feed content hash is the same as the one downloaded last time.", feed.Name);
                    return new ServiceResponse<bool>(true, ResponseStatus.FeedIsAlreadyUpToDate, $"Skipping the import of feed: ({feed.Name}) since the feed content hash is the same as the one downloaded last time.");
                }
            }

            if (feed.Type == FeedType.Rules)
            {
                // Each downloaded stream is wrapped as an uploaded file, with its name used as
                // both the form field name and the file name, so the rule import takes feed files
                // the same way as uploads.
                var files = new List<IFormFile>();
                foreach (var fileContent in feedContent.Data)
                {
                    files.Add(new FormFile(fileContent.Value, 0, fileContent.Value.Length, fileContent.Key, fileContent.Key));
                }
                var input = new ImportRulesFromFileInputDto
                {
                    Files = files
                };

                // Verify Clusters exist in the database, if not remove them from the feed
                List<Cluster>? dbClusters = null;
                // Only clusters still present in the database are kept. If the lookup count
                // differs from the feed's list, the feed's clusters are replaced with the rows
                // found and saved before the import. For example, a feed listing clusters 1, 2 and
                // 5, where 5 no longer exists, ends with 1 and 2. With no clusters configured,
                // dbClusters stays null and null is passed to the import.
                if (feed.Clusters != null && feed.Clusters.Count > 0)
                {
                    dbClusters = await _dbcontext.Clusters
                    .Where(c => feed.Clusters.Select(x => x.Id).Contains(c.Id))
                    .ToListAsync();

                    if (dbClusters.Count != feed.Clusters.Count)
                    {
                        _logger.LogWarning("Some of the clusters in feed: {Name} are no longer valid, removing them from the feed.", feed.Name);
                        feed.Clusters = dbClusters;
                        // Marking the collection modified makes the change tracker treat the
                        // replaced cluster list as changed, so the SaveChangesAsync call that
                        // follows writes it.
                        _dbcontext.Entry(feed).Collection(f => f.Clusters).IsModified = true;
                        await _dbcontext.SaveChangesAsync();
                    }
                }

                // The feed supplies the statuses for new rules, new revisions and current
                // revisions, whether old revisions are imported, and where to deploy. Its name
                // tags the rules as their source and forms the comment.
                var importResult = await _idsRuleService.ImportRulesFromFileAsync(
                                        input.Files,
                                        feed.StatusForNewRule,
                                        feed.StatusForNewRuleRev,
                                        feed.StatusForCurrentRuleRev,
                                        feed.ImportOldRuleRev,
                                        feedSource: feed.Name,
                                        whereToDeploy: feed.WhereToDeploy,
                                        clusters: dbClusters,
                                        comment: $"Feed: {feed.Name}");
                // Returning here skips SetFeedAsUpdatedAsync, so the hash of content that failed
                // to import is not handed to the settings service.
                if (!importResult.Success)
                {
                    _logger.LogDebug("Feed import failed, {Description}.", importResult.Description);
                    return new ServiceResponse<bool>(false, importResult.StatusCode, importResult.Description);
                }
                await _settingsService.SetFeedAsUpdatedAsync(feed.Id, finalHash);
                _logger.LogInformation("Feed import Succeeded, Total number of lines: {TotalNumberOfLines}, Commented or empty lines: {CommentedOrEmptyLines}, Successfully parsed rules: {SuccessfullyParsedRules}, Rules failed parsing: {RulesFailedParsing}, Rules added: {RulesAdded}, Rules skipped: {RulesSkipped}, Duplicated rules in file: {DuplicatedRulesInFile}",
                    importResult.Data.TotalNumberOfLines, importResult.Data.CommentedOrEmptyLines, importResult.Data.SuccessfullyParsedRules, importResult.Data.RulesFailedParsing, importResult.Data.RulesAdded, importResult.Data.RulesSkipped, importResult.Data.DuplicatedRulesInFile);
                return new ServiceResponse<bool>(true, ResponseStatus.FeedUpdatedSuccessfully, true);
            }
            else if (feed.Type == FeedType.IOC ||
                    feed.Type == FeedType.MISP_Feed ||
                    feed.Type == FeedType.MISP_API ||
                    feed.Type == FeedType.TAXII)
            {

                // IOC feeds are expected to deliver one file. Several files only trigger a
                // warning, and all streams are still passed to the helper in download order.
                if (feed.Type == FeedType.IOC && feedContent.Data.Count > 1)
                {
                    _logger.LogWarning("Got multiple files {Count} for IOC feed: {Name}, we were expecting a single file, only the first file ({Key}) will be used, files list: {List}",
                        feedContent.Data.Count, feed.Name, feedContent.Data.First().Key, string.Join(",", feedContent.Data.Select(x => x.Key)));
                }
                ICollection<MemoryStream> fileContents = feedContent.Data.Select(f => f.Value).ToList();
                var response = await feedHelper.GetIndicatorsAsync(fileContents, feed.FormatSettings);
                if (!response.Success)
                {
                    return new ServiceResponse<bool>(false, response.StatusCode, response.Description);
                }
                _logger.LogInformation("Started Importing Indicators of Feed: ({Name})...", feed.Name);
                // Every indicator from this feed gets the feed's threat score and expiry setting,
                // with the feed name as its comment.
                var createIndiators = await _indicatorService.CreateIndicatorsAsync(response.Data, indicatorsThreatScore: feed.IndicatorsScore,
                    expireIndicatorsAfter: feed.ExpireIndicatorsAfter, comment: feed.Name);
                _logger.LogInformation("Finished Importing Indicators of Feed: ({Name})...", feed.Name);

                // As with rules, a failed indicator import returns before the new hash is handed
                // to the settings service.
                if (!createIndiators.Success)
                {
                    _logger.LogDebug("Feed import failed, {Description}.", createIndiators.Description);
                    return new ServiceResponse<bool>(false, createIndiators.StatusCode, createIndiators.Description);
                }
                await _settingsService.SetFeedAsUpdatedAsync(feed.Id, finalHash);
                _logger.LogInformation("Feed import Succeeded.");
                return new ServiceResponse<bool>(true, ResponseStatus.FeedUpdatedSuccessfully);
            }
            else
            {
                // Reachable when a feed matched one of the abuse.ch checks by code name or URL but
                // has a type other than those above. The content has already been downloaded by
                // then, and nothing is imported.
                _logger.LogWarning("Unknown Type for Feed: {Name}.", feed.Name);
                return new ServiceResponse<bool>(
                    false,
                    ResponseStatus.BackendError,
                    $"Unknown Type for Feed: {feed.Name}."
                );
            }
        }
        catch (Exception e)
        {
            _logger.LogError("Error in UpdateFeed: {Msg}", e.Message);
            _logger.LogDebug(e.ToString());
            return new ServiceResponse<bool>(
                    false,
                    ResponseStatus.BackendError,
                    $"Unexpected error encountered while updating ({feed.Name}) feed."
                );
        }
        finally
        {
            // Runs on every path, including each early return and the catch.
            _logger.LogDebug("Exiting UpdateFeed for feed: ({Name})", feed.Name);
        }
    }

    /// <summary>
    /// Checks a proposed feed without saving it. It rejects duplicates, builds an in-memory Feed
    /// from the input and performs a test download through the helper for that type. Only the
    /// download's success matters: the content is discarded, and nothing in this method writes to
    /// the database.
    /// </summary>
    public async Task<ServiceResponse<bool>> VerifyNewFeedAsync(addNewFeedInputDto input)
    {
        try
        {
            _logger.LogDebug("Running VerifyNewFeedAsync for feed: ({Name}) with URL: {Url}", input.Name, input.Url);

            // URLs for MISP feed types must end with a slash to remain a directory
            if (input.Type == FeedType.MISP_Feed)
            {
                // Trailing slashes collapse to exactly one, so "a/b//" and "a/b" both become
                // "a/b/". The duplicate check below compares this normalized value.
                input.Url = input.Url.TrimEnd('/') + "/";
            }

            // Check that no feed with the same name or URL exists
            var existingFeed = await _dbcontext.Feeds.AsNoTracking()
                .FirstOrDefaultAsync(f =>
                    (f.Name.ToLower() == input.Name.ToLower()
                    || f.Url == input.Url)
                );

            // Names match ignoring case, but URLs must match exactly. So "Feed" clashes with
            // "feed", while the same URL with a different trailing slash passes on non-MISP feeds.
            if (existingFeed != null)
            {
                _logger.LogWarning("Feed with the same Name or URL already exists.");
                return new ServiceResponse<bool>(
                    false,
                    ResponseStatus.BadRequest,
                    $"Feed with the same Name or URL already exists."
            );
            }

            // IgnoreTlsErrors must be set. The null-forgiving cast throws when it is null, and the
            // catch below turns that into BackendError.
            var newfeed = new Feed()
            {
                Name = input.Name,
                Url = input.Url,
                IgnoreTlsErrors = (bool)input.IgnoreTlsErrors!,
                Type = input.Type,
                FormatSettings = new FeedFormatSettings(),
                AuthData = input.AuthData,
            };

            // Only IOC feeds copy format settings from the input, and only the fields their format
            // uses: column mapping for CSV, the JSON path for JSON, and nothing extra for text.
            // Other types keep a default FeedFormatSettings.
            if (input.Type == FeedType.IOC)
            {
                if (input.FormatSettings.Format == FeedFormatSettings.FeedFormat.Text)
                {
                    newfeed.FormatSettings.Format = FeedFormatSettings.FeedFormat.Text;
                }
                else if (input.FormatSettings.Format == FeedFormatSettings.FeedFormat.GenericCSV)
                {
                    newfeed.FormatSettings.Format = FeedFormatSettings.FeedFormat.GenericCSV;
                    newfeed.FormatSettings.MapIocColumnBy = input.FormatSettings.MapIocColumnBy;
                    newfeed.FormatSettings.IocColumnIdentifier = input.FormatSettings.IocColumnIdentifier;
                }
                else if (input.FormatSettings.Format == FeedFormatSettings.FeedFormat.GenericJSON)
                {
                    newfeed.FormatSettings.Format = FeedFormatSettings.FeedFormat.GenericJSON;
                    newfeed.FormatSettings.IocJsonPath = input.FormatSettings.IocJsonPath;
                }
                else
                {
                    return new ServiceResponse<bool>(
                          false,
                          ResponseStatus.BadRequest,
                          $"Unknown Feed Format: {input.FormatSettings.Format}."
                      );
                }
            }

            // Typed dynamic, so the DownloadFeedAsync call below is bound at run time. Unlike
            // UpdateFeed, this selection looks only at the type, so the abuse.ch helpers are never
            // chosen here.
            dynamic feedHelper;
            if (newfeed.Type == FeedType.Rules)
            {
                feedHelper = new GenericSuricataRulsetFeed(_httpClientFactory, _logger);
            }
            else if (newfeed.Type == FeedType.IOC)
            {
                feedHelper = new GenericIOCsFeed(_httpClientFactory, _logger);
            }
            else if (newfeed.Type == FeedType.MISP_Feed)
            {
                feedHelper = new MispFeed(_httpClientFactory, _logger);
            }
            else if (newfeed.Type == FeedType.MISP_API)
            {
                feedHelper = new MispAPI(_httpClientFactory, _logger);
            }
            else if (newfeed.Type == FeedType.TAXII)
            {
                feedHelper = new TaxiiFeed(_httpClientFactory, _logger);
            }
            else
            {
                return new ServiceResponse<bool>(
                       false,
                       ResponseStatus.BadRequest,
                       $"Unknown Feed Type: {input.Type}."
                   );
            }

            ServiceResponse<ICollection<KeyValuePair<string, MemoryStream>>> response = await feedHelper.DownloadFeedAsync(newfeed, true);
            if (response.Success)
            {
                _logger.LogDebug("Feed Content Downloaded Successfully for new feed: ({Name}) with URL: {Url}", input.Name, input.Url);
                return new ServiceResponse<bool>(
                    true,
                    response.StatusCode,
                    response.Description
                );
            }

            _logger.LogDebug("Feed Content Downloaded Failed for new feed: ({Name}) with URL: {Url}, description: {Description}", input.Name, input.Url, response.Description);
            // The helper's status code is kept, and its description is embedded in a longer
            // message asking the user to check the URL, access and authentication.
            return new ServiceResponse<bool>(
                       false,
                       response.StatusCode,
                       $"An error occurred while attempting to download the feed content, error message: {response.Description}. Please ensure that the feed URL is accurate, accessible and authentication settings are set if needed."
                   );
        }
        catch (Exception e)
        {
            _logger.LogError("Error in VerifyNewFeedAsync: {Msg}", e.Message);
            _logger.LogDebug(e.ToString());
            return new ServiceResponse<bool>(
                    false,
                    ResponseStatus.BackendError,
                    $"Unexpected error encountered while verifying new feed: ({input.Name}) with URL: {input.Url}"
                );
        }
        finally
        {
            _logger.LogDebug("Finished Running VerifyNewFeedAsync for feed: ({Name}) with URL: {Url}", input.Name, input.Url);
        }
    }

    // Method to check if a feed ID is locked

    // init async methods because .NETs memoryCache dont support async methods yet.. https://github.com/dotnet/runtime/issues/36187

    private async Task<bool> IsFeedBeingUpdatedAsync(long feedId)
    {
        // Reports whether the lock entry exists. It runs synchronously despite the async
        // signature, as the comment above explains.
        string cacheKey = $"{feedUpdateLockKeyPrefix}{feedId}";

        return _cache.TryGetValue<bool>(cacheKey, out _);
    }

    // Method to set a lock for a feed ID with 60 minutes timeout, to make sure locks are self cleaning
    private async Task SetFeedUpdateLockAsync(long feedId)
    {
        // Overwrites any existing entry without taking feedUpdateLockSync. The 60-minute absolute
        // expiry releases the lock even if the clear step is never reached.
        string cacheKey = $"{feedUpdateLockKeyPrefix}{feedId}";
        _cache.Set(cacheKey, true, TimeSpan.FromMinutes(60));
    }
    private async Task ClearFeedUpdateLockAsync(long feedId)
    {
        string cacheKey = $"{feedUpdateLockKeyPrefix}{feedId}";
        // Removes the entry whoever set it, so callers clear only after they have taken the lock
        // themselves, as lockTaken ensures in DownloadFeedUpdatesAsync.
        _cache.Remove(cacheKey);
    }

    // Atomically checks and sets the lock for a feed ID, returns false if it is already locked
    private bool TryLockFeedUpdate(long feedId)
    {
        string cacheKey = $"{feedUpdateLockKeyPrefix}{feedId}";
        // Holding the static sync object across both the lookup and the Set keeps another caller
        // from slipping in between. For example, two tasks racing on feed 7 both build the key
        // feed_update_lock_feed_id_7, and only the first to enter finds it absent and gets true.
        lock (feedUpdateLockSync)
        {
            if (_cache.TryGetValue<bool>(cacheKey, out _))
            {
                return false;
            }
            _cache.Set(cacheKey, true, TimeSpan.FromMinutes(60));
            return true;
        }
    }
}
