/*
 * A named credential for an outside platform; for AWS, UserName is the access key id and Password
 * the secret access key. Name and UserName are each unique per type, and deleting a credential
 * deletes the connectors using it.
 */
using System.ComponentModel.DataAnnotations;

namespace BrameRix.Models;

public class ConnectorCredential
{
    public long Id { get; set; }

    [Required]
    public string Name { get; set; } = null!;

    public ConnectorType Type { get; set; }

    [Required]
    public string UserName { get; set; } = null!;

    [DataType(DataType.Password)]
    public string? Password { get; set; }

    public ICollection<Connector>? Connectors { get; set; }

    [DataType(DataType.DateTime)]
    public DateTime CreatedAt { get; set; }

    [DataType(DataType.DateTime)]
    public DateTime UpdatedAt { get; set; }
}
