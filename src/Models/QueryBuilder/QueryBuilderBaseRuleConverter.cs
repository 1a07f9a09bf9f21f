/*
 * Reads and writes a JSON array of query builder rules whose elements may be single rules or
 * nested groups. Reading buffers the whole array into a JsonDocument and checks that each element
 * is an object. It picks the concrete type by whether the element has a condition or rules key,
 * then deserializes that element's raw text with the same options. Writing serializes each element
 * by its runtime type, so the concrete class's members are emitted rather than only the
 * interface's.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BrameRix.Models.QueryBuilder;



public class QueryBuilderBaseRuleConverter : JsonConverter<ICollection<IQueryBuilderBaseRule>>
{
    // custom deserializer converter to handle polymorphic deserialization of the rules property of the QueryBuilderRulesGroup class

    public override ICollection<IQueryBuilderBaseRule> Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // ParseValue consumes the entire array from the reader, which leaves the reader positioned
        // after the array as a converter must; the using block releases the document's pooled
        // memory.
        using (JsonDocument document = JsonDocument.ParseValue(ref reader))
        {
            JsonElement root = document.RootElement;

            if (root.ValueKind != JsonValueKind.Array)
            {
                throw new JsonException("Expected start of array");
            }

            var rules = new List<IQueryBuilderBaseRule>();

            foreach (JsonElement item in root.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Object)
                {
                    throw new JsonException("Expected start of object");
                }

                // TryGetProperty is case sensitive, so only these PascalCase and camelCase
                // spellings count; for example {"condition":"and","rules":[]} becomes a group,
                // while an object with neither key becomes a QueryBuilderRule.
                if (item.TryGetProperty("Condition", out _) || item.TryGetProperty("condition", out _) || item.TryGetProperty("Rules", out _) || item.TryGetProperty("rules", out _))
                {
                    QueryBuilderRulesGroup? rulesGroup = JsonSerializer.Deserialize<QueryBuilderRulesGroup>(item.GetRawText(), options);
                    rules.Add(rulesGroup!);
                }
                else
                {
                    QueryBuilderRule? rule = JsonSerializer.Deserialize<QueryBuilderRule>(item.GetRawText(), options);
                    rules.Add(rule!);
                }
            }

            return rules;
        }
    }

    // custom serializer converter to handle polymorphic serialization of the rules property of the QueryBuilderRulesGroup class
    public override void Write(Utf8JsonWriter writer, ICollection<IQueryBuilderBaseRule> value, JsonSerializerOptions options)
    {
        writer.WriteStartArray();
        foreach (var rule in value)
        {
            var ruleType = rule.GetType();
            // Passing the runtime type instead of the declared interface type makes the serializer
            // write every property of the concrete rule or group.
            JsonSerializer.Serialize(writer, rule, rule.GetType(), options);
        }
        writer.WriteEndArray();
    }
}
