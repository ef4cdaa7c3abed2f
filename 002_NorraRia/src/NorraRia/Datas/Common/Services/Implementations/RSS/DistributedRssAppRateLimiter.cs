using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using NorraRia.Datas.Databases.RSS.Interfaces;

namespace NorraRia.Datas.Common.Services.Implementations.RSS
{
    /// <summary>
    /// Distributed rate limiter for rss.app APIs
    /// Uses database-backed atomic locking to coordinate requests across all processes
    /// </summary>
    public class DistributedRssAppRateLimiter
    {
        private readonly ILogger<DistributedRssAppRateLimiter> _logger;
        private readonly IRssAppRateLimiterRepository _repository;
        private readonly string _processId;
        /// <summary>
        /// Serialises calls within this instance before the database lock is tried, so one process
        /// does not contend with itself.
        /// </summary>
        private readonly SemaphoreSlim _localSemaphore = new SemaphoreSlim(1, 1);
        
        // Minimum delay between requests (1.1 seconds to be safe)
        private readonly TimeSpan _minimumDelay = TimeSpan.FromMilliseconds(1100);

        public DistributedRssAppRateLimiter(
            IRssAppRateLimiterRepository repository,
            ILogger<DistributedRssAppRateLimiter> logger)
        {
            _repository = repository ?? throw new ArgumentNullException(nameof(repository));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            
            // Generate unique process identifier
            _processId = $"{Environment.MachineName}-{Environment.ProcessId}-{Thread.CurrentThread.ManagedThreadId}";
        }

        /// <summary>
        /// Execute an operation with distributed rate limiting
        /// </summary>
        /// <typeparam name="T">Return type of the operation</typeparam>
        /// <param name="operation">The operation to execute (e.g., HTTP request to rss.app)</param>
        /// <param name="operationName">Human-readable name for logging</param>
        /// <param name="onError">Optional error handler</param>
        /// <param name="maxRetries">Maximum number of retries (default: 1)</param>
        /// <returns>Result of the operation</returns>
        public async Task<T> ExecuteWithRateLimitAsync<T>(
            Func<Task<T>> operation,
            string operationName = "RSS.app request",
            Func<Exception, Task> onError = null,
            int maxRetries = 1)
        {
            int retryCount = 0;
            
            // maxRetries is the total attempt count; 1 means no retry, and 0 or less skips the
            // loop and throws immediately.
            while (retryCount < maxRetries)
            {
                try
                {
                    // First, acquire local semaphore to prevent concurrent requests from same process
                    var localAcquired = await _localSemaphore.WaitAsync(TimeSpan.FromSeconds(30));
                    if (!localAcquired)
                    {
                        throw new TimeoutException("Failed to acquire local semaphore within 30 seconds");
                    }

                    try
                    {
                        // Wait for distributed slot before executing
                        await WaitForDistributedSlotAsync(operationName);

                        // Execute the operation
                        var result = await operation();

                        return result;
                    }
                    finally
                    {
                        // Always release local semaphore
                        _localSemaphore.Release();
                    }
                }
                catch (Exception ex) when (retryCount < maxRetries - 1)
                {
                    retryCount++;
                    _logger?.LogWarning(
                        "[DISTRIBUTED_RSS_LIMITER] Retry {Retry}/{MaxRetries} for {Operation}: {Error}",
                        retryCount, maxRetries, operationName, ex.Message);

                    // Call error handler if provided
                    if (onError != null)
                    {
                        await onError(ex);
                    }

                    // Wait a bit longer on retry
                    await Task.Delay(1000 * retryCount);
                }
            }

            // Reached only when maxRetries is zero or negative.
            throw new InvalidOperationException($"Max retries ({maxRetries}) exceeded for operation: {operationName}");
        }

        /// <summary>
        /// Wait for a distributed slot to become available
        /// Uses database-backed atomic operations to coordinate across all processes
        /// </summary>
        private async Task WaitForDistributedSlotAsync(string operationName)
        {
            var startTime = DateTime.UtcNow;
            var timeout = TimeSpan.FromMinutes(2);

            // Polls every 100 ms for up to two minutes; timeout is checked only after a failed
            // attempt.
            while (true)
            {
                // Try to acquire distributed lock
                var acquired = await _repository.TryAcquireSlotAsync(_processId, operationName, _minimumDelay.TotalMilliseconds);
                
                if (acquired)
                {
                    _logger?.LogInformation(
                        "[DISTRIBUTED_RSS_LIMITER] ✅ Distributed rate limit slot acquired for {Operation} (Process: {ProcessId})",
                        operationName, _processId);
                    return;
                }

                // Check timeout
                var waitTime = DateTime.UtcNow - startTime;
                // A timeout throws, which the caller treats as a retryable failure.
                if (waitTime >= timeout)
                {
                    throw new TimeoutException($"Failed to acquire distributed rate limit slot within {timeout.TotalSeconds} seconds for operation: {operationName}");
                }

                // Wait a tiny bit and retry
                var waitDelay = TimeSpan.FromMilliseconds(100);
                
                _logger?.LogDebug(
                    "[DISTRIBUTED_RSS_LIMITER] Retrying distributed acquisition for {Operation} in {WaitTime}ms (Process: {ProcessId})",
                    operationName, waitDelay.TotalMilliseconds, _processId);
                
                await Task.Delay(waitDelay);
            }
        }

        /// <summary>
        /// Get current distributed rate limiter statistics
        /// </summary>
        public async Task<RateLimiterStats> GetStatsAsync()
        {
            try
            {
                // Repository errors become an unhealthy stats object instead of an exception.
                var stats = await _repository.GetStatsAsync();
                return stats;
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "[DISTRIBUTED_RSS_LIMITER] Error getting stats");
                return new RateLimiterStats
                {
                    IsHealthy = false,
                    ErrorMessage = ex.Message
                };
            }
        }

        /// <summary>
        /// Force cleanup of expired entries (for maintenance)
        /// </summary>
        public async Task<bool> ForceCleanupAsync()
        {
            try
            {
                // Errors are logged and reported as false, never thrown.
                var success = await _repository.ForceCleanupAsync();
                return success;
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "[DISTRIBUTED_RSS_LIMITER] Error during force cleanup");
                return false;
            }
        }
    }

    /// <summary>
    /// Rate limiter statistics
    /// </summary>
    public class RateLimiterStats
    {
        public bool IsHealthy { get; set; }
        public string ErrorMessage { get; set; }
        public int ActiveEntries { get; set; }
        public int ActiveProcesses { get; set; }
        public DateTime? LastRequest { get; set; }
        public TimeSpan? TimeSinceLastRequest { get; set; }
        public bool CanMakeRequest { get; set; }
        /// <summary>
        /// Matches the limiter's 1.1 s delay; change both together.
        /// </summary>
        public double MinimumDelayMs => 1100;
        public double TimeUntilNextRequestMs
        {
            get
            {
                // Zero when no request has happened or one is allowed now.
                if (!TimeSinceLastRequest.HasValue || CanMakeRequest)
                    return 0;
                
                // E.g. 400 ms since the last request leaves 700 ms; negative results clamp to 0.
                var remaining = MinimumDelayMs - TimeSinceLastRequest.Value.TotalMilliseconds;
                return Math.Max(0, remaining);
            }
        }
        
        public string StatusDescription
        {
            get
            {
                if (!IsHealthy)
                    return $"❌ Erreur: {ErrorMessage}";
                
                if (CanMakeRequest)
                    return "✅ Prêt - Peut faire une requête";
                
                return $"⏳ En attente - {TimeUntilNextRequestMs:F0}ms restantes";
            }
        }
    }
}
