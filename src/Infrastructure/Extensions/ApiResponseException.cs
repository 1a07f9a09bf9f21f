/*
 * Exception type that carries only a message and adds no other data.
 */
namespace BrameRix.Infrastructure.Extensions;

public class ApiResponseException : Exception
{
  public ApiResponseException(string message) : base(message)
  {
  }
}
