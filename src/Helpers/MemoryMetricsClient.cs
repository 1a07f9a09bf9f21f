/*
 * Reads the host's total, used, free and available memory by running an operating system tool and
 * parsing its text output. GetMetrics picks the path. On Linux or macOS it runs `free -m` through
 * bash in the C locale and passes the text to ParseFreeOutput. On any other platform it runs wmic
 * and converts kilobytes to megabytes itself. Both paths return megabytes and throw if the process
 * cannot start. The start settings and the parser are internal static methods that can be called
 * without launching a process.
 */
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;

namespace BrameRix.Helpers;

public class MemoryMetricsClient
{
    /// <summary>
    /// Column positions in the Mem: row, where field 0 is the label itself, so total is field 1,
    /// used 2 and free 3.
    /// </summary>
    private const int FreeTotalColumn = 1;
    private const int FreeUsedColumn = 2;
    private const int FreeFreeColumn = 3;
    private const string FreeAvailableHeader = "available";
    private const string FreeMemoryLineLabel = "Mem:";
    private const string LocaleVariable = "LC_ALL";
    private const string UntranslatedLocale = "C";

    public MemoryMetrics GetMetrics() {
        return IsUnix() ? GetUnixMetrics() : GetWindowsMetrics();
    }

    private static bool IsUnix() {
        // Any platform other than macOS or Linux, including FreeBSD, takes the wmic path.
        return RuntimeInformation.IsOSPlatform(OSPlatform.OSX) || RuntimeInformation.IsOSPlatform(OSPlatform.Linux);
    }

    private static MemoryMetrics GetWindowsMetrics() {
        var output = "";

        var info = new ProcessStartInfo();
        info.FileName = "wmic";
        info.Arguments = "OS get FreePhysicalMemory,TotalVisibleMemorySize /Value";
        info.RedirectStandardOutput = true;

        using (var process = Process.Start(info)) {
          if (process == null) {
            throw new InvalidOperationException("Could not start 'wmic' to read the host's memory metrics.");
          }
          output = process.StandardOutput.ReadToEnd();
        }

        // The first trimmed line is read as FreePhysicalMemory and the second as
        // TotalVisibleMemorySize, both in kilobytes. Dividing by 1024 and rounding gives
        // megabytes, e.g. 8388608 KB becomes 8192.
        var lines = output.Trim().Split("\n");
        var freeMemoryParts = lines[0].Split("=", StringSplitOptions.RemoveEmptyEntries);
        var totalMemoryParts = lines[1].Split("=", StringSplitOptions.RemoveEmptyEntries);

        var metricsObj = new MemoryMetrics();
        metricsObj.Total = Math.Round(double.Parse(totalMemoryParts[1]) / 1024, 0);
        metricsObj.Free = Math.Round(double.Parse(freeMemoryParts[1]) / 1024, 0);
        metricsObj.Used = metricsObj.Total - metricsObj.Free;
        // wmic is not asked for an available figure, so Available equals Free on this path.
        metricsObj.Available = metricsObj.Free;

        return metricsObj;
    }

    private static MemoryMetrics GetUnixMetrics() {
        var output = "";

        using (var process = Process.Start(CreateFreeStartInfo())) {
            if (process == null) {
              throw new InvalidOperationException("Could not start 'free -m' to read the host's memory metrics.");
            }
            output = process.StandardOutput.ReadToEnd();
        }

        return ParseFreeOutput(output);
    }

    internal static ProcessStartInfo CreateFreeStartInfo() {
        var info = new ProcessStartInfo {
            FileName = "/bin/bash",
            Arguments = "-c \"free -m\"",
            RedirectStandardOutput = true
        };

        // Force the C locale so the column labels `free` prints are the English
        // header words, regardless of the language of the machine running BrameRix.
        info.Environment[LocaleVariable] = UntranslatedLocale;
        return info;
    }

    internal static MemoryMetrics ParseFreeOutput(string output) {
        var lines = output.Split('\n');
        var memoryLine = lines.FirstOrDefault(line => line.TrimStart().StartsWith(FreeMemoryLineLabel, StringComparison.Ordinal))
            ?? throw new FormatException("The output of 'free -m' has no \"Mem:\" line.");
        var memoryFields = memoryLine.Split(' ', StringSplitOptions.RemoveEmptyEntries);

        var headerLine = lines.FirstOrDefault(line => !string.IsNullOrWhiteSpace(line)) ?? "";
        var headerFields = headerLine.Split(' ', StringSplitOptions.RemoveEmptyEntries);

        // The header row has no leading label, so a header word at index i lines up with Mem:
        // field i+1. With available at header index 5, the value is read from field 6.
        var availableIndex = Array.IndexOf(headerFields, FreeAvailableHeader);
        var availableColumn = availableIndex >= 0 ? availableIndex + 1 : -1;

        var metricsObj = new MemoryMetrics();
        metricsObj.Total = double.Parse(memoryFields[FreeTotalColumn], CultureInfo.InvariantCulture);
        metricsObj.Used = double.Parse(memoryFields[FreeUsedColumn], CultureInfo.InvariantCulture);
        metricsObj.Free = double.Parse(memoryFields[FreeFreeColumn], CultureInfo.InvariantCulture);

        // When the header has no available column, or the Mem: row is too short to reach it,
        // Available falls back to Free.
        if (availableColumn > 0 && availableColumn < memoryFields.Length) {
            metricsObj.Available = double.Parse(memoryFields[availableColumn], CultureInfo.InvariantCulture);
        } else {
            metricsObj.Available = metricsObj.Free;
        }

        return metricsObj;
    }
}
