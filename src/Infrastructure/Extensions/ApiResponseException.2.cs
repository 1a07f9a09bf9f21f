/*
 * Exception type that carries only a message and passes it straight to the base Exception.
 */
namespace BrameRix.Infrastructure.Extensions;

public class ApiResponseException : Exception {
    public ApiResponseException(string message) : base(message) {}
}
