/*
 * Concrete, public form of GenericResponse that services use to report a success flag, a
 * ResponseStatus, and an optional description, warnings and Data. Each constructor forwards to a
 * protected base constructor. GenerateApiResponse later turns these results into a
 * PublicApiResponse.
 */
using Microsoft.AspNetCore.Mvc;
using BrameRix.Dtos.ClusterDtos;
using BrameRix.Models;

namespace BrameRix.Infrastructure.ResponseHandler
{
    public class ServiceResponse<T> : GenericResponse<T>
    {
        public ServiceResponse(bool success, ResponseStatus statusCode, 
            (ClusterOutputDto? Dto, Cluster? Model) data) 
            : base(success, statusCode)
        {
        }
        
        public ServiceResponse(bool success, ResponseStatus statusCode, string description) : 
            base(success, statusCode, description)
        {
        }
        
        public ServiceResponse(bool success, ResponseStatus statusCode, string description, ICollection<string> warnings) : 
            base(success, statusCode, description, warnings)
        {
        }

        /// <summary>
        /// When T is string, a call whose third argument is a string binds to the description
        /// overload, because the non-generic string parameter is more specific than T; Data then
        /// stays null.
        /// </summary>
        public ServiceResponse(bool success, ResponseStatus statusCode, T data) : base(success, statusCode, data)
        {
        }
        
        public ServiceResponse(bool success, ResponseStatus statusCode, string description, T data) : 
            base(success, statusCode, description, data)
        {
        }
        
        public ServiceResponse(bool success, ResponseStatus statusCode, ICollection<string> warnings, T data) 
            : base(success, statusCode, warnings, data)
        {
        }
        
        public ServiceResponse(bool success, ResponseStatus statusCode) 
            : base(success, statusCode)
        {
        }
        
        public ServiceResponse(bool success, ResponseStatus statusCode, ICollection<string> warnings) 
            : base(success, statusCode, warnings)
        {
        }
    }
}
