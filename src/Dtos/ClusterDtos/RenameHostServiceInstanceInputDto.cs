/*
 * Identifies a service instance by id and gives its new name.
 */
using System.Text.Json.Serialization;
using System.ComponentModel.DataAnnotations;

namespace BrameRix.Dtos.ClusterDtos;

public class RenameHostServiceInstanceInputDto
{
    [Required]
    public long InstanceId { get; set; }

    /// <summary>
    /// A null name skips both checks; otherwise it is limited to 25 letters, digits, dashes or
    /// underscores, so "eth0_main" passes and "eth0 main" fails.
    /// </summary>
    [StringLength(25, ErrorMessage = "Instance name cannot exceed 25 characters.")]
    [RegularExpression(@"^[a-zA-Z0-9_-]+$", ErrorMessage = "Instance name may only contain letters, numbers, dashes and underscores.")]
    public string? NewName { get; set; }
}
