/*
 * Reports an API key to clients, including its raw value, its creator and the last time it was
 * used, if ever.
 */
using System;

namespace BrameRix.Dtos.SettingsDto.ApiKeysDtos;

public class ApiKeyOutputDto
{
    public long Id { get; set; }
    public string Name { get; set; }
    public string Value { get; set; }
    public bool? IsEnabled { get; set; }
    public string? CreatedBy { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    public DateTime? LastUsedAt { get; set; }
}
