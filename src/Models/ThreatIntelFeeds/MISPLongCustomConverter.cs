/*
 * Reads a JSON value into a long whether it arrives as a quoted string or as a number, and writes
 * longs back as strings; empty, null or unparsable values read as 0.
 */
namespace BrameRix.Models.ThreatIntelFeeds;

using System.Text.Json;
using System.Text.Json.Serialization;

public class MISPLongCustomConverter : JsonConverter<long>
{
    public override long Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        try
        {
            string? stringValue = reader.GetString();
            if (!string.IsNullOrWhiteSpace(stringValue))
            {
                return long.Parse(stringValue);
            }
        }
        catch
        {
            // ignored
        }

        // GetString throws on a numeric token, so numbers are read here instead: 42 gives 42,
        // while "abc" fails both tries and gives 0.
        try
        {
            if (reader.TryGetInt64(out var lngValue))
            {
                return lngValue;
            }
        }
        catch
        {
            // ignored
        }

        return 0L;
    }

    public override void Write(Utf8JsonWriter writer, long value, JsonSerializerOptions options)
    {
        writer.WriteStringValue(value.ToString());
    }
}
