/*
 * Typed envelope returned by the public API that mirrors GenericResponse's fields but uses an
 * integer HTTP status instead of the ResponseStatus enum. Constructors set only the fields they
 * receive. GenerateApiResponse converts a service-layer ServiceResponse into this form by
 * translating its status to 200, 400, 401, 404 or 500 and choosing which of description, warnings
 * and data to carry over.
 */
using Microsoft.AspNetCore.Mvc;
using BrameRix.Models;

namespace BrameRix.Infrastructure.ResponseHandler
{
    public class PublicApiResponse<T>
    {
        public bool Success { get; set; }
        public int Status { get; set; }
        public string? Description { get; set; }
        public ICollection<string>? Warnings { get; set; }
        public T? Data { get; set; }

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
        
        public PublicApiResponse(bool success, int status, string description, 
            ICollection<string> warnings, T data)
        {
            Success = success;
            Status = status;
            Description = description;
            Warnings = warnings;
            Data = data;
        }
        
        public PublicApiResponse(bool success, int status, T data)
        {
            Success = success;
            Status = status;
            Data = data;
        }
        
        public PublicApiResponse(bool success, int status, ICollection<string> warnings, T data)
        {
            Success = success;
            Status = status;
            Warnings = warnings;
            Data = data;
        }
        
        public PublicApiResponse(bool success, int status, string description, T data)
        {
            Success = success;
            Status = status;
            Description = description;
            Data = data;
        }

        /// <summary>
        /// The method's own T shadows the class's T and is inferred from the argument, so the class
        /// type argument at the call site does not constrain it.
        /// </summary>
        public static PublicApiResponse<T> GenerateApiResponse<T>(ServiceResponse<T> result)
        {
            // Ok keeps Description and Data but drops Warnings, and OkWithWarnings is the only
            // case that keeps all three. Unauthorized, BadRequest and NotFound carry only the
            // description and drop Data. Any other status value becomes 500. Success is copied
            // from the result rather than derived from the status.
            return result.StatusCode switch
            {
                ResponseStatus.Ok => new PublicApiResponse<T>(result.Success, 200, result.Description, result.Data),
                ResponseStatus.OkWithWarnings => new PublicApiResponse<T>(result.Success, 200, result.Description, result.Warnings, result.Data),
                ResponseStatus.Unauthorized => new PublicApiResponse<T>(result.Success, 401, result.Description),
                ResponseStatus.BadRequest => new PublicApiResponse<T>(result.Success, 400, result.Description),
                ResponseStatus.NotFound => new PublicApiResponse<T>(result.Success, 404, result.Description),
                _ => new PublicApiResponse<T>(result.Success, 500, result.Description)
            };
        }
    }
}
