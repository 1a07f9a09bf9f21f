/*
 * Turns a deployment task result, which may be null, into a failed response. The response carries
 * a status, the caller's message and the result's structured errors. ToApiResponseResult shapes a
 * service response into the HTTP reply: the ApiResponse envelope with the HTTP status its
 * outcome stands for.
 */
using BrameRix.Dtos.ClusterDtos;
using BrameRix.Dtos;
using BrameRix.Infrastructure.ResponseHandler;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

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

    public static ActionResult ToApiResponseResult<T>(this ServiceResponse<T> response)
    {
        return ToApiResponseResult(response, response.Data);
    }

    /// <summary>
    /// Same reply as above, but the body carries project(Data) instead of Data; a failed response
    /// (or one without data) carries none, so project is only called on data that is there.
    /// </summary>
    public static ActionResult ToApiResponseResult<T, TOut>(this ServiceResponse<T> response, Func<T, TOut> project)
    {
        return ToApiResponseResult(response, response.Success && response.Data is not null ? project(response.Data) : default);
    }

    private static ActionResult ToApiResponseResult<T, TOut>(ServiceResponse<T> response, TOut? data)
    {
        var body = new ApiResponse<TOut>(response.Success, response.StatusCode)
        {
            ErrorSummary = response.ErrorSummary,
            Warnings = response.Warnings,
            StructuredErrors = response.StructuredErrors,
            Data = data
        };
        return new ObjectResult(body) { StatusCode = GetHttpStatusCode(response) };
    }

    private static int GetHttpStatusCode<T>(ServiceResponse<T> response)
    {
        if (response.Success)
            return StatusCodes.Status200OK;

        return response.StatusCode switch
        {
            ResponseStatus.NotFound => StatusCodes.Status404NotFound,
            ResponseStatus.Unauthorized => StatusCodes.Status401Unauthorized,
            ResponseStatus.InvalidLicense or ResponseStatus.LicenseNotConfigured
                or ResponseStatus.LicenseLimitReached or ResponseStatus.LicenseFeatureNotIncluded => StatusCodes.Status403Forbidden,
            ResponseStatus.Conflict or ResponseStatus.ResourceExists => StatusCodes.Status409Conflict,
            ResponseStatus.OperationTimedOut or ResponseStatus.PlaybookTimedOut => StatusCodes.Status504GatewayTimeout,
            ResponseStatus.BackendError or ResponseStatus.InternalError or ResponseStatus.None => StatusCodes.Status500InternalServerError,
            _ => StatusCodes.Status400BadRequest
        };
    }
}
