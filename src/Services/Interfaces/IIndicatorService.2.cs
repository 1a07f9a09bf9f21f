/*
 * Declares indicator management: creation and file import, listing, lookup, stats, status and
 * score updates, expiry, and deletion, plus public API members prefixed PublicApi_ that use the v1
 * DTOs. Several operations have overloads keyed by either a long id or a string value. Deletions
 * by id or value return ServiceResponse<object>, and the DTO-based delete returns
 * ServiceResponse<bool>, so each result must be read by its own type.
 */
using BrameRix.Dtos.IndicatorsDtos;
using BrameRix.Dtos.PublicAPI.v1.IndicatorsDtos;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using BrameRix.Models.QueryBuilder;
using Microsoft.AspNetCore.Http;

namespace BrameRix.Services.Interfaces;

public interface IIndicatorService
{
	/// <summary>
	/// Each indicator is paired with its attribute collection. Status, score and expireAfter are
	/// nullable here but required on file import, while sourceName is required here and nullable on
	/// import.
	/// </summary>
	Task<ServiceResponse<CreateIndicatorsOutputDto>> CreateIndicatorsAsync(
		ICollection<KeyValuePair<Indicator, ICollection<IndicatorAttribute>>> indicators,
		IndicatorStatus? status, long? score,
		long? expireAfter, string sourceName);

	Task<ServiceResponse<GetIndicatorsOutputDto>> GetIndicatorsAsync(
		GetIndicatorsInputDto input);



	Task<ServiceResponse<ICollection<Indicator>>> GetIndicatorsForExportsAsync(
		bool useCustomFiltrationSettings,
		QueryBuilderRulesGroup? CustomFiltrationSettings,
		bool limitRulesCount);

	Task<ServiceResponse<IndicatorOutputDto>> GetIndicatorAsync(long id);
	Task<ServiceResponse<IndicatorOutputDto>> GetIndicatorByValueAsync(string value);


	Task<ServiceResponse<GetIndicatorsStatsOutputDto>> GetIndicatorsStatsAsync();

	Task<ServiceResponse<bool>> SetIndicatorStatusAsync(IndicatorsActionInputDto input,
		IndicatorStatus status);

	Task<ServiceResponse<ImportIndicatorsFromFileOutputDto>> ImportIndicatorsFromFileAsync(
		ICollection<IFormFile> files,
		IndicatorStatus status, long score, long expireAfter, string? sourceName);

	Task<ServiceResponse<object>> DeleteIndicatorsAsync(ICollection<long> ids);

	Task<ServiceResponse<object>> DeleteIndicatorsAsync(ICollection<string> values);

	Task<ServiceResponse<bool>> DeleteIndicatorAsync(IndicatorsActionInputDto input);

	Task<ServiceResponse<object>> DeleteIndicatorAsync(long id);

	Task<ServiceResponse<object>> DeleteIndicatorAsync(string value);

	Task<ServiceResponse<bool>> UpdateIndicatorScoreAsync(UpdateIndicatorsScoreInputDto input);

	Task<ServiceResponse<bool>> ExpireExpiredIndicatorAsync();

	/// <summary>
	/// Expiring takes no arguments, whereas deletion takes an age in days as an int.
	/// </summary>
	Task<ServiceResponse<bool>> DeleteExpiredIndicatorAsync(int expiredSinceDays);
	/// <summary>
	/// Filters are nullable strings or string arrays; the ordering and paging arguments are
	/// required.
	/// </summary>
	Task<ServiceResponse<PublicApiV1GetIndicatorsOutputDto>>
		PublicApi_GetIndicatorsAsync(string? valueFilter, string[]? types, string[]? statuses,
			string? attributeName, string? attributeValue, string orderBy, string orderDirection,
			int pageNumber, int pageSize);

	Task<ServiceResponse<PublicApiV1IndicatorOutputDto>> PublicApi_UpdateIndicatorAsync(long id,
		PublicApiV1IndicatorInputDto input);

	Task<ServiceResponse<PublicApiV1IndicatorOutputDto>> PublicApi_UpdateIndicatorAsync(
		string value,
		PublicApiV1IndicatorInputDto input);

	/// <summary>
	/// Bulk update uses PublicApiV1BulkUpdateIndicatorInputDto, a different DTO from the
	/// single-indicator PublicApiV1IndicatorInputDto.
	/// </summary>
	Task<ServiceResponse<object>> PublicApi_UpdateIndicatorsAsync(
		ICollection<PublicApiV1BulkUpdateIndicatorInputDto> input);
}
