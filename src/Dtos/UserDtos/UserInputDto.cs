/*
 * Body of a new-user request. Roles holds role ids; the service rejects ids it cannot find.
 */
using System.ComponentModel.DataAnnotations;
using BrameRix.Models;
using BrameRix.Security.Validation;

namespace BrameRix.Dtos.UserDtos;

public class UserInputDto
{
    [Required]
    public string UserName { get; set; } = null!;

    public string? Name { get; set; }

    public string? Email { get; set; }

    [Required]
    public string Password { get; set; } = null!;

    [RequiredEnumField]
    public UserStatus Status { get; set; }

    [Required]
    public ICollection<long> Roles { get; set; } = null!;
}
