/*
 * Declares the asynchronous contract for managing feeds, application settings, license details,
 * exports and API keys. Every operation returns a Task of ServiceResponse, so callers read both
 * the outcome and the payload from one wrapper, and several changes report only a bool payload.
 */
using BrameRix.Dtos.ClusterDtos;
using BrameRix.Dtos.SettingsDto;
using BrameRix.Dtos.SettingsDto.ExportsDtos;
using BrameRix.Helpers;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;

namespace BrameRix.Services.Interfaces;

public interface ISettingsService
{
    Task<ServiceResponse<ICollection<FeedOutputDto>>> GetFeedsAsync();
    Task<ServiceResponse<FeedOutputDto>> GetFeedAsync(long id);
    Task<ServiceResponse<bool>> SetFeedStatusAsync(long id, FeedStatus newStatus);
    Task<ServiceResponse<bool>> UpdateFeedAsync(long id, UpdateFeedInputDto input);
    Task<ServiceResponse<bool>> DeleteFeedAsync(long id);
    Task<ServiceResponse<bool>> AddNewFeedAsync(addNewFeedInputDto input);
    /// <summary>
    /// Unlike the other feed reads, this returns Feed model entities rather than FeedOutputDto.
    /// </summary>
    Task<ServiceResponse<ICollection<Feed>>> GetOutdatedFeedsAsync();
    /// <summary>
    /// The hash of the last downloaded feed content is passed alongside the feed id.
    /// </summary>
    Task<ServiceResponse<bool>> SetFeedAsUpdatedAsync(long id, string lastDownloadedFeedContentHash);
    /// <summary>
    /// The group-name filter defaults to null, so callers may omit it.
    /// </summary>
    Task<ServiceResponse<AppSettings>> GetAppSettingsAsync(ICollection<string>? settingsGroupsNames = null);
    Task<ServiceResponse<bool>> UpdateAppSettingAsync(string settingName, string settingValue);
    Task<ServiceResponse<LicenseOutputDto>> GetLicenseDetailsAsync();

    // Exports
    Task<ServiceResponse<ICollection<ExportOutputDto>>> GetExportsAsync();
    Task<ServiceResponse<ExportOutputDto>> GetExportAsync(long id);
    /// <summary>
    /// Add and update share ExportInputDto, and both return the resulting ExportOutputDto.
    /// </summary>
    Task<ServiceResponse<ExportOutputDto>> AddExportAsync(ExportInputDto input);
    Task<ServiceResponse<ExportOutputDto>> UpdateExportAsync(long id, ExportInputDto input);
    Task<ServiceResponse<bool>> DeleteExportAsync(long id);
    Task<ServiceResponse<bool>> UpdateExportStatusAsync(long id, bool enabled);

    // API Keys
    Task<ServiceResponse<ICollection<BrameRix.Dtos.SettingsDto.ApiKeysDtos.ApiKeyOutputDto>>> GetApiKeysAsync();
    Task<ServiceResponse<BrameRix.Dtos.SettingsDto.ApiKeysDtos.ApiKeyOutputDto>> GetApiKeyAsync(long id);
    /// <summary>
    /// Creating and updating an API key take separate input DTOs, while both return
    /// ApiKeyOutputDto.
    /// </summary>
    Task<ServiceResponse<BrameRix.Dtos.SettingsDto.ApiKeysDtos.ApiKeyOutputDto>> CreateApiKeyAsync(BrameRix.Dtos.SettingsDto.ApiKeysDtos.CreateApiKeyInputDto input);
    Task<ServiceResponse<BrameRix.Dtos.SettingsDto.ApiKeysDtos.ApiKeyOutputDto>> UpdateApiKeyAsync(long id, BrameRix.Dtos.SettingsDto.ApiKeysDtos.UpdateApiKeyInputDto input);
    Task<ServiceResponse<bool>> DeleteApiKeyAsync(long id);
}
