/*
 * Request body for adding a target software package to a cluster, checked by data annotations;
 * ToString gives a short label such as "Suricata (7.0.3)".
 */
using BrameRix.Models;
using System.ComponentModel.DataAnnotations;
using System.Reflection.PortableExecutable;
using System.Text.Json.Serialization;

namespace BrameRix.Dtos.ClusterDtos
{

    public class AddTargetSoftwareInputDto
    {
        [Required]
        [RegularExpression("^Suricata|Filebeat$", ErrorMessage = "Unsupported Target Software")]
        [JsonPropertyName("name")]
        public string Name { get; set; }

        /// <summary>
        /// RegularExpressionAttribute needs the match to span the whole value, so "8" and "8.10"
        /// pass while "8.1.2" fails.
        /// </summary>
        [Required]
        [RegularExpression(@"^\d+(\.\d+)?$", ErrorMessage = "Major Version has to be in the format X, X.Y, or X.YZ")]
        [JsonPropertyName("majorVersion")]
        public string MajorVersion { get; set; }

        /// <summary>
        /// Accepts a full three-part version such as "7.0.3" or a major-version wildcard such as
        /// "7.x".
        /// </summary>
        [Required]
        [RegularExpression(@"^(\d+\.\d+\.\d+)|(\d+\.x)$", ErrorMessage = "Version has to be in the format X.Y.Z or Major.x")]
        [JsonPropertyName("version")]
        public string Version { get; set; }

        [Required]
        [JsonPropertyName("type")]
        public SoftwareType Type { get; set; }
        [Required]
        [JsonPropertyName("repository")]
        public RepositoryType Repository { get; set; }

        [Required]
        [JsonPropertyName("configurationProfile")]
        public ConfigurationProfile ConfigurationProfile { get; set; }

        public override string ToString()
        {
            return $"{Name} ({Version})";
        }
    }
}
