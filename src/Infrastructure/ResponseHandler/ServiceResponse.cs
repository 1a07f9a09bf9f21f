/*
 * Concrete result type returned by services, adding factories on top of GenericResponse's
 * constructors. Fail builds a failed result with a summary and a structured error list, Succeed
 * builds an Ok result, and SucceedWithWarnings builds an OkWithWarnings result.
 * PublicApiResponse.GenerateApiResponse later turns these into HTTP envelopes.
 */
using BrameRix.Dtos;
using BrameRix.Dtos.ClusterDtos;
using BrameRix.Models;

namespace BrameRix.Infrastructure.ResponseHandler;

public class ServiceResponse<T> : GenericResponse<T>
{
    public ServiceResponse(bool success, ResponseStatus statusCode, (ClusterOutputDto, Cluster) data) : base(success, statusCode)
    {
    }

    public ServiceResponse(bool success, ResponseStatus statusCode, string errorSummary) : base(success, statusCode, errorSummary)
    {
    }

    public ServiceResponse(bool success, ResponseStatus statusCode, string errorSummary, ICollection<string> warnings) : base(success, statusCode, errorSummary, warnings)
    {
    }

    public ServiceResponse(bool success, ResponseStatus statusCode, T data) : base(success, statusCode, data)
    {
    }

    public ServiceResponse(bool success, ResponseStatus statusCode, string errorSummary, T data) : base(success, statusCode, errorSummary, data)
    {
    }

    public ServiceResponse(bool success, ResponseStatus statusCode, ICollection<string> warnings, T data) : base(success, statusCode, warnings, data)
    {
    }

    public ServiceResponse(bool success, ResponseStatus statusCode) : base(success, statusCode)
    {
    }

    public ServiceResponse(bool success, ResponseStatus statusCode, ICollection<string> warnings) : base(success, statusCode, warnings)
    {
    }

    public static ServiceResponse<T> Fail(ResponseStatus statusCode, string errorSummary)
    {
        // StructuredErrors is set to an empty list rather than null, so callers can enumerate it
        // or add to it without a null check.
        return new ServiceResponse<T>(false, statusCode)
        {
            ErrorSummary = errorSummary,
            StructuredErrors = new List<StructuredErrorDetail>()
        };
    }

    public static ServiceResponse<T> Fail(ResponseStatus statusCode, string errorSummary, ICollection<StructuredErrorDetail> structuredErrors)
    {
        return new ServiceResponse<T>(false, statusCode)
        {
            ErrorSummary = errorSummary,
            StructuredErrors = structuredErrors
        };
    }

    /// <summary>
    /// Data defaults to default(T), so calling Succeed() with a reference type gives Data as null
    /// with status Ok.
    /// </summary>
    public static ServiceResponse<T> Succeed(T? data = default)
    {
        return new ServiceResponse<T>(true, ResponseStatus.Ok) { Data = data };
    }

    public static ServiceResponse<T> SucceedWithWarnings(ICollection<string> warnings, T? data = default)
    {
        // Warnings are attached here with OkWithWarnings, the one status for which
        // GenerateApiResponse copies them out.
        return new ServiceResponse<T>(true, ResponseStatus.OkWithWarnings) { Data = data, Warnings = warnings };
    }
}
