using System.Collections.Generic;
using BrameRix.Dtos.ClusterDtos;

namespace BrameRix.Helpers
{
    /// <summary>
    /// Catalog of supported software names and masks for validation and mapping.
    /// Centralizes hardcoded values used across DTOs and services.
    /// </summary>
    public static class SupportedSoftware
    {
        public const string Suricata = "Suricata";
        public const string Filebeat = "Filebeat";

        /// <summary>
        /// Regex pattern for database migrations: ^(Suricata|Filebeat)$ (no escaping needed)
        /// </summary>
        public const string ValidationRegexPattern = "^(Suricata|Filebeat)$";

        /// <summary>
        /// Log shipper software patterns for cluster software type validation:
        /// - Allows: Filebeat (exact match)
        /// - Rejects: logstash, fluentbit, rsyslog, or any other software
        /// </summary>
        public const string LogShipperValidationRegexPattern = "^Filebeat$";

        /// <summary>
        /// IDS software patterns for cluster software type validation:
        /// - Allows: Suricata (exact match)
        /// - Rejects: Zeek, or any other IDS software
        /// </summary>
        public const string IdsValidationRegexPattern = "^Suricata$";

        public static readonly IReadOnlyList<string> All = new[]
        {
            Suricata,
            Filebeat
        };

        /// <summary>
        /// IDS software type that can be used with IDS clusters
        /// </summary>
        public static readonly IReadOnlyList<string> IdsSoftware = new[]
        {
            Suricata
        };

        /// <summary>
        /// Log shipper software type that can be used with LogShipper clusters
        /// </summary>
        public static readonly IReadOnlyList<string> LogShipperSoftware = new[]
        {
            Filebeat
        };

        /// <summary>
        /// Validates if a software name is supported (case-sensitive)
        /// </summary>
        /// <param name="softwareName">The software name to validate</param>
        /// <returns>True if the software is supported, false otherwise</returns>
        public static bool IsValid(string softwareName)
        {
            return All.Contains(softwareName);
        }

        /// <summary>
        /// Validates if a software name is supported (case-insensitive)
        /// </summary>
        /// <param name="softwareName">The software name to validate</param>
        /// <returns>True if the software is supported, false otherwise</returns>
        public static bool IsValidIgnoreCase(string softwareName)
        {
            return All.Contains(softwareName, System.StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Normalizes a software name to its canonical form (case-insensitive matching).
        /// Returns null when input is null/empty or not found.
        /// </summary>
        /// <param name="softwareName">The software name to normalize</param>
        /// <returns>The canonical software name or null if not found</returns>
        public static string? Normalize(string? softwareName)
        {
            if (string.IsNullOrWhiteSpace(softwareName))
                return null;
            return All.FirstOrDefault(s => s.Equals(softwareName, System.StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Validates if a software name is an IDS software type (case-insensitive)
        /// </summary>
        /// <param name="softwareName">The software name to validate</param>
        /// <returns>True if the software is an IDS type, false otherwise</returns>
        public static bool IsIdsSoftware(string softwareName)
        {
            return IdsSoftware.Contains(softwareName, System.StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Validates if a software name is a log shipper software type (case-insensitive)
        /// </summary>
        /// <param name="softwareName">The software name to validate</param>
        /// <returns>True if the software is a log shipper type, false otherwise</returns>
        public static bool IsLogShipperSoftware(string softwareName)
        {
            return LogShipperSoftware.Contains(softwareName, System.StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Gets the SoftwareType enum value for a given software name
        /// </summary>
        /// <param name="softwareName">The software name</param>
        /// <returns>The SoftwareType enum value</returns>
        /// <exception cref="ArgumentException">Thrown when software name is not recognized as IDS or LogShipper</exception>
        public static SoftwareType GetSoftwareType(string softwareName)
        {
            if (IsIdsSoftware(softwareName))
                return SoftwareType.IDS;

            if (IsLogShipperSoftware(softwareName))
                return SoftwareType.LogShipper;

            throw new System.ArgumentException($"Unknown Software type for software name: {softwareName}");
        }
    }
}
