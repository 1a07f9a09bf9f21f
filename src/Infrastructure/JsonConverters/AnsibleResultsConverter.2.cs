/*
 * Reads and writes a JSON array of host task results, keeping only each entry's message. Read
 * accepts array items that are either bare strings or objects with a msg property. Write always
 * emits objects of the form {"msg": ...}, so reading a string item and writing it back turns it
 * into an object.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using BrameRix.Dtos.AnsibleDtos;

namespace BrameRix.Infrastructure.JsonConverters
{
    public class AnsibleResultsConverter : JsonConverter<ICollection<HostTaskResults>>
    {
        public override ICollection<HostTaskResults> Read(
            ref Utf8JsonReader reader, 
            Type typeToConvert, 
            JsonSerializerOptions options)
        {
            // A top-level null, object or scalar throws JsonException rather than yielding an
            // empty list.
            if (reader.TokenType != JsonTokenType.StartArray)
            {
                throw new JsonException("Expected start of array");
            }

            var results = new List<HostTaskResults>();

            // Numbers, booleans and null items match neither branch below and are skipped without
            // adding an entry.
            while (reader.Read())
            {
                if (reader.TokenType == JsonTokenType.EndArray)
                {
                    break;
                }

                // Handle string value case
                if (reader.TokenType == JsonTokenType.String)
                {
                    var msg = reader.GetString();
                    results.Add(new HostTaskResults { Msg = msg });
                }
                // Handle object case
                else if (reader.TokenType == JsonTokenType.StartObject)
                {
                    // ParseValue consumes the whole object and leaves the reader on its EndObject,
                    // so the loop's next Read lands on the following array item.
                    using (var doc = JsonDocument.ParseValue(ref reader))
                    {
                        // An object without msg adds nothing, while a msg that is a number or
                        // object adds an entry whose Msg is null.
                        if (doc.RootElement.TryGetProperty("msg", out var msgElement))
                        {
                            results.Add(new HostTaskResults { Msg = msgElement.ValueKind == JsonValueKind.String ? msgElement.GetString() : null });
                        }
                    }
                }
            }

            return results;
        }

        public override void Write(
            Utf8JsonWriter writer, 
            ICollection<HostTaskResults> value, 
            JsonSerializerOptions options)
        {
            writer.WriteStartArray();
            foreach (var item in value)
            {
                writer.WriteStartObject();
                // A null Msg is written as a JSON null value.
                writer.WriteString("msg", item.Msg);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
        }
    }
}
