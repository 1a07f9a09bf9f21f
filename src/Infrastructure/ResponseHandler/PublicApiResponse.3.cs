/*
 * Data-less envelope for public API results, holding a success flag, integer HTTP status, and
 * optional description and warnings. GenerateApiResponse turns a ServiceResponse<object?> into
 * this shape using the same status translation as the generic form but discards the result's Data,
 * so it fits operations that report only an outcome.
 */
using Microsoft.AspNetCore.Mvc;
using BrameRix.Helpers;
using Swashbuckle.AspNetCore.Filters;

namespace BrameRix.Infrastructure.ResponseHandler
{
    [CustomSwaggerSchemaId("ApiResponse")]
    public class PublicApiResponse
    {
        public bool Success { get; set; }
        public int Status { get; set; }
        public string? Description { get; set; }
        public ICollection<string>? Warnings { get; set; }

        public PublicApiResponse(bool success, int status)
        {
            Success = success;
            Status = status;
        }
        
        public PublicApiResponse(bool success, int status, ICollection<string> warnings)
        {
            Success = success;
            Status = status;
            Warnings = warnings;
        }

        public PublicApiResponse(bool success, int status, string description)
        {
            Success = success;
            Status = status;
            Description = description;
        }
        
        public PublicApiResponse(bool success, int status, string description, ICollection<string> warnings)
        {
            Success = success;
            Status = status;
            Description = description;
            Warnings = warnings;
        }

        /// <summary>
        /// Only ServiceResponse&lt;object?&gt; is accepted, so a result typed with another T has to
        /// use the generic overload instead.
        /// </summary>
        public static PublicApiResponse GenerateApiResponse(ServiceResponse<object?> result)
        {
            // Ok and OkWithWarnings both map to 200, and only OkWithWarnings keeps warnings.
            // Unauthorized, BadRequest and NotFound map to 401, 400 and 404, and any other status
            // maps to 500.
            return result.StatusCode switch
            {
                ResponseStatus.Ok => new PublicApiResponse(result.Success, 200, result.Description),
                ResponseStatus.OkWithWarnings => new PublicApiResponse(result.Success, 200, result.Description, result.Warnings),
                ResponseStatus.Unauthorized => new PublicApiResponse(result.Success, 401, result.Description),
                ResponseStatus.BadRequest => new PublicApiResponse(result.Success, 400, result.Description),
                ResponseStatus.NotFound => new PublicApiResponse(result.Success, 404, result.Description),
                _ => new PublicApiResponse(result.Success, 500, result.Description)
            };
        }
    }
}
