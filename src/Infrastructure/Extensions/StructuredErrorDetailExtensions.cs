/*
 * Renders per-host deployment task errors as text. ToLogString gives a multi-line dump with each
 * task's output lines, and ToShortSummary gives one bounded line naming the first failing host and
 * task. Both return an empty string for null or empty input and tolerate null inner lists.
 */
using BrameRix.Dtos;
using System.Text;

namespace BrameRix.Infrastructure.Extensions;

public static class StructuredErrorDetailExtensions
{
    /// <summary>
    /// Formats structured errors into a clean, readable stderr string.
    /// Used when converting Ansible errors into service errors.
    /// </summary>
    public static string ToLogString(this ICollection<StructuredErrorDetail> errors)
    {
        if (errors == null || errors.Count == 0)
            return string.Empty;

        var sb = new StringBuilder();

        foreach (var host in errors)
        {
            foreach (var taskError in host.TaskErrors ?? [])
            {
                // Each task error line repeats the host tag, so a host with no task errors writes
                // nothing at all.
                sb.Append('[').Append(host.Host).Append("] ");

                if (!string.IsNullOrWhiteSpace(taskError.Task))
                    sb.Append("Task: ").Append(taskError.Task).Append(" � ");

                sb.Append("Error: ").AppendLine(taskError.Message ?? "unknown");

                foreach (var line in taskError.StdoutLines ?? [])
                    sb.Append("  [stdout] ").AppendLine(line);

                foreach (var line in taskError.StderrLines ?? [])
                    sb.Append("  [stderr] ").AppendLine(line);

                // The log path is printed only when there are log lines to show under it.
                if (taskError.SuricataLogLines?.Count > 0)
                {
                    if (!string.IsNullOrWhiteSpace(taskError.SuricataLogPath))
                        sb.Append("  [suricata_log:path] ").AppendLine(taskError.SuricataLogPath);

                    foreach (var line in taskError.SuricataLogLines)
                        sb.Append("  [suricata_log] ").AppendLine(line);
                }
            }
        }

        // TrimEnd drops the newline left by the last AppendLine.
        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// Single-line summary for ErrorSummary field.
    /// </summary>
    public static string ToShortSummary(
        this ICollection<StructuredErrorDetail> errors,
        int maxLength = 300)
    {
        if (errors == null || errors.Count == 0)
            return string.Empty;

        // Picks the first host with at least one task error that has a non-blank message; hosts
        // whose messages are all blank are skipped.
        var firstError = errors
            .FirstOrDefault(e => e?.TaskErrors?.Count > 0 &&
                                 e.TaskErrors.Any(t => !string.IsNullOrWhiteSpace(t?.Message)));

        if (firstError == null)
            return string.Empty;

        var error = firstError.TaskErrors.First(t => !string.IsNullOrWhiteSpace(t?.Message));

        var sb = new StringBuilder();
        sb.Append("Host ").Append(firstError.Host).Append(": ");

        if (!string.IsNullOrWhiteSpace(error.Task))
            sb.Append("task \"").Append(error.Task).Append("\" failed - ");

        sb.Append(error.Message);

        // Counts every other entry in the collection, including hosts skipped above, so three
        // entries give the suffix "(+2 more host(s) failed)".
        var remaining = errors.Count - 1;
        if (remaining > 0)
            sb.Append(" (+").Append(remaining).Append(" more host(s) failed)");

        string result = sb.ToString();

        // Keeps the result at exactly maxLength: with the default 300, a 350-character summary
        // keeps its first 297 characters plus "...".
        if (result.Length > maxLength)
            result = result[..(maxLength - 3)] + "...";

        return result;
    }
}
