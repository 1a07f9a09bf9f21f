/*
 * Concrete response type with no state or logic of its own. Each constructor passes its arguments
 * unchanged to the base constructor that has the same parameter list, so callers choose the
 * overload that matches which of description, warnings and data they want filled.
 */
namespace BrameRix.Infrastructure.ResponseHandler
{
    public class ApiResponse<T> : GenericResponse<T>
    {
        #region Constructors
        public ApiResponse(bool success, ResponseStatus statusCode) : base(success, statusCode)
        {
        }
        public ApiResponse(
            bool success,
            ResponseStatus statusCode,
            ICollection<string> warnings) : base(success, statusCode, warnings)
        {
        }

        public ApiResponse(
            bool success,
            ResponseStatus statusCode,
            string description) : base(success, statusCode, description)
        {
        }

        public ApiResponse(
            bool success,
            ResponseStatus statusCode,
            string description,
            ICollection<string> warnings) : base(success, statusCode, description, warnings)
        {
        }

        /// <summary>
        /// When T is string, a call whose third argument is a string binds to the description
        /// constructor rather than this one. C# prefers the parameter declared as string over one
        /// declared as T when both match. The same holds for the warnings overload when T is
        /// ICollection&lt;string&gt;.
        /// </summary>
        public ApiResponse(
            bool success,
            ResponseStatus statusCode,
            T data) : base(success, statusCode, data)
        {
        }

        public ApiResponse(
            bool success,
            ResponseStatus statusCode,
            ICollection<string> warnings,
            T data) : base(success, statusCode, warnings, data)
        {
        }

        public ApiResponse(
            bool success,
            ResponseStatus statusCode,
            string description,
            T data) : base(success, statusCode, description, data)
        {

        }

        #endregion
    }
}
