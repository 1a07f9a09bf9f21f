/*
 * Helpers the playbook runs use: a DTO or entity written as JSON text for the logs, cut to a
 * maximum length, and an independent copy of an object made through a JSON round trip.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BrameRix.Helpers;

public static partial class Utils
{
    /// <summary>
    /// Entities point back at their parents (a host at its group, the group at its hosts), so
    /// cycles are cut rather than failing the serialization.
    /// </summary>
    private static readonly JsonSerializerOptions DtoTextOptions = new()
    {
        ReferenceHandler = ReferenceHandler.IgnoreCycles
    };

    /// <summary>
    /// The object as JSON text for a log line, cut to maxLength characters with "..." appended when
    /// it is longer. Null gives "null"; an object that cannot be serialized gives its type name.
    /// </summary>
    public static string GetDtoAsString(this object? dto, int maxLength = int.MaxValue)
    {
        string text;
        try
        {
            text = JsonSerializer.Serialize(dto, DtoTextOptions);
        }
        catch (Exception ex) when (ex is NotSupportedException or InvalidOperationException or JsonException)
        {
            text = dto?.GetType().FullName ?? "null";
        }

        return text.Length > maxLength ? text[..maxLength] + "..." : text;
    }

    /// <summary>
    /// An independent copy made by serializing the object to JSON and reading it back, so later
    /// edits to either do not reach the other.
    /// </summary>
    public static T? DeepClone<T>(T source)
    {
        return JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(source, DtoTextOptions), DtoTextOptions);
    }
}
