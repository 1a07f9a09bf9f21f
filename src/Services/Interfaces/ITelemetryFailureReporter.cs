/*
 * Records a failure on a channel, with optional stack frames, a user comment and extra secret
 * strings.
 */
namespace BrameRix.Services.Interfaces
{
    public interface ITelemetryFailureReporter
    {
        void Report(string channel, string failureType, string message, string? stackFrames = null, string? userComment = null, IEnumerable<string>? extraSecrets = null);
    }
}
