/*
 * Request naming a target software and the installed version to accept for it; both are required.
 */
using System.ComponentModel.DataAnnotations;

namespace BrameRix.Dtos.ClusterDtos;

public class AcceptInstalledTargetSoftwareVersionRequest
{
    [Required]
    public string TargetSoftwareName { get; set; } = null!;

    [Required]
    public string AcceptedVersion { get; set; } = null!;
}
