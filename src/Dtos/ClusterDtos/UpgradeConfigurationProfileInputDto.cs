/*
 * Asks for a target software's configuration to move to the configuration profile with the given
 * id.
 */
using System.ComponentModel.DataAnnotations;

namespace BrameRix.Dtos.ClusterDtos;

public class UpgradeConfigurationProfileInputDto
{
    [Required]
    [RegularExpression("^Suricata|Filebeat$", ErrorMessage = "Unsupported Target Software")]
    public string TargetSoftwareName { get; set; }

    [Required]
    public long TargetConfigurationProfileId { get; set; }
}
