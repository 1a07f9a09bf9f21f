/*
 * Defines the body a client sends to change a feed's settings, checked through data-annotation
 * attributes. The connection fields are all required: format settings, URL, TLS flag and
 * credentials. Rule-status choices, scoring, expiry, deployment and initial-download paging are
 * optional.
 */
using BrameRix.Models;
using BrameRix.Dtos.IDSRuleDtos;
using BrameRix.Security.Validation;
using System.ComponentModel.DataAnnotations;
using System.Configuration;

namespace BrameRix.Dtos.SettingsDto.Feeds;

public class UpdateFeedInputDto
{
    [Required]
    [isValidFeedFormatSettings]
    public FeedFormatSettings? FormatSettings { get; set; }

    [Required]
    [Url]
    [ValidFeedUrl]
    // Setting it as string instead of uri so we can handle more edge cases in code
    public string? Url { get; set; }

    /// <summary>
    /// Nullable so that Required can detect an omitted value; a plain bool would default to false
    /// and always pass.
    /// </summary>
    [Required]
    public bool? IgnoreTlsErrors { get; set; }
    [Required]
    [IsValidFeedAuthData]
    public FeedAuthData? AuthData { get; set; }

    [RequiredEnumField(ErrorMessage = "updateFrequency Field is required.")]
    [IntegerValidator(MinValue = 1, MaxValue = 2, ExcludeRange = true)]
    public UpdateFrequency UpdateFrequency { get; set; }

    [RegularExpression("^Enabled|Review$", ErrorMessage = "Unsupported value for StatusForNewRule, possible values: Enabled, Review")]
    public string? StatusForNewRule { get; set; }

    [RegularExpression("^Enabled|Review|KeepCurrentStatus$", ErrorMessage = "Unsupported value for StatusForNewRuleRev, possible values: Enabled,Review,KeepCurrentStatus")]
    public string? StatusForNewRuleRev { get; set; }

    [RegularExpression("^Expired|Enabled$", ErrorMessage = "Unsupported value for StatusForCurrentRuleRev  , possible values: Expired,Enabled")]
    public string? StatusForCurrentRuleRev { get; set; }

    public bool ImportOldRuleRev { get; set; }

    [IntegerValidator(MinValue = 1, MaxValue = 10, ExcludeRange = true)]
    [Range(typeof(long), "0", "10")]
    public long IndicatorsScore { get; set; }

    [IntegerValidator(MinValue = -1, MaxValue = 84, ExcludeRange = true)]
    [Range(typeof(long), "-1", "84")]
    public long ExpireIndicatorsAfter { get; set; }

    public DeploymentMode DeploymentMode { get; set; }

    public IdsRuleDeploymentTemplateInputDto? DeploymentTemplate { get; set; }

    /// <summary>
    /// Range treats null as valid, so leaving this out skips the check; a value of 0 passes and -1
    /// is rejected.
    /// </summary>
    [Range(0, int.MaxValue, ErrorMessage = "Initial download range must be a positive number (>= 0)")]
    public int? InitialDownloadRangeDays { get; set; }
    /// <summary>
    /// Bounds are inclusive: 100 and 100000 pass and 99 fails, while null skips the check entirely.
    /// </summary>
    [Range(100, 100000, ErrorMessage = "Items per page must be between 100 and 100000")]
    public int? ItemsPerPage { get; set; }
}
