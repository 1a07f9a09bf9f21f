/*
 * Groups the cluster settings: log management settings are required, and rules management settings
 * are optional.
 */
using System.ComponentModel.DataAnnotations;

namespace BrameRix.Dtos.ClusterDtos;

public class LogManagementSettingsInputDto
{
    [Required] public bool? Enabled { get; set; }
    [Required] [Range(0, int.MaxValue)] public int? KeepDays { get; set; }
    /// <summary>
    /// Range bounds are inclusive, so 1 and 99 pass while 0 and 100 fail; the minutes below allow 1
    /// to 59, and KeepDays allows 0 upward.
    /// </summary>
    [Required] [Range(1, 99)] public int? DiskUtilizationThreshold { get; set; }
    [Required] [Range(1, 59)] public int? RunFrequencyMinutes { get; set; }
}

public class RulesManagementSettingsInputDto
{
    [Required]
    public bool? AutoRegisterRulesInConfig { get; set; }
}

public class UpdateClusterSettingsInputDto
{
    [Required]
    public LogManagementSettingsInputDto LogManagement { get; set; }

    public RulesManagementSettingsInputDto RulesManagement { get; set; }
}
