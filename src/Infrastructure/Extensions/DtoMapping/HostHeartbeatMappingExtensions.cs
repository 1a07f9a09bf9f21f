/*
 * Builds the heartbeat view of a host: the reported services, each with its instances, plus host
 * metrics and the report date. For each instance that is active and belongs to the service named
 * by the literal in the check, the raw metrics are parsed into a typed metrics object. A few
 * headline figures are then taken from it into a name-to-number dictionary. Instances that are not
 * active or belong to other services get an empty dictionary. Parsing problems never reach the
 * caller: the instance is still reported, with whatever figures were added before the failure.
 */
using System.Text.Json;
using BrameRix.Dtos.HostDtos;
using BrameRix.Dtos.SuricataDtos;
using BrameRix.Models;

namespace BrameRix.Infrastructure.Extensions.DtoMapping;

public static class HostHeartbeatMappingExtensions
{
    /// <summary>
    /// A null ServicesStatus stays null instead of becoming an empty list, so the interface can
    /// tell a heartbeat with no service data from one reporting zero services.
    /// </summary>
    public static HostHeartbeatOutputDto ToDto(this HostHeartbeat hostHeartbeat) => new HostHeartbeatOutputDto
    {
        ServicesStatus = hostHeartbeat.ServicesStatus == null ? null : GetServicesStatus(hostHeartbeat.ServicesStatus),
        HostMetrics = hostHeartbeat.HostMetrics,
        Date = hostHeartbeat.Date
    };

    private static ICollection<ServiceStatusOutputDto> GetServicesStatus(ICollection<ServiceStatus> servicesStatus)
    {
        List<ServiceStatusOutputDto> servicesStatusDto = [];

        foreach (ServiceStatus serviceStatus in servicesStatus)
        {
            ServiceStatusOutputDto serviceStatusOutputDto = new ServiceStatusOutputDto
            {
                Name = serviceStatus.Name,
                Version = serviceStatus.Version,
                Instances = GetInstancesStatus(serviceStatus.Name, serviceStatus.Instances)
            };

            servicesStatusDto.Add(serviceStatusOutputDto);
        }

        return servicesStatusDto;
    }

    /// <summary>
    /// serviceName is passed down because the parent service, not the instance, decides whether
    /// metrics are parsed. Null instances give an empty list.
    /// </summary>
    private static ICollection<InstanceStatusOutputDto> GetInstancesStatus(string serviceName,
        ICollection<InstanceStatus>? instances)
    {
        List<InstanceStatusOutputDto> instancesStatusOutputDto = [];

        foreach (InstanceStatus instanceStatus in instances ?? [])
        {
            InstanceStatusOutputDto output = new InstanceStatusOutputDto
            {
                Name = instanceStatus.InstanceName,
                Status = instanceStatus.Status,
                Uptime = instanceStatus.Uptime,
                Metrics = new Dictionary<string, ulong>()
            };

            // Both comparisons lower-case each side, so "Active" or "ACTIVE" also match.
            if (instanceStatus.Status.ToLower() == "active" && serviceName.ToLower() == "Suricata".ToLower())
            {
                SuricataServiceMetricsDto? suricataServiceMetricsDto = null;
                try
                {
                    // Convert JsonElement to SuricataServiceMetricsDto
                    string? rawJson = instanceStatus.Metrics.ToString();
                    // Blank metrics text skips parsing and leaves the dictionary empty.
                    if (!string.IsNullOrWhiteSpace(rawJson))
                    {
                        suricataServiceMetricsDto =
                            JsonSerializer.Deserialize<SuricataServiceMetricsDto?>(rawJson);

                        // Rule counts are added only when the rules statistics section is present.
                        if (suricataServiceMetricsDto?.SuricataRulesStats != null)
                        {
                            output.Metrics.Add("rules_loaded",
                                suricataServiceMetricsDto.GetLoadedRules());
                            output.Metrics.Add("rules_failed",
                                suricataServiceMetricsDto.GetFailedRules());
                        }

                        if (suricataServiceMetricsDto?.SuricataCounters.FirstMesurement != null)
                        {
                            // The four traffic figures are added only when both counter
                            // measurements exist, because all four come from that pair. With only
                            // one measurement, the dictionary holds at most the two rule counts.
                            if (suricataServiceMetricsDto?.SuricataCounters.SecondMeasurement != null)
                            {
                                output.Metrics.Add("kernel_packets",
                                    suricataServiceMetricsDto.GetCaptureKernelPacketsPerSecond());
                                output.Metrics.Add("kernel_drops",
                                    suricataServiceMetricsDto.GetDroppedKernelPacketsPerSecond());
                                output.Metrics.Add("capture_errors",
                                    suricataServiceMetricsDto.GetCaptureErrorsPerSecond());
                                output.Metrics.Add("traffic_volume",
                                    suricataServiceMetricsDto.GetCapturedBytesPerSecond());
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    // ignored
                }
            }
            
            instancesStatusOutputDto.Add(output);
        }

        return instancesStatusOutputDto;
    }


}
