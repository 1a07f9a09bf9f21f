/*
 * Requests an upgrade of one target software to a new version on a set of unique hosts.
 */
using BrameRix.Models;
using System.ComponentModel.DataAnnotations;
using System.Collections.Generic;
using BrameRix.Dtos.HostDtos;
using BrameRix.Security.Validation;

namespace BrameRix.Dtos.ClusterDtos;

public class UpgradeTargetSoftwareInputDto
{
    [Required]
    [MinLength(1, ErrorMessage = "At least one host must be provided.")]
    [HasUniqueHosts]
    public ICollection<HostInputDto> Hosts { get; set; }
    
    [Required]
    [RegularExpression("^Suricata|Filebeat$", ErrorMessage = "Unsupported Target Software")]
    public string TargetSoftwareName { get; set; }
    
    /// <summary>
    /// Required rejects null, empty and whitespace-only values; no format pattern applies to this
    /// version.
    /// </summary>
    [Required]
    public string NewTargetSoftwareVersion { get; set; }
    
    /// <summary>
    /// Defaults to false when omitted.
    /// </summary>
    public bool AllowMixedVersions { get; set; }
}
