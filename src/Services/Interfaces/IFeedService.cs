/*
 * Feed maintenance: refresh outdated feeds, download updates for one feed by id, and verify the
 * input for a new feed.
 */
namespace BrameRix.Services.Interfaces
{
    using System.Threading.Tasks;
    using BrameRix.Dtos.SettingsDto;
    using BrameRix.Infrastructure.ResponseHandler;

    public interface IFeedService
    {
        Task<ServiceResponse<bool>> UpdateOutdatedFeeds();
        Task<ServiceResponse<bool>> DownloadFeedUpdatesAsync(long feedId);
        Task<ServiceResponse<bool>> VerifyNewFeedAsync(addNewFeedInputDto input);
    }
}
