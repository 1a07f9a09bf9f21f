/*
 * Turns a deployment task result, which may be null, into a failed response. The response carries
 * a status, the caller's message and the result's structured errors.
 */
using BrameRix.Dtos.ClusterDtos;
using BrameRix.Dtos;
using BrameRix.Infrastructure.ResponseHandler;

namespace BrameRix.Infrastructure.Extensions;

public static class ServiceResponseExtensions
{
    public static ServiceResponse<ClusterTaskOutputDto> ToFailedAnsibleOperationResponse(
        this ServiceResponse<ClusterTaskOutputDto> ansibleResult,
        string failedMessage)
    {
        // A null result, or one whose status is None, has no usable code, so it is reported as
        // BackendError.
        var status = ansibleResult == null || ansibleResult.StatusCode == ResponseStatus.None
            ? ResponseStatus.BackendError
            : ansibleResult.StatusCode;

        // For HostsTasksFailed and ExistingInstallationDetected the summary is left out. Otherwise
        // a non-blank summary is appended, so "Install failed" with summary "Host a: timeout"
        // becomes "Install failed: Host a: timeout".
        var message = status is ResponseStatus.HostsTasksFailed or ResponseStatus.ExistingInstallationDetected
            || string.IsNullOrWhiteSpace(ansibleResult?.ErrorSummary)
                ? failedMessage
                : $"{failedMessage}: {ansibleResult.ErrorSummary}";

        return ServiceResponse<ClusterTaskOutputDto>.Fail(
            status,
            message,
            ansibleResult?.StructuredErrors ?? []
        );
    }
}
