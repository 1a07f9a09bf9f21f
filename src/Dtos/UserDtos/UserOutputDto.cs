/*
 * A console user as returned by the API: identity, contact details, status and roles.
 * IsTheLoggedInUser tells the client whether the entry is the caller's own account.
 */
using BrameRix.Models;

namespace BrameRix.Dtos.UserDtos;

public class UserOutputDto
{
    public long Id { get; set; }
    public string UserName { get; set; } = null!;
    public string? Name { get; set; }
    public string? Email { get; set; }
    public UserStatus Status { get; set; }
    public ICollection<RoleOutputDto> Roles { get; set; } = null!;
    public bool IsTheLoggedInUser { get; set; }
}
