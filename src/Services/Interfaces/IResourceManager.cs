/*
 * Limits concurrency by category with three SemaphoreSlim instances, for CPU-bound, I/O-bound and
 * database work. Each category has a generic and a non-generic Execute method that takes the
 * operation as a delegate, an operation name and an optional cancellation token, so callers pass
 * their work in rather than handling the semaphores.
 */
namespace BrameRix.Services.Interfaces;

public interface IResourceManager
{
    SemaphoreSlim CpuIntensiveOperationsSemaphore { get; }
    SemaphoreSlim IoIntensiveOperationsSemaphore { get; }
    SemaphoreSlim DatabaseOperationsSemaphore { get; }
    int MaxConcurrentOperations { get; }

    Task<T> ExecuteWithCpuSemaphoreAsync<T>(Func<Task<T>> operation, string operationName, CancellationToken cancellationToken = default);
    Task ExecuteWithCpuSemaphoreAsync(Func<Task> operation, string operationName, CancellationToken cancellationToken = default);
    
    Task<T> ExecuteWithIoSemaphoreAsync<T>(Func<Task<T>> operation, string operationName, CancellationToken cancellationToken = default);
    Task ExecuteWithIoSemaphoreAsync(Func<Task> operation, string operationName, CancellationToken cancellationToken = default);
    
    Task<T> ExecuteWithDatabaseSemaphoreAsync<T>(Func<Task<T>> operation, string operationName, CancellationToken cancellationToken = default);
    Task ExecuteWithDatabaseSemaphoreAsync(Func<Task> operation, string operationName, CancellationToken cancellationToken = default);
}
