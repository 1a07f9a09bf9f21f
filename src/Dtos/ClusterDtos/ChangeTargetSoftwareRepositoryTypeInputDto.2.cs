/*
 * Request body that moves one target software, Suricata or Filebeat, to a different repository
 * type.
 */
using BrameRix.Models;
using System.ComponentModel.DataAnnotations;

namespace BrameRix.Dtos.ClusterDtos
{
    public class ChangeTargetSoftwareRepositoryTypeInputDto
    {
        [Required]
        [RegularExpression("^Suricata|Filebeat$", ErrorMessage = "Unsupported Target Software")]
        public string TargetSoftwareName { get; set; }

        [Required]
        public RepositoryType NewRepositoryType { get; set; }
    }
}
