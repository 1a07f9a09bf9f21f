/*
 * Declares host-facing calls: heartbeat handling and retrieval of rule, IP reputation and dataset
 * files. Each file is returned as a string and requested with a HostRulesInputDto.
 */
using BrameRix.Dtos.HostDtos;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;

namespace BrameRix.Services.Interfaces;

public interface IHostService
{
	Task<ServiceResponse<bool>> HandleHostHeartbeatAsync(HostHeartbeatInputDto input);

	Task<ServiceResponse<string>> GetInstanceIDSRulesAsync(HostRulesInputDto input);

	Task<ServiceResponse<string>> GetHostSuricataIPrepCategoriesFileAsync(
		HostRulesInputDto input);

	/// <summary>
	/// score defaults to 0, as it does for the dataset indicators file, whose getter also requires
	/// an IndicatorType.
	/// </summary>
	Task<ServiceResponse<string>> GetHostSuricataIPrepIndicatorsFileAsync(HostRulesInputDto input,
		long score = 0);

	Task<ServiceResponse<string>> GetHostSuricataIPrepRulesFileAsync(HostRulesInputDto input);

	Task<ServiceResponse<string>> GetHostSuricataDatasetsIndicatorsFileAsync(
		HostRulesInputDto input,
		IndicatorType type, long score = 0);

	Task<ServiceResponse<string>> GetHostSuricataDatasetsRulesFileAsync(HostRulesInputDto input);
}
