/*
 * Exposes the system UTC clock and DateTime's limits behind IDateTimeProvider.
 */
using BrameRix.Services.Interfaces;

namespace BrameRix.Services
{
    // Implementation
    public class DateTimeProvider : IDateTimeProvider
    {
        public DateTime UtcNow => DateTime.UtcNow;

        public DateTime MaxValue => DateTime.MaxValue;

        public DateTime MinValue => DateTime.MinValue;
    }
}
