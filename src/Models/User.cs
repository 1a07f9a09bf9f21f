/*
 * Stores a console user account with a login name, contact details, password, status and role
 * links.
 */
using System.ComponentModel.DataAnnotations;
using BrameRix.Models.RBAC;

namespace BrameRix.Models;

public class User
{
    public long Id { get; set; }

    [Required]
    public string UserName { get; set; } = null!;

    public string? Name { get; set; }

    [EmailAddress]
    public string? Email { get; set; }

    /// <summary>
    /// Although the type allows null, the Required attribute makes model validation reject a
    /// missing or empty password.
    /// </summary>
    [DataType(DataType.Password)]
    [Required]
    public string? Password { get; set; }

    public UserStatus Status { get; set; }

    /// <summary>
    /// Roles come from UserRole join rows.
    /// </summary>
    public ICollection<UserRole>? UserRoles { get; set; }

    public DateTime CreatedAt { get; set; }

    public DateTime UpdatedAt { get; set; }
}
