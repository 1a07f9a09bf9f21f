/*
 * Converts Feed models into FeedOutputDto objects, either one at a time or as a whole list. The
 * single-item mapper fills each DTO member from the feed property of the same name. Only
 * DeploymentTemplate goes through its own ToDto mapper. The collection overload runs the
 * single-item mapper on each feed and collects the results.
 */
using BrameRix.Dtos.IDSRuleDtos;
using BrameRix.Dtos.SettingsDto.Feeds;
using BrameRix.Models;

namespace BrameRix.Infrastructure.Extensions.DtoMapping;

public static class FeedMappingExtensions
{
    /// <summary>
    /// Every property is assigned directly except DeploymentTemplate, which is converted and stays
    /// null when the feed has none.
    /// </summary>
    public static FeedOutputDto ToDto(this Feed feed)
    {
        return new FeedOutputDto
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
    }

    /// <summary>
    /// ToList maps eagerly, so the whole list is built before the method returns; a null sequence
    /// makes Select throw ArgumentNullException.
    /// </summary>
    public static ICollection<FeedOutputDto> ToDto(this IEnumerable<Feed> feeds)
    {
        return feeds.Select(f => f.ToDto()).ToList();
    }
}
