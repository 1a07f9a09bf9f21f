/*
 * Marks an error as a startup configuration problem and finds one wrapped inside other exceptions.
 * FindIn checks the given exception, then each InnerException in turn, and returns the first match
 * or null.
 */
namespace BrameRix.Infrastructure;

public sealed class StartupConfigurationException : InvalidOperationException
{
    public StartupConfigurationException(string message) : base(message)
    {
    }

    public StartupConfigurationException(string message, Exception innerException) : base(message, innerException)
    {
    }

    /// <summary>
    /// Walks the inner-exception chain (at most ten levels) looking for a startup configuration error.
    /// </summary>
    public static StartupConfigurationException? FindIn(Exception exception)
    {
        Exception? current = exception;
        // Only the first ten links of the InnerException chain are checked. For an
        // AggregateException only its first inner exception is followed, so a match nested deeper
        // or among its other inner exceptions returns null.
        for (int depth = 0; current != null && depth < 10; current = current.InnerException, depth++)
        {
            if (current is StartupConfigurationException startupException)
            {
                return startupException;
            }
        }

        return null;
    }
}
