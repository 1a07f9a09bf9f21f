/*
 * Names the target software to remove; the anchored pattern accepts only the exact string
 * Filebeat.
 */
using System.ComponentModel.DataAnnotations;

namespace BrameRix.Dtos.ClusterDtos;

public class RemoveTargetSoftwareInputDto
{
    [Required]
    [RegularExpression("^Filebeat$", ErrorMessage = "Only removing log shipper software (Filebeat) is allowed.")]
    public string TargetSoftwareName { get; set; }
}
