namespace BrameRix.Infrastructure.ResponseHandler
{
    public class ApiResponce<T> : GenericResponce<T>
    {
        #region Constructors
        public ApiResponce(bool success, ResponseStatus statusCode) : base(success, statusCode)
        {
        }
        public ApiResponce(
            bool success,
            ResponseStatus statusCode,
            ICollection<string> warnings) : base(success, statusCode, warnings)
        {
        }

        public ApiResponce(
            bool success,
            ResponseStatus statusCode,
            string description) : base(success, statusCode, description)
        {
        }

        public ApiResponce(
            bool success,
            ResponseStatus statusCode,
            string description,
            ICollection<string> warnings) : base(success, statusCode, description, warnings)
        {
        }

        public ApiResponce(
            bool success,
            ResponseStatus statusCode,
            T data) : base(success, statusCode, data)
        {
        }

        public ApiResponce(
            bool success,
            ResponseStatus statusCode,
            ICollection<string> warnings,
            T data) : base(success, statusCode, warnings, data)
        {
        }

        public ApiResponce(
            bool success,
            ResponseStatus statusCode,
            string description,
            T data) : base(success, statusCode, description, data)
        {

        }

        #endregion
    }
}
