/*
 * Supplies the current UTC time and DateTime's minimum and maximum values through the
 * IDateTimeProvider interface.
 */
using BrameRix.Services.Interfaces;

namespace BrameRix.Services
{
    public class DateTimeProvider : IDateTimeProvider
    {
        public DateTime UtcNow => DateTime.UtcNow;
        public DateTime MaxValue => DateTime.MaxValue;
        public DateTime MinValue => DateTime.MinValue;
    }
}
