/*
 * Request and response shapes for adding, importing, acting on and rescoring indicators. The input
 * classes rely on DataAnnotations attributes, which take effect only when a validator such as
 * model binding checks them. The output classes carry results only.
 */
using System.ComponentModel.DataAnnotations;
using System.Configuration;
using BrameRix.Models;

namespace BrameRix.Dtos.IDSRuleDtos
{
    public class AddNewIndicatorsInputDto
    {
        /// <summary>
        /// At least one entry is required, so an empty collection fails MinLength even though the
        /// collection itself is present.
        /// </summary>
        [Required]
        [MinLength(1)]

        public ICollection<string> Indicators { get; set; } 
        [Required]
        public IndicatorStatus IndicatorsStatus { get; set; }
        [Required]
        [Range(typeof(long), "1", "10")]
        public long? IndicatorsScore { get; set; }
        [Required]
        [Range(typeof(long), "-1", "84")]
        public long? ExpireIndicatorsAfter { get; set; }
    }

    public class AddNewIndicatorsOutputDto
    {
        public ICollection<Indicator> AddedIndicators { get; set; }
        public ICollection<Indicator> UpdatedIndicators { get; set; }
        public ICollection<Indicator> SkippedIndicators { get; set; }
    }

    public class ImportIndicatorsFromFileOutputDto
    {
        public long AddedIndicators { get; set; }
        public long UpdatedIndicators { get; set; }
        public long SkippedIndicators { get; set; }
    }

    /// <summary>
    /// This class has no validation attributes, so the list and the search parameters may both
    /// arrive null.
    /// </summary>
    public class IndicatorsActionInputDto
    {
        public  ICollection<Dtos.IndicatorsDtos.IndicatorInputDto> Indicators { get; set; }
        public bool ApplyActionOnAllSearchResults { get; set; }
        public Dtos.IndicatorsDtos.GetIndicatorsInputDto SearchParameters { get; set; }
    }

    public class UpdateIndicatorsScoreInputDto {
        [Required]
        [MinLength(1)]
        public ICollection<IndicatorsDtos.IndicatorInputDto> Indicators { get; set; } 
        [Required]
        [Range(typeof(long), "0", "10")]
        public long Score { get; set; }
    }
}
