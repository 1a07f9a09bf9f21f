/*
 * Asks for one target software to be upgraded to a new version on a unique, non-empty list of
 * hosts.
 */
using BrameRix.Dtos.HostDtos;
using BrameRix.Security.Validation;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace BrameRix.Dtos.ClusterDtos;

public class UpgradeTargetSoftwareInputDto
{
    [Required]
    [MinLength(1)]
    [HasUniqueHosts]
    public ICollection<HostInputDto> Hosts { get; set; }

    [Required]
    [RegularExpression("^Suricata|Filebeat$", ErrorMessage = "Unsupported Target Software")]
    public string TargetSoftwareName { get; set; }

    /// <summary>
    /// Only presence is checked, with no pattern on the version format.
    /// </summary>
    [Required]
    public string NewTargetSoftwareVersion { get; set; }
}
