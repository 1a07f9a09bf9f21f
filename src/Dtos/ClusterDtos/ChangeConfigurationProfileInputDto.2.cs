/*
 * Request body that switches one target software, Suricata or Filebeat, to another configuration
 * profile given by id.
 */
using BrameRix.Models;
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace BrameRix.Dtos.ClusterDtos
{

    public class ChangeConfigurationProfileInputDto
    {
        [Required]
        [RegularExpression("^Suricata|Filebeat$", ErrorMessage = "Unsupported Target Software")]
        public string TargetSoftwareName { get; set; }

        [Required]
        public long NewConfigurationProfileId { get; set; }
    }
}
