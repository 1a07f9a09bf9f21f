/*
 * Request body naming a user; [Required] rejects a null or empty UserName.
 */
using System.ComponentModel.DataAnnotations;

namespace BrameRix.Dtos.UserDtos;

public class DeleteUserInputDto
{
    [Required]
    public string UserName { get; set; }
}
