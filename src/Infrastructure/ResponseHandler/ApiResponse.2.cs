/*
 * Response envelope with a success flag, integer status, and optional description and warnings but
 * no data payload; each constructor sets only its own arguments, so any property it omits stays
 * null.
 */
using Microsoft.AspNetCore.Mvc;

namespace BrameRix.Infrastructure.ResponseHandler
{
    public class ApiResponse
    {
        public bool Success { get; set; }
        /// <summary>
        /// Status is a plain int here, unlike the ResponseStatus enum used by GenericResponse.
        /// </summary>
        public int Status { get; set; }
        public string? Description { get; set; }
        public ICollection<string>? Warnings { get; set; }

        public ApiResponse(bool success, int status)
        {
            Success = success;
            Status = status;
        }
        
        public ApiResponse(bool success, int status, ICollection<string> warnings)
        {
            Success = success;
            Status = status;
            Warnings = warnings;
        }

        public ApiResponse(bool success, int status, string description)
        {
            Success = success;
            Status = status;
            Description = description;
        }
        
        public ApiResponse(bool success, int status, string description, ICollection<string> warnings)
        {
            Success = success;
            Status = status;
            Description = description;
            Warnings = warnings;
        }
    }
}
