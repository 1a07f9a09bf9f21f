/*
 * Abstract base for typed response envelopes that carry a success flag, a ResponseStatus code, an
 * optional description and warnings, and an optional Data payload. Its protected constructors
 * cover combinations of these fields, and whatever a constructor does not take is left at its
 * default. Derived classes such as ServiceResponse expose these constructors publicly.
 */
using Microsoft.AspNetCore.Mvc;
using BrameRix.Models;

namespace BrameRix.Infrastructure.ResponseHandler
{
    public abstract class GenericResponse<T>
    {
        public bool Success { get; set; }
        /// <summary>
        /// StatusCode is the enum; it becomes a numeric HTTP code only when GenerateApiResponse
        /// converts the response to PublicApiResponse.
        /// </summary>
        public ResponseStatus StatusCode { get; set; }
        public string? Description { get; set; }
        public ICollection<string>? Warnings { get; set; }
        /// <summary>
        /// For a value-type T, T? without a struct constraint is just T, so Data defaults to 0 or
        /// the struct default rather than null.
        /// </summary>
        public T? Data { get; set; }

        /// <summary>
        /// Constructors without a data parameter leave Data at default(T), and those without
        /// description or warnings leave those null.
        /// </summary>
        protected GenericResponse(bool success, ResponseStatus statusCode)
        {
            Success = success;
            StatusCode = statusCode;
        }
        
        protected GenericResponse(bool success, ResponseStatus statusCode, ICollection<string> warnings)
        {
            Success = success;
            StatusCode = statusCode;
            Warnings = warnings;
        }

        protected GenericResponse(bool success, ResponseStatus statusCode, string description)
        {
            Success = success;
            StatusCode = statusCode;
            Description = description;
        }
        
        protected GenericResponse(bool success, ResponseStatus statusCode, string description, ICollection<string> warnings)
        {
            Success = success;
            StatusCode = statusCode;
            Description = description;
            Warnings = warnings;
        }
        
        protected GenericResponse(bool success, ResponseStatus statusCode, string description, 
            ICollection<string> warnings, T data)
        {
            Success = success;
            StatusCode = statusCode;
            Description = description;
            Warnings = warnings;
            Data = data;
        }
        
        protected GenericResponse(bool success, ResponseStatus statusCode, T data)
        {
            Success = success;
            StatusCode = statusCode;
            Data = data;
        }
        
        protected GenericResponse(bool success, ResponseStatus statusCode, ICollection<string> warnings, T data)
        {
            Success = success;
            StatusCode = statusCode;
            Warnings = warnings;
            Data = data;
        }
        
        protected GenericResponse(bool success, ResponseStatus statusCode, string description, T data)
        {
            Success = success;
            StatusCode = statusCode;
            Description = description;
            Data = data;
        }
    }
}
