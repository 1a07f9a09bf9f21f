/*
 * Carries alerting, expired-indicator cleanup and IDS rule metadata switches as nullable
 * properties, so an entry that was never set stays null instead of falling back to false or 0.
 * Each such property carries [Required], which rejects null but accepts false. Its error message
 * substitutes the property name for {0}, so the text names the missing setting.
 */
using System.ComponentModel.DataAnnotations;
using BrameRix.Security.Validation;

namespace BrameRix.Helpers
{
    /// <summary>
    /// Only AppUpdatesCheckResults lacks [Required]; every other property here must be non-null to
    /// validate.
    /// </summary>
    public class AppSettings : Validatable
    {
        //
        // ALERTS
        // 
        
        [Required(ErrorMessage = "The {0} setting database entry is missing.")]
        public bool? IndicatorsAlertingIsEnabled { get; set; }  
        
        /// <summary>
        /// A false value passes [Required] and only null fails, which is why these flags are bool?
        /// and not bool.
        /// </summary>
        [Required(ErrorMessage = "The {0} setting database entry is missing.")]
        public bool? AlertOnOutboundConnectionsToMaliciousIPs { get; set; }    
        [Required(ErrorMessage = "The {0} setting database entry is missing.")]
        public bool? AlertOnInboundConnectionsFromMaliciousIPs { get; set; }    
        [Required(ErrorMessage = "The {0} setting database entry is missing.")]
        public bool? AlertOnDNSQueriesToMaliciousFQDNs { get; set; }      
        [Required(ErrorMessage = "The {0} setting database entry is missing.")]
        public bool? AlertOnHttpRequestsToMaliciousFQDNs { get; set; }    
        [Required(ErrorMessage = "The {0} setting database entry is missing.")]
        public bool? AlertOnTlsConnectionsToMaliciousFQDNs { get; set; }    
        [Required(ErrorMessage = "The {0} setting database entry is missing.")]
        public bool? AlertOnMaliciousFilesDownloads { get; set; }     
        [Required(ErrorMessage = "The {0} setting database entry is missing.")]
        public bool? AlertOnMaliciousFilesUploads { get; set; }   
        
        /// <summary>
        /// Paired with DeleteExpiredIndicatorsAfter below. Both must be present even when cleanup
        /// is off, because [Required] checks each property on its own and never looks at another.
        /// </summary>
        [Required(ErrorMessage = "The {0} setting database entry is missing.")]
        public bool? DeleteExpiredIndicators { get; set; }   

        /// <summary>
        /// Only presence is checked for this count; no range attribute bounds it, so zero or a
        /// negative value still passes.
        /// </summary>
        [Required(ErrorMessage = "The {0} setting database entry is missing.")]
        public int? DeleteExpiredIndicatorsAfter { get; set; }  
        

        // SURICATA RULES METADATA: 
        // During the IDS Rules update process, several metadata 
        // fields can be injected into the IDS Rules metadata keyword.

        [Required(ErrorMessage = "The {0} setting database entry is missing.")]
        public bool? TransformRuleAction { get; set; }

        /// <summary>
        /// Each of these switches is validated independently; no attribute ties one metadata option
        /// to another.
        /// </summary>
        [Required(ErrorMessage = "The {0} setting database entry is missing.")]
        public bool? TransformPriorityKeyword { get; set; }
        [Required(ErrorMessage = "The {0} setting database entry is missing.")]
        public bool? TransformThresholdKeyword { get; set; }
        [Required(ErrorMessage = "The {0} setting database entry is missing.")]
        public bool? TransformTargetKeyword { get; set; }
        [Required(ErrorMessage = "The {0} setting database entry is missing.")]
        public bool? UseHeuristicsToSetTargetKeyword { get; set; }
        [Required(ErrorMessage = "The {0} setting database entry is missing.")]
        public bool? InjectUserAddedAttributesToRulesMetadataKeyword { get; set; }
        [Required(ErrorMessage = "The {0} setting database entry is missing.")]
        public bool? InjectRuleIdToRulesMetadataKeyword { get; set; }
        [Required(ErrorMessage = "The {0} setting database entry is missing.")]
        public bool? InjectRuleUrlToRulesMetadataKeyword { get; set; }

        [Required(ErrorMessage = "The {0} setting database entry is missing.")]
        public bool? InjectCategoryToRulesMetadataKeyword { get; set; }

        // Injects all reference strings found in the rule into the metadata 'references' keyword.
        [Required(ErrorMessage = "The {0} setting database entry is missing.")]
        public bool? InjectExtractedReferencesToRulesMetadataKeyword { get; set; }

        // Transforms the reference network ($EXTERNAL_NET) found in the rule to source or destination (any)
        [Required(ErrorMessage = "The {0} setting database entry is missing.")]
        public bool? TransformExternalNetToAny { get; set; }


        /// <summary>
        /// Free-form text with no attribute at all, so null is allowed and validation leaves it
        /// alone.
        /// </summary>
        public string AppUpdatesCheckResults { get; set; }
    }
}
