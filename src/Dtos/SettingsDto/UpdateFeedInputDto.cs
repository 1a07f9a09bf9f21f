/*
 * Request body of feed settings: format, URL, TLS handling, authentication, update frequency, the
 * statuses given to imported rules and revisions, indicator scoring and expiry, and which clusters
 * receive the feed. Each field is checked by data-annotation attributes during model validation,
 * several of them custom validators from the security validation namespace.
 */
namespace BrameRix.Dtos.SettingsDto
{
	using System.Collections.Generic;
	using System.ComponentModel.DataAnnotations;
	using System.Configuration;
	using BrameRix.Dtos.IDSRuleDtos;
	using BrameRix.Models;
	using BrameRix.Security.Validation;

	public class UpdateFeedInputDto
	{

		[Required]
		[isValidFeedFormatSettings]
		public FeedFormatSettings FormatSettings { get; set; }

		[Required]
		[Url]
		[ValidFeedUrl]
		public string Url { get; set; }

		/// <summary>
		/// Nullable so that Required rejects a request that omits the field; on a plain bool a
		/// missing value would become false and pass.
		/// </summary>
		[Required]
		public bool? IgnoreTlsErrors { get; set; }

		[Required]
		[IsValidFeedAuthData]
		public FeedAuthData AuthData { get; set; }

		[RequiredEnumField(ErrorMessage = "updateFrequency Field is required.")]
		[IntegerValidator(MinValue = 1, MaxValue = 2, ExcludeRange = true)]
		public UpdateFrequency UpdateFrequency { get; set; }

		[RegularExpression(
			"^Enabled|Review$",
			ErrorMessage = "Unsupported value for StatusForNewRule, possible values: Enabled, Review"
		)]
		public string StatusForNewRule { get; set; }

		[RegularExpression(
			"^Enabled|Review|KeepCurrentStatus$",
			ErrorMessage = "Unsupported value for StatusForNewRuleRev, possible values: Enabled,Review,KeepCurrentStatus"
		)]
		public string StatusForNewRuleRev { get; set; }

		[RegularExpression(
			"^Expired|Enabled$",
			ErrorMessage = "Unsupported value for StatusForCurrentRuleRev  , possible values: Expired,Enabled"
		)]
		public string StatusForCurrentRuleRev { get; set; }

		public bool ImportOldRuleRev { get; set; }

		[IntegerValidator(MinValue = 1, MaxValue = 10, ExcludeRange = true)]
		[Range(typeof(long), "0", "10")]
		public long IndicatorsScore { get; set; }

		[IntegerValidator(MinValue = -1, MaxValue = 84, ExcludeRange = true)]
		[Range(typeof(long), "-1", "84")]
		public long ExpireIndicatorsAfter { get; set; }

		[RequiredEnumField]
		public WhereToDeploy WhereToDeploy { get; set; }

		/// <summary>
		/// Carries no validation attribute, so it may be null or empty whatever WhereToDeploy
		/// holds.
		/// </summary>
		public ICollection<ClusterInputDto> Clusters { get; set; }

    }
}
