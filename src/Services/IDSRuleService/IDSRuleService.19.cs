/*
 * Turns read requests for intrusion-detection rules into service responses, mostly by passing
 * filters straight to the rule-changing repository and wrapping what comes back. Rule search first
 * rewrites the pcre and content texts into SQL LIKE patterns, then sends every filter, sort key
 * and page setting to one repository call. The two change-history readers build the same output
 * DTO in different ways: the overall history copies paging figures reported by the repository,
 * while the per-SID history looks the rule up first and works out paging figures from its own
 * arguments. Variable options come from the rule metadata cache store rather than the repository.
 * No shared state is changed, and every successful path returns a success response.
 */
using BrameRix.Data;
using BrameRix.DataLayer.Repositories;
using BrameRix.DataLayer.Repositories.Contracts;
using BrameRix.DataLayer.Repositories.Transactions.Contracts;
using BrameRix.Dtos.IDSRuleDtos;
using BrameRix.Dtos.IDSRuleDtos.InputDtos;
using BrameRix.Dtos.IDSRuleDtos.OutputDtos;
using BrameRix.Helpers;
using BrameRix.Infrastructure.AwsService;
using BrameRix.Infrastructure.Enums;
using BrameRix.Infrastructure.GeneratedFileCaching;
using BrameRix.Infrastructure.IdsTransactionTools;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using BrameRix.ServiceCommunicators;
using BrameRix.ServiceCommunicators.RuleFileServiceCommunicator;
using BrameRix.ServiceCommunicators.RuleFileServiceCommunicator.Dtos;
using BrameRix.Services.NodeEventContext;
using BrameRix.Services.RuleMetadataCacheStore;
using BrameRix.Services.UserActivityService;
using BrameRix.Services.VariableManagerService;
using Microsoft.EntityFrameworkCore;

namespace BrameRix.Services.IDSRuleService
{
    public partial class IDSRuleService : IIDSRuleService
    {
        #region Read

        /// <summary>
        /// Retrieves a paginated IDS rule change history.
        /// </summary>
        /// <param name="sid">Optional SID filter. Returns everything when <see langword="null"/>.</param>
        /// <param name="ruleChangeType">Optional change type filter.</param>
        /// <param name="ruleChangedItem">Optional changed-column filter.</param>
        /// <param name="createdBy">Optional user filter.</param>
        /// <param name="createdAtFrom">Inclusive lower date bound.</param>
        /// <param name="createdAtTo">Inclusive upper date bound.</param>
        /// <param name="descendingOrder">Whether to sort descending.</param>
        /// <param name="orderBy">Sort key. Supported values: <c>ruleChangeType</c>, <c>ruleChangedItem</c>, <c>createdBy</c>.</param>
        /// <param name="page">One-based page number.</param>
        /// <param name="pageSize">Maximum number of rules per page.</param>
        /// <returns>A paginated search result containing rule change snapshots.</returns>
        public async Task<ServiceResponse<IdsRuleChangesHistoryOutputDto>> GetIdsRuleChangesHistoryPaginated(
            long? sid,
            RuleChangeType? ruleChangeType,
            RuleChangedItem? ruleChangedItem,

            string? createdBy,
            DateTime? createdAtFrom,
            DateTime? createdAtTo,
            bool descendingOrder,
            string orderBy,
            int page,

            int pageSize)
        {
            // All filters, sort settings and paging values go to the repository unchanged, so any
            // check on orderBy, page or pageSize, and how null filters are treated, happen there
            // and not in this method.
            var response =
                await
                    this.ruleChangingRepository
                        .GetIdsRuleChangesHistoryPaginated(
                            sid,
                            ruleChangeType,
                            ruleChangedItem,

                            createdBy,
                            createdAtFrom,
                            createdAtTo,
                            descendingOrder,
                            orderBy,
                            page,

                            pageSize);





            // Paging metadata is copied from the repository result instead of from the arguments,
            // so the caller gets the page, size, order and totals the repository reports. The sort
            // direction goes into the DescendigOrder property as it is named.
            var output = new IdsRuleChangesHistoryOutputDto
            {
                ChangesList = response.OutputList,
                TotalCount = response.TotalCount,
                Page = response.Page,
                PageSize = response.PageSize,
                TotalPages = response.TotalPages,
                OrderBy = response.OrderBy,
                DescendigOrder = response.DescendingOrder,
                
            };

            // The message is always empty on success. Exceptions from the repository are not
            // caught here, so they reach the caller instead of becoming a failed ServiceResponse.
            return ServiceResponse<IdsRuleChangesHistoryOutputDto>.SuccessResponse(
                string.Empty,
                output);
        }

        /// <summary>
        /// Retrieves a paginated possible Ids rule outputs.
        /// </summary>
        /// <param name="value">A value to filter possible Ids rule outputs.</param>
        /// <returns>A paginated search result containing possible Ids rule outputs.</returns>
        public async Task<ServiceResponse<IdsRulePossibleVariablesOutputDto>> GetIdsRulePossibleVariablesOutputsPaginated(
string? value)
        {
            // The string "value" and the caller's value are passed with two null arguments, and
            // the result's Options list is the only part used. A null result throws
            // InvalidOperationException instead of giving an empty response, so callers never
            // receive a null Items list from this path.
            var response =
                await
                    this.idsRuleMetaDataCacheStore.GetValuesFromVarListOutputOptionsFromRedisOrInMemory<string>(
                        "value",
                        null,
                        value,
                        null) ?? throw new InvalidOperationException("The cache store returned null instead of an empty list, It should never happen.");



            // Only the options are copied into the output, so despite the method name no paging
            // figures are returned.
            var outputs = new IdsRulePossibleVariablesOutputDto
            {
                Items = response.Options

            };

            // As with the other readers, success carries an empty message.
            return ServiceResponse<IdsRulePossibleVariablesOutputDto>.SuccessResponse(
                string.Empty,
                outputs);
        }



        /// <summary>
        /// Retrieves a paginated IDS rule search result based on the supplied filters, sorting, and pagination parameters.
        /// </summary>
        /// <remarks>Supported sorting keys are <c>SID</c>, <c>lastActionType</c>, <c>protocol</c>,
        /// <c>ruleAction</c>, and <c>uploadedAt</c>.</remarks>
        /// <param name="ruleAction">Optional IDS rule action filter.</param>
        /// <param name="protocol">Optional protocol filter.</param>
        /// <param name="source">Optional source filter.</param>
        /// <param name="sourcePort">Optional source-port filter.</param>
        /// <param name="sourceNeg">Optional negated-source filter.</param>
        /// <param name="destination">Optional destination filter.</param>
        /// <param name="destinationPort">Optional destination-port filter.</param>
        /// <param name="destinationNeg">Optional negated-destination filter.</param>
        /// <param name="sid">Optional SID filter.</param>
        /// <param name="gid">Optional GID filter.</param>
        /// <param name="pcre">Optional PCRE search text. Wildcards are converted into a SQL <c>LIKE</c> pattern.</param>
        /// <param name="classtype">Optional classtype filter.</param>
        /// <param name="bidirectional">Optional bidirectional flag filter.</param>
        /// <param name="rev">Optional revision filter.</param>
        /// <param name="classification">Optional classification filter.</param>
        /// <param name="priority">Optional priority filter.</param>
        /// <param name="reference">Optional reference filter.</param>
        /// <param name="msg">Optional message filter.</param>
        /// <param name="engine">Optional engine filter.</param>
        /// <param name="content">Optional content filter. Wildcards are converted into a SQL <c>LIKE</c> pattern.</param>
        /// <param name="metaContent">Optional metadata-content filter.</param>
        /// <param name="sidRange">Optional SID range filter in the form <c>startSid-endSid</c>.</param>
        /// <param name="deployed">Optional own-rule deployment filter. A <see langword="null"/> value returns deployed and non-deployed rules.</param>
        /// <param name="orderBy">Sort key. Supported values are <c>SID</c>, <c>lastActionType</c>, <c>protocol</c>, <c>ruleAction</c>, and <c>uploadedAt</c>.</param>
        /// <param name="descendingOrder">Whether to sort descending.</param>
        /// <param name="page">One-based page number.</param>
        /// <param name="pageSize">Maximum number of rules per page.</param>
        /// <returns>A service response containing a paginated IDS rule search payload.</returns>
        public async Task<ServiceResponse<IdsRuleSearchPaginatedOutputDto>> GetIdsRulesPaginated(string? ruleAction,
            string? protocol,
            string? source,
            string? sourcePort,
            string? sourceNeg,
            string? destination,
            string? destinationPort,
            string? destinationNeg,
            string? sid,
            string? gid,
            string? pcre,
            string? classtype,
            string? bidirectional,
            string? rev,
            string? classification,
            string? priority,
            string? reference,
            string? msg,
            string? engine,
            string? content,
            string? metaContent,
            string? sidRange,
            bool? deployed,
            string orderBy,
            bool descendingOrder,
            int page,
            int pageSize)
        {
            // IsNullOrEmpty keeps both null and empty pcre values from being rewritten, so an
            // empty string reaches the repository unchanged.
            if (!string.IsNullOrEmpty(pcre))
            {
                // The rewrite has to happen before the repository call, because the repository
                // receives only the converted text and never the wildcard form.
                pcre = this.WildCardMatchToSqlExpression(pcre);
            }

            // Content gets the same null-or-empty guard as pcre. The other text filters,
            // metaContent among them, are passed without any conversion.
            if (!string.IsNullOrEmpty(content))
            {
                // Content is converted the same way as pcre, so both fields reach the repository
                // as pattern text. The rest of the filters, including sidRange, are left for the
                // repository to parse.
                content = this.WildCardMatchToSqlExpression(content);
            }

            // The repository returns the finished IdsRuleSearchPaginatedOutputDto, so this method
            // adds no paging metadata of its own. The argument order must match the repository
            // signature exactly, because nearly every parameter is a nullable string and a swapped
            // pair would still compile.
            var response =
                await
                    this.ruleChangingRepository.SearchRulesWithListMetadataPaginated(ruleAction,
                        protocol,
                        source,
                        sourcePort,
                        sourceNeg,
                        destination,
                        destinationPort,
                        destinationNeg,
                        sid,
                        gid,
                        pcre,
                        classtype,
                        bidirectional,
                        rev,
                        classification,
                        priority,
                        reference,
                        msg,
                        engine,
                        content,
                        metaContent,
                        sidRange,
                        deployed,
                        orderBy,
                        descendingOrder,
                        page,
                        pageSize);

            // The repository payload is wrapped as it is. Sorting and paging depend completely on
            // the repository.
            return ServiceResponse<IdsRuleSearchPaginatedOutputDto>.SuccessResponse(
                string.Empty,
                response);
        }



        /// <summary>
        /// Retrieves the changes associated with an IDS rule change snapshot.
        /// </summary>
        /// <param name="idsRuleChangesId">The identifier of the change snapshot to inspect.</param>
        /// <returns>
        /// A service response containing the change snapshot and its related rule changes when found; otherwise, a
        /// service response containing null.
        /// </returns>
        public async
            Task<ServiceResponse<List<dq<Guid, string, DateTime, List<RuleChange>>>>>
            ShowIdsRuleChangesHistoryById(Guid idsRuleChangesId)
        {
            // No lookup of the change set happens first, so an unknown id goes straight to the
            // repository, and whatever list it returns is used as it is.
            var res =
                await this.ruleChangingRepository.GetRuleChangingsById(idsRuleChangesId);
            // The success message is the same whether the list holds entries or is empty. Callers
            // must check the content to tell a found change set from a missing one.
            return ServiceResponse<List<dq<Guid, string, DateTime, List<RuleChange>>>>.SuccessResponse(
                "Successfully fetched changes",
                res);
        }



        /// <summary>
        /// Retrieves a paginated rule change history for a specific SID.
        /// </summary>
        /// <param name="sid">The rule identifier whose change history should be returned.</param>
        /// <param name="ruleChangeType">Optional change type filter.</param>
        /// <param name="ruleChangedItem">Optional changed-column filter.</param>
        /// <param name="createdBy">Optional user filter.</param>
        /// <param name="createdAtFrom">Inclusive lower date bound.</param>
        /// <param name="createdAtTo">Inclusive upper date bound.</param>
        /// <param name="descendingOrder">Whether to sort descending.</param>
        /// <param name="orderBy">Comma-separated sort keys.</param>
        /// <param name="page">One-based page number.</param>
        /// <param name="pageSize">Maximum number of rule changes per page.</param>
        /// <returns>A service response containing distinct change sets and related changes for the rule.</returns>
        /// <exception cref="InvalidOperationException">The rule does not exist.</exception>
        public async
            Task<ServiceResponse<IdsRuleChangesHistoryOutputDto>> ShowIdsRuleChangesHistoryBySid(long sid, RuleChangeType? ruleChangeType, RuleChangedItem? ruleChangedItem, string? createdBy, DateTime? createdAtFrom, DateTime? createdAtTo, bool descendingOrder, string orderBy, int page, int pageSize)
        {
            // The rule is looked up before anything else, so a SID with no rule throws
            // InvalidOperationException instead of returning an empty history. This step must run
            // first because GetRuleChangesByRule takes the loaded rule model, not the SID.
            var rule =
                await this.ruleChangingRepository.RetrieveRuleModelWithSid(sid) ??
                throw new InvalidOperationException($"Rule with sid {sid} does not exist");

            // The filters and sort settings for the per-rule history go to the repository with
            // the rule model, which returns every matching change set as one page. The requested
            // page is cut from that list, so the counts below cover all pages.
            List<dq<Guid, string, DateTime, List<RuleChange>>> all =
                await this.ruleChangingRepository.GetRuleChangesByRule(rule, ruleChangeType, ruleChangedItem, createdBy, createdAtFrom, createdAtTo, descendingOrder, orderBy, 1, int.MaxValue);
            var res = all.Skip((page - 1) * pageSize).Take(pageSize).ToList();

            // Unlike the overall history, Page, PageSize, OrderBy and the sort direction are
            // echoed from the arguments, and TotalCount is the number of all matching entries.
            // TotalPages uses ceiling division of that count by pageSize: 7 entries with
            // pageSize 3 give (7 + 3 - 1) / 3 = 3, and 6 entries give 8 / 3 = 2. A pageSize of
            // zero or less yields 0 instead of dividing by zero.
            var output = new IdsRuleChangesHistoryOutputDto
            {
                ChangesList = res,
                TotalCount = all.Count,
                Page = page,
                PageSize = pageSize,

                TotalPages = pageSize > 0 ? (all.Count + pageSize - 1) / pageSize : 0,
                OrderBy = orderBy,
                DescendigOrder = descendingOrder
            };
            // Success with an empty message. A missing rule never gets here, because the exception
            // raised by the earlier lookup passes straight to the caller.
            return ServiceResponse<IdsRuleChangesHistoryOutputDto>.SuccessResponse(string.Empty, output);
        }


        #endregion
    }
}
