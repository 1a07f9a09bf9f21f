/*
 * Declares threat indicator handling: bulk creation and file import, paged lookups and single
 * lookups by id or value, statistics, export selection, and changes to status, score and expiry.
 * It also covers deletion and a versioned public API surface. The expiry pair forms a two-step
 * lifecycle: active indicators are first marked expired, then deleted once they have stayed
 * expired long enough. Every call returns a ServiceResponse, some of them with a dynamic or object
 * payload.
 */
using BrameRix.Dtos.IndicatorsDtos;
using BrameRix.Dtos.SettingsDto.ExportsDtos;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using BrameRix.Models.QueryBuilder;
using Microsoft.AspNetCore.Http;

namespace BrameRix.Services.Interfaces;

public interface IIndicatorService
{
    /// <summary>
    /// Each indicator is paired with its attributes. Status, score and expireAfter are nullable,
    /// and existingExpiryHandling selects how the expiry of indicators that already exist is
    /// treated. All but the list have defaults (Replace for the expiry handling), so a caller whose
    /// indicators carry their own status, score, expiry and sources passes the list alone.
    /// </summary>
    Task<ServiceResponse<CreateIndicatorsOutputDto>> CreateIndicatorsAsync(ICollection<KeyValuePair<Indicator, ICollection<IndicatorAttribute>>> indicators, IndicatorStatus? status = null, long? score = null, long? expireAfter = null, string sourceName = null, ExistingExpiryHandling existingExpiryHandling = ExistingExpiryHandling.Replace);
    Task<ServiceResponse<GetIndicatorsOutputDto>> GetIndicatorsAsync(GetIndicatorsInputDto input);
    /// <summary>
    /// Unlike the IDS rule export call, this returns ExportIndicatorDto items and takes no
    /// transformation settings.
    /// </summary>
    Task<ServiceResponse<ICollection<ExportIndicatorDto>>> GetIndicatorsForExportsAsync(bool useCustomFiltrationSettings, QueryBuilderRulesGroup CustomFiltrationSettings, bool limitRulesCount);
    Task<ServiceResponse<ExportItemsCountAndLastUpdateDto>> GetIndicatorsForExportsCountAndLastUpdateAsync(bool useCustomFiltrationSettings, QueryBuilderRulesGroup customFiltrationSettings);
    Task<ServiceResponse<IndicatorOutputDto>> GetIndicatorAsync(long id);
    Task<ServiceResponse<IndicatorOutputDto>> GetIndicatorByValueAsync(string value);
    Task<ServiceResponse<GetIndicatorsStatsOutputDto>> GetIndicatorsStatsAsync();
    Task<ServiceResponse<bool>> SetIndicatorStatusAsync(IndicatorsActionInputDto input, IndicatorStatus newStatus);
    Task<ServiceResponse<SetIndicatorsExpiryOutputDto>> SetIndicatorsExpiryAsync(SetIndicatorsExpiryInputDto input);
    /// <summary>
    /// Unlike CreateIndicatorsAsync, status, score and expireAfter are non-nullable here.
    /// </summary>
    Task<ServiceResponse<ImportIndicatorsFromFileOutputDto>> ImportIndicatorsFromFileAsync(ICollection<IFormFile> files, IndicatorStatus status, long score, long expireAfter, string sourceName);
    /// <summary>
    /// Deletion has overloads by id list, value list, action DTO, single id and single value. Only
    /// the DTO overload returns bool; the others return dynamic.
    /// </summary>
    Task<ServiceResponse<dynamic>> DeleteIndicatorsAsync(ICollection<long> ids);
    Task<ServiceResponse<dynamic>> DeleteIndicatorsAsync(ICollection<string> values);
    Task<ServiceResponse<bool>> DeleteIndicatorAsync(IndicatorsActionInputDto input);
    Task<ServiceResponse<dynamic>> DeleteIndicatorAsync(long id);
    Task<ServiceResponse<dynamic>> DeleteIndicatorAsync(string value);
    Task<ServiceResponse<bool>> UpdateIndicatorScoreAsync(UpdateIndicatorsScoreInputDto input);
    /// <summary>
    /// This method will set the status of all Indicators with 'Active' status and an expired 'ExpireAt' date to 'Expired'
    /// </summary>
    Task<ServiceResponse<bool>> ExpireExpiredIndicatorAsync();
    /// <summary>
    /// This method will delete all Indicators with 'Expired' status and the expiry elapsed for the specified number of days
    /// </summary>
    Task<ServiceResponse<bool>> DeleteExpiredIndicatorAsync(int expiredSinceDays);

    /// <summary>
    /// Public API listing: the type and status filters are string arrays, and pageNumber with
    /// pageSize selects the page.
    /// </summary>
    Task<ServiceResponse<BrameRix.Dtos.PublicAPI.v1.IndicatorsDtos.PublicApiV1GetIndicatorsOutputDto>> PublicApi_GetIndicatorsAsync(string? valueFilter, string[]? types, string[]? statuses, string? attributeName, string? attributeValue, string? orderBy, string? orderDirection, int pageNumber, int pageSize);
    /// <summary>
    /// Updates one indicator found by id, or by value in the next overload, and returns an
    /// indicator output DTO.
    /// </summary>
    Task<ServiceResponse<BrameRix.Dtos.PublicAPI.v1.IndicatorsDtos.PublicApiV1IndicatorOutputDto>> PublicApi_UpdateIndicatorAsync(long id, BrameRix.Dtos.PublicAPI.v1.IndicatorsDtos.PublicApiV1IndicatorInputDto input);
    Task<ServiceResponse<BrameRix.Dtos.PublicAPI.v1.IndicatorsDtos.PublicApiV1IndicatorOutputDto>> PublicApi_UpdateIndicatorAsync(string value, BrameRix.Dtos.PublicAPI.v1.IndicatorsDtos.PublicApiV1IndicatorInputDto input);
    /// <summary>
    /// The bulk update returns an untyped object, not per-item DTOs.
    /// </summary>
    Task<ServiceResponse<object>> PublicApi_UpdateIndicatorsAsync(ICollection<BrameRix.Dtos.PublicAPI.v1.IndicatorsDtos.PublicApiV1BulkUpdateIndicatorInputDto> input);
}
