/*
 * Copies stored API key records field for field into output objects, including the key value
 * itself. The collection overload maps each key in input order into a new list.
 */
using BrameRix.Dtos.SettingsDto.ApiKeysDtos;
using BrameRix.Models;

namespace BrameRix.Infrastructure.Extensions.DtoMapping;

public static class ApiKeyMappingExtensions
{
    public static ApiKeyOutputDto ToDto(this ApiKey apiKey)
    {
        return new ApiKeyOutputDto
        {
            Id = apiKey.Id,
            Name = apiKey.Name,
            Value = apiKey.Value,
            IsEnabled = apiKey.IsEnabled,
            CreatedBy = apiKey.CreatedBy,
            CreatedAt = apiKey.CreatedAt,
            UpdatedAt = apiKey.UpdatedAt,
            LastUsedAt = apiKey.LastUsedAt,
        };
    }

    public static ICollection<ApiKeyOutputDto> ToDto(this IEnumerable<ApiKey> apiKeys)
    {
        return [.. apiKeys.Select(a => a.ToDto())];
    }
}
