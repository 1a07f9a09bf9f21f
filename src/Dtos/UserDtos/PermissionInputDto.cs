/*
 * Input naming a permission; [Required] rejects a null or empty Name.
 */
using System.ComponentModel.DataAnnotations;

namespace BrameRix.Dtos.UserDtos;

public class PermissionInputDto
{
    [Required]
    public string Name { get; set; }
}
