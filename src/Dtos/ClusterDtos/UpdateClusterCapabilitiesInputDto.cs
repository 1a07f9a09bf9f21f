/*
 * Sets every capability switch of a cluster at once.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace BrameRix.Dtos.ClusterDtos;

public class UpdateClusterCapabilitiesInputDto
{
    /// <summary>
    /// The switches are nullable so that Required can tell an omitted value from false; each one
    /// must be sent explicitly.
    /// </summary>
    [Required]
    public bool? RulesManagement { get; set; }
    public bool BackupExistingConfig { get; set; } = true;
    [Required]
    public bool? HealthMonitoring { get; set; }
    [Required]
    public bool? ServiceControl { get; set; }
    [Required]
    public bool? PackageManagement { get; set; }
    /// <summary>
    /// This and ProfilesForCmEnablement are optional; BackupExistingConfig defaults to true.
    /// </summary>
    public TargetSoftwareInputDto? IdsSoftwareForPmEnablement { get; set; }
    public ICollection<CmEnablementProfileInputDto>? ProfilesForCmEnablement { get; set; }
    [Required]
    public bool? ConfigurationManagement { get; set; }
    [Required]
    public bool? LogManagement { get; set; }
}
