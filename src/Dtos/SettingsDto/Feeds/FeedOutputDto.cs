/*
 * Carries a feed's stored configuration and its download-progress state back to API callers as
 * plain settable properties with no behavior. The configuration fields mirror those accepted by
 * UpdateFeedInputDto. The remaining fields report paging position, failure counts, error messages
 * and timestamps, so a caller can read them together to see whether a download is running, paused
 * or failing.
 */
using BrameRix.Models;
using BrameRix.Dtos.IDSRuleDtos;

namespace BrameRix.Dtos.SettingsDto.Feeds;

public class FeedOutputDto
{
    public long Id { get; set; }

    /// <summary>
    /// Unique and not editable by users
    /// </summary>
    public string? CodeName { get; set; }
    public string? Name { get; set; }
    public string? Description { get; set; }
    public string? Vendor { get; set; }
    public string? License { get; set; }
    public string? LicenseUrl { get; set; }
    public string? Url { get; set; }
    public bool IgnoreTlsErrors { get; set; }
    public FeedStatus Status { get; set; }
    public FeedType Type { get; set; }
    public FeedFormatSettings? FormatSettings { get; set; }
    public IDSSoftware Software { get; set; }
    public UpdateFrequency UpdateFrequency { get; set; }
    public FeedAuthData? AuthData { get; set; }
    public string? StatusForNewRule { get; set; }
    public string? StatusForNewRuleRev { get; set; }
    public string? StatusForCurrentRuleRev { get; set; }
    public bool ImportOldRuleRev { get; set; }
    public DeploymentMode DeploymentMode { get; set; }
    public IdsRuleDeploymentTemplateOutputDto? DeploymentTemplate { get; set; }
    public long ExpireIndicatorsAfter { get; set; }
    public long IndicatorsScore { get; set; }
    public long Order { get; set; }
    public DateTime LastSuccessfulUpdate { get; set; }
    public DateTime LastSuccessfulCheck { get; set; }
    public int InitialDownloadRangeDays { get; set; }
    /// <summary>
    /// Nullable, unlike ItemsPerPage, which always holds a number, so the page position can be
    /// reported as absent.
    /// </summary>
    public int? CurrentPage { get; set; }
    public int ItemsPerPage { get; set; }
    public long? LastDownloadedItemTimestamp { get; set; }
    public InitialDownloadStatus? InitialDownloadStatus { get; set; }
    public int ConsecutiveFailureCount { get; set; }
    /// <summary>
    /// Defaults to null rather than an empty collection, so the list stays null until something
    /// assigns it.
    /// </summary>
    public ICollection<FeedErrorMessage>? DownloadErrorMessages { get; set; } = null;
    public bool IsDownloadInProgress { get; set; }
    public DateTime? LastProgressUpdateTime { get; set; }
    public DateTime? LastDownloadAttempt { get; set; }
    public DateTime? PausedAt { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}
