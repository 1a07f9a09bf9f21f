/*
 * Request to change the repository type used for a named target software.
 */
using System.ComponentModel.DataAnnotations;

namespace BrameRix.Dtos.ClusterDtos;

public class ChangeTargetSoftwareRepositoryTypeInputDto
{
    [Required]
    [RegularExpression("^Suricata|Filebeat$", ErrorMessage = "Unsupported Target Software")]
    public string TargetSoftwareName { get; set; } = null!;
    [Required]
    public RepositoryType NewRepositoryType { get; set; }
}
