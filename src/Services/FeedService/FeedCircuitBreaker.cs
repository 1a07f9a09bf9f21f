namespace BrameRix.Services.FeedService
{
    /// <summary>
    /// Tunables for the failure circuit breaker that pauses a feed after consecutive failures so a broken feed stops regenerating rules on every new rule set. The feed-process watchdog remains the wall-clock ceiling on a single regeneration.
    /// </summary>
    public static class FeedCircuitBreaker
    {
        /// <summary>
        /// How many consecutive run-level failures (a thrown exception, not-configured, a single-flight skip or a timeout) before the feed is paused. Per-rule YAML parse failures are NOT counted here - they are tracked, capped and deduped separately by the parse-skip dedupe.
        /// </summary>
        public const int PauseAfterConsecutiveFailures = 3;

        /// <summary>
        /// How long after the pause before the next automatic run may attempt one trial update. This bounds the retry rate; the cadence-based retry after a transient failure is sooner, and a manual update is never gated by it - only its own poll-frequency check.
        /// </summary>
        public const int PauseCooldownHours = 1;
    }
}
