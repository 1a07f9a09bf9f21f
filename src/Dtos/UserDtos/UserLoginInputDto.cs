/*
 * Login form: Login matches either the user name or the email address. Remember asks for a
 * persistent cookie instead of a session cookie.
 */
using System.ComponentModel.DataAnnotations;

namespace BrameRix.Dtos.UserDtos;

public class UserLoginInputDto
{
    [Required]
    public string Login { get; set; } = null!;

    [Required]
    public string Password { get; set; } = null!;

    public bool Remember { get; set; }
}
