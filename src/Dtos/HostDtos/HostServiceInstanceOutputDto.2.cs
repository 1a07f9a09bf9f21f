/*
 * Represents a host's service instance as returned to clients: its settings and interfaces, its
 * rule counts, its update times, its actual and configured status, its uptime and metrics, and
 * audit timestamps.
 */
using BrameRix.Dtos.ClusterDtos;
using BrameRix.Models;

namespace BrameRix.Dtos.HostDtos
{
    public class HostServiceInstanceOutputDto
    {
        public Int64 Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string TargetSoftwareName { get; set; }
        public SoftwareType TargetSoftwareType { get; set; }
        public ICollection<HostInterface> Interfaces { get; set; }
        public int LoadedRules { get; set; }
        public int FailedRules { get; set; }
        public DateTime LastRulesUpdate { get; set; }
        public DateTime LastIndicatorsUpdate { get; set; }
        public string? ActualServiceStatus { get; set; }
        public string? ConfiguredServiceStatus { get; set; }
        /// <summary>
        /// Uptime is stored here as a point in time, while heartbeat status reports it as text.
        /// </summary>
        public DateTime Uptime { get; set; }
        public InstanceMetrics Metrics { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
    }
}
