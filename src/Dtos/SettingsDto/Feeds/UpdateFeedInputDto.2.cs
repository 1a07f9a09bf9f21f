/*
 * Request body for updating a feed. It holds the fetch settings (format, URL, TLS and auth data),
 * the schedule, status rules for new and changed rules, defaults for imported indicators,
 * deployment settings and paging limits. The status fields are strings checked by regular
 * expressions, while the numeric fields carry range attributes.
 */
using System.ComponentModel.DataAnnotations;
using System.Configuration;
using BrameRix.Models;
using BrameRix.Security.Validation;

namespace BrameRix.Dtos.SettingsDto.Feeds;

public class UpdateFeedInputDto
{
    [Required]
    [isValidFeedFormatSettings]
    public FeedFormatSettings FormatSettings { get; set; } = null!;

    [Required]
    [Url]
    [ValidFeedUrl]
    public string Url { get; set; } = null!;

    [Required]
    public bool? IgnoreTlsErrors { get; set; }

    [Required]
    [IsValidFeedAuthData]
    public FeedAuthData AuthData { get; set; } = null!;

    [RequiredEnumField(ErrorMessage = "updateFrequency Field is required.")]
    [IntegerValidator(MinValue = 1, MaxValue = 2, ExcludeRange = true)]
    public UpdateFrequency UpdateFrequency { get; set; }

    /// <summary>
    /// The attribute requires the match to cover the entire string, so despite the alternation only
    /// "Enabled" or "Review" pass exactly; "EnabledX" matches just its first seven characters and
    /// fails.
    /// </summary>
    [RegularExpression("^Enabled|Review$",
        ErrorMessage = "Unsupported value for StatusForNewRule, possible values: Enabled, Review")]
    public string StatusForNewRule { get; set; } = null!;

    /// <summary>
    /// Same rule: the value must be exactly one of the three words.
    /// </summary>
    [RegularExpression("^Enabled|Review|KeepCurrentStatus$",
        ErrorMessage = "Unsupported value for StatusForNewRuleRev, possible values: Enabled,Review,KeepCurrentStatus")]
    public string StatusForNewRuleRev { get; set; } = null!;

    [RegularExpression("^Expired|Enabled$",
        ErrorMessage = "Unsupported value for StatusForCurrentRuleRev  , possible values: Expired,Enabled")]
    public string StatusForCurrentRuleRev { get; set; } = null!;

    public bool ImportOldRuleRev { get; set; }

    [IntegerValidator(MinValue = 1, MaxValue = 10, ExcludeRange = true)]
    [Range(typeof(long), "0", "10")]
    public long IndicatorsScore { get; set; }

    [IntegerValidator(MinValue = -1, MaxValue = 84, ExcludeRange = true)]
    [Range(typeof(long), "-1", "84")]
    public long ExpireIndicatorsAfter { get; set; }

    public DeploymentMode DeploymentMode { get; set; }

    public Dtos.IDSRuleDtos.IdsRuleDeploymentTemplateInputDto DeploymentTemplate { get; set; }

    /// <summary>
    /// Null skips the check; a supplied value must be 0 or greater.
    /// </summary>
    [Range(0, int.MaxValue, ErrorMessage = "Initial download range must be a positive number (>= 0)")]
    public int? InitialDownloadRangeDays { get; set; }

    /// <summary>
    /// Inclusive bounds: 100 and 100000 pass, while 99 fails; null is allowed.
    /// </summary>
    [Range(100, 100_000, ErrorMessage = "Items per page must be between 100 and 100000")]
    public int? ItemsPerPage { get; set; }
}
