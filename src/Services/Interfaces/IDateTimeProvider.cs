/*
 * Exposes the current UTC time and the DateTime bounds through a replaceable interface.
 */
namespace BrameRix.Services.Interfaces;

public interface IDateTimeProvider
{
    DateTime UtcNow { get; }
    public DateTime MaxValue { get; }
    public DateTime MinValue { get; }
}
