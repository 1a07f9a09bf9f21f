/*
 * One permission from the built-in permission list (for example "Clusters.View"), with the group
 * it is shown under and its description. Rows are reconciled with the list at startup.
 */
using System.ComponentModel.DataAnnotations;

namespace BrameRix.Models.RBAC;

public class Permission
{
    public long Id { get; set; }

    [Required]
    public string Name { get; set; } = null!;

    public string? Group { get; set; }

    public string? Description { get; set; }

    public ICollection<RolePermission>? RolePermissions { get; set; }
}
