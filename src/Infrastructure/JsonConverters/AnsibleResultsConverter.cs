/*
 * Turns a JSON array of per-host task results into HostTaskResults objects and writes such a
 * collection back as JSON. Reading accepts two kinds of array item: a bare string becomes a failed
 * result holding that text as its message, and an object has a fixed set of fields picked out of
 * it. Any other kind of token adds nothing. Two private helpers read optional string and
 * string-array fields, and a field of the wrong JSON kind comes back as null. Writing emits only
 * each result's message.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using BrameRix.Dtos.AnsibleDtos;

namespace BrameRix.Infrastructure.JsonConverters;

public class AnsibleResultsConverter : JsonConverter<ICollection<HostTaskResults>>
{
  public override ICollection<HostTaskResults> Read(ref Utf8JsonReader reader, Type typeToConvert,
    JsonSerializerOptions options)
  {
    // The reader must already sit on the array's opening bracket, so this converter handles only
    // the top-level array and nothing shaped differently.
    if (reader.TokenType != JsonTokenType.StartArray)
      throw new JsonException("Expected start of array");

    var results = new List<HostTaskResults>();

    while (reader.Read())
    {
      if (reader.TokenType == JsonTokenType.EndArray) break;

      // A plain string item has no structure, so it is kept as the message and counted as a
      // failure.
      if (reader.TokenType == JsonTokenType.String)
      {
        var msg = reader.GetString();
        results.Add(new HostTaskResults { Msg = msg, Failed = true });
        continue;
      }

      if (reader.TokenType == JsonTokenType.StartObject)
      {
        // ParseValue consumes the whole object and leaves the reader on its closing brace, so the
        // next Read moves on to the following array item.
        using var doc = JsonDocument.ParseValue(ref reader);

        var result = new HostTaskResults();

        result.Msg = ReadStringProperty(doc.RootElement, "msg");

        // failed
        if (doc.RootElement.TryGetProperty("failed", out var failedEl) && failedEl.ValueKind == JsonValueKind.True)
          result.Failed = true;

        // loop row label
        if (doc.RootElement.TryGetProperty("_ansible_item_label", out var itemLabelEl) &&
            itemLabelEl.ValueKind == JsonValueKind.String)
          result.ItemLabel = itemLabelEl.GetString();

        result.ModuleStdOut = ReadStringProperty(doc.RootElement, "module_stdout");
        result.ModuleStdErr = ReadStringProperty(doc.RootElement, "module_stderr");
        result.Exception = ReadStringProperty(doc.RootElement, "exception");
        result.StdOutLines = ReadStringArrayProperty(doc.RootElement, "stdout_lines");
        result.StdErrLines = ReadStringArrayProperty(doc.RootElement, "stderr_lines");

        // ansible_facts
        if (doc.RootElement.TryGetProperty("ansible_facts", out var factsEl))
          try
          {
            // The facts are deserialized with the same options, so converters registered there
            // also apply inside them; if this throws, AnsibleFacts stays null and the rest of the
            // result is still kept.
            result.AnsibleFacts = JsonSerializer.Deserialize<AnsibleHostFacts>(
              factsEl.GetRawText(), options);
          }
          catch
          {
            // ignore facts that don't fit the model
          }

        results.Add(result);
      }
    }

    return results;
  }

  private static string? ReadStringProperty(JsonElement element, string propertyName)
  {
    return element.TryGetProperty(propertyName, out var property)
           && property.ValueKind == JsonValueKind.String
      ? property.GetString()
      : null;
  }

  private static List<string>? ReadStringArrayProperty(JsonElement element, string propertyName)
  {
    if (!element.TryGetProperty(propertyName, out var property)
        || property.ValueKind != JsonValueKind.Array)
      return null;

    // Non-string items are skipped. A present array with no strings gives an empty list, while an
    // absent or non-array field gives null.
    var values = new List<string>();
    foreach (var item in property.EnumerateArray())
      if (item.ValueKind == JsonValueKind.String)
        values.Add(item.GetString()!);

    return values;
  }

  public override void Write(Utf8JsonWriter writer, ICollection<HostTaskResults> value, JsonSerializerOptions options)
  {
    // Only msg is written, so Failed, output lines and facts do not survive being serialized and
    // read back.
    writer.WriteStartArray();
    foreach (var result in value)
    {
      writer.WriteStartObject();
      writer.WriteString("msg", result.Msg);
      writer.WriteEndObject();
    }

    writer.WriteEndArray();
  }
}
