/*
 * Response with roles and a separate permissions list; neither list is initialized here.
 */
namespace BrameRix.Dtos.UserDtos;

public class RolesAndPermissionsOutputDto
{
    public ICollection<RoleOutputDto> Roles { get; set; }
    public ICollection<PermissionOutputDto> AvailablePermissions { get; set; }
}
