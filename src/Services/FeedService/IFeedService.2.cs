/*
 * Declares feed maintenance: bulk update of outdated feeds, per-feed download, checking a new
 * feed, and recording update results.
 */
using BrameRix.Dtos.SettingsDto.Feeds;
using BrameRix.Infrastructure.ResponseHandler;

namespace BrameRix.Services.FeedService;

public interface IFeedService
{
	Task<ServiceResponse<bool>> UpdateOutdatedFeeds();

	Task<ServiceResponse<bool>> DownloadFeedUpdatesAsync(long feedId);

	Task<ServiceResponse<bool>> VerifyNewFeedAsync(addNewFeedInputDto input);

	/// <summary>
	/// The two timestamps and the content hash each default to null, so a caller may pass any
	/// subset of them.
	/// </summary>
	Task<ServiceResponse<bool>> MarkFeedAsUpdatedAsync(long id, DateTime? lastSuccessfulCheck = null,
		DateTime? lastSuccessfulUpdate = null, string? lastDownloadedFeedContentHash = null);
}
