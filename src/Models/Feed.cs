/*
 * A threat-intelligence source: where it is downloaded from and how (URL, format, authentication,
 * TLS and schedule), how its rules or indicators are imported, how they are deployed, and the
 * progress state of paginated or incremental downloads, with recent errors. The deployment target
 * (WhereToDeploy) and the old Clusters text are shadow columns declared in BrameRixContext, so they
 * have no property here.
 */
using System.ComponentModel.DataAnnotations;

namespace BrameRix.Models;

public partial class Feed
{
    public long Id { get; set; }

    /// <summary>
    /// Stable identifier of a built-in feed, for example EtOpen; seeding matches feeds on it.
    /// </summary>
    public string? CodeName { get; set; }

    [Required]
    public string Name { get; set; } = null!;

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

    /// <summary>
    /// Rule-feed import policies, kept as the status names the console sends (for example
    /// Enabled, KeepCurrentStatus or Expired).
    /// </summary>
    public string? StatusForNewRule { get; set; }

    public string? StatusForNewRuleRev { get; set; }

    public string? StatusForCurrentRuleRev { get; set; }

    public bool ImportOldRuleRev { get; set; }

    /// <summary>
    /// Score given to imported indicators, and their lifetime in days.
    /// </summary>
    public long IndicatorsScore { get; set; }

    public long ExpireIndicatorsAfter { get; set; }

    public DeploymentMode DeploymentMode { get; set; }

    public long? DeploymentTemplateId { get; set; }

    public IdsRuleDeploymentTemplate? DeploymentTemplate { get; set; }

    /// <summary>
    /// Sort key in the feed list; built-in rule feeds use steps of 10, indicator feeds start at 1000.
    /// </summary>
    public long Order { get; set; }

    public DateTime LastSuccessfulUpdate { get; set; }

    public DateTime LastSuccessfulCheck { get; set; }

    /// <summary>
    /// Hash of the last downloaded content, used to skip unchanged downloads.
    /// </summary>
    public string? LastDownloadedVersionHash { get; set; }

    // Download progress state (paginated and incremental feeds)
    public int InitialDownloadRangeDays { get; set; }

    public int? CurrentPage { get; set; }

    public int ItemsPerPage { get; set; }

    /// <summary>
    /// Unix timestamp of the newest item downloaded so far.
    /// </summary>
    public long? LastDownloadedItemTimestamp { get; set; }

    public InitialDownloadStatus? InitialDownloadStatus { get; set; }

    /// <summary>
    /// The TAXII collection being downloaded, or null when no collection download is in progress.
    /// </summary>
    public string? CurrentCollectionPath { get; set; }

    public int ConsecutiveFailureCount { get; set; }

    /// <summary>
    /// The most recent download errors, stored as a JSON array.
    /// </summary>
    public ICollection<FeedErrorMessage>? DownloadErrorMessages { get; set; }

    /// <summary>
    /// Set when repeated failures paused the feed; null while it runs.
    /// </summary>
    public DateTime? PausedAt { get; set; }

    [DataType(DataType.DateTime)]
    public DateTime CreatedAt { get; set; }

    [DataType(DataType.DateTime)]
    public DateTime UpdatedAt { get; set; }
}
