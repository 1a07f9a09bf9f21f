/*
 * Carries per-host playbook settings: the host's key, its FQDN, its service instances and the
 * names of Suricata target instances.
 */
namespace BrameRix.Dtos.HostDtos;

public class AnsiblePlaybookHostSpecificSettingsInputDto
{
    public string ApiKey { get; set; }
    public string FQDN { get; set; }
    public ICollection<HostServiceInstanceInputDto> servicesInstances { get; set; }
    public ICollection<string> SuricataTargetInstancesNames { get; set; }
}
