/*
 * Represents a host as returned to clients: its identity, platform details, interfaces, service
 * instances, installed service versions, whether its configuration needs updating, and its latest
 * heartbeat.
 */
using BrameRix.Models;

namespace BrameRix.Dtos.HostDtos
{
    public class HostOutputDto
    {
        public Int64 Id { get; set; }
        public string Name { get; set; }
        public string FQDN { get; set; }
        public string? Architecture { get; set; }
        public string? Distribution { get; set; }
        public string? DistributionVersion { get; set; }
        public string? Kernel { get; set; }
        public string? KernelVersion { get; set; }
        public string? PythonVersion { get; set; }
        public ICollection<string>? NetworkInterfaces { get; set; }
        public ICollection<HostServiceInstanceOutputDto>? ServicesInstances { get; set; }
        public ICollection<ServiceVersion>? ServicesVersion { get; set; }
        public bool NeedsConfigUpdate { get; set; }
        /// <summary>
        /// Nullable, so a host can be returned without any heartbeat attached.
        /// </summary>
        public HostHeartbeatOutputDto? LastHeartBeat { get; set; }
    }
}
