/*
 * Groups per-host playbook settings: key, address, service instances, and the names of targeted
 * detection instances and their services.
 */
namespace BrameRix.Dtos.HostDtos;

public class AnsiblePlaybookHostSpecificSettingsInputDto
{
    public String? ApiKey { get; set; }
    public String FQDN { get; set; }
    public ICollection<HostServiceInstanceInputDto>? servicesInstances { get; set; }
    public ICollection<string>? SuricataTargetInstancesNames { get; set; }
    public ICollection<string>? SuricataTargetInstancesServiceNames{ get; set; }
}
