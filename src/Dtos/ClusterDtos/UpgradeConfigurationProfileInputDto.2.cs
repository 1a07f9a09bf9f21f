/*
 * Chooses a target software and the id of the configuration profile to upgrade to.
 */
using System;
using BrameRix.Dtos.HostDtos;
using System.ComponentModel.DataAnnotations;

namespace BrameRix.Dtos.ClusterDtos;

public class UpgradeConfigurationProfileInputDto
{
    [Required]
    [RegularExpression("^Suricata|Filebeat$", ErrorMessage = "Unsupported Target Software")]
    public string TargetSoftwareName { get; set; }

    [Required]
    public Int64 TargetConfigurationProfileId { get; set; }
}
