/*
 * Holds the common envelope of a response: a success flag, a status code, and an optional
 * description, warnings and payload. Each constructor sets Success and StatusCode plus one
 * combination of the other three. Any field a constructor does not take keeps its default, so a
 * caller picks the overload matching the fields it wants filled. Setters are public, so values can
 * also change after construction.
 */
namespace BrameRix.Infrastructure.ResponseHandler
{
    public abstract class GenericResponce<T>
    {
        public bool Success { get; set; }
        public ResponseStatus StatusCode { get; set; }
        public string? Description { get; set; }
        public ICollection<string>? Warnings { get; set; }
        /// <summary>
        /// T is unconstrained, so for a value type T? is just T. An int payload left unset reads as
        /// 0, not null.
        /// </summary>
        public T? Data { get; set; }

        #region Constructors
        public GenericResponce(
            bool success,
            ResponseStatus statusCode)
        {
            Success = success;
            StatusCode = statusCode;
        }
        public GenericResponce(
            bool success,
            ResponseStatus statusCode,
            ICollection<string> warnings)
        {
            Success= success;
            StatusCode = statusCode;
            Warnings = warnings;
        }

        /// <summary>
        /// No constructor checks its arguments, so a null description or warnings collection is
        /// stored as given.
        /// </summary>
        public GenericResponce(
            bool success,
            ResponseStatus statusCode,
            string description)
        {
            Success = success;
            StatusCode = statusCode;
            Description = description;
        }

        public GenericResponce(
            bool success,
            ResponseStatus statusCode,
            string description,
            ICollection<string> warnings)
        {
            Success = success;
            StatusCode = statusCode;
            Description = description;
            Warnings = warnings;
        }

        public GenericResponce(
            bool success,
            ResponseStatus statusCode,
            T data)
        {
            Success= success;
            StatusCode = statusCode;
            Data = data;
        }

        public GenericResponce(
            bool success,
            ResponseStatus statusCode,
            ICollection<string> warnings,
            T data)
        {
            Success = success;
            StatusCode = statusCode;
            Warnings = warnings;
            Data = data;
        }

        public GenericResponce(
            bool success,
            ResponseStatus statusCode,
            string description,
            T data)
        {
            Success = success;
            StatusCode = statusCode;
            Description = description;
            Data = data;
        }
        #endregion
    }
}
