/*
 * Request to switch a target software to the configuration profile with the given id.
 */
using System.ComponentModel.DataAnnotations;

namespace BrameRix.Dtos.ClusterDtos;

public class ChangeConfigurationProfileInputDto
{
    [Required]
    [RegularExpression("^Suricata|Filebeat$", ErrorMessage = "Unsupported Target Software")]
    public string TargetSoftwareName { get; set; } = null!;
    [Required]
    public long NewConfigurationProfileId { get; set; }
}
