/*
 * Turns a host heartbeat into its output DTO and rebuilds the per-service and per-instance status
 * lists along the way. ToDto hands the service list to GetServicesStatus, which maps each service
 * and passes its name and instances to GetInstancesStatus. For active instances of the Suricata
 * service, the raw instance metrics are parsed as SuricataServiceMetricsDto, and a few named
 * values are copied into the instance's Metrics dictionary. Every other instance gets an empty
 * dictionary. HostMetrics and Date pass through unchanged.
 */
using System.Text.Json;
using BrameRix.Dtos.HostDtos;
using BrameRix.Dtos.SuricataDtos;
using BrameRix.Helpers;
using BrameRix.Models;

namespace BrameRix.Infrastructure.Extensions.DtoMapping;

public static class HostHeartbeatMappingExtensions
{
    /// <summary>
    /// A null ServicesStatus stays null in the DTO and does not become an empty list.
    /// </summary>
    public static HostHeartbeatOutputDto ToDto(this HostHeartbeat hostHeartbeat)
    {
        return new HostHeartbeatOutputDto
        {
            ServicesStatus = hostHeartbeat.ServicesStatus != null ? GetServicesStatus(hostHeartbeat.ServicesStatus) : null,
            HostMetrics    = hostHeartbeat.HostMetrics,
            Date           = hostHeartbeat.Date
        };
    }
    
    
    /// <summary>
    /// Keeps the incoming order and produces one output entry per service.
    /// </summary>
    private static ICollection<ServiceStatusOutputDto> GetServicesStatus(ICollection<ServiceStatus> servicesStatus)
    {
        var servicesStatuses = new List<ServiceStatusOutputDto>();
        
        foreach (var serviceStatus in servicesStatus)
        {
            var service = new ServiceStatusOutputDto
            {
                Name = serviceStatus.Name,
                Version = serviceStatus.Version,
                Instances = GetInstancesStatus(serviceStatus.Name, serviceStatus.Instances)
            };
            servicesStatuses.Add(service);
        }
        return servicesStatuses;
    }
    /// <summary>
    /// serviceName only decides whether metrics are parsed; a null instances collection is treated
    /// as empty, so the result is an empty list and never null.
    /// </summary>
    private static ICollection<InstanceStatusOutputDto> GetInstancesStatus(string serviceName,  ICollection<InstanceStatus>? instances)
    {
       
        var instancesStatus = new List<InstanceStatusOutputDto>();
        foreach (var instance in instances ?? new List<InstanceStatus>())
        {
            var instanceStatus = new InstanceStatusOutputDto
            {
                Name = instance.InstanceName,
                Status = instance.Status,
                Uptime = instance.Uptime,
                Metrics = new Dictionary<string, ulong>()
            };
            
                // Both sides are lowered before comparing, so "ACTIVE" with "suricata" or "Active"
                // with "SURICATA" both match.
                if (instance.Status.ToLower() == "active" && serviceName.ToLower() == "Suricata".ToLower())
                {
                    SuricataServiceMetricsDto? suricataServiceMetricsDto = null;
                    // An exception from reading, parsing or computing metrics is swallowed, and
                    // any entries already added stay; for example, if rules_loaded and
                    // rules_failed were added and a later getter throws, the instance keeps just
                    // those two.
                    try
                    {
                        // Metrics is read as text through ToString and then parsed as JSON; a
                        // blank string skips parsing, and the instance keeps an empty dictionary.
                        var metricsString = instance.Metrics.ToString();
                        if (!string.IsNullOrWhiteSpace(metricsString))
                        {
                            // Deserialize returns null for a JSON null literal, and the
                            // null-conditional checks below allow for that.
                            suricataServiceMetricsDto = JsonSerializer.Deserialize<SuricataServiceMetricsDto>(metricsString);

                            // The rule counts are added only when rule stats are present; the keys
                            // are fixed and the dictionary is fresh, so Add meets no duplicate
                            // key.
                            if (suricataServiceMetricsDto?.SuricataRulesStats != null)
                            {
                                instanceStatus.Metrics.Add("rules_loaded", suricataServiceMetricsDto.GetLoadedRules());
                                instanceStatus.Metrics.Add("rules_failed", suricataServiceMetricsDto.GetFailedRules());
                            }

                            // The four per-second values are added only when both measurements are
                            // present; with one or none, the dictionary holds at most the two rule
                            // counts.
                            if (suricataServiceMetricsDto?.SuricataCounters.FirstMesurement != null)
                            {
                                if (suricataServiceMetricsDto?.SuricataCounters.SecondMeasurement != null)
                                {
                                    instanceStatus.Metrics.Add("kernel_packets", suricataServiceMetricsDto.GetCaptureKernelPacketsPerSecond());
                                    instanceStatus.Metrics.Add("kernel_drops", suricataServiceMetricsDto.GetDroppedKernelPacketsPerSecond());
                                    instanceStatus.Metrics.Add("capture_errors", suricataServiceMetricsDto.GetCaptureErrorsPerSecond());
                                    instanceStatus.Metrics.Add("traffic_volume", suricataServiceMetricsDto.GetCapturedBytesPerSecond());
                                }
                                
                            }
                                 
                            
                            
                        }
                    }
                    catch (Exception ex)
                    {
                        // ignored
                    }
                    
                   


                }

                // Every instance is added whatever its status or parse result, so the output has
                // as many entries as the input.
                instancesStatus.Add(instanceStatus);
        }
        
        return instancesStatus;
    }
}
