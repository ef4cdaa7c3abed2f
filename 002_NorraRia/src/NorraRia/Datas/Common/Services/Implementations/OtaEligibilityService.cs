using System.Diagnostics;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using NorraRia.Datas.Common.Services.Interfaces;
using NorraRia.Datas.Configuration.Interfaces;
using NorraRia.Models.Devices;

namespace NorraRia.Datas.Common.Services.Implementations
{
    /// <summary>
    /// Sets the eligibility columns of Computers: OTA for the players of type 2 (those that take
    /// the OTA commands), reports and alarms for the players placed at a schedule level.
    /// </summary>
    public class OtaEligibilityService : IOtaEligibilityService
    {
        private readonly ITVToolsConfiguration _configuration;
        private readonly ILogger<OtaEligibilityService> _logger;

        public OtaEligibilityService(ITVToolsConfiguration configuration, ILogger<OtaEligibilityService> logger)
        {
            _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        public async Task<OtaEligibilityUpdateResult> UpdateEligibilityColumnsAsync()
        {
            var result = new OtaEligibilityUpdateResult { Mode = "SQL" };
            var stopwatch = Stopwatch.StartNew();
            try
            {
                using var connection = new SqlConnection(_configuration.ConnectionString);
                await connection.OpenAsync();
                using var command = new SqlCommand(@"
                    UPDATE Computers SET
                        IsOtaEligible = CASE WHEN [type] = 2 THEN 1 ELSE 0 END,
                        CanIncludeInReports = CASE WHEN Level > 0 THEN 1 ELSE 0 END,
                        CanSendAlarms = CASE WHEN Level > 0 THEN 1 ELSE 0 END;
                    SELECT COUNT(*),
                        ISNULL(SUM(CAST(IsOtaEligible AS INT)), 0),
                        ISNULL(SUM(CAST(CanIncludeInReports AS INT)), 0),
                        ISNULL(SUM(CAST(CanSendAlarms AS INT)), 0)
                    FROM Computers", connection);
                using var reader = await command.ExecuteReaderAsync();
                if (await reader.ReadAsync())
                {
                    result.TotalDevices = reader.GetInt32(0);
                    result.OtaEligibleDevices = reader.GetInt32(1);
                    result.ReportsEligibleDevices = reader.GetInt32(2);
                    result.AlarmsEligibleDevices = reader.GetInt32(3);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[OtaEligibility] Error updating eligibility columns");
                result.ParseErrors++;
            }
            result.ElapsedMilliseconds = stopwatch.ElapsedMilliseconds;
            return result;
        }
    }
}
