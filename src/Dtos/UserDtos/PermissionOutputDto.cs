/*
 * A permission as returned by the API, with the group it is listed under.
 */
namespace BrameRix.Dtos.UserDtos;

public class PermissionOutputDto
{
    public long Id { get; set; }
    public string Name { get; set; } = null!;
    public string? Group { get; set; }
    public string? Description { get; set; }
}
