/*
 * Renames a cluster to a name of 3 to 128 characters, so "ab" fails.
 */
using System.ComponentModel.DataAnnotations;

namespace BrameRix.Dtos.ClusterDtos;

public class UpdateClusterNameRequest
{
    [Required]
    [MinLength(3, ErrorMessage = "Name must be at least 3 characters long.")]
    [MaxLength(128)]
    public string NewName { get; set; }
}
