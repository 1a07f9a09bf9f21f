/*
 * Declares the feed lifecycle: a periodic sweep over all feeds, a download for a single feed, a
 * check for a feed that has not been added yet, and a step that records check and update times
 * along with a content hash. Every call reports its outcome through a ServiceResponse of bool
 * rather than a bare value.
 */
using BrameRix.Dtos.SettingsDto.Feeds;
using BrameRix.Infrastructure.ResponseHandler;

namespace BrameRix.Services.FeedService;

public interface IFeedService
{
    /// <summary>
    /// This method checks all available feeds, checks if each feed's interval has expired since the last check or update,
    /// and if so, updates the feed accordingly.
    /// This method is intended to be executed periodically as a background service.
    /// </summary>
    Task<ServiceResponse<bool>> UpdateOutdatedFeeds();
    /// <summary>
    /// Targets one feed by its numeric id, unlike the sweep above, which picks feeds by their
    /// interval.
    /// </summary>
    Task<ServiceResponse<bool>> DownloadFeedUpdatesAsync(long feedId);
    
    /// <summary>
    /// Takes the add-feed input DTO rather than a feed id, unlike the other members.
    /// </summary>
    Task<ServiceResponse<bool>> VerifyNewFeedAsync(addNewFeedInputDto input);
    
    /// <summary>
    /// This method updates the dates of 'LastSuccessfulCheck' and 'LastSuccessfulUpdate' of the feed, and the cache hash and 'LastDownloadedFeedContentHash' to determine if the content has changed from the last old download.
    /// When the 'LastSuccessfulUpdate' is updated, the deletable Indicators and IDS Rules that are not in the feed must be handled.
    /// </summary>
    Task<ServiceResponse<bool>> MarkFeedAsUpdatedAsync(long id, DateTime? lastSuccessfulCheck = null, DateTime? lastSuccessfulUpdate = null, string lastDownloadedFeedContentHash = null);
}
