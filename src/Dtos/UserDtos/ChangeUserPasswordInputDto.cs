/*
 * Request body with the new password; [Required] rejects a null or empty value.
 */
using System.ComponentModel.DataAnnotations;

namespace BrameRix.Dtos.UserDtos;

public class ChangeUserPasswordInputDto
{
    [Required]
    public string Password { get; set; }
}
