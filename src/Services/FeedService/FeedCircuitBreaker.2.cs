namespace BrameRix.Services.FeedService;

/// <summary>
/// Circuit-breaker policy for automated feed downloads: after
/// <see cref="PauseAfterConsecutiveFailures"/> consecutive failures the feed
/// is paused for <see cref="PauseCooldownHours"/> hours.
/// </summary>
public static class FeedCircuitBreaker
{
    /// <summary>
    /// Consecutive failures before an automated download pauses the feed.
    /// </summary>
    public const int PauseAfterConsecutiveFailures = 3;

    /// <summary>
    /// How long automated downloads stay off after the pause is set, in hours.
    /// </summary>
    public const int PauseCooldownHours = 1;
}
