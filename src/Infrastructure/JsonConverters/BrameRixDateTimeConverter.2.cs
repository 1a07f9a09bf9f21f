/*
 * Reads DateTime values using the reader's built-in ISO 8601 parsing and writes them relabelled as
 * UTC without shifting the clock value, so a local 10:00 is emitted as 10:00 with a Z suffix.
 */
using System.Text.Json.Serialization;
using System.Text.Json;

namespace BrameRix.Infrastructure.JsonConverters
{
    public class BrameRixDateTimeConverter : JsonConverter<DateTime>
    {
        public override DateTime Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            return reader.GetDateTime();
        }

        public override void Write(Utf8JsonWriter writer, DateTime value, JsonSerializerOptions options)
        {
            // Set as UTC kind for conversion/write
            writer.WriteStringValue(DateTime.SpecifyKind(value, DateTimeKind.Utc));        
        }
    }
}
