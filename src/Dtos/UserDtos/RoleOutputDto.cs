/*
 * A role with its permissions, as returned by the API. IsBuiltIn marks roles that cannot be
 * changed or deleted.
 */
namespace BrameRix.Dtos.UserDtos;

public class RoleOutputDto
{
    public long Id { get; set; }
    public string Name { get; set; } = null!;
    public string? Description { get; set; }
    public bool IsBuiltIn { get; set; }
    public ICollection<PermissionOutputDto> Permissions { get; set; } = null!;
}
