/*
 * Carries a batch of raw indicator values added with one shared status, score and expiry setting;
 * the list needs at least one entry.
 */
using BrameRix.Models;
using System.Configuration;
using System.ComponentModel.DataAnnotations;
using BrameRix.Services;

namespace BrameRix.Dtos.IndicatorsDtos;

public class AddNewIndicatorsInputDto
{
    [Required]
    [MinLength(1, ErrorMessage = "At least one indicator must be provided.")]
    public ICollection<string> Indicators { get; set; } = null!;

    /// <summary>
    /// Required never fails on a non-nullable enum, because an omitted value becomes the enum's
    /// default.
    /// </summary>
    [Required]
    public IndicatorStatus IndicatorsStatus { get; set; }

    [Required]
    [IntegerValidator(MinValue = 1, MaxValue = 10, ExcludeRange = false)]
    [Range(typeof(long), "1", "10")]
    public long? IndicatorsScore { get; set; } = null;

    [Required]
    [IntegerValidator(MinValue = -1, MaxValue = 84, ExcludeRange = true)]
    [Range(typeof(long), "-1", "84")]
    public long? ExpireIndicatorsAfter { get; set; } = null;
}
