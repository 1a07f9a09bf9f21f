/*
 * A new cluster name must be 3 to 128 characters long.
 */
using System.ComponentModel.DataAnnotations;

namespace BrameRix.Dtos.ClusterDtos;

public class UpdateClusterNameRequest
{
    [Required]
    [MinLength(3)]
    [MaxLength(128)]
    public string NewName { get; set; }
}
