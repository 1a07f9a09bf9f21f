/*
 * Names the target software to remove from a cluster.
 */
using System.ComponentModel.DataAnnotations;

namespace BrameRix.Dtos.ClusterDtos;

public class RemoveTargetSoftwareInputDto
{
    /// <summary>
    /// Case-sensitive: only the exact string "Filebeat" is accepted.
    /// </summary>
    [Required]
    [RegularExpression("^Filebeat$", ErrorMessage = "Only removing log shipper software (Filebeat) is allowed.")]
    public string TargetSoftwareName { get; set; }
}
