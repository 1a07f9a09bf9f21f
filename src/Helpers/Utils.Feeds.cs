/*
 * Utils members used by the threat-intel feeds: the first line of a (possibly multi-line) message,
 * and a DateTime as Unix seconds.
 */
namespace BrameRix.Helpers;

public static partial class Utils
{
    /// <summary>
    /// The text before the first line break, or the whole text when it has none; null gives "".
    /// </summary>
    public static async Task<string> GetFirstLineAsync(string? text)
    {
        using var reader = new StringReader(text ?? "");
        return await reader.ReadLineAsync() ?? "";
    }

    /// <summary>
    /// Seconds since 1970-01-01 UTC. A value of unspecified kind is taken as UTC.
    /// </summary>
    public static long DateTimeToUnixTimestamp(DateTime dateTime)
    {
        var utc = dateTime.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(dateTime, DateTimeKind.Utc) : dateTime.ToUniversalTime();
        return new DateTimeOffset(utc).ToUnixTimeSeconds();
    }
}
