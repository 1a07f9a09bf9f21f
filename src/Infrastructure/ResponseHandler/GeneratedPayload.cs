/*
 * Holds generated content either as a string or as a stream, as chosen by the Inline and
 * FromStream factories. Warnings default to an empty list rather than null.
 */
namespace BrameRix.Infrastructure.ResponseHandler;

/// <summary>
/// Generated content held either inline as a string or as a stream, together with any generation warnings.
/// </summary>
public sealed class GeneratedPayload : IDisposable
{
    private GeneratedPayload(string? inlineBody, Stream? contentStream, IReadOnlyList<string> warnings)
    {
        InlineBody = inlineBody;
        ContentStream = contentStream;
        Warnings = warnings;
    }

    public string? InlineBody { get; }

    public Stream? ContentStream { get; }

    public IReadOnlyList<string> Warnings { get; }

    public static GeneratedPayload Inline(string body, IReadOnlyList<string>? warnings = null)
    {
        return new GeneratedPayload(body, null, warnings ?? Array.Empty<string>());
    }

    public static GeneratedPayload FromStream(Stream stream, IReadOnlyList<string>? warnings = null)
    {
        return new GeneratedPayload(null, stream, warnings ?? Array.Empty<string>());
    }

    public async Task<string> ReadAsStringAsync()
    {
        // An inline payload returns its string as it is and can be read any number of times.
        if (InlineBody != null)
        {
            return InlineBody;
        }

        using StreamReader reader = new StreamReader(ContentStream!);
        // Disposing the reader also closes ContentStream, so a stream payload can be read as a
        // string only once.
        return await reader.ReadToEndAsync();
    }

    public void Dispose()
    {
        ContentStream?.Dispose();
    }
}
