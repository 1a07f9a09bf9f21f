/*
 * Reads and writes DateTime values as ISO strings and treats all of them as UTC. An unspecified
 * kind is stamped UTC, a value with an offset is converted to UTC, and writing labels the value
 * UTC without shifting it.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BrameRix.Infrastructure.JsonConverters;

public class BrameRixDateTimeConverter : JsonConverter<DateTime>
{
  public override DateTime Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
  {
    if (reader.TokenType != JsonTokenType.String || !reader.TryGetDateTime(out var datetime))
      throw new JsonException();

    // Example: a string with no zone suffix keeps its clock time and gains the UTC kind, while one
    // ending in +02:00 comes back two hours earlier as UTC.
    return datetime.Kind switch
    {
      DateTimeKind.Unspecified => DateTime.SpecifyKind(datetime, DateTimeKind.Utc),
      DateTimeKind.Local => reader.GetDateTimeOffset().UtcDateTime,
      _ => datetime
    };
  }

  public override void Write(Utf8JsonWriter writer, DateTime value, JsonSerializerOptions options)
  {
    // SpecifyKind only relabels the value, so a Local value is written with its local clock time
    // marked as UTC.
    writer.WriteStringValue(DateTime.SpecifyKind(value, DateTimeKind.Utc));
  }
}
