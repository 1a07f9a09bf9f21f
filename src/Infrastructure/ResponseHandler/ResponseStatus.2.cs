/*
 * Lists outcome codes for service responses, from general results to rule, license and feed
 * outcomes.
 */
namespace BrameRix.Infrastructure.ResponseHandler
{
    public enum ResponseStatus
    {
        Ok,
        NotFound,
        /// <summary>
        /// Explicit numbering starts here: Ok is 0 and NotFound 1, then 2 and 5 are skipped, so
        /// BadRequest is 3 and ParseError 6.
        /// </summary>
        BadRequest = 3,
        BackendError = 4,
        ParseError = 6,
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
        OkWithWarnings = 20,
        Unauthorized = 21,
        IndicatorUpdated = 22
    }
}
