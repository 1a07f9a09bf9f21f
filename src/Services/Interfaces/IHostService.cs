/*
 * Serves sensor hosts. It takes their heartbeats and returns the files each host downloads: its
 * IDS rules, the Suricata IP reputation categories, indicators and rules, and the dataset
 * indicators and rules. Every file call is keyed by the same HostRulesInputDto.
 */
using BrameRix.Dtos.HostDtos;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;

namespace BrameRix.Services.Interfaces;

public interface IHostService
{
    Task<ServiceResponse<bool>> HandleHostHeartbeatAsync(HostHeartbeatInputDto input);
    Task<ServiceResponse<GeneratedPayload>> GetInstanceIDSRulesAsync(HostRulesInputDto input);
    Task<ServiceResponse<GeneratedPayload>> GetHostSuricataIPrepCategoriesFileAsync(HostRulesInputDto input);
    Task<ServiceResponse<GeneratedPayload>> GetHostSuricataIPrepIndicatorsFileAsync(HostRulesInputDto input, long score = 0);
    Task<ServiceResponse<GeneratedPayload>> GetHostSuricataIPrepRulesFileAsync(HostRulesInputDto input);
    Task<ServiceResponse<GeneratedPayload>> GetHostSuricataDatasetsIndicatorsFileAsync(HostRulesInputDto input, IndicatorType type, long score = 0);
    /// <summary>
    /// Returns a plain string, unlike the GeneratedPayload of the other file calls.
    /// </summary>
    Task<ServiceResponse<string>> GetHostSuricataDatasetsRulesFileAsync(HostRulesInputDto input);
}
