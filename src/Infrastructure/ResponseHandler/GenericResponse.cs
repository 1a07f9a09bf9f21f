/*
 * Abstract generic envelope for a service result: a success flag, a ResponseStatus, optional
 * warnings, an error summary, structured errors and a typed Data value. Each protected constructor
 * sets only the fields in its parameter list and leaves the others null or default. Nothing ties
 * Success to StatusCode, so a derived type decides both.
 */
using BrameRix.Dtos;

namespace BrameRix.Infrastructure.ResponseHandler;

public abstract class GenericResponse<T>
{
    public bool Success { get; set; }

    /// <summary>
    /// PublicApiResponse maps this enum to an HTTP status number, and any value it does not list
    /// becomes 500.
    /// </summary>
    public ResponseStatus StatusCode { get; set; }

    public ICollection<string>? Warnings { get; set; }

    public string? ErrorSummary { get; set; }

    public ICollection<StructuredErrorDetail>? StructuredErrors { get; set; }

    public T? Data { get; set; }

    protected GenericResponse(bool success, ResponseStatus statusCode)
    {
        Success = success;
        StatusCode = statusCode;
    }

    protected GenericResponse(bool success, ResponseStatus statusCode, ICollection<string> warnings)
    {
        Success = success;
        StatusCode = statusCode;
        Warnings = warnings;
    }

    protected GenericResponse(bool success, ResponseStatus statusCode, string errorSummary)
    {
        Success = success;
        StatusCode = statusCode;
        ErrorSummary = errorSummary;
    }

    protected GenericResponse(bool success, ResponseStatus statusCode, string errorSummary, ICollection<string> warnings)
    {
        Success = success;
        StatusCode = statusCode;
        ErrorSummary = errorSummary;
        Warnings = warnings;
    }

    /// <summary>
    /// This constructor sets every optional field except StructuredErrors. No constructor sets
    /// StructuredErrors; it is filled through its setter.
    /// </summary>
    protected GenericResponse(bool success, ResponseStatus statusCode, string errorSummary, ICollection<string> warnings, T data)
    {
        Success = success;
        StatusCode = statusCode;
        ErrorSummary = errorSummary;
        Warnings = warnings;
        Data = data;
    }

    protected GenericResponse(bool success, ResponseStatus statusCode, T data)
    {
        Success = success;
        StatusCode = statusCode;
        Data = data;
    }

    protected GenericResponse(bool success, ResponseStatus statusCode, ICollection<string> warnings, T data)
    {
        Success = success;
        StatusCode = statusCode;
        Warnings = warnings;
        Data = data;
    }

    protected GenericResponse(bool success, ResponseStatus statusCode, string errorSummary, T data)
    {
        Success = success;
        StatusCode = statusCode;
        ErrorSummary = errorSummary;
        Data = data;
    }
}
