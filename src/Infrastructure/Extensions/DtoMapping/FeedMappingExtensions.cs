/*
 * Copies a stored threat feed, with its settings and its download-progress state, into the output
 * object sent to the web interface. The collection overload maps feeds in input order into a list.
 */
using BrameRix.Dtos.SettingsDto.Feeds;
using BrameRix.Models;

namespace BrameRix.Infrastructure.Extensions.DtoMapping;

public static class FeedMappingExtensions
{
    /// <summary>
    /// The nested deployment template is mapped through its own ToDto without a usage count, so its
    /// UsageCount is null here. A feed without a template yields null for that field, not an empty
    /// object.
    /// </summary>
    public static FeedOutputDto ToDto(this Feed feed) => new FeedOutputDto
    {
        Id = feed.Id,
        CodeName = feed.CodeName,
        Name = feed.Name,
        Description = feed.Description,
        Vendor = feed.Vendor,
        License = feed.License,
        LicenseUrl = feed.LicenseUrl,
        Url = feed.Url,
        IgnoreTlsErrors = feed.IgnoreTlsErrors,
        Status = feed.Status,
        Type = feed.Type,
        FormatSettings = feed.FormatSettings,
        Software = feed.Software,
        UpdateFrequency = feed.UpdateFrequency,
        AuthData = feed.AuthData,
        StatusForNewRule = feed.StatusForNewRule,
        StatusForNewRuleRev = feed.StatusForNewRuleRev,
        StatusForCurrentRuleRev = feed.StatusForCurrentRuleRev,
        ImportOldRuleRev = feed.ImportOldRuleRev,
        IndicatorsScore = feed.IndicatorsScore,
        ExpireIndicatorsAfter = feed.ExpireIndicatorsAfter,
        DeploymentMode = feed.DeploymentMode,
        DeploymentTemplate = feed.DeploymentTemplate?.ToDto(),

        // State fields
        InitialDownloadRangeDays = feed.InitialDownloadRangeDays,
        CurrentPage = feed.CurrentPage,
        ItemsPerPage = feed.ItemsPerPage,
        LastDownloadedItemTimestamp = feed.LastDownloadedItemTimestamp,
        InitialDownloadStatus = feed.InitialDownloadStatus,
        ConsecutiveFailureCount = feed.ConsecutiveFailureCount,
        DownloadErrorMessages = feed.DownloadErrorMessages,
        PausedAt = feed.PausedAt,
        Order = feed.Order,
        LastSuccessfulUpdate = feed.LastSuccessfulUpdate,
        LastSuccessfulCheck = feed.LastSuccessfulCheck,

        CreatedAt = feed.CreatedAt,
        UpdatedAt = feed.UpdatedAt
    };

    /// <summary>
    /// Keeps the order of the input sequence, unlike the host and service instance list mappings,
    /// which sort by Id. The list is built at once rather than deferred.
    /// </summary>
    public static ICollection<FeedOutputDto> ToDto(this IEnumerable<Feed> feeds) => feeds.Select(f => f.ToDto()).ToList();
}
