using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace BrameRix.Dtos.AnsibleDtos
{
    /// <summary>
    /// DTO for a detected Suricata instance
    /// </summary>
    public class DetectedSuricataInstance
    {
        /// <summary>
        /// Name of the Suricata instance
        /// </summary>
        [JsonPropertyName("name")]
        public string Name { get; set; } = "";

        /// <summary>
        /// Path to the Suricata configuration file
        /// </summary>
        [JsonPropertyName("configPath")]
        public string ConfigPath { get; set; } = "";

        /// <summary>
        /// Service name for this instance
        /// </summary>
        [JsonPropertyName("serviceName")]
        public string ServiceName { get; set; } = "";

        /// <summary>
        /// Directory containing Suricata rules files
        /// </summary>
        [JsonPropertyName("rulesDir")]
        public string RulesDir { get; set; } = "";

        /// <summary>
        /// Directory containing Suricata log files
        /// </summary>
        [JsonPropertyName("logDir")]
        public string LogDir { get; set; } = "";

        /// <summary>
        /// Unix socket path of the instance
        /// </summary>
        [JsonPropertyName("socketPath")]
        public string SocketPath { get; set; } = "";

        /// <summary>
        /// Whether the Suricata instance is currently running
        /// </summary>
        [JsonPropertyName("isRunning")]
        public bool IsRunning { get; set; }

        /// <summary>
        /// Network interfaces configured for this instance
        /// </summary>
        [JsonPropertyName("interfaces")]
        public List<string> Interfaces { get; set; }

        /// <summary>
        /// Source of the interface configuration
        /// </summary>
        [JsonPropertyName("interfacesSource")]
        public string InterfacesSource { get; set; }
    }
}
