/*
 * Validates a request to add a feed through data annotations. Name, type, format settings, URL,
 * TLS flag and auth data are required, and format settings, URL and auth data also pass custom
 * validators. Status policies, score, expiry, paging and deployment settings follow, mostly
 * optional. When the client omits them, defaults of 30 days and 10,000 items per page apply.
 */
using System.ComponentModel.DataAnnotations;
using System.Configuration;
using BrameRix.Dtos.IDSRuleDtos;
using BrameRix.Security.Validation;
using BrameRix.Models;

namespace BrameRix.Dtos.SettingsDto.Feeds;

public class addNewFeedInputDto
{
    [Required]
    public string Name { get; set; } = null!;

    [RequiredEnumField(ErrorMessage = $"{nameof(Type)} Field is required.")]
    public FeedType Type { get; set; }

    [Required] 
    [isValidFeedFormatSettings]
    public FeedFormatSettings FormatSettings { get; set; } = null!;

    [Required]
    [Url]
    [ValidFeedUrl]
    public string Url { get; set; } = null!;

    /// <summary>
    /// Nullable so that an omitted value stays null and fails Required; a plain bool would default
    /// to false and pass.
    /// </summary>
    [Required]
    public bool? IgnoreTlsErrors { get; set; }
    
    [Required]
    [IsValidFeedAuthData]
    public FeedAuthData AuthData { get; set; } = null!;

    [IntegerValidator(MinValue = 1, MaxValue = 2, ExcludeRange = true)]
    public UpdateFrequency UpdateFrequency { get; set; }

    /// <summary>
    /// RegularExpressionAttribute treats null or empty strings as valid, so each of the three
    /// status strings may be left out.
    /// </summary>
    [RegularExpression(@"^Enabled|Review$", 
        ErrorMessage = "Unsupported value for StatusForNewRule, possible values: Enabled, Review")]
    public string? StatusForNewRule { get; set; }

    [RegularExpression(@"^Enabled|Review|KeepCurrentStatus$",
        ErrorMessage = "Unsupported value for StatusForNewRuleRev, possible values: Enabled,Review,KeepCurrentStatus")]
    public string? StatusForNewRuleRev { get; set; }

    [RegularExpression(@"^Expired|Enabled$",
        ErrorMessage = "Unsupported value for StatusForCurrentRuleRev  , possible values: Expired,Enabled")]
    public string? StatusForCurrentRuleRev { get; set; }
    
    public bool ImportOldRuleRev { get; set; }
    
    [IntegerValidator(MinValue = 1, MaxValue = 10, ExcludeRange = true)]
    [Range(typeof(long), "0", "10", ErrorMessage = "Indicators score must be between 0 and 10")]
    public long IndicatorsScore { get; set; }
    
    [IntegerValidator(MinValue = -1, MaxValue = 84, ExcludeRange = true)]
    [Range(typeof(long), "-1", "84")]
    public long ExpireIndicatorsAfter { get; set; }
    
    /// <summary>
    /// Range skips null, so an explicit null passes and replaces the 30 default, while an omitted
    /// field keeps 30.
    /// </summary>
    [Range(0, int.MaxValue, ErrorMessage = "Initial download range must be a positive number (>= 0)")]
    public int? InitialDownloadRangeDays { get; set; } = 30;
    
    /// <summary>
    /// As above, the 100 to 100000 range applies only to a non-null value, and an omitted field
    /// keeps 10,000.
    /// </summary>
    [Range(100, 100000, ErrorMessage = "Items per page must be between 100 and 100000")]
    public int? ItemsPerPage { get; set; } = 10_000;
    
    public DeploymentMode DeploymentMode { get; set; }
    
    /// <summary>
    /// Has no annotation, so it may be null whatever DeploymentMode is chosen.
    /// </summary>
    public IdsRuleDeploymentTemplateInputDto? DeploymentTemplate { get; set; }
}
