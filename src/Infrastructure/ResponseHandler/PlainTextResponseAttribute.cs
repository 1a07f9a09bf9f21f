/*
 * Method attribute holding an error prefix string, "Error: " by default, with at most one per
 * method.
 */
namespace BrameRix.Infrastructure.ResponseHandler;

[AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = false)]
public sealed class PlainTextResponseAttribute : Attribute
{
    public string ErrorPrefix { get; set; } = "Error: ";
}
