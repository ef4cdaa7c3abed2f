/*
 * Reports DataHub health from repository statistics. CheckHealthAsync requests the statistics and
 * returns Unhealthy if none come back or the call throws. It returns Degraded if servers exist but
 * none is active, or if mappings exist but none is active. Otherwise it returns Healthy. Whenever
 * statistics were obtained, the counts are attached to the result as data.
 */
using Microsoft.Extensions.Diagnostics.HealthChecks;
using NorraRia.Datas.Databases.DataHub.Interfaces;
using NorraRia.Models.DataHub;

namespace FenleVia.HealthChecks
{
    /// <summary>
    /// Health check for DataHub repository connectivity and data integrity.
    /// </summary>
    public class DataHubHealthCheck : IHealthCheck
    {
        private readonly IDataHubRepository _repository;
        private readonly ILogger<DataHubHealthCheck> _logger;

        public DataHubHealthCheck(IDataHubRepository repository, ILogger<DataHubHealthCheck> logger)
        {
            _repository = repository;
            _logger = logger;
        }

        public async Task<HealthCheckResult> CheckHealthAsync(
            HealthCheckContext context,
            CancellationToken cancellationToken = default)
        {
            try
            {
                var stats = await _repository.GetStatisticsAsync();

                if (stats == null)
                {
                    return HealthCheckResult.Unhealthy("DataHub repository returned null statistics");
                }

                // Check for basic health indicators
                var activeServers = stats.ActiveServers;
                var totalServers = stats.TotalServers;

                var data = new Dictionary<string, object>
                {
                    { "total_servers", totalServers },
                    { "active_servers", activeServers },
                    { "total_mappings", stats.TotalMappings },
                    { "active_mappings", stats.ActiveMappings },
                    { "total_subscriptions", stats.TotalSubscriptions }
                };

                // Servers are configured but none is active
                if (activeServers == 0 && totalServers > 0)
                {
                    // The server check runs first. With 3 servers and 0 active, this message is
                    // returned even if every mapping is inactive too. With 0 servers configured,
                    // the check falls through to the mapping test.
                    return HealthCheckResult.Degraded(
                        "No active DataHub servers",
                        data: data);
                }

                // Check if there are mappings but they're all inactive
                if (stats.TotalMappings > 0 && stats.ActiveMappings == 0)
                {
                    return HealthCheckResult.Degraded(
                        "No active DataHub mappings",
                        data: data);
                }

                // Reached when neither degraded condition holds, including the empty case where
                // there are 0 servers and 0 mappings, which also counts as Healthy.
                return HealthCheckResult.Healthy(
                    $"DataHub operational - {activeServers} active server(s), {stats.ActiveMappings} mapping(s)",
                    data);
            }
            catch (Exception ex)
            {
                // Any exception, including one from the repository call, is logged and turned into
                // an Unhealthy result with the exception attached, rather than being allowed to
                // escape the check.
                _logger.LogError(ex, "[DataHub] Health check failed");
                return HealthCheckResult.Unhealthy(
                    "DataHub health check failed",
                    ex);
            }
        }
    }
}
