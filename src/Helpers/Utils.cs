/*
 * Small shared helpers: the application version, the database connection string and server
 * version, exception text, the host's operating system and container state, command lookup,
 * secure file deletion, the telemetry instance id, and guessing an indicator's type from its value.
 */
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using BrameRix.Models;
using Microsoft.EntityFrameworkCore;
using MySqlConnector;

namespace BrameRix.Helpers;

public static partial class Utils
{
    /// <summary>
    /// The informational version of the running assembly, without any build metadata after '+'.
    /// </summary>
    public static string GetAppVersion()
    {
        var assembly = Assembly.GetExecutingAssembly();
        var version = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?? assembly.GetName().Version?.ToString()
            ?? "0.0.0";
        return version.Split('+')[0];
    }

    public static string GetMariaDbDatabaseConnectionString(DatabaseSettings database)
    {
        var builder = new MySqlConnectionStringBuilder
        {
            Server = database.Host,
            Port = (uint)database.Port,
            Database = database.Name,
            UserID = database.Username,
            Password = database.Password ?? "",
            DefaultCommandTimeout = (uint)database.CommandTimeout,
        };
        return builder.ConnectionString;
    }

    /// <summary>
    /// Asks the server for its version; when it cannot be reached the newest MariaDB version the
    /// provider knows is assumed, so that the program can still start and report the failure later.
    /// </summary>
    public static ServerVersion ResolveMariaDbServerVersion(DatabaseSettings database)
    {
        try
        {
            return ServerVersion.AutoDetect(GetMariaDbDatabaseConnectionString(database));
        }
        catch (Exception)
        {
            return new MariaDbServerVersion(new Version(10, 11));
        }
    }

    /// <summary>
    /// The messages of an exception and its inner exceptions, joined with " -> ".
    /// </summary>
    public static string DescribeExceptionChain(Exception? ex)
    {
        var messages = new List<string>();
        for (var current = ex; current != null; current = current.InnerException)
            messages.Add(current.Message);
        return string.Join(" -> ", messages);
    }

    public static bool IsDevelopmentEnvironment()
    {
        var environment = Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT")
            ?? Environment.GetEnvironmentVariable("DOTNET_ENVIRONMENT");
        return string.Equals(environment, "Development", StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsRunningInContainer()
    {
        return string.Equals(Environment.GetEnvironmentVariable("DOTNET_RUNNING_IN_CONTAINER"), "true", StringComparison.OrdinalIgnoreCase)
            || File.Exists("/.dockerenv")
            || File.Exists("/run/.containerenv");
    }

    /// <summary>
    /// The distribution's pretty name from /etc/os-release, or the framework's OS description.
    /// </summary>
    public static string GetOsName()
    {
        try
        {
            if (File.Exists("/etc/os-release"))
            {
                foreach (var line in File.ReadLines("/etc/os-release"))
                {
                    if (line.StartsWith("PRETTY_NAME="))
                        return line["PRETTY_NAME=".Length..].Trim('"');
                }
            }
        }
        catch (IOException)
        {
        }
        return RuntimeInformation.OSDescription;
    }

    public static string GetOsDescription()
    {
        return $"{GetOsName()} ({RuntimeInformation.OSArchitecture}, {RuntimeInformation.OSDescription})";
    }

    /// <summary>
    /// The full path of a command found in PATH or the usual binary folders, or null.
    /// </summary>
    public static string? GetCommandPath(string command)
    {
        var folders = (Environment.GetEnvironmentVariable("PATH") ?? "").Split(':', StringSplitOptions.RemoveEmptyEntries)
            .Concat(["/usr/bin", "/usr/local/bin", "/opt/bin", "/bin", "/usr/sbin", "/sbin"]);
        foreach (var folder in folders)
        {
            var candidate = Path.Combine(folder, command);
            if (File.Exists(candidate))
                return candidate;
        }
        return null;
    }

    /// <summary>
    /// Overwrites a file with zeros before deleting it; a missing file is ignored.
    /// </summary>
    public static async Task SecureDeleteAsync(string path)
    {
        if (!File.Exists(path))
            return;
        var length = new FileInfo(path).Length;
        await using (var stream = new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.None))
        {
            var zeros = new byte[8192];
            for (long written = 0; written < length; written += zeros.Length)
                await stream.WriteAsync(zeros.AsMemory(0, (int)Math.Min(zeros.Length, length - written)));
            await stream.FlushAsync();
        }
        File.Delete(path);
    }

    /// <summary>
    /// Keeps a valid stored instance id, or makes a new one, and publishes it in the environment
    /// for the telemetry log sink.
    /// </summary>
    public static string ResolveAndPublishTelemetryInstanceId(string? storedInstanceId, ILogger logger, string? overrideInstanceId)
    {
        var instanceId = overrideInstanceId;
        if (string.IsNullOrWhiteSpace(instanceId))
            instanceId = Guid.TryParse(storedInstanceId, out var stored) ? stored.ToString() : null;
        if (instanceId == null)
        {
            instanceId = Guid.NewGuid().ToString();
            logger.LogInformation("Created a new telemetry instance id {InstanceId}", instanceId);
        }
        Environment.SetEnvironmentVariable("BRAMERIX_TELEMETRY_INSTANCE_ID", instanceId);
        return instanceId;
    }

    public static bool IsNumericType(Type? type)
    {
        if (type == null)
            return false;
        type = Nullable.GetUnderlyingType(type) ?? type;
        return type == typeof(byte) || type == typeof(sbyte) || type == typeof(short) || type == typeof(ushort)
            || type == typeof(int) || type == typeof(uint) || type == typeof(long) || type == typeof(ulong)
            || type == typeof(float) || type == typeof(double) || type == typeof(decimal);
    }

    public static async Task<MemoryStream> ToMemoryStreamAsync(string? value)
    {
        var stream = new MemoryStream();
        await stream.WriteAsync(Encoding.UTF8.GetBytes(value ?? ""));
        stream.Position = 0;
        return stream;
    }

    private static readonly Regex Md5Regex = new(@"^[a-fA-F0-9]{32}$", RegexOptions.Compiled);
    private static readonly Regex Sha1Regex = new(@"^[a-fA-F0-9]{40}$", RegexOptions.Compiled);
    private static readonly Regex Sha256Regex = new(@"^[a-fA-F0-9]{64}$", RegexOptions.Compiled);
    private static readonly Regex EmailRegex = new(@"^[^@\s]+@[^@\s]+\.[^@\s]+$", RegexOptions.Compiled);
    private static readonly Regex FqdnRegex = new(@"^(?=.{1,253}$)(?!-)([a-zA-Z0-9_-]{1,63}(?<!-)\.)+[a-zA-Z]{2,63}\.?$", RegexOptions.Compiled);

    /// <summary>
    /// Tells an indicator's type from its value: IP, IP:PORT, URL, e-mail address, FQDN, or a
    /// hash by its length. A blank value is Unknown; anything else is NotSupported.
    /// </summary>
    public static Task<IndicatorType> GuessIndicatorTypeAsync(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return Task.FromResult(IndicatorType.Unknown);
        value = value.Trim();

        if (IPAddress.TryParse(value, out var ip) && (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6 || value.Count(c => c == '.') == 3))
            return Task.FromResult(IndicatorType.IP);
        if (IPEndPoint.TryParse(value, out var endPoint) && endPoint.Port > 0 && value.Contains(':')
            && (endPoint.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6 ? value.StartsWith('[') : value.Count(c => c == '.') == 3))
            return Task.FromResult(IndicatorType.IP_PORT);
        if (Uri.TryCreate(value, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeFtp))
            return Task.FromResult(IndicatorType.URL);
        if (EmailRegex.IsMatch(value))
            return Task.FromResult(IndicatorType.EmailAddress);
        if (Sha256Regex.IsMatch(value))
            return Task.FromResult(IndicatorType.SHA256);
        if (Sha1Regex.IsMatch(value))
            return Task.FromResult(IndicatorType.SHA1);
        if (Md5Regex.IsMatch(value))
            return Task.FromResult(IndicatorType.MD5);
        if (FqdnRegex.IsMatch(value))
            return Task.FromResult(IndicatorType.FQDN);
        return Task.FromResult(IndicatorType.NotSupported);
    }
}
