// Stand-in for the AWSSDK.NetworkFirewall package (not served here), written from the project's callers
// and the SDK's public API reference. The service exceptions the project catches.
using System.Net;
using Amazon.Runtime;

namespace Amazon.NetworkFirewall
{
    public class AmazonNetworkFirewallException : AmazonServiceException
    {
        public AmazonNetworkFirewallException(string message) : base(message) { }

        public AmazonNetworkFirewallException(string message, ErrorType errorType, string errorCode, string requestId,
            HttpStatusCode statusCode) : base(message, errorType, errorCode, requestId, statusCode) { }
    }
}

namespace Amazon.NetworkFirewall.Model
{
    /// <summary>
    /// The in-memory client never raises this, InternalServerErrorException or ThrottlingException;
    /// only the service can return them.
    /// </summary>
    public class InsufficientCapacityException : AmazonNetworkFirewallException
    {
        public InsufficientCapacityException(string message) : base(message) { }

        public InsufficientCapacityException(string message, ErrorType errorType, string errorCode, string requestId,
            HttpStatusCode statusCode) : base(message, errorType, errorCode, requestId, statusCode) { }
    }

    public class InternalServerErrorException : AmazonNetworkFirewallException
    {
        public InternalServerErrorException(string message) : base(message) { }

        public InternalServerErrorException(string message, ErrorType errorType, string errorCode, string requestId,
            HttpStatusCode statusCode) : base(message, errorType, errorCode, requestId, statusCode) { }
    }

    public class InvalidRequestException : AmazonNetworkFirewallException
    {
        public InvalidRequestException(string message) : base(message) { }

        public InvalidRequestException(string message, ErrorType errorType, string errorCode, string requestId,
            HttpStatusCode statusCode) : base(message, errorType, errorCode, requestId, statusCode) { }
    }

    public class InvalidTokenException : AmazonNetworkFirewallException
    {
        public InvalidTokenException(string message) : base(message) { }

        public InvalidTokenException(string message, ErrorType errorType, string errorCode, string requestId,
            HttpStatusCode statusCode) : base(message, errorType, errorCode, requestId, statusCode) { }
    }

    public class LimitExceededException : AmazonNetworkFirewallException
    {
        public LimitExceededException(string message) : base(message) { }

        public LimitExceededException(string message, ErrorType errorType, string errorCode, string requestId,
            HttpStatusCode statusCode) : base(message, errorType, errorCode, requestId, statusCode) { }
    }

    public class ResourceNotFoundException : AmazonNetworkFirewallException
    {
        public ResourceNotFoundException(string message) : base(message) { }

        public ResourceNotFoundException(string message, ErrorType errorType, string errorCode, string requestId,
            HttpStatusCode statusCode) : base(message, errorType, errorCode, requestId, statusCode) { }
    }

    public class ThrottlingException : AmazonNetworkFirewallException
    {
        public ThrottlingException(string message) : base(message) { }

        public ThrottlingException(string message, ErrorType errorType, string errorCode, string requestId,
            HttpStatusCode statusCode) : base(message, errorType, errorCode, requestId, statusCode) { }
    }
}
