/*
 * Base class for cron-driven hosted services. It parses the expression once, computes the next
 * occurrence in the configured time zone and arms a System.Timers.Timer for that delay. When the
 * timer fires, it disposes itself, starts DoWorkAsync on a separate task and, independently, calls
 * ScheduleTask again, so each occurrence arms the next timer no matter how long the work takes and
 * runs can overlap. Subclasses override DoWorkAsync. StopAsync stops the armed timer, and a
 * cancelled start token prevents further runs and rescheduling.
 */
using Cronos;

namespace BrameRix.Services.ScheduledTasks {
    public abstract class ScheduledTaskService : IHostedService, IDisposable
    {
        private System.Timers.Timer _timer;
        private readonly CronExpression _expression;
        private readonly TimeZoneInfo _timeZoneInfo;
        private readonly ILogger _logger;
        
        // 60 second interval in milliseconds
        private const int MinimumIntervalMilliseconds = 60000;

        /// <summary>
        /// CronExpression.Parse throws on invalid syntax, so a bad expression fails while the
        /// hosted service is being constructed; the default Cronos format takes five fields with no
        /// seconds.
        /// </summary>
        protected ScheduledTaskService(string cronExpression, TimeZoneInfo timeZoneInfo, ILogger logger)
        {
            _expression = CronExpression.Parse(cronExpression);
            _timeZoneInfo = timeZoneInfo;
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// Only the arming of the first timer is awaited, so host startup does not wait for any
        /// work; the token given here is the one captured by every later run and reschedule.
        /// </summary>
        public virtual async Task StartAsync(CancellationToken cancellationToken)
        {
            await ScheduleTask(cancellationToken);
        }

        public virtual async Task StopAsync(CancellationToken cancellationToken)
        {
            // Work that is already running is neither awaited nor cancelled here.
            _timer?.Stop();
            await Task.CompletedTask;
        }

        public virtual void Dispose()
        {
            _timer?.Dispose();
        }

        protected virtual async Task ScheduleTask(CancellationToken cancellationToken)
        {
            // GetNextOccurrence returns a time strictly after now, or null when the expression has
            // no future occurrence, in which case scheduling stops for good.
            var next = _expression.GetNextOccurrence(DateTimeOffset.Now, _timeZoneInfo);
            if (!next.HasValue)
            {
                await Task.CompletedTask;
                return;
            }
                
            // Because the clock is read again, delay is zero or negative only if the occurrence
            // fell due between the two reads.
            var delay = next.Value - DateTimeOffset.Now;
            
            // Run immediately when the next occurrence is already due (on separate thread)
            if (delay <= TimeSpan.Zero && !cancellationToken.IsCancellationRequested)
            {
                // Fire and forget immediate execution on dedicated thread
                _ = Task.Factory.StartNew(async () =>
                {
                    try
                    {
                        // Set current thread name for better debugging
                        Thread.CurrentThread.Priority = ThreadPriority.BelowNormal;
                        // With an async lambda, the LongRunning thread, and the priority and name
                        // set on it, only runs DoWorkAsync up to its first incomplete await; the
                        // rest continues on pool threads, and the task returned by StartNew
                        // completes at that point.
                        Thread.CurrentThread.Name = $"ScheduledTask-{GetType().Name}";
                        _logger.LogTrace("Executing scheduled task {Name} on dedicated thread {ManagedThreadId}", GetType().Name, Thread.CurrentThread.ManagedThreadId);
                        
                        await DoWorkAsync(cancellationToken);
                    }
                    catch (OperationCanceledException ex)
                    {
                        _logger.LogDebug(ex, "Scheduled task {Name} was canceled", GetType().Name);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Unhandled exception in scheduled task {Name}: {Msg}", GetType().Name, ex.ToString());
                    }
                }, cancellationToken, TaskCreationOptions.LongRunning | TaskCreationOptions.DenyChildAttach, TaskScheduler.Default);
                
                // Recalculate next execution after running immediately
                next = _expression.GetNextOccurrence(DateTimeOffset.Now, _timeZoneInfo);
                if (!next.HasValue)
                {
                    return;
                }
                delay = next.Value - DateTimeOffset.Now;
            }
            
            // Wait until the next occurrence (timer interval must be positive)
            var delayMs = Math.Max(1, delay.TotalMilliseconds);
                
            _timer = new System.Timers.Timer(delayMs);
            _timer.Elapsed += (sender, args) =>
            {
                // Disposing the timer inside its own handler makes it fire only once even though
                // AutoReset defaults to true; clearing the field leaves StopAsync and Dispose with
                // nothing to act on until the reschedule arms a new timer.
                _timer?.Dispose();
                _timer = null;
                
                // Once the start token is cancelled, an elapsed timer neither runs the work nor
                // schedules another occurrence.
                if (!cancellationToken.IsCancellationRequested)
                {
                    // Execute the task on dedicated thread (non-blocking, doesn't affect timer scheduling)
                    _ = Task.Factory.StartNew(async () =>
                    {
                        try
                        {
                            // Set current thread name for better debugging
                            Thread.CurrentThread.Priority = ThreadPriority.BelowNormal;
                            Thread.CurrentThread.Name = $"ScheduledTask-{GetType().Name}";
                            _logger.LogTrace("Executing scheduled task {Name} on dedicated thread {ManagedThreadId}", GetType().Name, Thread.CurrentThread.ManagedThreadId);
                            
                            await DoWorkAsync(cancellationToken);
                        }
                        catch (OperationCanceledException ex)
                        {
                            _logger.LogDebug(ex, "Scheduled task {Name} was canceled", GetType().Name);
                        }
                        catch (Exception ex)
                        {
                            _logger.LogError(ex, "Unhandled exception in scheduled task {Name}: {Msg}", GetType().Name, ex.ToString());
                        }
                    }, cancellationToken, TaskCreationOptions.LongRunning | TaskCreationOptions.DenyChildAttach, TaskScheduler.Default);
                }
                
                // Schedule next execution only if not cancelled (non-blocking)
                if (!cancellationToken.IsCancellationRequested)
                {
                    // Fire and forget the rescheduling - don't wait for it
                    _ = Task.Run(async () =>
                    {
                        // Rescheduling starts right after the work is launched, not after it
                        // finishes, so a run longer than the cron interval overlaps the next one.
                        await ScheduleTask(cancellationToken);
                    }, cancellationToken);
                }
            };
            
            _timer.Start();
            await Task.CompletedTask;
        }

        /// <summary>
        /// The default does nothing; each task subclass overrides it with its actual job.
        /// </summary>
        public virtual Task DoWorkAsync(CancellationToken cancellationToken)
        {
            return Task.CompletedTask;
        }
    }
}
