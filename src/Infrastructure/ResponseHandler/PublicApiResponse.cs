/*
 * Public response envelopes, one without and one with a typed Data value, that replace
 * ResponseStatus with an HTTP status number and expose the service's ErrorSummary as Description.
 * Each GenerateApiResponse switches on a ServiceResponse's status code and picks the constructor
 * for that case, copying Success unchanged.
 */
using BrameRix.Helpers;

namespace BrameRix.Infrastructure.ResponseHandler;

[CustomSwaggerSchemaId("ApiResponse")]
public class PublicApiResponse
{
    public bool Success { get; set; }

    public int Status { get; set; }

    public string? Description { get; set; }

    /// <summary>
    /// GenerateApiResponse fills this only for OkWithWarnings results, and every other case leaves
    /// it null.
    /// </summary>
    public ICollection<string>? Warnings { get; set; }

    public PublicApiResponse(bool success, int status)
    {
        Success = success;
        Status = status;
    }

    public PublicApiResponse(bool success, int status, ICollection<string> warnings)
    {
        Success = success;
        Status = status;
        Warnings = warnings;
    }

    public PublicApiResponse(bool success, int status, string? description)
    {
        Success = success;
        Status = status;
        Description = description;
    }

    public PublicApiResponse(bool success, int status, string? description, ICollection<string>? warnings)
    {
        Success = success;
        Status = status;
        Description = description;
        Warnings = warnings;
    }

    /// <summary>
    /// Ok and OkWithWarnings give 200, Unauthorized 401, BadRequest 400 and NotFound 404.
    /// BackendError and any other status, such as InvalidLicense, give 500. Description is always
    /// the ErrorSummary, which may be null on success.
    /// </summary>
    public static PublicApiResponse GenerateApiResponse(ServiceResponse<object> result)
    {
        switch (result.StatusCode)
        {
            case ResponseStatus.Ok:
                // Warnings are dropped here even if the result carried some, because only
                // OkWithWarnings keeps them.
                return new PublicApiResponse(result.Success, 200, result.ErrorSummary);
            case ResponseStatus.OkWithWarnings:
                return new PublicApiResponse(result.Success, 200, result.ErrorSummary, result.Warnings);
            case ResponseStatus.Unauthorized:
                return new PublicApiResponse(result.Success, 401, result.ErrorSummary);
            case ResponseStatus.BadRequest:
                return new PublicApiResponse(result.Success, 400, result.ErrorSummary);
            case ResponseStatus.NotFound:
                return new PublicApiResponse(result.Success, 404, result.ErrorSummary);
            case ResponseStatus.BackendError:
            default:
                return new PublicApiResponse(result.Success, 500, result.ErrorSummary);
        }
    }
}

/// <summary>
/// Has the same fields as PublicApiResponse plus Data, with a constructor for each combination.
/// Fields a constructor does not take stay null.
/// </summary>
public class PublicApiResponse<T>
{
    public bool Success { get; set; }

    public int Status { get; set; }

    public string? Description { get; set; }

    public ICollection<string>? Warnings { get; set; }

    public T? Data { get; set; }

    public PublicApiResponse(bool success, int status)
    {
        Success = success;
        Status = status;
    }

    public PublicApiResponse(bool success, int status, ICollection<string> warnings)
    {
        Success = success;
        Status = status;
        Warnings = warnings;
    }

    public PublicApiResponse(bool success, int status, string? description)
    {
        Success = success;
        Status = status;
        Description = description;
    }

    public PublicApiResponse(bool success, int status, string? description, ICollection<string>? warnings)
    {
        Success = success;
        Status = status;
        Description = description;
        Warnings = warnings;
    }

    public PublicApiResponse(bool success, int status, string? description, ICollection<string>? warnings, T? data)
    {
        Success = success;
        Status = status;
        Description = description;
        Warnings = warnings;
        Data = data;
    }

    public PublicApiResponse(bool success, int status, T? data)
    {
        Success = success;
        Status = status;
        Data = data;
    }

    public PublicApiResponse(bool success, int status, ICollection<string>? warnings, T? data)
    {
        Success = success;
        Status = status;
        Warnings = warnings;
        Data = data;
    }

    public PublicApiResponse(bool success, int status, string? description, T? data)
    {
        Success = success;
        Status = status;
        Description = description;
        Data = data;
    }

    /// <summary>
    /// The method is static and generic on TData, so the returned type follows the ServiceResponse
    /// argument rather than the class's T. For example,
    /// PublicApiResponse&lt;object&gt;.GenerateApiResponse given a ServiceResponse&lt;int&gt;
    /// returns PublicApiResponse&lt;int&gt;.
    /// </summary>
    public static PublicApiResponse<TData> GenerateApiResponse<TData>(ServiceResponse<TData> result)
    {
        switch (result.StatusCode)
        {
            case ResponseStatus.Ok:
                // Only the two success cases copy Data. The failure cases leave Data at its
                // default even when the result set it.
                return new PublicApiResponse<TData>(result.Success, 200, result.ErrorSummary, result.Data);
            case ResponseStatus.OkWithWarnings:
                return new PublicApiResponse<TData>(result.Success, 200, result.ErrorSummary, result.Warnings, result.Data);
            case ResponseStatus.Unauthorized:
                return new PublicApiResponse<TData>(result.Success, 401, result.ErrorSummary);
            case ResponseStatus.BadRequest:
                return new PublicApiResponse<TData>(result.Success, 400, result.ErrorSummary);
            case ResponseStatus.NotFound:
                return new PublicApiResponse<TData>(result.Success, 404, result.ErrorSummary);
            case ResponseStatus.BackendError:
            default:
                return new PublicApiResponse<TData>(result.Success, 500, result.ErrorSummary);
        }
    }
}
