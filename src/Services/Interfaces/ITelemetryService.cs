/*
 * Reads the telemetry state, sends a snapshot and sends a failure report DTO. Every call accepts a
 * cancellation token and returns a ServiceResponse.
 */
using BrameRix.Dtos.TelemetryDtos;
using BrameRix.Infrastructure.ResponseHandler;

namespace BrameRix.Services.Interfaces
{
    public interface ITelemetryService
    {
        Task<ServiceResponse<TelemetryService.TelemetryState>> GetStateAsync(CancellationToken cancellationToken = default);
        Task<ServiceResponse<bool>> SendSnapshotAsync(CancellationToken cancellationToken = default);
        Task<ServiceResponse<bool>> SendFailureReportAsync(TelemetryFailureReportDto report, CancellationToken cancellationToken = default);
    }
}
