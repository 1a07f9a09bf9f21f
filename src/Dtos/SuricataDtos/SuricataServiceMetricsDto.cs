/*
 * Deserializes Suricata statistics from snake_case JSON, one rule-stats report and a pair of
 * counter snapshots, and derives numbers from them. Each getter returns 0 when an object it needs
 * is missing rather than throwing. Per-second rates subtract the first snapshot from the second
 * and divide by the uptime difference. Totals read only the second snapshot. Both snapshots must
 * be filled, with the second taken later, for any rate to be nonzero.
 */
using System.Text.Json.Serialization;

namespace BrameRix.Dtos.SuricataDtos;

public class SuricataServiceMetricsDto
{
    [JsonPropertyName("suricata_rules_stats")]
    public SuricataMessages? SuricataRulesStats { get; set; }

    [JsonPropertyName("suricata_counters")]
    public SuricataCounters? SuricataCounters { get; set; }

    /// <summary>
    /// Reads the count from the first rule-stats message; an absent stats object, a missing or
    /// empty message list, or a null first message all give 0.
    /// </summary>
    public ulong GetLoadedRules()
    {
        if (SuricataRulesStats?.Message?.FirstOrDefault()?.RulesLoaded == null)
            return 0;

        return SuricataRulesStats!.Message!.First().RulesLoaded;
    }

    /// <summary>
    /// Same lookup as GetLoadedRules, for rules that failed to load.
    /// </summary>
    public ulong GetFailedRules()
    {
        if (SuricataRulesStats?.Message?.FirstOrDefault()?.RulesFailed == null)
            return 0;

        return SuricataRulesStats!.Message!.First().RulesFailed;
    }

    /// <summary>
    /// Example: uptimes 100 and 110 with kernel packets 5,000 and 6,505 give (6,505 - 5,000) / 10 =
    /// 150, the remainder dropped by integer division.
    /// </summary>
    public ulong GetCaptureKernelPacketsPerSecond()
    {
        if (SuricataCounters?.FirstMesurement?.Message?.Uptime == null ||
            SuricataCounters?.SecondMeasurement?.Message?.Uptime == null ||
            SuricataCounters?.FirstMesurement?.Message?.Capture?.KernelPackets == null ||
            SuricataCounters?.SecondMeasurement?.Message?.Capture?.KernelPackets == null)
            return 0;

        var uptimeDifference = SuricataCounters!.SecondMeasurement!.Message!.Uptime - SuricataCounters!.FirstMesurement!.Message!.Uptime;
        var moment1 = SuricataCounters!.FirstMesurement!.Message!.Capture!.KernelPackets;
        var moment2 = SuricataCounters!.SecondMeasurement!.Message!.Capture!.KernelPackets;
        // Returns 0 when uptime did not advance or the counter went down. This avoids dividing by
        // zero and means the unsigned difference computed above is used only when it is valid.
        if (SuricataCounters!.SecondMeasurement!.Message!.Uptime <= SuricataCounters!.FirstMesurement!.Message!.Uptime || moment2 < moment1)
            return 0;
        var result = (moment2 - moment1) / uptimeDifference;

        return result;
    }

    /// <summary>
    /// The guard checks only that the second snapshot's Capture exists, then returns its raw
    /// KernelPackets.
    /// </summary>
    public ulong GetTotalKernelPackets()
    {
        if (SuricataCounters?.SecondMeasurement?.Message?.Capture == null)
            return 0;

        return SuricataCounters!.SecondMeasurement!.Message!.Capture!.KernelPackets;
    }

    /// <summary>
    /// Same rate method as GetCaptureKernelPacketsPerSecond, applied to kernel drops.
    /// </summary>
    public ulong GetDroppedKernelPacketsPerSecond()
    {
        if (SuricataCounters?.FirstMesurement?.Message?.Uptime == null ||
            SuricataCounters?.SecondMeasurement?.Message?.Uptime == null ||
            SuricataCounters?.FirstMesurement?.Message?.Capture?.KernelDrops == null ||
            SuricataCounters?.SecondMeasurement?.Message?.Capture?.KernelDrops == null)
            return 0;

        var uptimeDifference = SuricataCounters!.SecondMeasurement!.Message!.Uptime - SuricataCounters!.FirstMesurement!.Message!.Uptime;
        var moment1 = SuricataCounters!.FirstMesurement!.Message!.Capture!.KernelDrops;
        var moment2 = SuricataCounters!.SecondMeasurement!.Message!.Capture!.KernelDrops;
        if (SuricataCounters!.SecondMeasurement!.Message!.Uptime <= SuricataCounters!.FirstMesurement!.Message!.Uptime || moment2 < moment1)
            return 0;
        var result = (moment2 - moment1) / uptimeDifference;

        return result;
    }

    /// <summary>
    /// Total drops from the second snapshot, or 0 if its Capture is missing.
    /// </summary>
    public ulong GetTotalDroppedKernelPackets()
    {
        if (SuricataCounters?.SecondMeasurement?.Message?.Capture == null)
            return 0;

        return SuricataCounters!.SecondMeasurement!.Message!.Capture!.KernelDrops;
    }

    /// <summary>
    /// Same rate method, applied to capture errors.
    /// </summary>
    public ulong GetCaptureErrorsPerSecond()
    {
        if (SuricataCounters?.FirstMesurement?.Message?.Uptime == null ||
            SuricataCounters?.SecondMeasurement?.Message?.Uptime == null ||
            SuricataCounters?.FirstMesurement?.Message?.Capture?.CaptureErrors == null ||
            SuricataCounters?.SecondMeasurement?.Message?.Capture?.CaptureErrors == null)
            return 0;

        var uptimeDifference = SuricataCounters!.SecondMeasurement!.Message!.Uptime - SuricataCounters!.FirstMesurement!.Message!.Uptime;
        var moment1 = SuricataCounters!.FirstMesurement!.Message!.Capture!.CaptureErrors;
        var moment2 = SuricataCounters!.SecondMeasurement!.Message!.Capture!.CaptureErrors;
        if (SuricataCounters!.SecondMeasurement!.Message!.Uptime <= SuricataCounters!.FirstMesurement!.Message!.Uptime || moment2 < moment1)
            return 0;
        var result = (moment2 - moment1) / uptimeDifference;

        return result;
    }

    public ulong GetTotalCaptureErrors()
    {
        if (SuricataCounters?.SecondMeasurement?.Message?.Capture == null)
            return 0;

        return SuricataCounters!.SecondMeasurement!.Message!.Capture!.CaptureErrors;
    }

    /// <summary>
    /// Same rate method, but the byte counts come from Decoder rather than Capture, so Decoder must
    /// exist in both snapshots.
    /// </summary>
    public ulong GetCapturedBytesPerSecond()
    {
        if (SuricataCounters?.FirstMesurement?.Message?.Uptime == null ||
            SuricataCounters?.SecondMeasurement?.Message?.Uptime == null ||
            SuricataCounters?.FirstMesurement?.Message?.Decoder?.Bytes == null ||
            SuricataCounters?.SecondMeasurement?.Message?.Decoder?.Bytes == null)
            return 0;

        var uptimeDifference = SuricataCounters!.SecondMeasurement!.Message!.Uptime - SuricataCounters!.FirstMesurement!.Message!.Uptime;
        var moment1 = SuricataCounters!.FirstMesurement!.Message!.Decoder!.Bytes;
        var moment2 = SuricataCounters!.SecondMeasurement!.Message!.Decoder!.Bytes;
        if (SuricataCounters!.SecondMeasurement!.Message!.Uptime <= SuricataCounters!.FirstMesurement!.Message!.Uptime || moment2 < moment1)
            return 0;
        var result = (moment2 - moment1) / uptimeDifference;

        return result;
    }

    /// <summary>
    /// Total bytes from the second snapshot's Decoder, or 0 if Decoder is missing.
    /// </summary>
    public ulong GetTotalCapturedBytes()
    {
        if (SuricataCounters?.SecondMeasurement?.Message?.Decoder == null)
            return 0;

        return SuricataCounters!.SecondMeasurement!.Message!.Decoder!.Bytes;
    }
}
