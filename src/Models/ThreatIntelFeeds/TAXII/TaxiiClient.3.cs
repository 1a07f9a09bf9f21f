/*
 * Abstract base for TAXII clients that keeps the server Url, an optional Version and a logger, and
 * turns STIX 2.0 or 2.1 indicator objects into Indicator values. IndicatorMapper reads the object
 * through dynamic so both DTO versions share one path, then tries the IPv4, domain and SHA-256
 * file-hash regexes on its pattern in that order. The first regex that matches decides the result:
 * its captured value is trimmed, lowercased and checked again by Utils.GuessIndicatorTypeAsync,
 * and a disagreement gives NotSupported instead of the expected type.
 */
using Serilog;

using BrameRix.Models.ThreatIntelFeeds.TAXII.v20.Dtos;
using BrameRix.Models.ThreatIntelFeeds.TAXII.v21.Dtos;
using System.Dynamic;
using BrameRix.Helpers;
using System.Text.RegularExpressions;

namespace BrameRix.Models.ThreatIntelFeeds.TAXII
{
    public abstract class TaxiiClient
    {
        protected string Url { get; set; }

        protected string? Version { get; set; }
        protected Microsoft.Extensions.Logging.ILogger<TaxiiClient> _logger;

        public enum TaxiiStatusType
        {
            Complete,
            Pending,
            Failed
        }

        private string IpPattern = @"ipv4-addr:value\s*=\s*'(?<ioc_value>(?:\d{1,3}\.){3}\d{1,3})'";

        private string FqdnPattern = @"domain-name:value\s*=\s*'(?<ioc_value>[^']+)'";

        /// <summary>
        /// The capture allows any run of non-quote characters, including an empty one.
        /// </summary>
        private string FileHashePattern = @"file:hashes\.SHA-256 = '(?<ioc_value>[^']*)'";

        /// <summary>
        /// The hyphens are removed before the case-insensitive parse, so "SHA-256" becomes "SHA256"
        /// and parses as IndicatorType.SHA256. Replace is case-sensitive, so "sha-256" keeps its
        /// hyphen, and any name with no enum member makes Enum.Parse throw.
        /// </summary>
        protected IndicatorType IndicatorTypeMapper(string stixType)
        {
            var type = stixType.Replace("SHA-256", "SHA256").Replace("SHA-1", "SHA1");
            return Enum.Parse<IndicatorType>(type, true);
        }

        protected TaxiiClient(string url, string? version, Microsoft.Extensions.Logging.ILogger<TaxiiClient> logger)
        {
            Url = url;
            Version = version;
            _logger = logger;
        }



        /// <summary>
        /// T picks the DTO type for the cast, and indicatorRecrod is expected to be an instance of
        /// T. Results from the unknown-type and non-indicator branches leave UpdatedAt unset.
        /// </summary>
        public async Task<Indicator> IndicatorMapper<T>(object? indicatorRecrod)
        {
            dynamic dynamicIndicatorSDO;
            if (typeof(T) == typeof(Stix20IndicatorSDO))
            {
                dynamicIndicatorSDO = indicatorRecrod as Stix20IndicatorSDO;
            }
            else if (typeof(T) == typeof(Stix21IndicatorSDO))
            {
                dynamicIndicatorSDO = indicatorRecrod as Stix21IndicatorSDO;
            } else
            {
                _logger.LogError("Unknown STIX indicator type: {Type}", typeof(T));
                return new Indicator
                {
                    Value = null,
                    Type = IndicatorType.Unknown
                };
            }

            // Objects whose type is not "indicator" are returned with their raw pattern and
            // NotSupported.
            if (dynamicIndicatorSDO.Type != "indicator") 
            {
                return new Indicator
                {
                    Value = dynamicIndicatorSDO.Pattern,
                    Type = IndicatorType.NotSupported
                };          
            }

            // A null Modified becomes DateTime.MinValue. Otherwise DateTime.Parse throws on text
            // it cannot read.
            DateTime modified = dynamicIndicatorSDO.Modified != null ? DateTime.Parse(dynamicIndicatorSDO.Modified) : DateTime.MinValue;

            var match = System.Text.RegularExpressions.Regex.Match(dynamicIndicatorSDO.Pattern, IpPattern);
            if (match.Success && match.Groups.ContainsKey("ioc_value"))
            {
                var ipValue = match.Groups["ioc_value"].Value;
                ipValue = ipValue.Trim().ToLower();
                var type = await Utils.GuessIndicatorTypeAsync(ipValue);
                if (type == IndicatorType.IP)
                {
                    return new Indicator
                    {
                        Value = ipValue,
                        Type = IndicatorType.IP,
                        UpdatedAt = modified
                    };
                }

                return new Indicator
                {
                    Value = ipValue,
                    Type = IndicatorType.NotSupported,
                    UpdatedAt = modified
                };

            }

            // Reached only when no IPv4 comparison matched, so a pattern holding both an IP and a
            // domain gives the IP.
            match = System.Text.RegularExpressions.Regex.Match(dynamicIndicatorSDO.Pattern, FqdnPattern);
            if (match.Success && match.Groups.ContainsKey("ioc_value"))
            {
                var FqdnValue = match.Groups["ioc_value"].Value;
                FqdnValue = FqdnValue.Trim().ToLower();
                var type = await Utils.GuessIndicatorTypeAsync(FqdnValue);
                if (type == IndicatorType.FQDN)
                {
                    return new Indicator
                    {
                        Value = FqdnValue,
                        Type = IndicatorType.FQDN,
                        UpdatedAt = modified
                    };
                }

                return new Indicator
                {
                    Value = FqdnValue,
                    Type = IndicatorType.NotSupported,
                    UpdatedAt = modified
                };

            }
            // Hash comparisons are tried last, after both IP and domain.
            match = System.Text.RegularExpressions.Regex.Match(dynamicIndicatorSDO.Pattern, FileHashePattern);
            if (match.Success && match.Groups.ContainsKey("ioc_value"))
            {
                var Hash = match.Groups["ioc_value"].Value;
                Hash = Hash.Trim().ToLower();
                var type = await Utils.GuessIndicatorTypeAsync(Hash);
                if (type == IndicatorType.SHA256)
                {
                    return new Indicator
                    {
                        Value = Hash,
                        Type = IndicatorType.SHA256,
                        UpdatedAt = modified
                    };
                }
                return new Indicator
                {
                    Value = Hash,
                    Type = IndicatorType.NotSupported,
                    UpdatedAt = modified
                };

            }

            // No known comparison was found, so the raw pattern is kept with type Unknown.
            return new Indicator
            {
                Value = dynamicIndicatorSDO.Pattern,
                Type = IndicatorType.Unknown,
                UpdatedAt = modified
            };
        }

    }
}
