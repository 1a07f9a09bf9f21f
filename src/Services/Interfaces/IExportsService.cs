/*
 * Fetches one export by id and auth key, returning its file name and payload, with an option to
 * bypass the cache.
 */
using BrameRix.Dtos.SettingsDto.ExportsDtos;
using BrameRix.Infrastructure.ResponseHandler;

namespace BrameRix.Services.Interfaces;

public interface IExportsService
{
    Task<ServiceResponse<(string ExportFileName, GeneratedPayload ExportFile)>> GetExportAsync(long id, string authKey, bool disableCache);
}
