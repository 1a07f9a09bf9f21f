/*
 * Reads a whole HTTP response body into a MemoryStream, left at position 0.
 */
namespace BrameRix.Infrastructure.Extensions;

public static class HttpContentExtensions
{
    public static async Task<MemoryStream> ToMemoryStreamAsync(this HttpContent content)
    {
        var memStream = new MemoryStream();
        await content.CopyToAsync(memStream);
        memStream.Position = 0;
        return memStream;
    }
}
