/*
 * Reads and writes the ThreatFox API's date format, "yyyy-MM-dd HH:mm:ss UTC", as a UTC DateTime.
 * ThreatFox sends null for an IOC that was never seen again; null and unreadable values read as
 * DateTime.MinValue.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BrameRix.Models.ThreatIntelFeeds;

public class AbuseChThreatFoxFeedCustomDateTimeConverter : JsonConverter<DateTime>
{
    private const string DateFormat = "yyyy-MM-dd HH:mm:ss 'UTC'";

    public override DateTime Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType != JsonTokenType.String)
        {
            return DateTime.MinValue;
        }

        var value = reader.GetString();
        if (DateTime.TryParseExact(value, DateFormat, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var date))
        {
            return date;
        }
        if (DateTime.TryParse(value, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out date))
        {
            return date;
        }
        return DateTime.MinValue;
    }

    public override void Write(Utf8JsonWriter writer, DateTime value, JsonSerializerOptions options)
    {
        writer.WriteStringValue(value.ToUniversalTime().ToString(DateFormat, CultureInfo.InvariantCulture));
    }
}
