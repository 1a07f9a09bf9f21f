/*
 * Returns a feed's full configuration and download state. This covers the source URL and auth,
 * rule status policies, indicator score and expiry, deployment settings, and paging progress for
 * the initial download, plus error and timing fields. The configurable part mirrors
 * addNewFeedInputDto. The rest, such as Status, Order, CodeName and the timestamps, has no
 * counterpart there.
 */
using BrameRix.Dtos.IDSRuleDtos;
using BrameRix.Models;

namespace BrameRix.Dtos.SettingsDto.Feeds;

public class FeedOutputDto
{
    public long Id { get; set; }
    public string CodeName { get; set; } = null!;
    public string Name { get; set; } = null!;
    /// <summary>
    /// These nullable strings still start as null!, so they hold null until set.
    /// </summary>
    public string? Description { get; set; } = null!;
    public string? Vendor { get; set; } = null!;
    public string? License { get; set; } = null!;
    public string? LicenseUrl { get; set; } = null!;
    public string Url { get; set; } = null!;
    public bool IgnoreTlsErrors { get; set; }
    public FeedStatus Status { get; set; }
    public FeedType Type { get; set; }
    public FeedFormatSettings? FormatSettings { get; set; } = null!;
    public IDSSoftware Software { get; set; }
    public UpdateFrequency UpdateFrequency { get; set; }
    public FeedAuthData? AuthData { get; set; } = null!;
    /// <summary>
    /// The three status policies are strings here, not enums, matching the pattern-checked strings
    /// of addNewFeedInputDto.
    /// </summary>
    public string StatusForNewRule { get; set; } = null!;
    public string StatusForNewRuleRev { get; set; } = null!;
    public string StatusForCurrentRuleRev { get; set; } = null!;
    public bool ImportOldRuleRev { get; set; }
    public DeploymentMode DeploymentMode { get; set; }
    public IdsRuleDeploymentTemplateOutputDto DeploymentTemplate { get; set; } = null!;
    public long ExpireIndicatorsAfter { get; set; }
    public long IndicatorsScore { get; set; }
    public long Order { get; set; }
    public DateTime LastSuccessfulUpdate { get; set; }
    public DateTime LastSuccessfulCheck { get; set; }
    /// <summary>
    /// InitialDownloadRangeDays and ItemsPerPage are non-nullable here, although the input accepts
    /// null for both.
    /// </summary>
    public int InitialDownloadRangeDays { get; set; }
    public int? CurrentPage { get; set; }
    public int ItemsPerPage { get; set; }
    public long? LastDownloadedItemTimestamp { get; set; }
    public InitialDownloadStatus? InitialDownloadStatus { get; set; }
    public int ConsecutiveFailureCount { get; set; }
    public ICollection<FeedErrorMessage> DownloadErrorMessages { get; set; } = null!;
    public bool IsDownloadInProgress { get; set; }
    public DateTime? LastProgressUpdateTime { get; set; }
    public DateTime? LastDownloadAttempt { get; set; }
    public DateTime? PausedAt { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}
