/*
 * Stores and edits feeds, application settings, exports and API keys through one EF Core context,
 * and builds license details from configuration plus one stored update-check row. Each public
 * method wraps its work in try/catch and returns a ServiceResponse with a success flag, a
 * ResponseStatus and data or a message, so an exception reaches the caller as BackendError.
 * GetOutdatedFeedsAsync picks enabled feeds whose last update has aged past their frequency.
 * SetFeedAsUpdatedAsync stamps a feed after a download, and disabling a feed in SetFeedStatusAsync
 * resets those stamps. Settings are name/value string rows that UpdateAppSettingAsync writes and
 * GetAppSettingsAsync parses into typed fields.
 */
using BrameRix.Data;
using BrameRix.Dtos.ClusterDtos;
using BrameRix.Dtos.SettingsDto;
using BrameRix.Dtos.SettingsDto.ApiKeysDtos;
using BrameRix.Dtos.SettingsDto.ExportsDtos;
using BrameRix.Helpers;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using BrameRix.Services.Interfaces;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Text.Json;

namespace BrameRix.Services;

/// <summary>
/// Service class that implements the <see cref="ISettingsService"/> interface for managing Feeds list and application settings.
/// </summary>
public class SettingsService : ISettingsService
{
    /// <summary>
    /// Shared by all methods of the service. Most read-only queries use AsNoTracking, but
    /// GetOutdatedFeedsAsync does not, so the feeds it returns stay tracked by this context. Each
    /// method that writes makes one SaveChangesAsync call, which commits everything it marked.
    /// </summary>
    private readonly BrameRixContext _dbcontext;
    /// <summary>
    /// Bound configuration values, read only by GetLicenseDetailsAsync to fill the license fields.
    /// </summary>
    private readonly AppConfig _appConfig;
    /// <summary>
    /// Supplies UtcNow for CreatedAt, UpdatedAt and the feed stamps, and MinValue for reset feed
    /// stamps. No method here reads the system clock directly, so every stored time comes from this
    /// one provider.
    /// </summary>
    private readonly IDateTimeProvider _dateTimeProvider;
    private readonly ILogger<SettingsService> _logger;

    /// <summary>
    /// Initializes a new instance of the <see cref="SettingsService"/> class.
    /// </summary>
    /// <param name="dbcontext">The database context.</param>
    /// <param name="options">The application configuration options.</param>
    /// <param name="dateTimeProvider">The date and time provider.</param>
    /// <param name="logger">The logger instance.</param>
    public SettingsService(BrameRixContext dbcontext, IOptions<AppConfig> options, IDateTimeProvider dateTimeProvider, ILogger<SettingsService> logger)
    {
        this._dbcontext = dbcontext;
        // Options are unwrapped once here, so GetLicenseDetailsAsync works with the configuration
        // object captured when this instance was built.
        this._appConfig = options.Value;
        this._dateTimeProvider = dateTimeProvider;
        this._logger = logger;
    }

    /// <summary>
    /// Retrieves all feeds from the database.
    /// </summary>
    /// <returns>A <see cref="ServiceResponse{T}"/> containing the list of feeds.</returns>
    public async Task<ServiceResponse<ICollection<FeedOutputDto>>> GetFeedsAsync()
    {
        // Returns every feed mapped to FeedOutputDto, in whatever order the database returns the
        // rows. The query has no OrderBy, even though feeds carry an Order value.
        try
        {
            _logger.LogDebug("Running GetFeedsAsync");
            // AsNoTracking is used because the entities are only mapped and then discarded. No
            // Include is requested, so this query does not load the cluster list that MapToDto
            // copies.
            var feeds = await _dbcontext.Feeds.AsNoTracking().ToListAsync();
            if (feeds == null)
            {
                _logger.LogWarning("Could not get feeds.");
                return new ServiceResponse<ICollection<FeedOutputDto>>(
                    success: false,
                    status: ResponseStatus.BackendError,
                    "Could not get feeds.");
            }
            this._logger.LogDebug("{Count} feeds found.", feeds.Count);
            this._logger.LogDebug("Exiting GetFeedsAsync successfully");
            return new ServiceResponse<ICollection<FeedOutputDto>>(
                success: true,
                status: ResponseStatus.Ok,
                data: feeds.Select(feed => MapToDto(feed)).ToList());
        }
        catch (Exception ex)
        {
            // Like the other methods, this logs the message at Error level and the full exception
            // text with its stack trace only at Debug level. The caller gets a generic
            // BackendError message rather than the exception details.
            this._logger.LogError("Error in GetFeedsAsync: {Msg}", ex.Message);
            this._logger.LogDebug(ex.ToString());
            return new ServiceResponse<ICollection<FeedOutputDto>>(
                success: false,
                status: ResponseStatus.BackendError,
                "Unexpected error encountered while retrieving feeds list.");
        }
    }

    /// <summary>
    /// Retrieves a feed by ID from the database.
    /// </summary>
    /// <param name="id">The feed ID.</param>
    /// <returns>A <see cref="ServiceResponse{T}"/> containing the feed.</returns>
    public async Task<ServiceResponse<FeedOutputDto>> GetFeedAsync(long id)
    {
        try
        {
            this._logger.LogDebug("Running GetFeedAsync with id: {Id}", id);
            // Looks the feed up by key without tracking. FirstOrDefaultAsync yields null for an
            // unknown id, and that becomes a NotFound response instead of an exception.
            var feed = await _dbcontext.Feeds.AsNoTracking()
                .Where(f => f.Id == id).FirstOrDefaultAsync();
            if (feed == null)
            {
                _logger.LogWarning("Could not find feed with id: {Id}", id);
                return new ServiceResponse<FeedOutputDto>(
                    success: false,
                    status: ResponseStatus.NotFound,
                    $"Could not find feed with id: {id}");
            }
            this._logger.LogDebug("Exiting GetFeedAsync successfully");
            return new ServiceResponse<FeedOutputDto>(
                success: true,
                status: ResponseStatus.Ok,
                data: MapToDto(feed));
        }
        catch (Exception ex)
        {
            this._logger.LogError("Error in GetFeedAsync: {Msg}", ex.Message);
            this._logger.LogDebug(ex.ToString());
            return new ServiceResponse<FeedOutputDto>(
                success: false,
                status: ResponseStatus.BackendError,
                $"Unexpected error encountered while retrieving feed with id: {id}.");
        }
    }

    /// <summary>
    /// Sets the status of a feed.
    /// </summary>
    /// <param name="id">The feed ID.</param>
    /// <param name="newStatus">The new status for the feed.</param>
    /// <returns>A <see cref="ServiceResponse{T}"/> indicating the success of the operation.</returns>
    public async Task<ServiceResponse<bool>> SetFeedStatusAsync(long id, FeedStatus newStatus)
    {
        try
        {
            this._logger.LogDebug("Running SetFeedStatusAsync with id: {Id}, newStatus: {NewStatus}", id, newStatus);
            // Loaded with tracking because this method changes the entity and saves it through the
            // same context.
            var feed = await _dbcontext.Feeds.Where(f => f.Id == id).FirstOrDefaultAsync();
            if (feed == null)
            {
                _logger.LogWarning("Could not find feed with id: {Id}", id);
                return new ServiceResponse<bool>(
                    success: false,
                    status: ResponseStatus.NotFound,
                    $"Could not find feed with id: {id}");
            }

            // The ternary logs any status other than Enabled as Disabled, so the log text shows
            // only those two words whatever FeedStatus value came in.
            this._logger.LogDebug("Updating Feed: ({Name}) Status to {Status}.", feed.Name, newStatus == FeedStatus.Enabled ? "Enabled" : "Disabled");
            _dbcontext.Attach(feed);
            feed.Status = newStatus;
            // Flagging the property makes SaveChangesAsync include Status in the UPDATE. The same
            // set-then-flag pattern repeats for every field this service writes on an existing
            // row.
            _dbcontext.Entry(feed).Property(f => f.Status).IsModified = true;
            // Disabling moves both timestamps back to the provider's MinValue and clears the
            // stored content hash. GetOutdatedFeedsAsync selects a feed once LastSuccessfulUpdate
            // plus one or 24 hours is before now, so a feed enabled again after this reset is
            // picked up on the next pass instead of waiting out its old interval. Enabling leaves
            // the stamps as they are.
            if (newStatus == FeedStatus.Disabled)
            {
                // To Add feed again after it was deleted
                feed.LastSuccessfulUpdate = _dateTimeProvider.MinValue;
                _dbcontext.Entry(feed).Property(f => f.LastSuccessfulUpdate).IsModified = true;
                feed.LastSuccessfulCheck = _dateTimeProvider.MinValue;
                _dbcontext.Entry(feed).Property(f => f.LastSuccessfulCheck).IsModified = true;
                feed.LastDownloadedVersionHash = null;
                _dbcontext.Entry(feed).Property(f => f.LastDownloadedVersionHash).IsModified = true;
            }
            await this._dbcontext.SaveChangesAsync();

            this._logger.LogInformation("Feed: ({Name}) Status updated to: {NewStatus}.", feed.Name, newStatus == FeedStatus.Enabled ? "Enabled" : "Disabled");
            this._logger.LogDebug("Exiting SetFeedStatusAsync successfully");
            return new ServiceResponse<bool>(success: true, status: ResponseStatus.Ok, true);
        }
        catch (Exception ex)
        {
            this._logger.LogError("Error in SetFeedStatusAsync: {Msg}", ex.Message);
            this._logger.LogDebug(ex.ToString());
            return new ServiceResponse<bool>(
                success: false,
                status: ResponseStatus.BackendError,
                $"Unexpected error encountered while setting feed status to {newStatus} for feed with id: {id}.");
        }
    }

    /// <summary>
    /// Updates the settings of a feed.
    /// </summary>
    /// <param name="id">The feed ID.</param>
    /// <param name="input">The input DTO containing the new settings.</param>
    /// <returns>A <see cref="ServiceResponse{T}"/> indicating the success of the operation.</returns>
    public async Task<ServiceResponse<bool>> UpdateFeedAsync(long id, UpdateFeedInputDto input)
    {
        // Validates existence first, then URL uniqueness, then the requested clusters, all before
        // the entity is touched. Any failure returns early with no field modified, so the single
        // SaveChangesAsync at the end never writes a half-applied update.
        try
        {
            this._logger.LogDebug("Running UpdateFeedAsync with id: {Id}", id);
            var feed = await _dbcontext.Feeds.Where(f => f.Id == id).FirstOrDefaultAsync();
            if (feed == null)
            {
                _logger.LogWarning("Could not find feed with id: {Id}", id);
                return new ServiceResponse<bool>(
                    success: false,
                    status: ResponseStatus.NotFound,
                    $"Could not find feed with id: {id}");
            }
            this._logger.LogDebug("Updating Feed with id: {Id}.", id);

            // Uses the stored feed type, not anything in the input. MISP feed URLs are normalised
            // to end in exactly one slash before the duplicate check, so the comparison and the
            // saved value share one form; "feeds/x//" and "feeds/x" both become "feeds/x/". A null
            // Url throws here and ends as BackendError.
            if (feed.Type == FeedType.MISP_Feed)
            {
                input.Url = input.Url.TrimEnd('/') + '/';
            }
            // The check skips this feed's own row, so saving an unchanged URL passes. URLs are
            // compared exactly, so a different trailing slash on a non-MISP feed counts as a
            // distinct URL.
            var existingFeed = await _dbcontext.Feeds.Where(f => f.Id != id && f.Url == input.Url).FirstOrDefaultAsync();
            if (existingFeed != null)
            {
                return new ServiceResponse<bool>(
                    success: false,
                    status: ResponseStatus.BadRequest,
                    $"Error: Feed with the same URL already exist (name: {existingFeed.Name} ).");
            }

            List<Cluster>? dbClusters = null;
            // Clusters are checked only when the target is not AllClusters and at least one
            // cluster was sent; otherwise dbClusters stays null. The check runs for any feed type,
            // though only Rules feeds use the result below.
            if (input.WhereToDeploy != WhereToDeploy.AllClusters && input.Clusters != null && input.Clusters.Count > 0)
            {
                // Fetches the clusters whose Id is among the requested ids. The query returns each
                // matching cluster once.
                dbClusters = await _dbcontext.Clusters
                    .Where(c => input.Clusters.Select(c => c.Id).Contains(c.Id)).ToListAsync();
                
                // Unknown ids are found by comparing counts. For a request of 1, 2 and 5 where
                // only 1 and 2 exist, two rows come back against three requested, and the message
                // lists 5. A repeated id in the request also makes the counts differ, because the
                // query returns each cluster once.
                if (dbClusters.Count != input.Clusters.Count)
                {
                    var clustersIdsNotFound = input.Clusters.Select(c => c.Id).Where(id => !dbClusters.Select(c => c.Id).Contains(id)).ToList();
                    return new ServiceResponse<bool>(
                        success: false,
                        status: ResponseStatus.NotFound,
                        $"Clusters with the following IDs were not found: {string.Join(", ", clustersIdsNotFound)}"
                    );
                }
            }

            _dbcontext.Attach(feed);
            // Format handling depends on the stored type: IOC feeds take the submitted
            // FormatSettings, Rules feeds are reset to Text whatever was sent, and other types
            // keep their current value untouched.
            if (feed.Type == FeedType.IOC)
            {
                feed.FormatSettings = input.FormatSettings;
                _dbcontext.Entry(feed).Property(f => f.FormatSettings).IsModified = true;
            }
            else if (feed.Type == FeedType.Rules)
            {
                // Forcing Text Format as CSV and JSON formats are not supported for Rules
                feed.FormatSettings = new FeedFormatSettings() { Format = FeedFormatSettings.FeedFormat.Text };
                _dbcontext.Entry(feed).Property(f => f.FormatSettings).IsModified = true;
            }
            // These four fields are written for every feed type. IgnoreTlsErrors must be supplied,
            // because a null makes .Value throw; the catch then returns BackendError before
            // anything is saved.
            feed.Url = input.Url;
            _dbcontext.Entry(feed).Property(f => f.Url).IsModified = true;
            feed.IgnoreTlsErrors = input.IgnoreTlsErrors!.Value;
            _dbcontext.Entry(feed).Property(f => f.IgnoreTlsErrors).IsModified = true;
            feed.UpdateFrequency = input.UpdateFrequency;
            _dbcontext.Entry(feed).Property(f => f.UpdateFrequency).IsModified = true;
            feed.AuthData = input.AuthData;
            _dbcontext.Entry(feed).Property(f => f.AuthData).IsModified = true;

            // The rule status settings and the deployment target are stored only for Rules feeds.
            // For other types the matching input values are ignored.
            if (feed.Type == FeedType.Rules)
            {
                feed.StatusForNewRule = input.StatusForNewRule;
                _dbcontext.Entry(feed).Property(f => f.StatusForNewRule).IsModified = true;
                feed.StatusForNewRuleRev = input.StatusForNewRuleRev;
                _dbcontext.Entry(feed).Property(f => f.StatusForNewRuleRev).IsModified = true;
                feed.StatusForCurrentRuleRev = input.StatusForCurrentRuleRev;
                _dbcontext.Entry(feed).Property(f => f.StatusForCurrentRuleRev).IsModified = true;
                feed.ImportOldRuleRev = input.ImportOldRuleRev;
                _dbcontext.Entry(feed).Property(f => f.ImportOldRuleRev).IsModified = true;
                feed.WhereToDeploy = input.WhereToDeploy;
                _dbcontext.Entry(feed).Property(x => x.WhereToDeploy).IsModified = true;

                // The current cluster links are loaded before the collection is replaced, so the
                // change tracker can compare old and new members and delete links that are no
                // longer listed. When the target is AllClusters the collection is not touched, so
                // earlier links stay in the database.
                if (input.WhereToDeploy != WhereToDeploy.AllClusters)
                {
                    await _dbcontext.Entry(feed).Collection(x => x.Clusters).LoadAsync();
                    // With no clusters sent, dbClusters is null and an empty list is assigned,
                    // which removes every existing cluster link for this feed.
                    feed.Clusters = dbClusters ?? new List<Cluster>();
                }
            }

            // The indicator score applies to IOC and TAXII feeds only. Other types keep their
            // stored score.
            if (feed.Type == FeedType.IOC || feed.Type == FeedType.TAXII)
            {
                feed.IndicatorsScore = input.IndicatorsScore;
                _dbcontext.Entry(feed).Property(f => f.IndicatorsScore).IsModified = true;
            }
            // Indicator expiry applies to IOC, MISP_Feed, MISP_API and TAXII feeds. Any other type
            // keeps its stored value.
            if (feed.Type == FeedType.IOC || feed.Type == FeedType.MISP_Feed || feed.Type == FeedType.MISP_API || feed.Type == FeedType.TAXII)
            {
                feed.ExpireIndicatorsAfter = input.ExpireIndicatorsAfter;
                _dbcontext.Entry(feed).Property(f => f.ExpireIndicatorsAfter).IsModified = true;
            }

            // Scalar columns and cluster link changes are committed in one call, which EF Core
            // runs in a single transaction by default.
            await this._dbcontext.SaveChangesAsync();
            this._logger.LogInformation("Feed: ({Name}) settings updated.", feed.Name);
            this._logger.LogDebug("Exiting UpdateFeedAsync successfully");
            return new ServiceResponse<bool>(success: true, status: ResponseStatus.Ok, true);
        }
        catch (Exception ex)
        {
            this._logger.LogError("Error in UpdateFeedAsync: {Msg}", ex.Message);
            this._logger.LogDebug(ex.ToString());
            return new ServiceResponse<bool>(
                success: false,
                status: ResponseStatus.BackendError,
                $"Unexpected error encountered while updating feed with id: {id}.");
        }
    }

    /// <summary>
    /// Deletes a feed.
    /// </summary>
    /// <param name="id">The feed ID.</param>
    /// <returns>A <see cref="ServiceResponse{T}"/> indicating the success of the operation.</returns>
    public async Task<ServiceResponse<bool>> DeleteFeedAsync(long id)
    {
        try
        {
            this._logger.LogDebug($"Running DeleteFeedAsync with id: {id}");
            // Loaded with tracking so the same instance can be passed to Remove.
            var feed = await _dbcontext.Feeds.Where(f => f.Id == id).FirstOrDefaultAsync();
            if (feed == null)
            {
                _logger.LogWarning($"Could not get feed with id: {id}");
                return new ServiceResponse<bool>(
                    success: false,
                    status: ResponseStatus.NotFound,
                    $"Could not get feed with id: {id}");
            }
            // Only feeds created by AddNewFeedAsync can be deleted; they are recognised by the
            // CodeName prefix that method assigns. Any other feed is refused with BadRequest, and
            // a null CodeName throws and ends as BackendError.
            if (!feed.CodeName.StartsWith("custome_feed_"))
            {
                this._logger.LogDebug("You can not delete a built-in feed.");
                return new ServiceResponse<bool>(
                    success: false,
                    status: ResponseStatus.BadRequest,
                    "You can not delete a built-in feed.");
            }

            this._logger.LogDebug($"Deleting Feed with id: {id}.");
            // Remove marks the row as deleted and SaveChangesAsync issues the DELETE. The
            // in-memory entity keeps its Name, so the log line below can still use it.
            this._dbcontext.Feeds.Remove(feed);
            await this._dbcontext.SaveChangesAsync();

            this._logger.LogInformation("Feed: (" + feed.Name + ") was Deleted.");
            this._logger.LogDebug("Exiting DeleteFeedAsync successfully");
            return new ServiceResponse<bool>(success: true, status: ResponseStatus.Ok, true);
        }
        catch (Exception ex)
        {
            this._logger.LogError("Error in DeleteFeedAsync: " + ex.Message);
            this._logger.LogDebug(ex.ToString());
            return new ServiceResponse<bool>(
                success: false,
                status: ResponseStatus.BackendError,
                $"Unexpected error encountered while deleting feed with id: {id}.");
        }
    }

    /// <summary>
    /// Adds a new feed.
    /// </summary>
    /// <param name="input">The input DTO containing the new feed details.</param>
    /// <returns>A <see cref="ServiceResponse{T}"/> indicating the success of the operation.</returns>
    public async Task<ServiceResponse<bool>> AddNewFeedAsync(addNewFeedInputDto input)
    {
        try
        {
            this._logger.LogDebug("Running AddNewFeedAsync with feed name: " + input.Name);

            // Same slash normalisation as UpdateFeedAsync. It checks input.Type here because no
            // stored feed exists yet.
            if (input.Type == FeedType.MISP_Feed)
            {
                input.Url = input.Url.TrimEnd('/') + '/';
            }

            // A new feed is refused when any existing feed has the same name ignoring case, or
            // exactly the same URL. The URL comparison runs after MISP normalisation, so for MISP
            // feeds "x" and "x/" collide.
            var existingFeed = await _dbcontext.Feeds.AsNoTracking()
                .Where(f => f.Name.ToLower() == input.Name.ToLower() || f.Url == input.Url).FirstOrDefaultAsync();
            if (existingFeed != null)
            {
                this._logger.LogWarning("Feed with the same Name or URL already exists.");
                return new ServiceResponse<bool>(
                    success: false,
                    status: ResponseStatus.BadRequest,
                    $"Feed with the same Name or URL already exists.");
            }
            this._logger.LogDebug($"adding new feed with name: {input.Name} and URL: {input.Url}.");
            // Places the new feed after all existing ones: with a highest Order of 40, the new
            // feed gets 50. This query runs synchronously with First, so an empty Feeds table
            // throws and the method returns BackendError.
            var highestOrderFeedInDB = _dbcontext.Feeds.AsNoTracking().OrderByDescending(f => f.Order).First();
            // CodeName is "custome_feed_" plus the first 8 of the 32 hex digits of a fresh GUID in
            // "n" format, and DeleteFeedAsync depends on that prefix. Rules feeds are forced to
            // Text format and SURICATA software; other types keep the submitted format with NONE.
            // IgnoreTlsErrors must be non-null, or .Value throws and the call returns
            // BackendError.
            var newFeed = new Feed
            {
                CodeName = "custome_feed_" + Guid.NewGuid().ToString("n").Substring(0, 8),
                Name = input.Name,
                Description = "Custom feed.",
                Url = input.Url,
                IgnoreTlsErrors = input.IgnoreTlsErrors!.Value,
                Status = FeedStatus.Enabled,
                Type = input.Type,
                FormatSettings = input.Type == FeedType.Rules ? new FeedFormatSettings { Format = FeedFormatSettings.FeedFormat.Text } : input.FormatSettings,
                Software = input.Type == FeedType.Rules ? IDSSoftware.SURICATA : IDSSoftware.NONE,
                UpdateFrequency = input.UpdateFrequency,
                AuthData = input.AuthData,
                StatusForNewRule = input.StatusForNewRule,
                StatusForNewRuleRev = input.StatusForNewRuleRev,
                StatusForCurrentRuleRev = input.StatusForCurrentRuleRev,
                ImportOldRuleRev = input.ImportOldRuleRev,
                IndicatorsScore = input.IndicatorsScore,
                ExpireIndicatorsAfter = input.ExpireIndicatorsAfter,
                Order = highestOrderFeedInDB.Order + 10
            };

            await _dbcontext.Feeds.AddAsync(newFeed);

            await this._dbcontext.SaveChangesAsync();
            this._logger.LogInformation("Feed: ({Name}) was added.", input.Name);

            this._logger.LogDebug("Exiting AddNewFeedAsync successfully");
            return new ServiceResponse<bool>(success: true, status: ResponseStatus.Ok, true);
        }
        catch (Exception ex)
        {
            this._logger.LogError("Error in AddNewFeedAsync: {Msg}", ex.Message);
            this._logger.LogDebug(ex.ToString());
            return new ServiceResponse<bool>(
                success: false,
                status: ResponseStatus.BackendError,
                "Unexpected error encountered while adding new feed with name: " + input.Name + ".");
        }
    }

    /// <summary>
    /// Gets feeds that need to be updated based on their update frequency.
    /// </summary>
    /// <returns>A <see cref="ServiceResponse{T}"/> containing the feeds that need to be updated.</returns>
    public async Task<ServiceResponse<ICollection<Feed>>> GetOutdatedFeedsAsync()
    {
        try
        {
            this._logger.LogDebug("Running GetOutdatedFeedsAsync");
            // A feed is outdated when it is Enabled and LastSuccessfulUpdate plus its interval is
            // before UtcNow. EveryDay means 24 hours, and any other frequency means 1 hour. For
            // example, an EveryDay feed last updated at 08:00 is returned just after 08:00 the
            // next day, while a non-daily feed updated at 08:00 is returned after 09:00.
            var feeds = await _dbcontext.Feeds.Where(f => f.Status == FeedStatus.Enabled &&
                f.LastSuccessfulUpdate.AddHours(f.UpdateFrequency == UpdateFrequency.EveryDay ? 24 : 1).CompareTo(_dateTimeProvider.UtcNow) < 0).ToListAsync();
            if (feeds == null)
            {
                _logger.LogWarning("Could not get feeds.");
                return new ServiceResponse<ICollection<Feed>>(
                    success: false,
                    status: ResponseStatus.BackendError,
                    "Could not get feeds.");
            }
            this._logger.LogDebug($"{feeds.Count} feeds found.");
            this._logger.LogDebug("Exiting GetOutdatedFeedsAsync successfully");
            return new ServiceResponse<ICollection<Feed>>(
                success: true,
                status: ResponseStatus.Ok,
                data: feeds);
        }
        catch (Exception ex)
        {
            this._logger.LogError("Error in GetOutdatedFeedsAsync: " + ex.Message);
            this._logger.LogDebug(ex.ToString());
            return new ServiceResponse<ICollection<Feed>>(
                success: false,
                status: ResponseStatus.BackendError,
                "Unexpected error encountered while retrieving outdated feeds list.");
        }
    }

    /// <summary>
    /// Sets a feed as updated.
    /// </summary>
    /// <param name="id">The feed ID.</param>
    /// <param name="lastDownloadedFeedContentHash">The hash of the last downloaded feed content.</param>
    /// <returns>A <see cref="ServiceResponse{T}"/> indicating the success of the operation.</returns>
    public async Task<ServiceResponse<bool>> SetFeedAsUpdatedAsync(long id, string lastDownloadedFeedContentHash)
    {
        try
        {
            this._logger.LogDebug("Running SetFeedAsUpdatedAsync");

            // FindAsync checks the entities this context already tracks before it queries the
            // database.
            var feed = await _dbcontext.Feeds.FindAsync(id);
            if (feed == null)
            {
                this._logger.LogWarning($"Could not find feed with id: {id}.");
                // A missing feed is reported here as BackendError rather than the NotFound used by
                // the other feed lookups.
                return new ServiceResponse<bool>(
                    success: false,
                    status: ResponseStatus.BackendError,
                    $"Could not find feed with id: {id}.");
            }
            _dbcontext.Attach(feed);
            // Sets both the update and check times to now and stores the content hash. This keeps
            // the feed out of GetOutdatedFeedsAsync results for its next 1 or 24 hours. UtcNow is
            // read twice, so the two stamps can differ slightly.
            feed.LastSuccessfulUpdate = _dateTimeProvider.UtcNow;
            feed.LastSuccessfulCheck = _dateTimeProvider.UtcNow;
            feed.LastDownloadedVersionHash = lastDownloadedFeedContentHash;
            _dbcontext.Entry(feed).Property(f => f.LastSuccessfulUpdate).IsModified = true;
            _dbcontext.Entry(feed).Property(f => f.LastSuccessfulCheck).IsModified = true;
            _dbcontext.Entry(feed).Property(f => f.LastDownloadedVersionHash).IsModified = true;
            await this._dbcontext.SaveChangesAsync();

            this._logger.LogDebug("Exiting SetFeedAsUpdatedAsync successfully");
            // The success response carries no data value, unlike the other bool-returning methods,
            // which pass true.
            return new ServiceResponse<bool>(
                success: true,
                status: ResponseStatus.Ok);
        }
        catch (Exception ex)
        {
            this._logger.LogError("Error in SetFeedAsUpdatedAsync: " + ex.Message);
            this._logger.LogDebug(ex.ToString());
            return new ServiceResponse<bool>(
                success: false,
                status: ResponseStatus.BackendError,
                "Unexpected error encountered while running SetFeedAsUpdatedAsync.");
        }
    }

    /// <summary>
    /// Retrieves application settings from the database.
    /// </summary>
    /// <param name="settingsGroupsNames">The names of the settings groups to retrieve. If null or empty, all settings are retrieved.</param>
    /// <returns>A <see cref="ServiceResponse{T}"/> containing the application settings.</returns>
    public async Task<ServiceResponse<AppSettings>> GetAppSettingsAsync(ICollection<string>? settingsGroupsNames = null)
    {
        try
        {
            this._logger.LogDebug("Running GetAppSettings");

            // Starts from all settings rows. A non-empty group list narrows them to rows whose
            // Group is in that list, while null or an empty list keeps every row.
            var dbRowsQueryable = _dbcontext.Settings.AsNoTracking();
            if (settingsGroupsNames != null && settingsGroupsNames.Count > 0)
            {
                dbRowsQueryable = dbRowsQueryable.Where(s => settingsGroupsNames.Contains(s.Group));
            }
            // The group filter is part of the translated query, so only matching rows are read
            // from the database.
            var dbSettingsRows = await dbRowsQueryable.ToListAsync();
            if (dbSettingsRows == null)
            {
                _logger.LogWarning("Could not get application settings from database.");
                return new ServiceResponse<AppSettings>(
                    success: false,
                    status: ResponseStatus.BackendError,
                    "Could not get application settings from database.");
            }
            // Zero matching rows is reported as a failure rather than as an AppSettings full of
            // defaults. With a group filter, this also happens when the named groups have no rows.
            if (dbSettingsRows.Count == 0)
            {
                this._logger.LogWarning("no application settings found in database, make sure BrameRix was installed properly and settings table in your BrameRix database is not empty.");
                return new ServiceResponse<AppSettings>(
                    success: false,
                    status: ResponseStatus.BackendError,
                    "no application settings found in database, make sure BrameRix was installed properly and settings table in your BrameRix database is not empty.");
            }

            this._logger.LogDebug("found {Count} settings entries in database.", dbSettingsRows.Count);
            var settings = new AppSettings();

            // Rows are matched by exact Name and copied into one AppSettings object. A setting
            // with no row keeps its AppSettings default, a repeated name ends with the last row's
            // value, and an unknown name is logged and skipped. When groups are filtered, settings
            // outside those groups also stay at their defaults.
            foreach (Setting setting in dbSettingsRows)
            {
                switch (setting.Name)
                {
                    case "IndicatorsAlertingIsEnabled":
                        // Boolean settings are true only when the stored text, lowercased, equals
                        // "true". So "True" and "TRUE" give true, while "1" or "yes" give false. A
                        // null Value throws, and the whole call fails.
                        settings.IndicatorsAlertingIsEnabled = setting.Value.ToLower() == "true";
                        this._logger.LogDebug("IndicatorsAlertingIsEnabled Option is set to: {Value}", settings.IndicatorsAlertingIsEnabled);
                        break;
                    case "AlertOnOutboundConnectionsToMaliciousIPs":
                        settings.AlertOnOutboundConnectionsToMaliciousIPs = setting.Value.ToLower() == "true";
                        this._logger.LogDebug("AlertOnOutboundConnectionsToMaliciousIPs Option is set to: {Value}", settings.AlertOnOutboundConnectionsToMaliciousIPs);
                        break;
                    case "AlertOnInboundConnectionsFromMaliciousIPs":
                        settings.AlertOnInboundConnectionsFromMaliciousIPs = setting.Value.ToLower() == "true";
                        this._logger.LogDebug("AlertOnInboundConnectionsFromMaliciousIPs Option is set to: {Value}", settings.AlertOnInboundConnectionsFromMaliciousIPs);
                        break;
                    case "AlertOnDNSQueriesToMaliciousFQDNs":
                        settings.AlertOnDNSQueriesToMaliciousFQDNs = setting.Value.ToLower() == "true";
                        this._logger.LogDebug("AlertOnDNSQueriesToMaliciousFQDNs Option is set to: {Value}", settings.AlertOnDNSQueriesToMaliciousFQDNs);
                        break;
                    case "AlertOnHttpRequestsToMaliciousFQDNs":
                        settings.AlertOnHttpRequestsToMaliciousFQDNs = setting.Value.ToLower() == "true";
                        this._logger.LogDebug("AlertOnHttpRequestsToMaliciousFQDNs Option is set to: {Value}", settings.AlertOnHttpRequestsToMaliciousFQDNs);
                        break;
                    case "AlertOnTlsConnectionsToMaliciousFQDNs":
                        settings.AlertOnTlsConnectionsToMaliciousFQDNs = setting.Value.ToLower() == "true";
                        this._logger.LogDebug("AlertOnTlsConnectionsToMaliciousFQDNs Option is set to: {Value}", settings.AlertOnTlsConnectionsToMaliciousFQDNs);
                        break;
                    case "AlertOnMaliciousFilesDownloads":
                        settings.AlertOnMaliciousFilesDownloads = setting.Value.ToLower() == "true";
                        this._logger.LogDebug("AlertOnMaliciousFilesDownloads Option is set to: {Value}", settings.AlertOnMaliciousFilesDownloads);
                        break;
                    case "AlertOnMaliciousFilesUploads":
                        settings.AlertOnMaliciousFilesUploads = setting.Value.ToLower() == "true";
                        this._logger.LogDebug("AlertOnMaliciousFilesUploads Option is set to: {Value}", settings.AlertOnMaliciousFilesUploads);
                        break;
                    case "DeleteExpiredIndicators":
                        settings.DeleteExpiredIndicators = setting.Value.ToLower() == "true";
                        this._logger.LogDebug("DeleteExpiredIndicators Option is set to: {Value}", settings.DeleteExpiredIndicators);
                        break;
                    case "DeleteExpiredIndicatorsAfter":
                        // The only integer setting. int.Parse throws on text such as "ten" or a
                        // blank value, and the outer catch then fails the whole call with
                        // BackendError, so one bad row also hides every other setting.
                        settings.DeleteExpiredIndicatorsAfter = int.Parse(setting.Value);
                        this._logger.LogDebug("DeleteExpiredIndicatorsAfter Option is set to: {Value}", settings.DeleteExpiredIndicatorsAfter);
                        break;
                    case "TransformRuleAction":
                        settings.TransformRuleAction = setting.Value.ToLower() == "true";
                        this._logger.LogDebug("TransformRuleAction Option is set to: {Value}", settings.TransformRuleAction);
                        break;
                    case "TransformPriorityKeyword":
                        settings.TransformPriorityKeyword = setting.Value.ToLower() == "true";
                        this._logger.LogDebug("TransformPriorityKeyword Option is set to: {Value}", settings.TransformPriorityKeyword);
                        break;
                    case "TransformThresholdKeyword":
                        settings.TransformThresholdKeyword = setting.Value.ToLower() == "true";
                        this._logger.LogDebug("TransformThresholdKeyword Option is set to: {Value}", settings.TransformThresholdKeyword);
                        break;
                    case "TransformTargetKeyword":
                        settings.TransformTargetKeyword = setting.Value.ToLower() == "true";
                        this._logger.LogDebug("TransformTargetKeyword Option is set to: {Value}", settings.TransformTargetKeyword);
                        break;
                    case "UseHeuristicsToSetTargetKeyword":
                        settings.UseHeuristicsToSetTargetKeyword = setting.Value.ToLower() == "true";
                        this._logger.LogDebug("UseHeuristicsToSetTargetKeyword Option is set to: {Value}", settings.UseHeuristicsToSetTargetKeyword);
                        break;
                    case "InjectUserAddedAttributesToRulesMetadataKeyword":
                        settings.InjectUserAddedAttributesToRulesMetadataKeyword = setting.Value.ToLower() == "true";
                        this._logger.LogDebug("InjectUserAddedAttributesToRulesMetadataKeyword Option is set to: {Value}", settings.InjectUserAddedAttributesToRulesMetadataKeyword);
                        break;
                    case "InjectRuleIdToRulesMetadataKeyword":
                        settings.InjectRuleIdToRulesMetadataKeyword = setting.Value.ToLower() == "true";
                        this._logger.LogDebug("InjectRuleIdToRulesMetadataKeyword Option is set to: {Value}", settings.InjectRuleIdToRulesMetadataKeyword);
                        break;
                    case "InjectRuleUrlToRulesMetadataKeyword":
                        settings.InjectRuleUrlToRulesMetadataKeyword = setting.Value.ToLower() == "true";
                        this._logger.LogDebug("InjectRuleUrlToRulesMetadataKeyword Option is set to: {Value}", settings.InjectRuleUrlToRulesMetadataKeyword);
                        break;
                    case "InjectCategoryToRulesMetadataKeyword":
                        settings.InjectCategoryToRulesMetadataKeyword = setting.Value.ToLower() == "true";
                        this._logger.LogDebug("InjectCategoryToRulesMetadataKeyword Option is set to: {Value}", settings.InjectCategoryToRulesMetadataKeyword);
                        break;
                    case "InjectExtractedReferencesToRulesMetadataKeyword":
                        settings.InjectExtractedReferencesToRulesMetadataKeyword = setting.Value.ToLower() == "true";
                        this._logger.LogDebug("InjectExtractedReferencesToRulesMetadataKeyword Option is set to: {Value}", settings.InjectExtractedReferencesToRulesMetadataKeyword);
                        break;
                    case "TransformExternalNetToAny":
                        settings.TransformExternalNetToAny = setting.Value.ToLower() == "true";
                        this._logger.LogDebug("TransformExternalNetToAny Option is set to: {Value}", settings.TransformExternalNetToAny);
                        break;
                    case "AppUpdatesCheckResults":
                        // Kept verbatim as a string. GetLicenseDetailsAsync deserialises this same
                        // text into CheckForAppUpdatesDto.
                        settings.AppUpdatesCheckResults = setting.Value;
                        this._logger.LogDebug("AppUpdatesCheckResults Option is set to: {Value}", settings.AppUpdatesCheckResults);
                        break;
                    default:
                        _logger.LogWarning("Unknown setting: {Name} found in database with value: {Value}", setting.Name, setting.Value);
                        break;
                }
            }

            this._logger.LogDebug("exiting GetAppSettings");
            return new ServiceResponse<AppSettings>(success: true, status: ResponseStatus.Ok, data: settings);
        }
        catch (Exception ex)
        {
            this._logger.LogError(ex, "Error in GetAppSettings: {Msg}", ex.Message);
            this._logger.LogDebug(ex.ToString());
            return new ServiceResponse<AppSettings>(
                success: false,
                status: ResponseStatus.BackendError,
                "Unexpected error encountered while running GetAppSettings.");
        }
    }

    /// <summary>
    /// Updates a specific application setting.
    /// </summary>
    /// <param name="settingName">The name of the setting to update.</param>
    /// <param name="settingValue">The new value for the setting.</param>
    /// <returns>A <see cref="ServiceResponse{T}"/> indicating the success of the operation.</returns>
    public async Task<ServiceResponse<bool>> UpdateAppSettingAsync(string settingName, string settingValue)
    {
        try
        {
            this._logger.LogDebug("Running UpdateAppSettingAsync with settingName: {Name}, settingValue: {Value}", settingName, settingValue);
            // Only an existing row can be changed; an unknown name returns NotFound and no new row
            // is created. When several rows match, only the first returned is updated.
            var dbSetting = await _dbcontext.Settings.Where(s => s.Name == settingName).FirstOrDefaultAsync();
            if (dbSetting == null)
            {
                _logger.LogWarning("app setting with name: {Name} not found.", settingName);
                return new ServiceResponse<bool>(
                    success: false,
                    status: ResponseStatus.NotFound,
                    $"app setting with name: {settingName} not found.");
            }
            this._logger.LogDebug("Updating app setting with name: {Name}", settingName);
            _dbcontext.Attach(dbSetting);
            // The value is saved as given, with no type check. A non-numeric
            // DeleteExpiredIndicatorsAfter or a boolean written as "1" is accepted here;
            // GetAppSettingsAsync later reads them back as a failure or as false.
            dbSetting.Value = settingValue;
            _dbcontext.Entry(dbSetting).Property(s => s.Value).IsModified = true;
            // UpdatedAt is stamped on every call, even when the new value equals the old one.
            dbSetting.UpdatedAt = _dateTimeProvider.UtcNow;
            _dbcontext.Entry(dbSetting).Property(s => s.UpdatedAt).IsModified = true;
            await this._dbcontext.SaveChangesAsync();
            this._logger.LogInformation("app setting: {Name} updated.", settingName);
            this._logger.LogDebug("Exiting UpdateAppSettingAsync successfully");
            return new ServiceResponse<bool>(success: true, status: ResponseStatus.Ok, true);
        }
        catch (Exception ex)
        {
            this._logger.LogError(ex, "Error in UpdateAppSettingAsync: {Msg}", ex.Message);
            this._logger.LogDebug(ex.ToString());
            return new ServiceResponse<bool>(
                success: false,
                status: ResponseStatus.BackendError,
                "Unexpected error encountered while updating app setting with name: " + settingName +
                ".");
        }
    }

    /// <summary>
    /// Retrieves license details.
    /// </summary>
    /// <returns>A <see cref="ServiceResponse{T}"/> containing the license details.</returns>
    public async Task<ServiceResponse<LicenseOutputDto>> GetLicenseDetailsAsync()
    {
        try
        {
            this._logger.LogDebug("Running GetLicenseDetailsAsync");
            // License fields come from AppConfig accessors, and the running version comes from
            // Utils. Only the update-check fields set below depend on the database.
            var output = new LicenseOutputDto
            {
                LicenseId = _appConfig.GetLicenseId(),
                ClientName = _appConfig.GetLicenseClientName(),
                StartDate = _appConfig.GetLicenseStartDate(),
                ExpiryDate = _appConfig.GetLicenseExpiryDate(),
                Clusters = _appConfig.GetLicensedClustersCount(),
                Servers = _appConfig.GetLicensedServersCount(),
                AwsRegions = _appConfig.GetLicensedAwsRegionsCount(),
                Users = _appConfig.GetLicensedUsersCount(),
                LicenseType = _appConfig.GetLicenseType(),
                AppVersion = Utils.GetAppVersion(),
            };
            // Reads the stored update-check result without tracking. A missing row only logs a
            // warning and the method continues, leaving the latest-version fields unset.
            var appUpdatesCheckResultsDbSetting = await _dbcontext.Settings.AsNoTracking().
                Where(s => s.Name == "AppUpdatesCheckResults").FirstOrDefaultAsync();
            if (appUpdatesCheckResultsDbSetting == null)
            {
                _logger.LogWarning("Could not find AppUpdatesCheckResults Database setting.");
            }
            // A missing, empty or whitespace-only value skips the comparison. The output then
            // keeps whatever defaults LicenseOutputDto gives the update fields.
            if (!string.IsNullOrWhiteSpace(appUpdatesCheckResultsDbSetting?.Value))
            {
                // A nested try isolates the update comparison. Bad JSON or an unparsable version
                // is logged, and the license details are still returned with success.
                try
                {
                    this._logger.LogDebug("Deserializing app update check results");
                    var appUpdatesCheckResults = JsonSerializer.Deserialize<CheckForAppUpdatesDto>(appUpdatesCheckResultsDbSetting.Value);
                    if (appUpdatesCheckResults != null && appUpdatesCheckResults.LatestAppVersion != null)
                    {
                        // These two fields are set before any version parsing. If parsing then
                        // throws, they stay filled while AppVersionIsUpToDate keeps its default.
                        output.LatestAppVersion = appUpdatesCheckResults.LatestAppVersion;
                        output.LatestAppVersionReleaseDate = appUpdatesCheckResults.ReleaseDate;
                        // System.Version compares component by component. Current 1.4.2 against
                        // latest 1.5.0 gives a negative result, so the app is not up to date;
                        // equal versions, or a newer current version, count as up to date. Strings
                        // that Version cannot parse, such as one with a leading letter, throw into
                        // the inner catch.
                        var currentAppVersion = new Version(Utils.GetAppVersion());
                        var latestAppVersion = new Version(appUpdatesCheckResults.LatestAppVersion);
                        output.AppVersionIsUpToDate = (appUpdatesCheckResults?.LatestAppVersion == null || (currentAppVersion.CompareTo(latestAppVersion) >= 0));
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError($"Error in while creating app update check results: {ex.Message}, inner exception: {ex.InnerException?.Message}, error: {ex}");
                }
            }
            else
            {
                this._logger.LogDebug("AppUpdatesCheckResults value is null.");
            }
            this._logger.LogDebug("Exiting GetLicenseDetailsAsync successfully");
            return new ServiceResponse<LicenseOutputDto>(success: true, status: ResponseStatus.Ok, output);
        }
        catch (Exception ex)
        {
            this._logger.LogError("Error in GetLicenseDetailsAsync: " + ex.Message);
            this._logger.LogDebug(ex.ToString());
            return new ServiceResponse<LicenseOutputDto>(
                success: false,
                status: ResponseStatus.BackendError,
                "Unexpected error encountered while retrieving license details.");
        }
    }

    //Helper
    private static FeedOutputDto MapToDto(Feed feed)
    {
        // Copies the feed fields one to one into the DTO. Clusters are reduced to Id and Name, and
        // a null Clusters collection stays null instead of becoming an empty list.
        return new FeedOutputDto
        {
            Id = feed.Id,
            CodeName = feed.CodeName,
            Name = feed.Name,
            Description = feed.Description,
            Vendor = feed.Vendor,
            License = feed.License,
            LicenseUrl = feed.LicenseUrl,
            Url = feed.Url,
            IgnoreTlsErrors = feed.IgnoreTlsErrors,
            Status = feed.Status,
            Type = feed.Type,
            FormatSettings = feed.FormatSettings,
            Software = feed.Software,
            UpdateFrequency = feed.UpdateFrequency,
            AuthData = feed.AuthData,
            Order = feed.Order,
            LastSuccessfulUpdate = feed.LastSuccessfulUpdate,
            LastSuccessfulCheck = feed.LastSuccessfulCheck,
            StatusForNewRule = feed.StatusForNewRule,
            StatusForNewRuleRev = feed.StatusForNewRuleRev,
            StatusForCurrentRuleRev = feed.StatusForCurrentRuleRev,
            ImportOldRuleRev = feed.ImportOldRuleRev,
            WhereToDeploy = feed.WhereToDeploy,
            Clusters = feed.Clusters?.Select(c => new BrameRix.Dtos.ClusterDtos.ClusterOutputDto
            {
                Id = c.Id,
                Name = c.Name
            }).ToList(),
            IndicatorsScore = feed.IndicatorsScore,
            ExpireIndicatorsAfter = feed.ExpireIndicatorsAfter
        };
    }

    /// <summary>
    /// Retrieves an export by ID from the database.
    /// </summary>
    /// <param name="id">The export ID.</param>
    /// <returns>A <see cref="ServiceResponse{T}"/> containing the export.</returns>
    public async Task<ServiceResponse<ExportOutputDto>> GetExportAsync(long id)
    {
        try
        {
            _logger.LogDebug($"Running GetExportAsync with id: {id}");
            // Looks the export up by key without tracking; unknown ids return NotFound.
            var export = await _dbcontext.Exports.AsNoTracking()
                .Where(e => e.Id == id).FirstOrDefaultAsync();
            if (export == null)
            {
                _logger.LogWarning($"Could not find export with id: {id}");
                return new ServiceResponse<ExportOutputDto>(
                    success: false,
                    status: ResponseStatus.NotFound,
                    $"Could not find export with id: {id}");
            }
            _logger.LogDebug("Exiting GetExportAsync successfully");
            return new ServiceResponse<ExportOutputDto>(
                success: true,
                status: ResponseStatus.Ok,
                data: MapExportToExportOutputDto(export));
        }
        catch (Exception ex)
        {
            _logger.LogError("Error in GetExportAsync: " + ex.Message);
            _logger.LogDebug(ex.ToString());
            return new ServiceResponse<ExportOutputDto>(
                success: false,
                status: ResponseStatus.BackendError,
                $"Unexpected error encountered while retrieving export with id: {id}.");
        }
    }

    /// <summary>
    /// Retrieves all exports from the database.
    /// </summary>
    /// <returns>A <see cref="ServiceResponse{T}"/> containing the list of exports.</returns>
    public async Task<ServiceResponse<ICollection<ExportOutputDto>>> GetExportsAsync()
    {
        try
        {
            _logger.LogDebug("Running GetExportsAsync");
            // Returns all exports in database order, each converted with
            // MapExportToExportOutputDto.
            var exports = await _dbcontext.Exports.AsNoTracking().ToListAsync();
            if (exports == null)
            {
                _logger.LogWarning("Could not get exports.");
                return new ServiceResponse<ICollection<ExportOutputDto>>(
                    success: false,
                    status: ResponseStatus.BackendError,
                    "Could not get exports.");
            }
            _logger.LogDebug($"{exports.Count} exports found.");
            _logger.LogDebug("Exiting GetExportsAsync successfully");
            return new ServiceResponse<ICollection<ExportOutputDto>>(
                success: true,
                status: ResponseStatus.Ok,
                exports.Select(x => MapExportToExportOutputDto(x)).ToList());
        }
        catch (Exception ex)
        {
            _logger.LogError("Error in GetExportsAsync: " + ex.Message);
            _logger.LogDebug(ex.ToString());
            return new ServiceResponse<ICollection<ExportOutputDto>>(
                success: false,
                status: ResponseStatus.BackendError,
                "Unexpected error encountered while retrieving exports list.");
        }
    }

    /// <summary>
    /// Adds a new export.
    /// </summary>
    /// <param name="input">The input DTO containing the new export details.</param>
    /// <returns>A <see cref="ServiceResponse{T}"/> indicating the success of the operation.</returns>
    public async Task<ServiceResponse<ExportOutputDto>> AddExportAsync(ExportInputDto input)
    {
        try
        {
            this._logger.LogDebug("Running AddExportAsync with export name: " + input.Name);


            // Export names must be unique ignoring case, so "Daily" blocks "daily". Only the name
            // is checked, so two exports may share the same settings or key.
            var existingEntry = await _dbcontext.Exports.AsNoTracking()
                .Where(f => f.Name.ToLower() == input.Name.ToLower()).FirstOrDefaultAsync();
            if (existingEntry != null)
            {
                this._logger.LogWarning("Export with the same name \"" + existingEntry.Name + "\" already exists, please choose another name.");
                return new ServiceResponse<ExportOutputDto>(
                    success: false,
                    status: ResponseStatus.BadRequest,
                    "Export with the same name \"" + existingEntry.Name + "\" already exists, please choose another name.");
            }
            this._logger.LogDebug($"adding new export with name: {input.Name}.");
            // Exports that produce Suricata rules need SidRangeStart in their settings. A null
            // Settings object fails the same check through ?. and returns BadRequest before
            // anything is stored.
            if (input.OutputFormat == ExportOutputFormat.IOCsAsSuricataRules)
            {
                if (input.Settings?.SidRangeStart == null)
                {
                    _logger.LogWarning("SidRangeStart is not set in export settings.");
                    return new ServiceResponse<ExportOutputDto>(
                        success: false,
                        status: ResponseStatus.BadRequest,
                        "SidRangeStart is not set in export settings.");
                }
            }
            // CreatedAt and UpdatedAt come from separate UtcNow reads of the same provider.
            // IsEnabled must be supplied, or .Value throws and the call ends as BackendError.
            var newItem = new Export()
            {
                Name = input.Name,
                Description = input.Description,
                IsEnabled = input.IsEnabled!.Value,
                AuthKey = input.AuthKey,
                Type = input.Type,
                OutputFormat = input.OutputFormat,
                Settings = input.Settings,
                CreatedAt = _dateTimeProvider.UtcNow,
                UpdatedAt = _dateTimeProvider.UtcNow
            };
            await _dbcontext.Exports.AddAsync(newItem);
            await this._dbcontext.SaveChangesAsync();
            this._logger.LogInformation($"Export: ({input.Name}) was added.");
            this._logger.LogDebug("Exiting AddExportAsync successfully");
            // By the time SaveChangesAsync returns, any key generated on insert has been set on
            // the entity, so the returned DTO includes the new Id.
            return new ServiceResponse<ExportOutputDto>(success: true, status: ResponseStatus.Ok, MapExportToExportOutputDto(newItem));
        }
        catch (Exception ex)
        {
            this._logger.LogError("Error in AddExportAsync: " + ex.Message);
            this._logger.LogDebug(ex.ToString());
            return new ServiceResponse<ExportOutputDto>(
                success: false,
                status: ResponseStatus.BackendError,
                $"Unexpected error encountered while adding new export with name: {input.Name}.");
        }
    }


    /// <summary>
    /// Updates an export by ID in the database.
    /// </summary>
    /// <param name="id">The export ID.</param>
    /// <param name="input">The input DTO containing the new export details.</param>
    /// <returns>A <see cref="ServiceResponse{T}"/> containing the updated export.</returns>
    public async Task<ServiceResponse<ExportOutputDto>> UpdateExportAsync(long id, ExportInputDto input)
    {
        try
        {
            this._logger.LogDebug($"Running UpdateExportAsync with id: {id}");

            // Loaded with tracking through FindAsync because the export is modified and saved
            // below.
            var export = await _dbcontext.Exports.FindAsync(id);
            if (export == null)
            {
                _logger.LogWarning($"Could not find export with id: {id}");
                return new ServiceResponse<ExportOutputDto>(
                    success: false,
                    status: ResponseStatus.NotFound,
                    $"Could not find export with id: {id}");
            }
            this._logger.LogDebug($"Updating Export with id: {id}.");
            // Applies the same case-insensitive name rule as AddExportAsync but excludes the
            // export being edited. Keeping its own name, or changing only the case, therefore
            // passes.
            var existingExport = await _dbcontext.Exports
                .Where(e => e.Id != export.Id && e.Name.ToLower() == input.Name.ToLower()).FirstOrDefaultAsync();
            if (existingExport != null)
            {
                return new ServiceResponse<ExportOutputDto>(
                    success: false,
                    status: ResponseStatus.BadRequest,
                    $"Error: Export with the same Name already exist (name: {existingExport.Name} ).");
            }

            // Same SidRangeStart requirement as when adding, checked against the new output
            // format.
            if (input.OutputFormat == ExportOutputFormat.IOCsAsSuricataRules)
            {
                if (input.Settings?.SidRangeStart == null)
                {
                    _logger.LogWarning("SidRangeStart is not set in export settings.");
                    return new ServiceResponse<ExportOutputDto>(
                        success: false,
                        status: ResponseStatus.BadRequest,
                        "SidRangeStart is not set in export settings.");
                }
            }
            // Replaces every editable field with the input, including AuthKey and Settings. Any
            // field the caller left unset overwrites the stored value with whatever the DTO holds.
            // CreatedAt is not touched.
            _dbcontext.Attach(export);
            export.Name = input.Name;
            _dbcontext.Entry(export).Property(e => e.Name).IsModified = true;
            export.Description = input.Description;
            _dbcontext.Entry(export).Property(e => e.Description).IsModified = true;
            export.IsEnabled = input.IsEnabled!.Value;
            _dbcontext.Entry(export).Property(e => e.IsEnabled).IsModified = true;
            export.AuthKey = input.AuthKey;
            _dbcontext.Entry(export).Property(e => e.AuthKey).IsModified = true;
            export.Type = input.Type;
            _dbcontext.Entry(export).Property(e => e.Type).IsModified = true;
            export.OutputFormat = input.OutputFormat;
            _dbcontext.Entry(export).Property(e => e.OutputFormat).IsModified = true;
            export.Settings = input.Settings;
            _dbcontext.Entry(export).Property(e => e.Settings).IsModified = true;
            export.UpdatedAt = _dateTimeProvider.UtcNow;
            _dbcontext.Entry(export).Property(e => e.UpdatedAt).IsModified = true;

            await this._dbcontext.SaveChangesAsync();
            this._logger.LogInformation($"Export: ({export.Name}) was updated.");
            this._logger.LogDebug("Exiting UpdateExportAsync successfully");
            return new ServiceResponse<ExportOutputDto>(success: true, status: ResponseStatus.Ok, MapExportToExportOutputDto(export));
        }
        catch (Exception ex)
        {
            this._logger.LogError("Error in UpdateExportAsync: " + ex.Message);
            this._logger.LogDebug(ex.ToString());
            return new ServiceResponse<ExportOutputDto>(
                success: false,
                status: ResponseStatus.BackendError,
                $"Unexpected error encountered while updating export with id: {id}.");
        }
    }


    /// <summary>
    /// Deletes an export.
    /// </summary>
    /// <param name="id">The export ID.</param>
    /// <returns>A <see cref="ServiceResponse{T}"/> indicating the success of the operation.</returns>
    public async Task<ServiceResponse<bool>> DeleteExportAsync(long id)
    {
        try
        {
            this._logger.LogDebug($"Running DeleteExportAsync with id: {id}");
            // FindAsync returns a tracked instance, which Remove marks for deletion; unknown ids
            // return NotFound.
            var export = await _dbcontext.Exports.FindAsync(id);
            if (export == null)
            {
                this._logger.LogWarning($"Could not find export with id: {id}");
                return new ServiceResponse<bool>(
                    success: false,
                    status: ResponseStatus.NotFound,
                    $"Could not find export with id: {id}");
            }
            this._logger.LogDebug($"Deleting export with id: {id}.");
            this._dbcontext.Exports.Remove(export);
            await this._dbcontext.SaveChangesAsync();
            this._logger.LogInformation("Export: (" + export.Name + ") was Deleted.");
            this._logger.LogDebug("Exiting DeleteExportAsync successfully");
            return new ServiceResponse<bool>(success: true, status: ResponseStatus.Ok, true);
        }
        catch (Exception ex)
        {
            this._logger.LogError("Error in DeleteExportAsync: " + ex.Message);
            this._logger.LogDebug(ex.ToString());
            return new ServiceResponse<bool>(
                success: false,
                status: ResponseStatus.BackendError,
                $"Unexpected error encountered while deleting export with id: {id}.");
        }
    }
    /// <summary>
    /// Updates the enabled status of an export by ID in the database.
    /// </summary>
    /// <param name="id">The export ID.</param>
    /// <param name="enabled">The new enabled status.</param>
    /// <returns>A <see cref="ServiceResponse{T}"/> indicating the success of the operation.</returns>
    public async Task<ServiceResponse<bool>> UpdateExportStatusAsync(long id, bool enabled)
    {
        try
        {
            this._logger.LogDebug($"Running UpdateExportStatusAsync with id: {id}");

            // Changes only IsEnabled and UpdatedAt; the other export fields stay as stored.
            var export = await _dbcontext.Exports.FindAsync(id);
            if (export == null)
            {
                this._logger.LogWarning($"Could not find export with id: {id}");
                return new ServiceResponse<bool>(
                    success: false,
                    status: ResponseStatus.NotFound,
                    $"Could not find export with id: {id}");
            }
            this._logger.LogDebug($"Enabling Export with id: {id}.");
            _dbcontext.Attach(export);
            export.IsEnabled = enabled;
            _dbcontext.Entry(export).Property(e => e.IsEnabled).IsModified = true;
            // UpdatedAt moves even when the export already had the requested state, because the
            // new value is never compared with the old one.
            export.UpdatedAt = _dateTimeProvider.UtcNow;
            _dbcontext.Entry(export).Property(e => e.UpdatedAt).IsModified = true;
            await this._dbcontext.SaveChangesAsync();
            this._logger.LogInformation($"Export: ({export.Name}) Enabled status was updated to: {enabled}.");
            this._logger.LogDebug("Exiting UpdateExportStatusAsync successfully");
            return new ServiceResponse<bool>(success: true, status: ResponseStatus.Ok, true);
        }
        catch (Exception ex)
        {
            this._logger.LogError("Error in UpdateExportStatusAsync: " + ex.Message);
            this._logger.LogDebug(ex.ToString());
            return new ServiceResponse<bool>(
                success: false,
                status: ResponseStatus.BackendError,
                $"Unexpected error encountered while updating export with id: {id}.");
        }
    }

    // Helper
    private ExportOutputDto MapExportToExportOutputDto(Export export)
    {
        // Field-for-field copy used by every export method that returns data. The AuthKey and
        // Settings stored on the export are therefore part of each returned DTO.
        return new ExportOutputDto()
        {
            Id = export.Id,
            Name = export.Name,
            Description = export.Description,
            IsEnabled = export.IsEnabled,
            AuthKey = export.AuthKey,
            Type = export.Type,
            OutputFormat = export.OutputFormat,
            Settings = export.Settings,
            CreatedAt = export.CreatedAt,
            UpdatedAt = export.UpdatedAt
        };
    }

    /// <summary>
    /// Retrieves all ApiKeys from the database.
    /// </summary>
    /// <returns>A <see cref="ServiceResponse{T}"/> containing the list of Api Keys.</returns>
    public async Task<ServiceResponse<ICollection<ApiKeyOutputDto>>> GetApiKeysAsync()
    {
        try
        {
            _logger.LogDebug("Running GetApiKeysAsync");
            // Loads every key without tracking and converts each one with ToOutputDto.
            var apiKeys = await _dbcontext.ApiKeys.AsNoTracking().ToListAsync();
            if (apiKeys == null)
            {
                _logger.LogWarning("Could not get API Keys.");
                return new ServiceResponse<ICollection<ApiKeyOutputDto>>(
                    success: false,
                    status: ResponseStatus.BackendError,
                    "Could not get API Keys.");
            }
            this._logger.LogDebug("{Count} API Keys found.", apiKeys.Count);
            this._logger.LogDebug("Exiting GetExportsAsync successfully");
            return new ServiceResponse<ICollection<ApiKeyOutputDto>>(
                success: true,
                status: ResponseStatus.Ok,
                data: apiKeys.Select(apiKey => apiKey.ToOutputDto()).ToList());
        }
        catch (Exception ex)
        {
            this._logger.LogError("Error in GetApiKeysAsync: {Msg}", ex.Message);
            this._logger.LogDebug(ex.ToString());
            return new ServiceResponse<ICollection<ApiKeyOutputDto>>(
                success: false,
                status: ResponseStatus.BackendError,
                "Unexpected error encountered while retrieving API Keys list.");
        }
    }

    /// <summary>
    /// Retrieves an API Key by ID from the database.
    /// </summary>
    /// <param name="id">The API Key ID.</param>
    /// <returns>A <see cref="ServiceResponse{T}"/> containing the API Key.</returns>
    public async Task<ServiceResponse<ApiKeyOutputDto>> GetApiKeyAsync(long id)
    {
        try
        {
            this._logger.LogDebug("Running GetApiKeyAsync with id: {Id}", id);
            // Looks the key up by id without tracking; unknown ids give NotFound.
            var apiKey = await _dbcontext.ApiKeys.AsNoTracking()
                .Where(k => k.Id == id).FirstOrDefaultAsync();
            if (apiKey == null)
            {
                _logger.LogWarning("Could not find API Key with id: {Id}", id);
                return new ServiceResponse<ApiKeyOutputDto>(
                    success: false,
                    status: ResponseStatus.NotFound,
                    $"Could not find API Key with id: {id}");
            }
            this._logger.LogDebug("Exiting GetApiKeyAsync successfully");
            return new ServiceResponse<ApiKeyOutputDto>(
                success: true,
                status: ResponseStatus.Ok,
                data: apiKey.ToOutputDto());
        }
        catch (Exception ex)
        {
            this._logger.LogError("Error in GetApiKeyAsync with id: {Id}: {Msg}", id, ex.Message);
            this._logger.LogDebug(ex.ToString());
            return new ServiceResponse<ApiKeyOutputDto>(
                success: false,
                status: ResponseStatus.BackendError,
                $"Unexpected error encountered while retrieving API Key with id: {id} ");
        }
    }

    /// <summary>
    /// Adds a new api key.
    /// </summary>
    /// <param name="input">The input DTO containing the new api key details.</param>
    /// <returns>A <see cref="ServiceResponse{T}"/> indicating the success of the operation.</returns>
    public async Task<ServiceResponse<ApiKeyOutputDto>> CreateApiKeyAsync(CreateApiKeyInputDto input)
    {
        try
        {
            this._logger.LogDebug("Running CreateApiKeyAsync with API Key name: {Name}", input.Name);
            // A new key must pass two uniqueness rules: its name must differ from every existing
            // name ignoring case, and its value must differ exactly. The name check runs first, so
            // input that clashes on both reports the name.
            var existingEntry = await _dbcontext.ApiKeys.AsNoTracking()
                .Where(k => k.Name.ToLower() == input.Name.ToLower()).FirstOrDefaultAsync();
            if (existingEntry != null)
            {
                _logger.LogWarning("API Key with the same name ({Name}) already exists, please choose another name.", existingEntry.Name);
                return new ServiceResponse<ApiKeyOutputDto>(
                    success: false,
                    status: ResponseStatus.BadRequest,
                    "API Key with the same name (" + existingEntry.Name + ") already exists, please choose another name.");
            }
            // Values are compared exactly, so two keys that differ only in letter case are treated
            // as distinct.
            existingEntry = await _dbcontext.ApiKeys.AsNoTracking()
                    .Where(k => k.Value == input.Value).FirstOrDefaultAsync();
            if (existingEntry != null)
            {
                _logger.LogWarning("API Key with the same value already exists, please choose another value.");
                return new ServiceResponse<ApiKeyOutputDto>(
                    success: false,
                    status: ResponseStatus.BadRequest,
                    "API Key with the same value already exists, please choose another value.");
            }

            this._logger.LogDebug("adding new API Key with name: {Name}.", input.Name);
            // Both timestamps come from the provider. IsEnabled must be given, or .Value throws
            // and the call returns BackendError.
            var newApiKey = new ApiKey()
            {
                Name = input.Name,
                Value = input.Value,
                IsEnabled = input.IsEnabled!.Value,
                CreatedAt = _dateTimeProvider.UtcNow,
                UpdatedAt = _dateTimeProvider.UtcNow
            };
            await _dbcontext.ApiKeys.AddAsync(newApiKey);
            await this._dbcontext.SaveChangesAsync();
            this._logger.LogInformation("API Key: ({Name}) was added.", input.Name);
            this._logger.LogDebug("Exiting CreateApiKeyAsync successfully");
            return new ServiceResponse<ApiKeyOutputDto>(
                success: true,
                status: ResponseStatus.Ok,
                data: newApiKey.ToOutputDto());

        }
        catch (Exception ex)
        {
            this._logger.LogError("Error in CreateApiKeyAsync with id: {Name}: {Msg}", input.Name, ex.Message);
            this._logger.LogDebug(ex.ToString());
            return new ServiceResponse<ApiKeyOutputDto>(
                success: false,
                status: ResponseStatus.BackendError,
                "Unexpected error encountered while creating API Key with Name: " + input.Name + " ");
        }
    }

    /// <summary>
    /// Updates an API Key settings.
    /// </summary>
    /// <param name="id">The API Key ID.</param>
    /// <param name="input">The input DTO containing the new settings.</param>
    /// <returns>A <see cref="ServiceResponse{T}"/> indicating the success of the operation.</returns>
    public async Task<ServiceResponse<ApiKeyOutputDto>> UpdateApiKeyAsync(long id, UpdateApiKeyInputDto input)
    {
        try
        {
            this._logger.LogDebug("Running UpdateApiKeyAsync with id: {Id}", id);
            // Partial update. Name, value and enabled state each change only when supplied and
            // different from the stored value, and each change that is applied stamps UpdatedAt.
            var dbApiKey = await _dbcontext.ApiKeys.FindAsync(id);
            if (dbApiKey == null)
            {
                _logger.LogWarning("Could not find API Key with id: {Id}", id);
                return new ServiceResponse<ApiKeyOutputDto>(
                    success: false,
                    status: ResponseStatus.NotFound,
                    $"Could not find API Key with id: {id}");
            }
            this._logger.LogDebug("Updating API Key with id: {Id}.", id);

            // A new name is applied only when it is non-blank and differs ignoring case. Renaming
            // "Alpha" to "ALPHA" is therefore skipped entirely and the stored casing stays. The
            // duplicate check excludes this key's own row.
            if (!string.IsNullOrWhiteSpace(input.Name) && input.Name.ToLower() != dbApiKey.Name.ToLower())
            {
                this._logger.LogDebug("Checking if API Key with the new name \"{Name}\" already exists.", input.Name);
                var existingEntry = await _dbcontext.ApiKeys.AsNoTracking()
                .Where(k => k.Id != id && k.Name.ToLower() == input.Name.ToLower()).FirstOrDefaultAsync();
                if (existingEntry != null)
                {
                    _logger.LogWarning("API Key with the same name ({Name}) already exists, please choose another name.", existingEntry.Name);
                    return new ServiceResponse<ApiKeyOutputDto>(
                        success: false,
                        status: ResponseStatus.BadRequest,
                        "API Key with the same name (" + existingEntry.Name + ") already exists, please choose another name.");
                }
                this._logger.LogDebug("Updating API Key name to: {Name}.", input.Name);
                dbApiKey.Name = input.Name;
                _dbcontext.Entry(dbApiKey).Property(k => k.Name).IsModified = true;
                dbApiKey.UpdatedAt = _dateTimeProvider.UtcNow;
                _dbcontext.Entry(dbApiKey).Property(k => k.UpdatedAt).IsModified = true;
            }
            // Values are compared exactly, so a change of case alone counts as a new value. The
            // duplicate check excludes this key's own row.
            if (!string.IsNullOrWhiteSpace(input.Value) && input.Value != dbApiKey.Value)
            {
                this._logger.LogDebug("Checking if API Key with the new value already exists.");
                var existingEntry = await _dbcontext.ApiKeys.AsNoTracking()
                .Where(k => k.Id != id && k.Value == input.Value).FirstOrDefaultAsync();
                if (existingEntry != null)
                {
                    _logger.LogWarning("API Key with the same value already exists, please choose another value.");
                    return new ServiceResponse<ApiKeyOutputDto>(
                        success: false,
                        status: ResponseStatus.BadRequest,
                        "API Key with the same value already exists, please choose another value.");
                }
                this._logger.LogDebug("Updating API Key value.");
                dbApiKey.Value = input.Value;
                _dbcontext.Entry(dbApiKey).Property(k => k.Value).IsModified = true;
                dbApiKey.UpdatedAt = _dateTimeProvider.UtcNow;
                _dbcontext.Entry(dbApiKey).Property(k => k.UpdatedAt).IsModified = true;
            }

            // A null IsEnabled leaves the stored state as it is; otherwise the new state is
            // written only when it differs.
            if (input.IsEnabled != null && input.IsEnabled != dbApiKey.IsEnabled)
            {
                this._logger.LogDebug("Updating API Key IsEnabled status to: {NewStatus}.", input.IsEnabled);

                dbApiKey.IsEnabled = input.IsEnabled!.Value;
                _dbcontext.Entry(dbApiKey).Property(x => x.IsEnabled).IsModified = true;
                dbApiKey.UpdatedAt = _dateTimeProvider.UtcNow;
                _dbcontext.Entry(dbApiKey).Property(k => k.UpdatedAt).IsModified = true;
            }
            // When nothing counted as a change, no property is flagged and UpdatedAt keeps its old
            // value. The call still returns Ok with the current key.
            await this._dbcontext.SaveChangesAsync();
            this._logger.LogInformation("API Key: ({Name}) was updated.", dbApiKey.Name);
            this._logger.LogDebug("Exiting UpdateApiKeyAsync successfully");
            return new ServiceResponse<ApiKeyOutputDto>(
                success: true,
                status: ResponseStatus.Ok,
                data: dbApiKey.ToOutputDto());
        }
        catch (Exception ex)
        {
            this._logger.LogError("Error in UpdateApiKeyAsync with id: {Id}: {Msg}", id, ex.Message);
            this._logger.LogDebug(ex.ToString());
            return new ServiceResponse<ApiKeyOutputDto>(
                success: false,
                status: ResponseStatus.BackendError,
                $"Unexpected error encountered while updating API Key with id: {id} ");
        }
    }

    /// <summary>
    /// Deletes an API Key.
    /// </summary>
    /// <param name="id">The API Key ID.</param>
    /// <returns>A <see cref="ServiceResponse{T}"/> indicating the success of the operation.</returns>
    public async Task<ServiceResponse<bool>> DeleteApiKeyAsync(long id)
    {
        try
        {
            this._logger.LogDebug("Running DeleteApiKeyAsync with id: {Id}", id);
            // The tracked instance from FindAsync is removed and saved. Its Name is still
            // available afterwards for the log line.
            var dbApiKey = await _dbcontext.ApiKeys.FindAsync(id);
            if (dbApiKey == null)
            {
                _logger.LogWarning("Could not find API Key with id: {Id}", id);
                return new ServiceResponse<bool>(
                    success: false,
                    status: ResponseStatus.NotFound,
                    $"Could not find API Key with id: {id}");
            }
            this._logger.LogDebug("Deleting API Key with id: {Id}.", id);
            this._dbcontext.ApiKeys.Remove(dbApiKey);
            await this._dbcontext.SaveChangesAsync();

            this._logger.LogInformation("API Key: ({Name}) was Deleted.", dbApiKey.Name);
            this._logger.LogDebug("Exiting DeleteApiKeyAsync successfully");
            return new ServiceResponse<bool>(success: true, status: ResponseStatus.Ok, true);
        }
        catch (Exception ex)
        {
            this._logger.LogError("Error in DeleteApiKeyAsync with id: {Id}: {Msg}", id, ex.Message);
            this._logger.LogDebug(ex.ToString());
            return new ServiceResponse<bool>(
                success: false,
                status: ResponseStatus.BackendError,
                $"Unexpected error encountered while deleting API Key with id: {id} ");
        }
    }
}
