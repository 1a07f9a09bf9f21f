/*
 * Request to create a named configuration group in the cluster given by ClusterId; Description is
 * optional.
 */
using System.ComponentModel.DataAnnotations;

namespace BrameRix.Dtos.ConfGroupDto;

public class CreateConfGroupInputDto
{
    [Required]
    public string Name { get; set; } = null!;
    public string? Description {get; set; }
    [Required]
    public long ClusterId {get; set;}
}
