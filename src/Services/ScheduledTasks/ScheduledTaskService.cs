/*
 * Runs a subclass's DoWorkAsync over and over on a cron schedule as a hosted service, until the
 * host stops it. StartAsync launches the scheduling loop without awaiting it and keeps the loop's
 * task. StopAsync cancels the shared token source, which ends any pending delay and also reaches
 * the running work through its token. Each pass asks GetDelayUntilNextOccurrence for the wait from
 * the current local time and sleeps in slices of at most an hour. It runs the work once the
 * remaining wait fits in one slice. Failures in the work are logged, and the loop carries on.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace BrameRix.Services.ScheduledTasks;

/// <summary>
/// Base class for a background service that runs a unit of work on a cron schedule.
/// </summary>
public abstract partial class ScheduledTaskService: IHostedService, IDisposable
{
    /// <summary>
    /// Parsed once in the constructor; Cronos' Parse throws on a malformed expression, so a bad
    /// schedule fails when the service is built, not on its first run.
    /// </summary>
    private readonly Cronos.CronExpression _expression;
    private readonly TimeZoneInfo _timeZoneInfo;
    private readonly ILogger _logger;

    /// <summary>
    /// Signals the scheduling loop to exit.
    /// </summary>
    private readonly CancellationTokenSource _stoppingCts = new();

    /// <summary>
    /// The scheduling loop: waits for the next cron occurrence, in stretches of at most
    /// <see cref="MaxSleepSlice"/>, then runs the work.
    /// </summary>
    /// <param name="cancellationToken">Signals the application's shutdown.</param>
    /// <returns>A task that completes when the scheduling loop is canceled or the schedule
    /// has no further occurrence.</returns>
    private async Task RunSchedulingLoopAsync(CancellationToken cancellationToken)
    {
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                // Recomputed on every pass from the current time, so after each one-hour slice the
                // remaining wait shrinks. For example, a run due in 2h30m takes two 1h slices and
                // then a 30m delay.
                TimeSpan? delay = GetDelayUntilNextOccurrence(DateTimeOffset.Now);

                if (!delay.HasValue)
                {
                    _logger.LogWarning(
                        "Scheduled task {Name} has no next cron occurrence, exiting its scheduling loop.",
                        GetType().Name);
                    return;
                }

                // Sleeping in slices makes a long wait be checked against the clock again every
                // hour, rather than trusted once for the whole span.
                if (delay.Value > MaxSleepSlice)
                {
                    await Task.Delay(MaxSleepSlice, cancellationToken);
                    // Skips the work; the next pass recomputes the delay from the new current
                    // time.
                    continue;
                }

                // Canceling the token makes this delay throw an OperationCanceledException, which
                // the outer catch turns into a normal end of the loop.
                await Task.Delay(delay.Value, cancellationToken);

                _logger.LogTrace("Executing scheduled task {Name}", GetType().Name);

                try
                {
                    // The work gets the stopping token, so StopAsync can interrupt it midway. Its
                    // cancellation is caught just below, and the loop then rechecks the token
                    // itself, so a cancellation raised by the work for its own reasons does not
                    // end the loop.
                    await DoWorkAsync(cancellationToken);
                }
                catch (OperationCanceledException e)
                {
                    _logger.LogDebug(e, "Scheduled task {Name} was canceled", GetType().Name);
                }
                catch (Exception e)
                {
                    // An otherwise unobserved exception here would leave this hosted
                    // service faulted and never started again.
                    _logger.LogError(e, "Unhandled exception in scheduled task {Name}: {Msg}",
                        GetType().Name, e.ToString());
                }
            }
        }
        catch (OperationCanceledException e)
        {
            // Reached when a delay is canceled at shutdown, so the loop's task completes normally
            // instead of faulting.
            _logger.LogDebug(e, "Scheduling loop of task {Name} was canceled.", GetType().Name);
        }
    }

    /// <summary>
    /// How long the scheduling loop waits for one stretch at a time at the most.
    /// </summary>
    private static readonly TimeSpan MaxSleepSlice = TimeSpan.FromHours(1);

    /// <summary>
    /// The time it takes from <paramref name="now"/> until the next cron occurrence in the
    /// scheduling time zone, or <c>null</c> when the schedule has no occurrence later than
    /// <paramref name="now"/>.
    /// </summary>
    internal TimeSpan? GetDelayUntilNextOccurrence(DateTimeOffset now)
    {
        // With inclusive false, an occurrence exactly at now is skipped. For example, with an
        // every-minute schedule and now at 10:00:00 exactly, the next occurrence is 10:01:00.
        DateTimeOffset? nextOccurrence = _expression.GetNextOccurrence(now, _timeZoneInfo, inclusive: false);

        if (nextOccurrence == null)
        {
            return null;
        }

        TimeSpan delay = nextOccurrence.Value - now;
        // Clamps a negative span to zero, because Task.Delay throws for negative spans other than
        // minus one millisecond.
        return delay > TimeSpan.Zero ? delay : TimeSpan.Zero;
    }

    private Task? _schedulingLoop;

    /// <summary>
    /// The scheduling loop, or <c>null</c> while the service is not running.
    /// </summary>
    internal Task? SchedulingLoop => _schedulingLoop;

    /// <summary>
    /// Logic for a background task that is periodically executed as a scheduled task.
    /// </summary>
    /// <param name="cronExpression">A string containing a cron expression that determines
    /// scheduling of this task.</param>
    /// <param name="timeZoneInfo">Time zone information used for cron scheduling.</param>
    /// <param name="logger">Logger for this scheduled task implementation.</param>
    /// <exception cref="ArgumentNullException">Thrown when <paramref name="logger"/>
    /// is null.</exception>
    protected ScheduledTaskService(string cronExpression, TimeZoneInfo timeZoneInfo, ILogger logger)
    {
        _expression = Cronos.CronExpression.Parse(cronExpression);
        _timeZoneInfo = timeZoneInfo;
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <inheritdoc/>
    public virtual Task StartAsync(CancellationToken cancellationToken)
    {
        // Uses the service's own token rather than the start token, so the loop outlives this
        // call. It returns at once, so host startup does not wait for the first occurrence.
        _schedulingLoop = RunSchedulingLoopAsync(_stoppingCts.Token);
        return Task.CompletedTask;
    }

    /// <inheritdoc/>
    public virtual Task StopAsync(CancellationToken cancellationToken)
    {
        // Cancellation ends a pending delay, or reaches the running work through its token; this
        // method returns without waiting for the loop's task.
        _stoppingCts.Cancel();
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Releases the token source that StopAsync cancels.
            _stoppingCts.Dispose();
        }
    }

    public virtual Task DoWorkAsync(CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }
}
