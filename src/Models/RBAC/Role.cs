/*
 * An access role: a unique name, a description, and the permissions it grants through
 * RolePermission rows. Built-in roles are seeded at startup and cannot be edited.
 */
using System.ComponentModel.DataAnnotations;

namespace BrameRix.Models.RBAC;

public class Role
{
    public long Id { get; set; }

    [Required]
    public string Name { get; set; } = null!;

    public string? Description { get; set; }

    public bool IsBuiltIn { get; set; }

    public ICollection<RolePermission>? RolePermissions { get; set; }
}
