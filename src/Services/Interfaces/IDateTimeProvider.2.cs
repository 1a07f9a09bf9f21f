/*
 * Supplies the current UTC time and the DateTime bounds through an interface, so an implementation
 * can replace them.
 */
namespace BrameRix.Services.Interfaces;

public interface IDateTimeProvider
{
	DateTime UtcNow { get; }
	DateTime MaxValue { get; }
	DateTime MinValue { get; }
}
