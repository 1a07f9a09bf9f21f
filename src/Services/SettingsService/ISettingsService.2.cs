/*
 * Declares the asynchronous service contract for managing feeds, application settings, license
 * details, exports and API keys. Every operation returns its result wrapped in a ServiceResponse,
 * and individual feeds, exports and API keys are addressed by a long id.
 */
using System.Collections;
using BrameRix.Dtos.ClusterDtos;
using BrameRix.Dtos.SettingsDto.ApiKeysDtos;
using BrameRix.Dtos.SettingsDto.Feeds;
using BrameRix.Helpers;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using BrameRix.Dtos.SettingsDto.ExportsDtos;

namespace BrameRix.Services.SettingsService
{
    public interface ISettingsService
    {
        Task<ServiceResponse<ICollection<FeedOutputDto>>> GetFeedsAsync();
        Task<ServiceResponse<FeedOutputDto>> GetFeedAsync(long id);

        /// <summary>
        /// Changes a single feed's status to a FeedStatus value instead of taking a full update
        /// DTO.
        /// </summary>
        Task<ServiceResponse<bool>> SetFeedStatusAsync(long id, FeedStatus newStatus);

        Task<ServiceResponse<bool>> UpdateFeedAsync(long id, UpdateFeedInputDto input);

        Task<ServiceResponse<bool>> DeleteFeedAsync(long id);

        Task<ServiceResponse<bool>> AddNewFeedAsync(addNewFeedInputDto input);

        /// <summary>
        /// Unlike the other feed queries, this returns Feed model entities rather than output DTOs.
        /// </summary>
        Task<ServiceResponse<ICollection<Feed>>> GetOutdatedFeedsAsync();

        /// <summary>
        /// The group-name filter is optional and defaults to null when callers omit it.
        /// </summary>
        Task<ServiceResponse<AppSettings>> GetAppSettingsAsync(ICollection<string>? settingsGroupsNames = null);
        /// <summary>
        /// Each call updates one setting, identified by name, with its value passed as a string.
        /// </summary>
        Task<ServiceResponse<bool>> UpdateAppSettingAsync(string settingName, string settingValue);

        Task<ServiceResponse<LicenseOutputDto>> GetLicenseDetailsAsync();

        Task<ServiceResponse<ICollection<ExportOutputDto>>> GetExportsAsync();
        Task<ServiceResponse<ExportOutputDto>> GetExportAsync(long id);
        /// <summary>
        /// Adding and updating share ExportInputDto and return the resulting export, while delete
        /// and status changes return only a bool.
        /// </summary>
        Task<ServiceResponse<ExportOutputDto>> AddExportAsync(ExportInputDto input);
        Task<ServiceResponse<ExportOutputDto>> UpdateExportAsync(long id, ExportInputDto input);
        Task<ServiceResponse<bool>> DeleteExportAsync(long id);
        Task<ServiceResponse<bool>> UpdateExportStatusAsync(long id, bool enabled);


        Task<ServiceResponse<ICollection<ApiKeyOutputDto>>> GetApiKeysAsync();
        Task<ServiceResponse<ApiKeyOutputDto>> GetApiKeyAsync(long id);
        /// <summary>
        /// Creating and updating keys take separate input DTOs.
        /// </summary>
        Task<ServiceResponse<ApiKeyOutputDto>> CreateApiKeyAsync(CreateApiKeyInputDto input);
        Task<ServiceResponse<ApiKeyOutputDto>> UpdateApiKeyAsync(long id, UpdateApiKeyInputDto input);
        Task<ServiceResponse<bool>> DeleteApiKeyAsync(long id);
    }
}
