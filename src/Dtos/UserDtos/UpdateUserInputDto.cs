/*
 * Body of a user update. The user name and password are not part of it; Roles holds role ids and
 * replaces the user's current roles.
 */
using System.ComponentModel.DataAnnotations;
using BrameRix.Models;
using BrameRix.Security.Validation;

namespace BrameRix.Dtos.UserDtos;

public class UpdateUserInputDto
{
    public string? Name { get; set; }

    public string? Email { get; set; }

    [RequiredEnumField]
    public UserStatus Status { get; set; }

    [Required]
    public ICollection<long> Roles { get; set; } = null!;
}
