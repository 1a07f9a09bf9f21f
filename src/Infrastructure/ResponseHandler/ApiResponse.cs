/*
 * Response envelope carrying a success flag, a numeric status and optional warnings, error summary
 * and structured errors, with no data payload. Each constructor sets only the fields it names. The
 * rest, including StructuredErrors, stay null until set through the property setters.
 */
using BrameRix.Dtos;

namespace BrameRix.Infrastructure.ResponseHandler;

public class ApiResponse
{
    public bool Success { get; set; }

    public int Status { get; set; }

    public ICollection<string>? Warnings { get; set; }

    public string? ErrorSummary { get; set; }

    public ICollection<StructuredErrorDetail>? StructuredErrors { get; set; }

    public ApiResponse(bool success, int status)
    {
        Success = success;
        Status = status;
    }

    public ApiResponse(bool success, int status, ICollection<string> warnings)
    {
        Success = success;
        Status = status;
        Warnings = warnings;
    }

    public ApiResponse(bool success, int status, string errorSummary)
    {
        Success = success;
        Status = status;
        ErrorSummary = errorSummary;
    }

    public ApiResponse(bool success, int status, string errorSummary, ICollection<string> warnings)
    {
        Success = success;
        Status = status;
        ErrorSummary = errorSummary;
        Warnings = warnings;
    }
}
