/*
 * Declares fetching one export by id and auth key as a file name and content pair, with a flag to
 * bypass caching.
 */
using BrameRix.Infrastructure.ResponseHandler;

namespace BrameRix.Services.Interfaces;

public interface IExportsService
{
	Task<ServiceResponse<(string fileName, string content)>> GetExportAsync(long id, string authKey,
		bool disableCache);
}
