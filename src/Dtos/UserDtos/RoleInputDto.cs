/*
 * Body of a role creation or update. Permissions are named; the service rejects names it cannot
 * find.
 */
using System.ComponentModel.DataAnnotations;

namespace BrameRix.Dtos.UserDtos;

public class RoleInputDto
{
    [Required]
    public string Name { get; set; } = null!;

    public string? Description { get; set; }

    [Required]
    public ICollection<PermissionInputDto> Permissions { get; set; } = null!;
}
