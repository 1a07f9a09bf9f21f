/*
 * Turns a failure from any channel (the browser client through TelemetryController, server-side
 * warnings through TelemetryLogSink, failed playbook tasks through AnsiblePlaybookService) into a
 * failure report and sends it in the background through ITelemetryService. Report returns at once
 * and never throws: every text is sanitized with the caller's extra secrets before Report returns,
 * so a list of secrets the caller changes later cannot leak; the fingerprint is a hash of the
 * channel, the failure type and the first stack frame or, without frames, the message. The send
 * reads the telemetry state first and sends nothing while statistics and error reporting are off
 * (setting or BRAMERIX_TELEMETRY_OPTOUT). IsInsideReport is true in the code that runs on behalf
 * of a report, so that the log sink drops what that code logs instead of reporting it again.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using BrameRix.Dtos.TelemetryDtos;
using BrameRix.Helpers;
using BrameRix.Services.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace BrameRix.Services.TelemetryFailureReporter;

/// <summary>
/// Sanitizes failures and sends them as error reports while telemetry is on.
/// </summary>
public class TelemetryFailureReporter : ITelemetryFailureReporter
{
    //  The version of the layout of the failure report.
    private const int ReportSchemaVersion = 1;

    // Hex characters of the SHA-256 kept as the fingerprint.
    private const int FingerprintLength = 16;

    /// <summary>
    /// Flows with the execution context, so the background send and everything it awaits see it
    /// set, while the caller's own flow is left as it was when Report returns.
    /// </summary>
    private static readonly AsyncLocal<bool> _insideReport = new();

    /// <summary>
    /// True while code runs on behalf of a report; TelemetryLogSink reads it to avoid reporting
    /// the report's own failures in a loop.
    /// </summary>
    public static bool IsInsideReport => _insideReport.Value;

    private static readonly Regex DigitRun = new(@"\d+", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// A singleton, so the scoped telemetry service is resolved from a new scope for each send.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ITelemetrySanitizer _sanitizer;
    private readonly IDateTimeProvider _dateTimeProvider;
    private readonly ILogger<TelemetryFailureReporter> _logger;


    public TelemetryFailureReporter(IServiceScopeFactory scopeFactory, ITelemetrySanitizer sanitizer,
        IDateTimeProvider dateTimeProvider, ILogger<TelemetryFailureReporter> logger)
    {
        _scopeFactory = scopeFactory;
        _sanitizer = sanitizer;
        _dateTimeProvider = dateTimeProvider;
        _logger = logger;
    }


    public void Report(string channel, string failureType, string message, string? stackFrames = null, string? userComment = null, IEnumerable<string>? extraSecrets = null)
    {
        bool wasInsideReport = _insideReport.Value;
        _insideReport.Value = true;
        try
        {
            // Materialised once: the caller's list may change after Report returns.
            List<string>? secrets = extraSecrets?.ToList();

            string sanitizedFailureType = _sanitizer.Sanitize(failureType, secrets);
            string sanitizedMessage = _sanitizer.Sanitize(message, secrets);
            string? sanitizedStackFrames = string.IsNullOrEmpty(stackFrames) ? null : _sanitizer.Sanitize(stackFrames, secrets);
            string? sanitizedComment = string.IsNullOrEmpty(userComment) ? null : _sanitizer.Sanitize(userComment, secrets);

            var report = new TelemetryFailureReportDto
            {
                Type = "error",
                SchemaVersion = ReportSchemaVersion,
                Channel = channel,
                Fingerprint = ComputeFingerprint(channel, sanitizedFailureType, sanitizedStackFrames, sanitizedMessage),
                AppVersion = Utils.GetAppVersion(),
                Os = Utils.GetOsDescription(),
                Container = Utils.IsRunningInContainer(),
                OccurredAt = _dateTimeProvider.UtcNow,
                FailureType = sanitizedFailureType,
                Message = sanitizedMessage,
                StackFrames = sanitizedStackFrames,
                UserComment = sanitizedComment,
            };

            // Not awaited: the callers are a logging sink, a request and a playbook run, none of
            // which may wait for the network. The task captures the context with the flag set.
            _ = Task.Run(() => SendAsync(report));
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Could not prepare the {Channel} failure report: {Msg}", channel, ex.Message);
        }
        finally
        {
            _insideReport.Value = wasInsideReport;
        }
    }


    /// <summary>
    /// Sends the report only while statistics and error reporting are on; any failure ends at
    /// debug level.
    /// </summary>
    private async Task SendAsync(TelemetryFailureReportDto report)
    {
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var telemetryService = scope.ServiceProvider.GetRequiredService<ITelemetryService>();

            var stateResponse = await telemetryService.GetStateAsync();
            if (!stateResponse.Success || stateResponse.Data == null)
            {
                _logger.LogDebug("Not sending the {Channel} failure report: the telemetry state could not be read ({Description}).",
                    report.Channel, stateResponse.ErrorSummary);
                return;
            }

            if (!stateResponse.Data.TelemetryEnabled)
            {
                _logger.LogDebug("Not sending the {Channel} failure report: statistics and error reporting are switched off.", report.Channel);
                return;
            }

            report.InstanceId = stateResponse.Data.InstanceId;

            var response = await telemetryService.SendFailureReportAsync(report);
            if (!response.Success || !response.Data)
            {
                _logger.LogDebug("The {Channel} failure report {Fingerprint} was not delivered.", report.Channel, report.Fingerprint);
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Could not send the {Channel} failure report: {Msg}", report.Channel, ex.Message);
        }
    }


    /// <summary>
    /// The same failure gives the same fingerprint on every installation: the place it happened
    /// (first stack frame) is hashed rather than the message when frames are known, and digit runs
    /// are folded, so counters, ids and line numbers do not split one failure into many.
    /// </summary>
    private static string ComputeFingerprint(string channel, string failureType, string? stackFrames, string message)
    {
        string place = string.IsNullOrEmpty(stackFrames)
            ? message
            : stackFrames.Split('\n', 2)[0];

        string basis = string.Join('\n', channel, failureType, DigitRun.Replace(place, "0"));
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(basis));
        return Convert.ToHexStringLower(hash)[..FingerprintLength];
    }
}
