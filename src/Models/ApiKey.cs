/*
 * Stores one API key record. ApiKeyAuthAttribute accepts a request only when its key equals Value
 * and IsEnabled is true. The type carries no validation attributes, so Name and Value may be null.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;
using BrameRix.Security.Validation;
using System.ComponentModel.DataAnnotations.Schema;
using BrameRix.Infrastructure.ResponseHandler;
using Microsoft.EntityFrameworkCore;

namespace BrameRix.Models;

public class ApiKey
{
    public long Id { get; set; }
    public string? Name { get; set; }
    public string? Value { get; set; }
    public bool IsEnabled { get; set; }
    public string? CreatedBy { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    public DateTime? LastUsedAt { get; set; }
}
