/*
 * A named, versioned configuration profile for one target software, holding the default
 * attributes (settings and templates) a configuration group starts from. Name, Version and
 * TargetSoftware together are unique; clusters link to profiles through the ClusterConfProfile
 * join table.
 */
using System.ComponentModel.DataAnnotations;

namespace BrameRix.Models;

public class ConfigurationProfile
{
    public long Id { get; set; }

    [Required]
    public string Name { get; set; } = null!;

    [Required]
    public string Version { get; set; } = null!;

    /// <summary>
    /// The software name, for example Suricata or Filebeat.
    /// </summary>
    [Required]
    public string TargetSoftware { get; set; } = null!;

    public string? Description { get; set; }

    public ICollection<ConfAttribute>? ConfAttributes { get; set; }

    public ICollection<Cluster>? Clusters { get; set; }

    [DataType(DataType.DateTime)]
    public DateTime CreatedAt { get; set; }

    [DataType(DataType.DateTime)]
    public DateTime UpdatedAt { get; set; }
}
