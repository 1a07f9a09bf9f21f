/*
 * Returns sanitized text from possibly null input, optionally given extra secret strings.
 */
namespace BrameRix.Services.Interfaces
{
    public interface ITelemetrySanitizer
    {
        string Sanitize(string? text, IEnumerable<string>? extraSecrets = null);
    }
}
