/*
 * Exposes indicator lookup, creation, update and deletion as JSON endpoints under one integration
 * route, with the ApiKeyAuth attribute applied to every action. Each action passes its route,
 * query or body input to the injected indicator service and turns the service result into a
 * PublicApiResponse with GenerateApiResponse. It then copies that response's Status onto the HTTP
 * response, so the status line and the body agree. Only the list endpoint checks input itself, by
 * validating its comma-separated type and status filters. Only creation converts input DTOs into
 * Indicator entities; the other actions hand their inputs over unchanged.
 */
using System.ComponentModel.DataAnnotations;
using System.Net;
using System.Net.Mime;
using BrameRix.Dtos;
using BrameRix.Dtos.PublicAPI.v1.IndicatorsDtos;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using BrameRix.Security.Authentication;
using BrameRix.Services;
using BrameRix.Services.Interfaces;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Swashbuckle.AspNetCore.Annotations;
using Swashbuckle.AspNetCore.Filters;

namespace BrameRix.Controllers.PublicAPI.v1;

/// <summary>
/// Every route below is relative to this prefix. Literal segments such as "by-value", "bulk-update"
/// and "bulk-delete" take routing precedence over the "{id}" parameter, so for example PUT
/// .../bulk-update reaches BulkUpdateIndicators and is never bound to UpdateIndicator as an id.
/// </summary>
[Route("integration/api/v1/indicators")]
[ApiController]
[ApiKeyAuth]
[Consumes(MediaTypeNames.Application.Json)]
[Produces(MediaTypeNames.Application.Json)]
public class PublicApiIndicatorsController : ControllerBase
{
    /// <summary>
    /// The single dependency that does all lookups and writes; every action awaits exactly one call
    /// on it and keeps no other state between requests.
    /// </summary>
    private readonly IIndicatorService _indicatorService;

    /// <summary>
    /// Receives the service through constructor injection; the controller holds no other fields.
    /// </summary>
    public PublicApiIndicatorsController(IIndicatorService indicatorService)
    {
        _indicatorService = indicatorService;
    }

    /// <summary>
    /// Lists indicators from query-string filters. Defaults are pageNumber 1, pageSize 100 and
    /// orderDirection "asc". The Range and AllowedValues annotations bound pageNumber to at least
    /// 1, pageSize to 1..10000 and the order fields to the listed names. Under [ApiController]'s
    /// default behaviour, a failed annotation yields a 400 before this body runs. The type and
    /// status lists are checked by hand below because each arrives as one comma-separated string.
    /// </summary>
    [HttpGet]
    [SwaggerOperation(
        Summary = "Retrieve all indicators with optional filtering, sorting, and pagination",
        Description = @"This endpoint allows you to retrieve all indicators with optional filtering, sorting, and pagination.

Sample requests:

    GET /integration/api/v1/indicators 

    GET /integration/api/v1/indicators?valueFilter=evil-domain.com

    GET /integration/api/v1/indicators?type=ip&status=enabled",
        OperationId = "GetIndicators",
        Tags = new[] { "Indicators" }
    )]
    [SwaggerResponse(
        StatusCodes.Status200OK,
        "Returns the list of indicators in BrameRix",
        typeof(PublicApiResponse<PublicApiV1GetIndicatorsOutputDto>)
    )]
    [SwaggerResponse(
        StatusCodes.Status400BadRequest,
        "The request is invalid",
        typeof(PublicApiResponse)
    )]
    [SwaggerResponseExample(
        StatusCodes.Status400BadRequest,
        typeof(PublicApiResponse_BadRequestExample)
    )]
    [SwaggerResponse(
        StatusCodes.Status401Unauthorized,
        "The API Key is missing or invalid",
        typeof(PublicApiResponse)
    )]
    [SwaggerResponseExample(
        StatusCodes.Status401Unauthorized,
        typeof(PublicApiResponse_UnauthorizedExample)
    )]
    [SwaggerResponse(
        StatusCodes.Status500InternalServerError,
        "There was an BrameRix backend error",
        typeof(PublicApiResponse)
    )]
    [SwaggerResponseExample(
        StatusCodes.Status500InternalServerError,
        typeof(PublicApiResponse_InternalServerErrorExample)
    )]
    public async Task<PublicApiResponse<PublicApiV1GetIndicatorsOutputDto>> GetIndicators(
        [FromQuery]
        [SwaggerParameter(description: "Indicator value filter keyword", Required = false)]
        string? valueFilter,
        [FromQuery]
        [SwaggerParameter(
            description: "Indicator types to filter on, pass a comma separated list of types to filter indicators on, by default all types are returned, supported values: 'ip', 'ip_port', 'fqdn', 'email', 'url', 'md5', 'sha1', 'sha256'",
            Required = false
        )]
        string? type = null,
        [FromQuery]
        [SwaggerParameter(
            description: "Filter by indicator status, pass a comma separated list of statuses to filter indicators on, by default all statuses are returned, supported values: 'enabled', 'disabled', 'expired', 'review', 'whitelisted'",
            Required = false
        )]
        string? status = null,
        [FromQuery]
        [SwaggerParameter(
            description: "Name of the attribute to filter indicators by",
            Required = false
        )]
        string? attributeName = null,
        [FromQuery]
        [SwaggerParameter(
            description: "Value of the attribute to filter indicators by",
            Required = false
        )]
        string? attributeValue = null,
        [FromQuery]
        [AllowedValues(
            "id",
            "value",
            "score",
            "type",
            "status",
            "createdAt",
            "updatedAt",
            "expiresAt",
            "lastIngestedAt"
        )]
        [SwaggerParameter(
            description: "Order by field, supports 'id', 'value', 'score', 'type', 'status', 'createdAt', 'updatedAt', 'expiresAt', 'lastIngestedAt'",
            Required = false
        )]
        string? orderBy = null,
        [FromQuery]
        [AllowedValues("asc", "desc")]
        [SwaggerParameter(
            description: "Order direction, supports 'asc' for ascending or 'desc' for descending",
            Required = false
        )]
        string orderDirection = "asc",
        [FromQuery]
        [Range(1, int.MaxValue)]
        [SwaggerParameter(description: "Page number for pagination", Required = false)]
        int pageNumber = 1,
        [FromQuery]
        [Range(1, 10000)]
        [SwaggerParameter(
            description: "Number of items per page for pagination",
            Required = false
        )]
        int pageSize = 100
    )
    {
        // type filter
        var types = Array.Empty<string>();
        // A missing, empty or whitespace-only type parameter leaves types as an empty array, not
        // null, and that empty array is what the service receives to mean no type filter.
        if (!string.IsNullOrWhiteSpace(type))
        {
            // This list, the SwaggerParameter text and the error message below each spell out the
            // same eight types; adding a type means editing all three.
            var allowedTypes = new[]
            {
                "ip",
                "ip_port",
                "fqdn",
                "email",
                "url",
                "md5",
                "sha1",
                "sha256"
            };
            // Empty pieces are dropped but entries are not trimmed or lower-cased. For example
            // "ip,,fqdn" becomes ["ip","fqdn"], while "ip, fqdn" becomes ["ip"," fqdn"] and "
            // fqdn" then fails the check. Duplicates such as "ip,ip" are kept as two entries.
            types = type.Split(',')
                .Where(t => !string.IsNullOrWhiteSpace(t))
                .ToArray();

            // Contains on a string array uses case-sensitive equality, so "IP" or "Sha256" counts
            // as invalid here.
            if (types.Any(t => !allowedTypes.Contains(t)))
            {
                // Every unknown entry is collected for the message, so "ip,foo,bar" produces
                // "invalid types: foo,bar, type should be one of ...".
                var incorrectTypes = types.Where(t => !allowedTypes.Contains(t)).ToList();
                // The action returns a plain object rather than an IActionResult, so the HTTP
                // status comes only from this assignment; without it the caller would see 200 with
                // a failure body.
                HttpContext.Response.StatusCode = (int)HttpStatusCode.BadRequest;
                // Returning here skips the status check and the service call, so a request with
                // both bad types and bad statuses reports only the types. The response carries no
                // data.
                return new PublicApiResponse<PublicApiV1GetIndicatorsOutputDto>(
                    success: false,
                    status: (int)HttpStatusCode.BadRequest,
                    description: $"invalid types: {string.Join(",", incorrectTypes)}, type should be one of the following values: ip, ip_port, fqdn, email, url, md5, sha1, sha256"
                );
            }
        }

        // status filter
        var statuses = Array.Empty<string>();
        // The status filter follows the same rule as the type filter: blank input leaves an empty
        // array, which means no status filter.
        if (!string.IsNullOrWhiteSpace(status))
        {
            // Must stay in step with the status SwaggerParameter description and the error message
            // below.
            var allowedStatuses = new[] { "enabled", "disabled", "expired", "review", "whitelisted" };
            // The same splitting applies as for types: "enabled,,review" gives two entries, and
            // "enabled, review" gives " review", which is rejected because it is not trimmed.
            statuses = status.Split(',')
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .ToArray();

            // Matching is case-sensitive, so "Enabled" is invalid.
            if (statuses.Any(s => !allowedStatuses.Contains(s)))
            {
                // Lists each rejected status, for example "enabled,foo" reports "invalid statuses:
                // foo".
                var incorrectStatuses = statuses.Where(s => !allowedStatuses.Contains(s)).ToList();
                // Sets the HTTP status to match the body, as in the type branch.
                HttpContext.Response.StatusCode = (int)HttpStatusCode.BadRequest;
                // Early failure response with no data; the service is never called.
                return new PublicApiResponse<PublicApiV1GetIndicatorsOutputDto>(
                    success: false,
                    status: (int)HttpStatusCode.BadRequest,
                    description: $"invalid statuses: {string.Join(",", incorrectStatuses)}, status should be one of the following values: enabled, disabled, expired, review, whitelisted"
                );
            }
        }

        // The validated arrays and the remaining query values are forwarded as received;
        // valueFilter, attribute name and value, and orderBy are not checked or normalised here,
        // and pageNumber and pageSize go through as raw numbers with no offset computed.
        var serviceResult = await _indicatorService.PublicApi_GetIndicatorsAsync(
            valueFilter: valueFilter,
            types: types,
            statuses: statuses,
            attributeName: attributeName,
            attributeValue: attributeValue,
            orderBy: orderBy,
            orderDirection: orderDirection,
            pageNumber: pageNumber,
            pageSize: pageSize
        );
        // The service result, including its failure state, becomes the response whose Status
        // drives the HTTP code.
        var result = PublicApiResponse<PublicApiV1GetIndicatorsOutputDto>.GenerateApiResponse(
            serviceResult
        );
        // Keeps the HTTP status line equal to the Status in the body, whether the service
        // succeeded or failed.
        HttpContext.Response.StatusCode = result.Status;
        return result;
    }

    /// <summary>
    /// Fetches one indicator by numeric id from the route. A segment that does not bind to a long,
    /// such as "abc", fails model binding rather than reaching the service. A "by-value/..." path
    /// has two segments, so it matches the by-value route instead of this one.
    /// </summary>
    [HttpGet]
    [Route("{id}")]
    [SwaggerOperation(
        Summary = "Retrieve an Indicator by Its Id",
        Description = @"This endpoint retrieves the indicator by Its Id.

Sample request:

    GET /integration/api/v1/indicators/3",
        OperationId = "GetIndicator",
        Tags = new[] { "Indicators" }
    )]
    [SwaggerResponse(
        StatusCodes.Status200OK,
        "Returns the indicator with the provided id",
        typeof(PublicApiResponse<PublicApiV1IndicatorOutputDto>)
    )]
    [SwaggerResponse(
        StatusCodes.Status400BadRequest,
        "The request is invalid",
        typeof(PublicApiResponse)
    )]
    [SwaggerResponseExample(
        StatusCodes.Status400BadRequest,
        typeof(PublicApiResponse_BadRequestExample)
    )]
    [SwaggerResponse(
        StatusCodes.Status401Unauthorized,
        "The API Key is missing or invalid",
        typeof(PublicApiResponse)
    )]
    [SwaggerResponseExample(
        StatusCodes.Status401Unauthorized,
        typeof(PublicApiResponse_UnauthorizedExample)
    )]
    [SwaggerResponse(
        StatusCodes.Status404NotFound,
        "The indicator with provided id was not found",
        typeof(PublicApiResponse)
    )]
    [SwaggerResponseExample(
        StatusCodes.Status404NotFound,
        typeof(PublicApiResponse_NotFoundExample)
    )]
    [SwaggerResponse(
        StatusCodes.Status500InternalServerError,
        "There was an BrameRix backend error",
        typeof(PublicApiResponse)
    )]
    [SwaggerResponseExample(
        StatusCodes.Status500InternalServerError,
        typeof(PublicApiResponse_InternalServerErrorExample)
    )]
    public async Task<PublicApiResponse<PublicApiV1IndicatorOutputDto>> GetIndicator(
        [FromRoute]
        [SwaggerParameter("Indicator id", Required = true)]
        long id
    )
    {
        // The service returns its own data type; the mapping to the public DTO happens in the
        // constructor call below.
        var result = await _indicatorService.GetIndicatorAsync(id);
        // Used only for its Success, Status, Description and Warnings; its data is replaced in the
        // rebuilt response below.
        var response = PublicApiResponse<PublicApiV1IndicatorOutputDto>.GenerateApiResponse(
            result
        );
        // The HTTP status follows the service outcome, for example 404 when the service reports
        // the id was not found.
        HttpContext.Response.StatusCode = response.Status;
        // Rebuilds the response so its payload comes from result.Data passed through MapType,
        // while status fields are taken from the generated response.
        return new PublicApiResponse<PublicApiV1IndicatorOutputDto>(
            response.Success,
            response.Status,
            response.Description,
            response.Warnings,
            PublicApiV1IndicatorOutputDto.MapType(result.Data)
        );
    }

    /// <summary>
    /// Looks an indicator up by its value taken from one route segment; a raw '/' inside the value
    /// would split it into another segment and the route would not match.
    /// </summary>
    [HttpGet]
    [Route("by-value/{value}")]
    [SwaggerOperation(
        Summary = "Retrieve an Indicator by Its Value",
        Description = @"This endpoint retrieves the indicator by Its Value.

Sample request:

    GET /integration/api/v1/indicators/by-value/malicous-domain.com",
        OperationId = "GetIndicatorByValue",
        Tags = new[] { "Indicators" }
    )]
    [SwaggerResponse(
        StatusCodes.Status200OK,
        "Returns the indicator with the provided value",
        typeof(PublicApiResponse<PublicApiV1IndicatorOutputDto>)
    )]
    [SwaggerResponse(
        StatusCodes.Status400BadRequest,
        "The request is invalid",
        typeof(PublicApiResponse)
    )]
    [SwaggerResponseExample(
        StatusCodes.Status400BadRequest,
        typeof(PublicApiResponse_BadRequestExample)
    )]
    [SwaggerResponse(
        StatusCodes.Status401Unauthorized,
        "The API Key is missing or invalid",
        typeof(PublicApiResponse)
    )]
    [SwaggerResponseExample(
        StatusCodes.Status401Unauthorized,
        typeof(PublicApiResponse_UnauthorizedExample)
    )]
    [SwaggerResponse(
        StatusCodes.Status404NotFound,
        "The indicator with provided id was not found",
        typeof(PublicApiResponse)
    )]
    [SwaggerResponseExample(
        StatusCodes.Status404NotFound,
        typeof(PublicApiResponse_NotFoundExample)
    )]
    [SwaggerResponse(
        StatusCodes.Status500InternalServerError,
        "There was an BrameRix backend error",
        typeof(PublicApiResponse)
    )]
    [SwaggerResponseExample(
        StatusCodes.Status500InternalServerError,
        typeof(PublicApiResponse_InternalServerErrorExample)
    )]
    public async Task<PublicApiResponse<PublicApiV1IndicatorOutputDto>> GetIndicatorByValue(
        [FromRoute]
        [SwaggerParameter("Indicator value", Required = true)]
        string value
    )
    {
        // Uses the string overload of the service lookup, the counterpart of
        // GetIndicatorAsync(long).
        var result = await _indicatorService.GetIndicatorByValueAsync(value);
        // Produces the status fields only; the payload is mapped separately below, as in
        // GetIndicator.
        var response = PublicApiResponse<PublicApiV1IndicatorOutputDto>.GenerateApiResponse(
            result
        );
        // Mirrors the service outcome in the HTTP status line.
        HttpContext.Response.StatusCode = response.Status;
        // Payload is MapType applied to the service's own data.
        return new PublicApiResponse<PublicApiV1IndicatorOutputDto>(
            response.Success,
            response.Status,
            response.Description,
            response.Warnings,
            PublicApiV1IndicatorOutputDto.MapType(result.Data)
        );
    }

    /// <summary>
    /// Takes a JSON array of indicator inputs and hands all of them to the service in one call; the
    /// counts returned describe what the service did with each entry.
    /// </summary>
    [HttpPost]
    [SwaggerOperation(
        Summary = "Creates new indicators and updates existing ones",
        Description = @"This endpoint creates new indicators and updates existing indicators, if the indicator value is new (dose not already exists in BrameRix) it will be created, otherwise, its attributes will be updated according with the supplied attributes.

Sample request:

    POST /integration/api/v1/indicators
    [
	    {
		    ""value"": ""new-indicator.com"",
		    ""score"": 9,
		    ""status"": ""disabled"",
		    ""sources"": [""feed 1""],
		    ""ExpiresAt"": ""2023-11-11T02:10:01.1161Z""
	    },
	    {
	    ""value"": ""existing-indicator.com"",
	    ""score"": 1,
	    ""status"": ""disabled"",
	    ""sources"": [""feed 2""],
	    ""ExpiresAt"": ""2023-11-11T02:10:01.1161Z""
        }
    ]",
        OperationId = "CreateIndicators",
        Tags = new[] { "Indicators" }
    )]
    [SwaggerResponse(
        StatusCodes.Status200OK,
        "Returns statistics about added, updated and skipped indicators.",
        typeof(PublicApiResponse<PublicApiV1CreateIndicatorsOutputDto>)
    )]
    [SwaggerResponse(
        StatusCodes.Status400BadRequest,
        "The request is invalid",
        typeof(PublicApiResponse)
    )]
    [SwaggerResponseExample(
        StatusCodes.Status400BadRequest,
        typeof(PublicApiResponse_BadRequestExample)
    )]
    [SwaggerResponse(
        StatusCodes.Status401Unauthorized,
        "The API Key is missing or invalid",
        typeof(PublicApiResponse)
    )]
    [SwaggerResponseExample(
        StatusCodes.Status401Unauthorized,
        typeof(PublicApiResponse_UnauthorizedExample)
    )]
    [SwaggerResponse(
        StatusCodes.Status500InternalServerError,
        "There was an BrameRix backend error",
        typeof(PublicApiResponse)
    )]
    [SwaggerResponseExample(
        StatusCodes.Status500InternalServerError,
        typeof(PublicApiResponse_InternalServerErrorExample)
    )]
    public async Task<PublicApiResponse<PublicApiV1CreateIndicatorsOutputDto>> CreateIndicators(
        [FromBody]
        [SwaggerParameter("Array of Indicators data", Required = true)]
        ICollection<PublicApiV1IndicatorInputDto> input
    )
    {
        // Each input becomes a pair of a new Indicator and its attribute list. The null-forgiving
        // operators mean Value, Score, Status, Sources and ExpiresAt must all be present. A
        // missing Score makes .Value throw InvalidOperationException, and a missing ExpiresAt or
        // Sources throws before the service is called. ExpiresAt is parsed with the invariant
        // culture and RoundtripKind, so a timestamp ending in "Z" gets Kind Utc, one without an
        // offset gets Unspecified, and a non-date string throws FormatException. When Attributes
        // is absent, the pair's value is null rather than an empty list. Input order and duplicate
        // values are kept as given.
        var data = input.Select(i => new KeyValuePair<Indicator, ICollection<IndicatorAttribute>?>(
                new Indicator
                {
                    Value = i.Value!,
                    Score = i.Score!.Value,
                    Status = Indicator.StringToIndicatorStatus(i.Status!),
                    Sources = i.Sources!.Select(s => new IndicatorSource { Name = s }).ToList(),
                    ExpiresAt = DateTime.Parse(
                        i.ExpiresAt!,
                        System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.RoundtripKind
                    )
                },
                i.Attributes
                   ?.Select(a => new IndicatorAttribute
                    {
                        Type = IndicatorAttribute.StringToIndicatorAttributeType(
                            a.Type!
                        ),
                        Name = a.Name,
                        Value = a.Value
                    })
                   .ToList()
            ))
           .ToList();
        // The whole list goes to the service in one call; nothing here checks for duplicate values
        // across entries.
        var serviceResult = await _indicatorService.CreateIndicatorsAsync(data);
        // Builds the status fields; the statistics payload is mapped separately below.
        var result = PublicApiResponse<PublicApiV1CreateIndicatorsOutputDto>.GenerateApiResponse(
            serviceResult
        );
        // The HTTP status reflects the outcome of the whole batch, not of individual entries.
        HttpContext.Response.StatusCode = result.Status;
        // The payload is MapType applied to the service data, which is the result of the create
        // and update pass.
        return new PublicApiResponse<PublicApiV1CreateIndicatorsOutputDto>(
            result.Success,
            result.Status,
            result.Description,
            result.Warnings,
            PublicApiV1CreateIndicatorsOutputDto.MapType(serviceResult.Data)
        );
    }

    /// <summary>
    /// Updates the indicator identified by the numeric route id. Unlike creation, the input DTO is
    /// passed to the service unconverted, so fields left out of the body reach the service as null
    /// and the service decides what stays unchanged.
    /// </summary>
    [HttpPut]
    [Route("{id}")]
    [SwaggerOperation(
        Summary = "Updates an Indicator by Its Id",
        Description = @"    This endpoint allows for the updating of an indicator's attributes based on its unique Id. It is designed to modify existing indicators by providing new values for any of their attributes including score, status, sources, and expiration date.

    The indicator to be updated is identified by the 'id' parameter in the URL path. This id should match the id of the indicator that needs updating. 

    You can update the indicator's score, status, sources, and expiration date. If an attribute is not provided in the request body, its value remains unchanged.

    Sample request:

        PUT /integration/api/v1/indicators/5
        {
            ""value"": ""bad-domain.com"", // Optional, set it to a different value if you want to change the indicator value
            ""score"": 8, // New score for the indicator
            ""status"": ""enabled"", // New status for the indicator
            ""sources"": [""Feed 1""], // New sources for the indicator
            ""ExpiresAt"": ""2023-11-11T02:10:01.1161Z"" // New expiration date for the indicator
        }",
        OperationId = "UpdateIndicator",
        Tags = new[] { "Indicators" }
    )]
    [SwaggerResponse(
        StatusCodes.Status200OK,
        "Returns the updated indicator data",
        typeof(PublicApiResponse<PublicApiV1IndicatorOutputDto>)
    )]
    [SwaggerResponse(
        StatusCodes.Status400BadRequest,
        "The request is invalid",
        typeof(PublicApiResponse)
    )]
    [SwaggerResponseExample(
        StatusCodes.Status400BadRequest,
        typeof(PublicApiResponse_BadRequestExample)
    )]
    [SwaggerResponse(
        StatusCodes.Status401Unauthorized,
        "The API Key is missing or invalid",
        typeof(PublicApiResponse)
    )]
    [SwaggerResponseExample(
        StatusCodes.Status401Unauthorized,
        typeof(PublicApiResponse_UnauthorizedExample)
    )]
    [SwaggerResponse(
        StatusCodes.Status404NotFound,
        "The indicator with provided id was not found",
        typeof(PublicApiResponse)
    )]
    [SwaggerResponseExample(
        StatusCodes.Status404NotFound,
        typeof(PublicApiResponse_NotFoundExample)
    )]
    [SwaggerResponse(
        StatusCodes.Status500InternalServerError,
        "There was an BrameRix backend error",
        typeof(PublicApiResponse)
    )]
    [SwaggerResponseExample(
        StatusCodes.Status500InternalServerError,
        typeof(PublicApiResponse_InternalServerErrorExample)
    )]
    public async Task<PublicApiResponse<PublicApiV1IndicatorOutputDto>> UpdateIndicator(
        [FromRoute]
        [SwaggerParameter("Indicator id", Required = true)]
        long id,
        [FromBody]
        [SwaggerParameter("The new data for the indicator", Required = true)]
        PublicApiV1IndicatorInputDto input
    )
    {
        // Selects the long overload of PublicApi_UpdateIndicatorAsync; the value-based route below
        // uses the string overload with the same DTO.
        var result = await _indicatorService.PublicApi_UpdateIndicatorAsync(id, input);
        // The generated response already has the public DTO type, so it is returned as is with no
        // extra mapping step.
        var response = PublicApiResponse<PublicApiV1IndicatorOutputDto>.GenerateApiResponse(
            result
        );
        // Copies the service's outcome, such as not found, into the HTTP status.
        HttpContext.Response.StatusCode = response.Status;
        return response;
    }

    /// <summary>
    /// Same update as UpdateIndicator, but the target is found by its current value from the route.
    /// The body may carry a different value, which is how an indicator's value is renamed.
    /// </summary>
    [HttpPut]
    [Route("by-value/{value}")]
    [SwaggerOperation(
        Summary = "Updates an Indicator by Its Value",
        Description = @"    This endpoint allows for the updating of an indicator's attributes based on its unique value. It is designed to modify existing indicators by providing new values for any of their attributes including score, status, sources, and expiration date.

    The indicator to be updated is identified by the 'value' parameter in the URL path. This value should match the value of the indicator that needs updating. 

    You can update the indicator's score, status, sources, and expiration date. If an attribute is not provided in the request body, its value remains unchanged.

    Sample request:

        PUT /integration/api/v1/indicators/by-value/bad-domain.com
        {
            ""value"": ""bad-domain.com"", // Optional, set it to a different value if you want to change the indicator value
            ""score"": 8, // New score for the indicator
            ""status"": ""enabled"", // New status for the indicator
            ""sources"": [""Feed 1""], // New sources for the indicator
            ""ExpiresAt"": ""2023-11-11T02:10:01.1161Z"" // New expiration date for the indicator
        }",
        OperationId = "UpdateIndicatorByValue",
        Tags = new[] { "Indicators" }
    )]
    [SwaggerResponse(
        StatusCodes.Status200OK,
        "Returns the updated indicator data",
        typeof(PublicApiResponse<PublicApiV1IndicatorOutputDto>)
    )]
    [SwaggerResponse(
        StatusCodes.Status400BadRequest,
        "The request is invalid",
        typeof(PublicApiResponse)
    )]
    [SwaggerResponseExample(
        StatusCodes.Status400BadRequest,
        typeof(PublicApiResponse_BadRequestExample)
    )]
    [SwaggerResponse(
        StatusCodes.Status401Unauthorized,
        "The API Key is missing or invalid",
        typeof(PublicApiResponse)
    )]
    [SwaggerResponseExample(
        StatusCodes.Status401Unauthorized,
        typeof(PublicApiResponse_UnauthorizedExample)
    )]
    [SwaggerResponse(
        StatusCodes.Status404NotFound,
        "The indicator with provided value was not found",
        typeof(PublicApiResponse)
    )]
    [SwaggerResponseExample(
        StatusCodes.Status404NotFound,
        typeof(PublicApiResponse_NotFoundExample)
    )]
    [SwaggerResponse(
        StatusCodes.Status500InternalServerError,
        "There was an BrameRix backend error",
        typeof(PublicApiResponse)
    )]
    [SwaggerResponseExample(
        StatusCodes.Status500InternalServerError,
        typeof(PublicApiResponse_InternalServerErrorExample)
    )]
    public async Task<PublicApiResponse<PublicApiV1IndicatorOutputDto>> UpdateIndicatorByValue(
        [FromRoute]
        [SwaggerParameter("Indicator value", Required = true)]
        string value,
        [FromBody]
        [SwaggerParameter("The new data for the indicator", Required = true)]
        PublicApiV1IndicatorInputDto input
    )
    {
        // Overload resolution on the string argument picks the value-based update.
        var result = await _indicatorService.PublicApi_UpdateIndicatorAsync(value, input);
        // No remapping is needed because GenerateApiResponse already produces the public output
        // type.
        var response = PublicApiResponse<PublicApiV1IndicatorOutputDto>.GenerateApiResponse(
            result
        );
        // The HTTP status follows the service result.
        HttpContext.Response.StatusCode = response.Status;
        return response;
    }

    /// <summary>
    /// Applies many updates in one request, each entry naming its target by the id field in the
    /// body rather than by the route.
    /// </summary>
    [HttpPut]
    [Route("bulk-update")]
    [SwaggerOperation(
        Summary = "Bulk updates Indicator(s) by their Ids",
        Description = @"    This endpoint allows for the bulk updating indicator(s) attributes based on their Ids. It is designed to modify existing indicators by providing new values for any of their attributes including score, status, sources, and expiration date.

    The indicator to be updated is identified by the 'id' field payload. This id should match the id of the indicator that needs updating. 

    You can update the indicator's value, score, status, sources, and expiration date.

    Sample request:

        PUT /integration/api/v1/indicators/bulk-update
        [
            {
                ""id"": 1,
                ""value"": ""bad-domain.com"", // optional, set it to a different value if you want to change the indicator value
                ""score"": 9,
                ""status"": ""enabled"",
                ""sources"": [""feed 1""],
                ""ExpiresAt"": ""2023-11-11T02:10:01.1161Z""
            },
            {
                ""id"": 2,
                ""score"": 1,
                ""status"": ""disabled"",
                ""sources"": [""feed  2""],
                ""ExpiresAt"": ""2023-12-11T02:10:01.1161Z""
            }

        ]",
        OperationId = "BulkUpdateIndicators",
        Tags = new[] { "Indicators" }
    )]
    [SwaggerResponse(
        StatusCodes.Status200OK,
        "Indicates a successful update",
        typeof(PublicApiResponse<PublicApiV1IndicatorOutputDto>)
    )]
    [SwaggerResponse(
        StatusCodes.Status400BadRequest,
        "The request is invalid",
        typeof(PublicApiResponse)
    )]
    [SwaggerResponseExample(
        StatusCodes.Status400BadRequest,
        typeof(PublicApiResponse_BadRequestExample)
    )]
    [SwaggerResponse(
        StatusCodes.Status401Unauthorized,
        "The API Key is missing or invalid",
        typeof(PublicApiResponse)
    )]
    [SwaggerResponseExample(
        StatusCodes.Status401Unauthorized,
        typeof(PublicApiResponse_UnauthorizedExample)
    )]
    [SwaggerResponse(
        StatusCodes.Status500InternalServerError,
        "There was an BrameRix backend error",
        typeof(PublicApiResponse)
    )]
    [SwaggerResponseExample(
        StatusCodes.Status500InternalServerError,
        typeof(PublicApiResponse_InternalServerErrorExample)
    )]
    public async Task<PublicApiResponse> BulkUpdateIndicators(
        [FromBody]
        [SwaggerParameter("Array of Indicators data", Required = true)]
        ICollection<PublicApiV1BulkUpdateIndicatorInputDto> input
    )
    {
        // The entire collection goes to the service in one call, so how partial failures and
        // unknown ids are reported depends on that service result.
        var result = await _indicatorService.PublicApi_UpdateIndicatorsAsync(input);
        // Uses the non-generic response, so this action returns status information only and no
        // indicator data.
        var response = PublicApiResponse.GenerateApiResponse(result);
        // Keeps the HTTP code in line with the body's Status.
        HttpContext.Response.StatusCode = response.Status;
        return response;
    }

    /// <summary>
    /// Deletes by numeric id. The parameter has no binding attribute; [ApiController] infers it
    /// from the "{id}" route template because the names match.
    /// </summary>
    [HttpDelete]
    [Route("{id}")]
    [SwaggerOperation(
        Summary = "Deletes an Indicator by Its Id",
        Description = @"This endpoint deletes the indicator by Its Id.

Sample request:

    DELETE /integration/api/v1/indicators/3",
        OperationId = "DeleteIndicator",
        Tags = new[] { "Indicators" }
    )]
    [SwaggerResponse(
        StatusCodes.Status200OK,
        "Returns a success message if the indicator was deleted successfully",
        typeof(PublicApiResponse)
    )]
    [SwaggerResponse(
        StatusCodes.Status400BadRequest,
        "The request is invalid",
        typeof(PublicApiResponse)
    )]
    [SwaggerResponseExample(
        StatusCodes.Status400BadRequest,
        typeof(PublicApiResponse_BadRequestExample)
    )]
    [SwaggerResponse(
        StatusCodes.Status401Unauthorized,
        "The API Key is missing or invalid",
        typeof(PublicApiResponse)
    )]
    [SwaggerResponseExample(
        StatusCodes.Status401Unauthorized,
        typeof(PublicApiResponse_UnauthorizedExample)
    )]
    [SwaggerResponse(
        StatusCodes.Status404NotFound,
        "The indicator with provided id was not found",
        typeof(PublicApiResponse)
    )]
    [SwaggerResponseExample(
        StatusCodes.Status404NotFound,
        typeof(PublicApiResponse_NotFoundExample)
    )]
    [SwaggerResponse(
        StatusCodes.Status500InternalServerError,
        "There was an BrameRix backend error",
        typeof(PublicApiResponse)
    )]
    [SwaggerResponseExample(
        StatusCodes.Status500InternalServerError,
        typeof(PublicApiResponse_InternalServerErrorExample)
    )]
    public async Task<PublicApiResponse> DeleteIndicator(long id)
    {
        // The long overload of DeleteIndicatorAsync; the by-value action calls the string
        // overload.
        var result = await _indicatorService.DeleteIndicatorAsync(id);
        // The result carries status only, with no data.
        var response = PublicApiResponse.GenerateApiResponse(result);
        // A missing id surfaces here as whatever status the service result carries.
        HttpContext.Response.StatusCode = response.Status;
        return response;
    }

    /// <summary>
    /// Deletes one indicator by its value from a single route segment; the binding source is
    /// inferred from the route template, as for the id variant.
    /// </summary>
    [HttpDelete]
    [Route("by-value/{value}")]
    [SwaggerOperation(
        Summary = "Deletes an Indicator by Its Value",
        Description = @"This endpoint deletes the indicator by Its Value.

Sample request:

    DELETE /integration/api/v1/indicators/by-value/malicous-domain.com",
        OperationId = "DeleteIndicatorByValue",
        Tags = new[] { "Indicators" }
    )]
    [SwaggerResponse(
        StatusCodes.Status200OK,
        "Returns a success message if the indicator was deleted successfully",
        typeof(PublicApiResponse)
    )]
    [SwaggerResponse(
        StatusCodes.Status400BadRequest,
        "The request is invalid",
        typeof(PublicApiResponse)
    )]
    [SwaggerResponseExample(
        StatusCodes.Status400BadRequest,
        typeof(PublicApiResponse_BadRequestExample)
    )]
    [SwaggerResponse(
        StatusCodes.Status401Unauthorized,
        "The API Key is missing or invalid",
        typeof(PublicApiResponse)
    )]
    [SwaggerResponseExample(
        StatusCodes.Status401Unauthorized,
        typeof(PublicApiResponse_UnauthorizedExample)
    )]
    [SwaggerResponse(
        StatusCodes.Status404NotFound,
        "The indicator with provided value was not found",
        typeof(PublicApiResponse)
    )]
    [SwaggerResponseExample(
        StatusCodes.Status404NotFound,
        typeof(PublicApiResponse_NotFoundExample)
    )]
    [SwaggerResponse(
        StatusCodes.Status500InternalServerError,
        "There was an BrameRix backend error",
        typeof(PublicApiResponse)
    )]
    [SwaggerResponseExample(
        StatusCodes.Status500InternalServerError,
        typeof(PublicApiResponse_InternalServerErrorExample)
    )]
    public async Task<PublicApiResponse> DeleteIndicatorByValue(string value)
    {
        // The string argument selects the value-based delete overload.
        var result = await _indicatorService.DeleteIndicatorAsync(value);
        var response = PublicApiResponse.GenerateApiResponse(result);
        HttpContext.Response.StatusCode = response.Status;
        return response;
    }

    /// <summary>
    /// Deletes several indicators whose ids arrive as a JSON array in the body, for example [1, 2,
    /// 3].
    /// </summary>
    [HttpPost]
    [Route("bulk-delete")]
    [SwaggerOperation(
        Summary = "Deletes multiple Indicators by their Ids",
        Description = @"This endpoint deletes multiple indicators by their Ids.

Sample request:

    POST /integration/api/v1/indicators/bulk-delete
    [1, 2, 3]",
        OperationId = "BulkDeleteIndicators",
        Tags = new[] { "Indicators" }
    )]
    [SwaggerResponse(
        StatusCodes.Status200OK,
        "Returns a success message if the indicators were deleted successfully",
        typeof(PublicApiResponse)
    )]
    [SwaggerResponse(
        StatusCodes.Status400BadRequest,
        "The request is invalid",
        typeof(PublicApiResponse)
    )]
    [SwaggerResponseExample(
        StatusCodes.Status400BadRequest,
        typeof(PublicApiResponse_BadRequestExample)
    )]
    [SwaggerResponse(
        StatusCodes.Status401Unauthorized,
        "The API Key is missing or invalid",
        typeof(PublicApiResponse)
    )]
    [SwaggerResponseExample(
        StatusCodes.Status401Unauthorized,
        typeof(PublicApiResponse_UnauthorizedExample)
    )]
    [SwaggerResponse(
        StatusCodes.Status404NotFound,
        "None of the supplied indicators with provided ids were found",
        typeof(PublicApiResponse)
    )]
    [SwaggerResponseExample(
        StatusCodes.Status404NotFound,
        typeof(PublicApiResponse_NotFoundExample)
    )]
    [SwaggerResponse(
        StatusCodes.Status500InternalServerError,
        "There was an BrameRix backend error",
        typeof(PublicApiResponse)
    )]
    [SwaggerResponseExample(
        StatusCodes.Status500InternalServerError,
        typeof(PublicApiResponse_InternalServerErrorExample)
    )]
    public async Task<PublicApiResponse> BulkDeleteIndicators([FromBody] ICollection<long> ids)
    {
        // All ids go to the service together; duplicates and unknown ids are passed through as
        // supplied.
        var result = await _indicatorService.DeleteIndicatorsAsync(ids);
        // Builds a status-only response from the batch result.
        var response = PublicApiResponse.GenerateApiResponse(result);
        // The HTTP status reflects the batch as a whole.
        HttpContext.Response.StatusCode = response.Status;
        return response;
    }

    /// <summary>
    /// Shares the method name BulkDeleteIndicators with the id-based action as a C# overload on the
    /// body type. The distinct route and OperationId keep the two apart for routing and Swagger.
    /// The body is a JSON array of strings.
    /// </summary>
    [HttpPost]
    [Route("bulk-delete-by-value")]
    [SwaggerOperation(
        Summary = "Deletes multiple Indicators by their values",
        Description = @"This endpoint deletes multiple indicators by their values.

Sample request:

    POST /integration/api/v1/indicators/bulk-delete-by-value
    [""indicator1.com"", ""indicator2.com"", ""indicator3.com""]",
        OperationId = "BulkDeleteIndicatorsByValue",
        Tags = new[] { "Indicators" }
    )]
    [SwaggerResponse(
        StatusCodes.Status200OK,
        "Returns a success message if the indicators were deleted successfully",
        typeof(PublicApiResponse)
    )]
    [SwaggerResponse(
        StatusCodes.Status400BadRequest,
        "The request is invalid",
        typeof(PublicApiResponse)
    )]
    [SwaggerResponseExample(
        StatusCodes.Status400BadRequest,
        typeof(PublicApiResponse_BadRequestExample)
    )]
    [SwaggerResponse(
        StatusCodes.Status401Unauthorized,
        "The API Key is missing or invalid",
        typeof(PublicApiResponse)
    )]
    [SwaggerResponseExample(
        StatusCodes.Status401Unauthorized,
        typeof(PublicApiResponse_UnauthorizedExample)
    )]
    [SwaggerResponse(
        StatusCodes.Status404NotFound,
        "None of the supplied indicators with provided ids were found",
        typeof(PublicApiResponse)
    )]
    [SwaggerResponseExample(
        StatusCodes.Status404NotFound,
        typeof(PublicApiResponse_NotFoundExample)
    )]
    [SwaggerResponse(
        StatusCodes.Status500InternalServerError,
        "There was an BrameRix backend error",
        typeof(PublicApiResponse)
    )]
    [SwaggerResponseExample(
        StatusCodes.Status500InternalServerError,
        typeof(PublicApiResponse_InternalServerErrorExample)
    )]
    public async Task<PublicApiResponse> BulkDeleteIndicators([FromBody] ICollection<string> values)
    {
        // Uses the string-collection overload of DeleteIndicatorsAsync, passing the values exactly
        // as received.
        var result = await _indicatorService.DeleteIndicatorsAsync(values);
        // A status-only response, the same shape as the id-based bulk delete.
        var response = PublicApiResponse.GenerateApiResponse(result);
        // Mirrors the batch outcome in the HTTP status line before returning.
        HttpContext.Response.StatusCode = response.Status;
        return response;
    }
}
