/*
 * Outcome codes carried by service responses across the back end, from plain success and errors to
 * license, feed, deployment and rule-import outcomes. Every member has an explicit value, so
 * adding a member cannot shift the numbers of the others; 2 and 5 are unassigned.
 */
using System.Text.Json.Serialization;

namespace BrameRix.Infrastructure.ResponseHandler {
    
    public enum ResponseStatus {
        /// <summary>
        /// Ok is zero, so an uninitialized ResponseStatus reads as success.
        /// </summary>
        Ok = 0, 
        NotFound = 1, 
        BadRequest = 3,
        BackendError = 4,
        ParseError = 6,
        /// <summary>
        /// EmptyLine through OldRuleRevAdded describe what happened to one input line or rule
        /// rather than to a whole request.
        /// </summary>
        EmptyLine = 7,
        CommentedLine = 8,
        RuleAdded = 9,
        RuleSkipped = 10,
        NewRuleRevAdded = 11,
        OldRuleRevAdded = 12,
        UserAlreadyAuthenticated = 13,
        InvalidLicense = 14,
        LicenseLimitReached = 15,
        AvailableSoftwareVersionsAreNotUniform = 16,
        FeedUpdatedSuccessfully = 17,
        FeedIsAlreadyUpToDate = 18,
        IDSRulesCompilationUnderProcess = 19,
        /// <summary>
        /// OkWithWarnings is a separate value from Ok, so a check for Ok alone will not match it.
        /// </summary>
        OkWithWarnings = 20,
        Unauthorized = 21,
        IndicatorUpdated = 22,
        LicenseNotConfigured = 23,
        OperationTimedOut = 24,
        HostsTasksFailed = 25,
        PlaybookExecutionFailed = 26,
        /// <summary>
        /// Returned when an Install or SetupExisting cluster deployment is blocked validation by the discovery probe because the selected hosts already have a live Suricata or Elastic install (a pre-existing install we would risk clobbering). Existing (CM takeover) mode never returns this - it reports <see cref="HostsTasksFailed"/> instead.
        /// </summary>
        ExistingInstallationDetected = 27,
        /// <summary>
        /// The feed is paused by the failure circuit breaker, so the manual update was rejected without contacting the feed server. The user must confirm the re-check to attempt the download.
        /// </summary>
        FeedIsPaused = 28,
        /// <summary>
        /// The feed already has another update in flight (e.g. the scheduled run), so the manual update was declined without touching the feed's state.
        /// </summary>
        FeedUpdateAlreadyInProgress = 29,
        /// <summary>
        /// The cluster's active license is valid but its plan does not grant a feature the operation or configuration needs (e.g. a Storage Management or CM-takeover cluster, a custom playbook, or a Syslog auth type that is Enterprise-only). Distinct from <see cref="LicenseLimitReached"/>, which is a quantity cap; this signals a whole-product-tier restriction.
        /// </summary>
        LicenseFeatureNotIncluded = 30,
        None = 31,
        InternalError = 32,
        PlaybookTimedOut = 33,
        PlaybookPreconditionFailed = 34,
        ResourceExists = 35,
        ValidationError = 36,
        Warning = 37,
        Conflict = 38,
    }
}
