/*
 * An export to an outside platform (for now AWS Network Firewall), using one stored credential.
 * Settings holds the connector-type-specific settings as JSON text, for example a serialized
 * AwsConnectorSettings. The name is unique per connector type.
 */
using System.ComponentModel.DataAnnotations;

namespace BrameRix.Models;

public class Connector
{
    public long Id { get; set; }

    [Required]
    public string Name { get; set; } = null!;

    public ConnectorType Type { get; set; }

    [Required]
    public string Settings { get; set; } = null!;

    public ConnectorCredential ConnectorCredential { get; set; } = null!;

    [DataType(DataType.DateTime)]
    public DateTime CreatedAt { get; set; }

    [DataType(DataType.DateTime)]
    public DateTime UpdatedAt { get; set; }
}
