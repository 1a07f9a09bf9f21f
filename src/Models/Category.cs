/*
 * Describes a rule category that may point to a parent Category, which lets categories form a
 * tree. It holds the IDSRule entries filed under it, and every reference member may be null.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;
using BrameRix.Security.Validation;
using System.ComponentModel.DataAnnotations.Schema;
using BrameRix.Infrastructure.ResponseHandler;
using Microsoft.EntityFrameworkCore;

namespace BrameRix.Models;

public class Category
{
    public long Id { get; set; }
    public Category? ParentCategory { get; set; }
    public string? Name { get; set; }
    public string? Description { get; set; }
    public ICollection<IDSRule>? IDSRules { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}
