/*
 * Status of one service: name, version, status and uptime as strings, plus named unsigned 64-bit
 * metrics.
 */
using System.Collections.Generic;

namespace BrameRix.Dtos.HostDtos
{
    public class ServiceStatusOutput
    {
        public string Name { get; set; }
        public string Version { get; set; }
        public string Status { get; set; }
        public string Uptime { get; set; }
        public IDictionary<string, ulong> Metrics { get; set; }
    }
}
