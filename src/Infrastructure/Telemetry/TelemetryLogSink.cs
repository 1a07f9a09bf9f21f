/*
 * Turns Serilog events at Warning level or above into telemetry failure reports. Emit reads one
 * process-wide reporter that Attach sets and Detach clears, and it drops every event while none is
 * attached. For each event it builds a failure type, a message and a stack made only of this
 * application's frames, then passes them to the reporter. Any exception raised along the way is
 * swallowed.
 */
using BrameRix.Services.Interfaces;
using BrameRix.Services.TelemetryFailureReporter;
using Serilog.Core;
using Serilog.Events;

namespace BrameRix.Infrastructure.Telemetry;

/// <summary>
/// Forwards warning-or-worse log events to the attached telemetry failure reporter.
/// </summary>
public class TelemetryLogSink : ILogEventSink
{
    /// <summary>
    /// Events below this level are never reported, so Warning, Error and Fatal pass.
    /// </summary>
    internal const LogEventLevel MinimumReportedLevel = LogEventLevel.Warning;

    private const int MaximumFrames = 12;
    private const int MaximumExceptionDepth = 5;

    private static readonly string[] OwnCodeMarkers = new string[] { "BrameRix" };

    /// <summary>
    /// The field is static and volatile, so every sink instance shares one reporter and a thread
    /// calling Emit sees the latest Attach or Detach.
    /// </summary>
    private static volatile ITelemetryFailureReporter? _reporter;

    public static void Attach(ITelemetryFailureReporter reporter)
    {
        _reporter = reporter;
    }

    public static void Detach()
    {
        _reporter = null;
    }

    public void Emit(LogEvent logEvent)
    {
        try
        {
            // The reporter is copied to a local so that a Detach between the null check and the
            // Report call cannot cause a null dereference.
            ITelemetryFailureReporter? reporter = _reporter;
            if (reporter is null || logEvent.Level < MinimumReportedLevel)
            {
                return;
            }

            if (IsFromTelemetryItself(logEvent))
            {
                return;
            }

            string failureType = BuildFailureType(logEvent);
            reporter.Report("backend", failureType, BuildMessage(logEvent), BuildOwnStackFrames(logEvent.Exception), null, null);
        }
        catch (Exception)
        {
            // A logging sink must never throw back into the logger.
        }
    }

    private static string BuildMessage(LogEvent logEvent)
    {
        // This is the unrendered template text, so "Sync failed for {Host}" is reported with the
        // placeholder and not the host value.
        string message = logEvent.MessageTemplate.Text;
        if (logEvent.Exception is null)
        {
            return message;
        }

        return message + "\n" + logEvent.Exception.Message;
    }

    /// <summary>
    /// The exception's full type name is used first, then the logger's SourceContext, then the
    /// literal text LogEvent.
    /// </summary>
    private static string BuildFailureType(LogEvent logEvent)
    {
        if (logEvent.Exception is not null)
        {
            return logEvent.Exception.GetType().FullName ?? logEvent.Exception.GetType().Name;
        }

        if (logEvent.Properties.TryGetValue("SourceContext", out LogEventPropertyValue? sourceContext))
        {
            // A string scalar renders with surrounding quotes, which the Trim removes, so
            // "BrameRix.Foo" in quotes becomes BrameRix.Foo.
            return sourceContext.ToString().Trim('"');
        }

        return "LogEvent";
    }

    /// <summary>
    /// Skips events logged while TelemetryFailureReporter.IsInsideReport is true and events whose
    /// source context contains Telemetry, so reporting a failure does not report itself in a loop.
    /// </summary>
    private static bool IsFromTelemetryItself(LogEvent logEvent)
    {
        if (TelemetryFailureReporter.IsInsideReport)
        {
            return true;
        }

        if (!logEvent.Properties.TryGetValue("SourceContext", out LogEventPropertyValue? sourceContext))
        {
            return false;
        }

        string source = sourceContext.ToString();
        return source.Contains("Telemetry", StringComparison.Ordinal);
    }

    private static string? BuildOwnStackFrames(Exception? exception)
    {
        if (exception is null)
        {
            return null;
        }

        // Stack lines are collected from every exception in the chain, and only lines containing
        // an OwnCodeMarkers entry are kept. Repeated lines are dropped and the first twelve kept,
        // so a frame shared by an outer and an inner exception appears once.
        List<string> frames = EnumerateExceptionChain(exception)
            .Select(current => current.StackTrace)
            .Where(stackTrace => stackTrace != null)
            .SelectMany(stackTrace => stackTrace!
                .Split('\n', StringSplitOptions.RemoveEmptyEntries)
                .Select(frame => frame.TrimEnd('\r').Trim()))
            .Where(frame => OwnCodeMarkers.Any(marker => frame.Contains(marker, StringComparison.Ordinal)))
            .Distinct(StringComparer.Ordinal)
            .Take(MaximumFrames)
            .ToList();

        // When no own-code frames are found, for example when an exception was thrown entirely
        // inside framework code, null is sent instead of an empty string.
        if (frames.Count != 0)
        {
            return string.Join('\n', frames);
        }

        return null;
    }

    private static IEnumerable<Exception> EnumerateExceptionChain(Exception exception)
    {
        // Walks the chain breadth-first and yields at most five exceptions. An AggregateException
        // with six inner exceptions yields itself and its first four.
        Queue<Exception> pending = new Queue<Exception>();
        pending.Enqueue(exception);
        int visited = 0;

        while (pending.Count > 0 && visited < MaximumExceptionDepth)
        {
            Exception current = pending.Dequeue();
            visited++;
            yield return current;

            if (current is AggregateException aggregate)
            {
                foreach (Exception inner in aggregate.InnerExceptions)
                {
                    pending.Enqueue(inner);
                }
            }
            else if (current.InnerException is not null)
            {
                pending.Enqueue(current.InnerException);
            }
        }
    }
}
