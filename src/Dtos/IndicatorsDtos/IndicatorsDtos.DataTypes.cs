/*
 * Request and response shapes for the indicator endpoints: adding by value, listing with search
 * and paging, bulk actions, score changes and file import. Add and import share one validated set
 * of status, score and expiry fields and return the same three counters. IndicatorOutputDto is the
 * internal record that the public API layer maps into its own output type.
 */
using System.ComponentModel.DataAnnotations;
using System.Configuration;
using BrameRix.Models;

// ReSharper disable once CheckNamespace
namespace BrameRix.Dtos.IndicatorsDtos;

public class AddNewIndicatorsInputDto
{
    /// <summary>
    /// MinLength on a collection checks its element count, so an empty list fails even though
    /// Required is met.
    /// </summary>
    [Required]
    [MinLength(1)]
    public ICollection<string> Indicators { get; set; } = null!;

    [Required]
    public IndicatorStatus IndicatorsStatus { get; set; }

    /// <summary>
    /// Nullable so that Required can reject a missing value; a present value must lie from 1 to 10
    /// inclusive.
    /// </summary>
    [Required]
    [Range(typeof(long), "1", "10")]
    public long? IndicatorsScore { get; set; }

    /// <summary>
    /// Inclusive range from -1 to 84; any value outside it, such as 85 or -2, is rejected.
    /// </summary>
    [Required]
    [Range(typeof(long), "-1", "84")]
    public long? ExpireIndicatorsAfter { get; set; }
}

public class CreateIndicatorsOutputDto
{
    public long AddedIndicators { get; set; }
    public long UpdatedIndicators { get; set; }
    public long SkippedIndicators { get; set; }
}

public class GetIndicatorsStatsOutputDto
{
    public ICollection<string> Sources { get; set; } = null!;
}

public class GetIndicatorsInputDto
{
    /// <summary>
    /// Required only rejects a null list; an empty list passes.
    /// </summary>
    [Required]
    public ICollection<string> Search { get; set; } = null!;

    [Required]
    public int PageNumber { get; set; }

    [Required]
    [Security.Validation.MaxValue(500)]
    public int PageSize { get; set; }

    /// <summary>
    /// Required only rules out null here too; an empty filter list still passes validation.
    /// </summary>
    [Required]
    public ICollection<IndicatorType> TypeFilter { get; set; } = null!;

    [Required]
    public ICollection<IndicatorStatus> StatusFilter { get; set; } = null!;

    public string? OrderBy { get; set; }

    public bool DescendingOrder { get; set; }
}

/// <summary>
/// Echoes the request's search, page and ordering next to the results, with separate counts for the
/// matches and for all indicators.
/// </summary>
public class GetIndicatorsOutputDto
{
    public ICollection<IndicatorOutputDto> Indicators { get; set; } = null!;
    public ICollection<string> Search { get; set; } = null!;
    public int PageNumber { get; set; }
    public int PageSize { get; set; }
    public string? OrderBy { get; set; }
    public bool DescendingOrder { get; set; }
    public int SearchResultIndicatorsCount { get; set; }
    public int TotalIndicatorsCount { get; set; }
}

/// <summary>
/// Source record for PublicApiV1IndicatorOutputDto.MapType, which turns Type and Status into
/// strings and renames IndicatorAttributes to Attributes.
/// </summary>
public class IndicatorOutputDto
{
    public long Id { get; set; }
    public string Value { get; set; } = null!;
    public long Score { get; set; }
    public IndicatorType Type { get; set; }
    public IndicatorStatus Status { get; set; }
    public ICollection<IndicatorSource> Sources { get; set; } = null!;
    public ICollection<IndicatorAttributeOutputDto> IndicatorAttributes { get; set; } = null!;
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    public DateTime LastIngestedAt { get; set; }
    public DateTime ExpiresAt { get; set; }
}

/// <summary>
/// Targets either the listed ids or, when ApplyActionOnAllSearchResults is true, every indicator
/// that SearchParameters matches.
/// </summary>
public class IndicatorsActionInputDto
{
    public ICollection<IndicatorInputDto>? Indicators { get; set; } = null!;

    public bool ApplyActionOnAllSearchResults { get; set; }

    public GetIndicatorsInputDto? SearchParameters { get; set; } = null!;
}

public class IndicatorInputDto
{
    public long Id { get; set; }
}

public class UpdateIndicatorsScoreInputDto
{
    /// <summary>
    /// At least one indicator id is needed; an empty list fails MinLength.
    /// </summary>
    [Required]
    [MinLength(1)]
    public ICollection<IndicatorInputDto> Indicators { get; set; } = null!;

    [Required]
    [Range(typeof(long), "0", "10")]
    public long Score { get; set; }
}

public class IndicatorAttributeOutputDto
{
    public long Id { get; set; }
    public IndicatorAttributeType Type { get; set; }
    public string Name { get; set; } = null!;
    public string Value { get; set; } = null!;
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}

public class ImportIndicatorsFromFileInputDto
{
    /// <summary>
    /// Each upload is checked against a size cap of 52428800, which is 50 × 1024 × 1024, and
    /// against the listed extensions.
    /// </summary>
    [Required]
    [Security.Validation.MaxFileSize(52428800)]
    [Security.Validation.AllowedExtensions([".txt", ".text", ".rule", ".rules"])]
    public ICollection<IFormFile> Files { get; set; } = null!;

    [Required]
    public IndicatorStatus IndicatorsStatus { get; set; }

    [Required]
    [Range(typeof(long), "1", "10")]
    public long? IndicatorsScore { get; set; }

    [Required]
    [Range(typeof(long), "-1", "84")]
    public long? ExpireIndicatorsAfter { get; set; }
}

/// <summary>
/// Same three counters as CreateIndicatorsOutputDto, reported after a file import.
/// </summary>
public class ImportIndicatorsFromFileOutputDto
{
    public long AddedIndicators { get; set; }
    public long UpdatedIndicators { get; set; }
    public long SkippedIndicators { get; set; }
}
