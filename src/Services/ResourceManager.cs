using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using BrameRix.Services.Interfaces;
using BrameRix.Infrastructure.Extensions;

namespace BrameRix.Services
{
    /// <summary>
    /// Centralized resource manager for system-wide operations with prioritized resource allocation
    /// to prevent resource exhaustion through type-specific semaphore pools while maintaining global control.
    /// </summary>
    public class ResourceManager : IResourceManager, IDisposable
    {
        #region Private Fields

        private readonly ILogger<ResourceManager> _logger;
        private readonly int _maxConcurrentOperations;
        private readonly SemaphoreSlim _globalResourcePool;
        private readonly ConcurrentDictionary<string, int> _operationCounters;
        
        private readonly int _cpuLimit;
        private readonly int _ioLimit;
        private readonly int _databaseLimit;

        private volatile int _highPressureOperations = 0;
        private DateTime? _highUtilizationStartTime = null;
        private DateTime? _highCpuUtilizationStartTime = null;
        private DateTime? _highDatabaseUtilizationStartTime = null;
        
        // Monitoring Constants
        private const double HIGH_PRESSURE_THRESHOLD = 0.9;
        private const double MEDIUM_PRESSURE_THRESHOLD = 0.7;
        private const double MONITORING_TRIGGER_THRESHOLD = 0.8;
        private const double OPERATION_TYPE_UTILIZATION_THRESHOLD = 0.9;
        
        private bool _disposed = false;
        private readonly object _allocationLock = new object();
        private DateTime _lastMonitoringCheck = DateTime.MinValue;
        private readonly TimeSpan _minMonitoringInterval = TimeSpan.FromSeconds(30);
        private readonly TimeSpan _maxMonitoringInterval = TimeSpan.FromMinutes(5);
        
        // Sustained High Utilization Tracking (based on duration of sustained utilization)
        private readonly TimeSpan _sustainedUtilizationWarningThreshold = TimeSpan.FromMinutes(2);   // Duration before logging sustained high utilization
        private readonly TimeSpan _sustainedUtilizationCriticalThreshold = TimeSpan.FromMinutes(5);  // Duration before logging critical sustained high utilization

        #endregion

        #region Public Semaphore Properties

        public SemaphoreSlim CpuIntensiveOperationsSemaphore { get; }
        public SemaphoreSlim IoIntensiveOperationsSemaphore { get; }
        public SemaphoreSlim DatabaseOperationsSemaphore { get; }
        public int MaxConcurrentOperations => _maxConcurrentOperations;

        #endregion

        #region Constructor

        public ResourceManager(ILogger<ResourceManager> logger)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));

            _maxConcurrentOperations = CalculateOptimalConcurrency();
            _globalResourcePool = new SemaphoreSlim(_maxConcurrentOperations, _maxConcurrentOperations);
            _operationCounters = new ConcurrentDictionary<string, int>();
            _operationCounters["cpu"] = 0;
            _operationCounters["io"] = 0;
            _operationCounters["database"] = 0;

            _cpuLimit = Math.Max(4, (int)Math.Ceiling(_maxConcurrentOperations * MONITORING_TRIGGER_THRESHOLD)); // -> 80% of the global pool
            _ioLimit = _maxConcurrentOperations;  // Full resource operations utilization should be fine for I/O bound operations since it's mostly time-window based
            _databaseLimit = Math.Max(4, (int)Math.Ceiling(_maxConcurrentOperations * 0.5));  // -> 50% of the global pool

            CpuIntensiveOperationsSemaphore = new SemaphoreSlim(_cpuLimit, _cpuLimit);
            IoIntensiveOperationsSemaphore = new SemaphoreSlim(_ioLimit, _ioLimit);
            DatabaseOperationsSemaphore = new SemaphoreSlim(_databaseLimit, _databaseLimit);

            _logger.LogTrace("ResourceManager initialized - Global pool: {GlobalPool}, Fixed limits - CPU: {CpuLimit}, I/O: {IoLimit}, Database: {DbLimit} (System Cores: {ProcessorCount})",
                _maxConcurrentOperations, _cpuLimit, _ioLimit, _databaseLimit, Environment.ProcessorCount);
        }

        #endregion

        #region Public Execution Methods

        /// <summary>
        /// Executes an operation with typed resource locking using dedicated semaphores for cpu-intensive operations.
        /// </summary>
        /// <typeparam name="T">The return type of the operation.</typeparam>
        /// <param name="operation">The async operation to execute.</param>
        /// <param name="operationName">A descriptive name for performance tracking.</param>
        /// <param name="cancellationToken">A cancellation token to propagate notification that operations should be canceled.</param>
        /// <returns>The result of the operation.</returns>
        public async Task<T> ExecuteWithCpuSemaphoreAsync<T>(
            Func<Task<T>> operation,
            string operationName,
            CancellationToken cancellationToken = default)
        {
            if (operation == null) throw new ArgumentNullException(nameof(operation));
            if (string.IsNullOrWhiteSpace(operationName))
                throw new ArgumentException("Operation name cannot be null or empty", nameof(operationName));

            // Acquire global resource from global resource pool and CPU-specific semaphore as well
            var result = await ExecuteWithAdaptiveResourcesAsync(operation, operationName, "cpu", CpuIntensiveOperationsSemaphore, cancellationToken);
            return result;
        }

        /// <summary>
        /// Executes an operation with typed resource locking using dedicated semaphores for cpu-intensive operations.
        /// </summary>
        /// <param name="operation">The async operation to execute.</param>
        /// <param name="operationName">A descriptive name for performance tracking.</param>
        /// <param name="cancellationToken">A cancellation token to propagate notification that operations should be canceled.</param>
        /// <returns>The result of the operation.</returns>
        public async Task ExecuteWithCpuSemaphoreAsync(
            Func<Task> operation,
            string operationName,
            CancellationToken cancellationToken = default)
        {
            if (operation == null) throw new ArgumentNullException(nameof(operation));
            if (string.IsNullOrWhiteSpace(operationName))
                throw new ArgumentException("Operation name cannot be null or empty", nameof(operationName));

            // Acquire global resource from global resource pool and CPU-specific semaphore as well
            await ExecuteWithAdaptiveResourcesAsync(async () =>
            {
                await operation();
                return true;
            }, operationName, "cpu", CpuIntensiveOperationsSemaphore, cancellationToken);
        }

        /// <summary>
        /// Executes an operation with typed resource locking using dedicated semaphores for i/o-intensive operations.
        /// </summary>
        /// <typeparam name="T">The return type of the operation.</typeparam>
        /// <param name="operation">The async operation to execute.</param>
        /// <param name="operationName">A descriptive name for performance tracking.</param>
        /// <param name="cancellationToken">A cancellation token to propagate notification that operations should be canceled.</param>
        /// <returns>The result of the operation.</returns>
        public async Task<T> ExecuteWithIoSemaphoreAsync<T>(
            Func<Task<T>> operation,
            string operationName,
            CancellationToken cancellationToken = default)
        {
            if (operation == null) throw new ArgumentNullException(nameof(operation));
            if (string.IsNullOrWhiteSpace(operationName))
                throw new ArgumentException("Operation name cannot be null or empty", nameof(operationName));

            // Acquire global resource from global resource pool and i/o-specific semaphore as well
            var result = await ExecuteWithAdaptiveResourcesAsync(operation, operationName, "io", IoIntensiveOperationsSemaphore, cancellationToken);
            return result;
         }

        /// <summary>
        /// Executes an operation with typed resource locking using dedicated semaphores for i/o-intensive operations.
        /// </summary>
        /// <param name="operation">The async operation to execute.</param>
        /// <param name="operationName">A descriptive name for performance tracking.</param>
        /// <param name="cancellationToken">A cancellation token to propagate notification that operations should be canceled.</param>
        /// <returns>The result of the operation.</returns>
        public async Task ExecuteWithIoSemaphoreAsync(
            Func<Task> operation,
            string operationName,
            CancellationToken cancellationToken = default)
        {
            if (operation == null) throw new ArgumentNullException(nameof(operation));
            if (string.IsNullOrWhiteSpace(operationName))
                throw new ArgumentException("Operation name cannot be null or empty", nameof(operationName));

            // Acquire global resource from global resource pool and i/o-specific semaphore as well
            await ExecuteWithAdaptiveResourcesAsync(async () =>
            {
                await operation();
                return true;
            }, operationName, "io", IoIntensiveOperationsSemaphore, cancellationToken);
        }

        /// <summary>
        /// Executes an operation with typed resource locking using dedicated semaphores for database operations.
        /// </summary>
        /// <typeparam name="T">The return type of the operation.</typeparam>
        /// <param name="operation">The async operation to execute.</param>
        /// <param name="operationName">A descriptive name for performance tracking.</param>
        /// <param name="cancellationToken">A cancellation token to propagate notification that operations should be canceled.</param>
        /// <returns>The result of the operation.</returns>
        public async Task<T> ExecuteWithDatabaseSemaphoreAsync<T>(
            Func<Task<T>> operation,
            string operationName,
            CancellationToken cancellationToken = default)
        {
            if (operation == null) throw new ArgumentNullException(nameof(operation));
            if (string.IsNullOrWhiteSpace(operationName))
                throw new ArgumentException("Operation name cannot be null or empty", nameof(operationName));

            // Acquire global resource from global resource pool and database-specific semaphore as well
            var result = await ExecuteWithAdaptiveResourcesAsync(operation, operationName, "database", DatabaseOperationsSemaphore, cancellationToken);

            return result;
        }

        /// <summary>
        /// Executes an operation with typed resource locking using dedicated semaphores for database operations.
        /// </summary>
        /// <param name="operation">The async operation to execute.</param>
        /// <param name="operationName">A descriptive name for performance tracking.</param>
        /// <param name="cancellationToken">A cancellation token to propagate notification that operations should be canceled.</param>
        /// <returns>The result of the operation.</returns>
        public async Task ExecuteWithDatabaseSemaphoreAsync(
            Func<Task> operation,
            string operationName,
            CancellationToken cancellationToken = default)
        {
            if (operation == null) throw new ArgumentNullException(nameof(operation));
            if (string.IsNullOrWhiteSpace(operationName))
                throw new ArgumentException("Operation name cannot be null or empty", nameof(operationName));

            // Acquire global resource from global resource pool and database-specific semaphore as well
            await ExecuteWithAdaptiveResourcesAsync(async () =>
            {
                await operation();
                return true;
            }, operationName, "database", DatabaseOperationsSemaphore, cancellationToken);
        }

        #endregion

        #region Private Execution Helpers

        /// <summary>
        /// Core resource management method with hierarchical resource allocation:
        /// 1. Acquire typed resource (provides operation type-specific concurrency control)
        /// 2. Acquire global resource (prevents total system overload)
        /// 3. Execute the operation with both guarantees
        /// 4. Release resources in reverse order
        /// 
        /// This ensures that total system load never exceeds the configured maximum while also preventing resource starvation and operation type mix to ensure fair allocation of resources.
        /// </summary>
        private async Task<T> ExecuteWithAdaptiveResourcesAsync<T>(
            Func<Task<T>> operation,
            string operationName,
            string operationType,
            SemaphoreSlim primarySemaphore,
            CancellationToken cancellationToken = default)
        {
            // Always acquire specific operation type semaphore first - e.g. cpu-intensive
            // (This will provide operation type-specific concurrency control)
            await primarySemaphore.WaitAsync(cancellationToken);

            // Then acquire global resource (this preventing total system overload)
            try
            {
                await _globalResourcePool.WaitAsync(cancellationToken);
            }
            catch
            {
                primarySemaphore.Release();
                throw;
            }

            try
            {
                _operationCounters.AddOrUpdate(operationType, 1, (key, value) => value + 1);
                
                var globalAvailable = _globalResourcePool.CurrentCount;
                var specificAvailable = primarySemaphore.CurrentCount;
                var currentOperationTypeCount = _operationCounters[operationType];

                _logger.LogTraceIfDebugBuild("Starting {Type} operation: {Operation} (current operation type count: {Current}, global: {GlobalAvailable}/{TotalGlobal}, specific: {TypeAvailable})",
                    operationType, operationName, currentOperationTypeCount, globalAvailable, _maxConcurrentOperations, specificAvailable);

                // Execute the actual operation
                var result = await operation();

                // After operation completes, monitor overall resource utilization
                MonitorResourceUtilization();
                
                return result;
            }
            finally
            {
                _operationCounters.AddOrUpdate(operationType, 0, (key, value) => Math.Max(0, value - 1));

                // Release resources in reverse order (global first, then specific)
                _globalResourcePool.Release();
                primarySemaphore.Release();

                var globalAvailable = _globalResourcePool.CurrentCount;
                var currentOperationTypeCount = _operationCounters[operationType];

                _logger.LogTraceIfDebugBuild("Completed {Type} operation: {Operation} (current operation type count: {Current}, global: {GlobalAvailable}/{TotalGlobal})",
                    operationType, operationName, currentOperationTypeCount, globalAvailable, _maxConcurrentOperations);
            }
        }

        /// <summary>
        /// Monitors resource utilization and suggests optimizations for perpetual system optimizations and efficiency.
        /// </summary>
        private void MonitorResourceUtilization()
        {
            var now = DateTime.UtcNow;
            var globalUtilization =
                (double)(_maxConcurrentOperations - _globalResourcePool.CurrentCount) / _maxConcurrentOperations;

            // Track high pressure operations using atomic counter for thread safety
            if (globalUtilization > MONITORING_TRIGGER_THRESHOLD)
            {
                Interlocked.Increment(ref _highPressureOperations);
            }

            // Only perform monitoring if enough time has passed AND conditions warrant it
            var shouldMonitor = ShouldPerformMonitoringCheck(now, globalUtilization);
            if (!shouldMonitor) return;

            lock (_allocationLock)
            {
                // Double-check the conditions within the lock
                if (now - _lastMonitoringCheck < _minMonitoringInterval) return;
                _lastMonitoringCheck = now;

                var cpuOps = _operationCounters["cpu"];
                var ioOps = _operationCounters["io"];
                var dbOps = _operationCounters["database"];
                var highPressureOps = Interlocked.Exchange(ref _highPressureOperations, 0);

                // Using fixed CPU limit for monitoring calculations
                var cpuUtilization = _cpuLimit > 0 ? (double)cpuOps / _cpuLimit * 100 : 0;
                var ioUtilization = _ioLimit > 0 ? (double)ioOps / _ioLimit * 100 : 0;
                var databaseUtilization = _databaseLimit > 0 ? (double)dbOps / _databaseLimit * 100 : 0;

                _logger.LogTrace(
                    "Resource Utilization Report - Global: {GlobalUtil:F1}% ({GlobalUsed}/{GlobalMax}), CPU: {CpuUtil:F1}% ({CpuUsed}/{CpuMax}), I/O: {IoUtil:F1}% ({IoUsed}/{IoMax}), DB: {DbUtil:F1}% ({DbUsed}/{DbMax}), High-pressure ops in period: {PressureOps}",
                    globalUtilization * 100,
                    _maxConcurrentOperations - _globalResourcePool.CurrentCount, _maxConcurrentOperations,
                    cpuUtilization, cpuOps, _cpuLimit,
                    ioUtilization, ioOps, _ioLimit,
                    databaseUtilization, dbOps, _databaseLimit,
                    highPressureOps);

                // Track sustained high global utilization
                TrackSustainedUtilization(ref _highUtilizationStartTime, globalUtilization > OPERATION_TYPE_UTILIZATION_THRESHOLD, now,
                    "Global", globalUtilization * 100, 
                    "Consider reviewing system capacity or scaling resources.");

                // Track sustained high CPU utilization
                TrackSustainedUtilization(ref _highCpuUtilizationStartTime, cpuUtilization > OPERATION_TYPE_UTILIZATION_THRESHOLD * 100, now,
                    "CPU", cpuUtilization, 
                    "Consider increasing CPU operation limits or optimizing CPU-intensive operations.");

                // Track sustained high database utilization
                TrackSustainedUtilization(ref _highDatabaseUtilizationStartTime, databaseUtilization > OPERATION_TYPE_UTILIZATION_THRESHOLD * 100, now,
                    "Database", databaseUtilization, 
                    "Consider reviewing database connection pool settings or optimizing database operations.");

                // Recommendations
                if (ioUtilization > OPERATION_TYPE_UTILIZATION_THRESHOLD * 100 + 5)
                {
                    _logger.LogTrace(
                        "I/O operations at high utilization: {IoUtil:F1}%. This is typically acceptable for I/O bound operations.",
                        ioUtilization);
                }
            }
        }

        /// <summary>
        /// Tracks sustained utilization over time and logs warnings/critical alerts when thresholds are exceeded.
        /// </summary>
        /// <param name="startTimeRef">Reference to the tracking start time variable</param>
        /// <param name="isHighUtilization">Whether current utilization is above the threshold</param>
        /// <param name="now">Current timestamp</param>
        /// <param name="resourceType">Type of resource being tracked (CPU, Database, etc.)</param>
        /// <param name="currentUtilization">Current utilization percentage</param>
        /// <param name="recommendation">Recommendation to include in warnings</param>
        private void TrackSustainedUtilization(ref DateTime? startTimeRef, bool isHighUtilization, DateTime now,
            string resourceType, double currentUtilization, string recommendation)
        {
            if (isHighUtilization)
            {
                if (startTimeRef == null)
                {
                    startTimeRef = now;
                    _logger.LogTrace("{ResourceType} utilization elevated to {Utilization:F1}%. Monitoring for sustained high utilization.",
                        resourceType, currentUtilization);
                }
                else
                {
                    var highDuration = now - startTimeRef.Value;
                    if (highDuration >= _sustainedUtilizationCriticalThreshold)
                    {
                        _logger.LogWarning(
                            "{ResourceType} utilization has been critically high ({Utilization:F1}%) for {Duration:mm\\:ss}. This indicates a serious capacity issue. {Recommendation}",
                            resourceType, currentUtilization, highDuration, recommendation);
                    }
                    else if (highDuration >= _sustainedUtilizationWarningThreshold)
                    {
                        _logger.LogWarning(
                            "{ResourceType} utilization has been high ({Utilization:F1}%) for {Duration:mm\\:ss}. Monitor closely. {Recommendation}",
                            resourceType, currentUtilization, highDuration, recommendation);
                    }
                }
            }
            else
            {
                // Reset tracking when utilization returns to normal
                if (startTimeRef != null)
                {
                    var wasHighDuration = now - startTimeRef.Value;
                    _logger.LogTrace("{ResourceType} utilization returned to normal ({Utilization:F1}%) after {Duration:mm\\:ss} of elevated usage.",
                        resourceType, currentUtilization, wasHighDuration);
                    startTimeRef = null;
                }
            }
        }

        /// <summary>
        /// Determines whether to perform monitoring based on time elapsed and system state.
        /// This prevents excessive monitoring during normal operations while ensuring
        /// timely detection of high-pressure scenarios.
        /// </summary>
        /// <param name="now">Current timestamp</param>
        /// <param name="globalUtilization">Current global resource utilization (0.0 to 1.0)</param>
        /// <returns>True if monitoring should be performed, false otherwise</returns>
        private bool ShouldPerformMonitoringCheck(DateTime now, double globalUtilization)
        {
            var timeSinceLastCheck = now - _lastMonitoringCheck;

            // Monitor under high pressure once the minimum interval has passed
            if (globalUtilization > HIGH_PRESSURE_THRESHOLD && timeSinceLastCheck > _minMonitoringInterval)
            {
                return true;
            }

            // Monitor under medium pressure only if enough time has passed
            if (globalUtilization > MEDIUM_PRESSURE_THRESHOLD && 
                timeSinceLastCheck > TimeSpan.FromMinutes(2))
            {
                return true;
            }

            // Always monitor once the maximum interval has passed for baseline maintenance
            if (timeSinceLastCheck > _maxMonitoringInterval)
            {
                return true;
            }

            return false;
        }

        #endregion

        #region Public Utility Methods

        public ResourceUtilizationStats GetResourceStats()
        {
            return new ResourceUtilizationStats
            {
                MaxConcurrentOperations = _maxConcurrentOperations,
                GlobalResourcesInUse = _maxConcurrentOperations - _globalResourcePool.CurrentCount,
                CpuOperationsActive = _operationCounters["cpu"],
                IoOperationsActive = _operationCounters["io"],
                DatabaseOperationsActive = _operationCounters["database"],
                CpuLimit = _cpuLimit,
                IoLimit = _ioLimit,
                DatabaseLimit = _databaseLimit
            };
        }

        #endregion

        #region Private Utility Methods

        private int CalculateOptimalConcurrency()
        {
            try
            {
                // Using processor count as a baseline for concurrency
                var processorCount = Environment.ProcessorCount;

                // Conservative approach: use a specified percentage of the total processor's capacity
                double conservativeFactor = 0.85; // Use a specified percentage of the processor capacity
                var concurrency = (int)Math.Ceiling(processorCount * conservativeFactor);

                // Ensure a reasonable minimum while respecting hardware limits
                return Math.Max(concurrency, 4);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to calculate optimal concurrency level. Using default value of 4, error: {Msg}", ex.Message);
                // Fallback to reasonable default
                return 4;
            }
        }

        #endregion

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (_disposed) return;

            if (disposing)
            {
                _globalResourcePool?.Dispose();
                CpuIntensiveOperationsSemaphore?.Dispose();
                IoIntensiveOperationsSemaphore?.Dispose();
                DatabaseOperationsSemaphore?.Dispose();
                _logger.LogTrace("ResourceManager disposed");
            }

            _disposed = true;
        }
    }

    /// <summary>
    /// Statistics related to resource utilization for monitoring purposes.
    /// </summary>
    public class ResourceUtilizationStats
    {
        public int MaxConcurrentOperations { get; set; }
        public int GlobalResourcesInUse { get; set; }
        public int CpuOperationsActive { get; set; }
        public int IoOperationsActive { get; set; }
        public int DatabaseOperationsActive { get; set; }
        public int CpuLimit { get; set; }
        public int IoLimit { get; set; }
        public int DatabaseLimit { get; set; }

        public double GlobalUtilizationPercent => MaxConcurrentOperations > 0
            ? (double)GlobalResourcesInUse / MaxConcurrentOperations * 100
            : 0;

        public override string ToString()
        {
            return $"ResourceManager Stats: {GlobalResourcesInUse}/{MaxConcurrentOperations} used ({GlobalUtilizationPercent:F1}%), " +
                   $"Active: CPU={CpuOperationsActive}, I/O={IoOperationsActive}, DB={DatabaseOperationsActive}, " +
                   $"Limits: CPU={CpuLimit}, I/O={IoLimit}, DB={DatabaseLimit}";
        }
    }
}
