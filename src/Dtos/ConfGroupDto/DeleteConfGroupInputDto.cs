/*
 * Request naming the configuration group to delete.
 */
using System.ComponentModel.DataAnnotations;

namespace BrameRix.Dtos.ConfGroupDto;

public class DeleteConfGroupInputDto
{
    /// <summary>
    /// Nullable, so Required rejects a body with no id instead of binding it as 0.
    /// </summary>
    [Required]
    public long? Id { get; set; }
}
