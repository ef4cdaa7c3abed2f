using System.Diagnostics;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using NorraRia.Datas.Common.Services.Interfaces;
using NorraRia.Datas.Configuration.Interfaces;
using NorraRia.Models.Devices;
using QuaviZo.sources;

namespace NorraRia.Datas.Common.Services.Implementations
{
    /// <summary>
    /// Copies what the players reported in Computers.Param1 (slots 1 version, 2 brand, 3 display,
    /// 4 hardware, 12 schedule level path) into the columns TVToolsVersion, Brand,
    /// DisplayFirmware, Hardware and ScheduleLevelFullPath. An empty slot keeps the column.
    /// </summary>
    public class DeviceEnrichmentService : IDeviceEnrichmentService
    {
        private readonly ITVToolsConfiguration _configuration;
        private readonly ILogger<DeviceEnrichmentService> _logger;

        public DeviceEnrichmentService(ITVToolsConfiguration configuration, ILogger<DeviceEnrichmentService> logger)
        {
            _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        public async Task<DeviceEnrichmentResult> EnrichAllDevicesAsync()
        {
            var result = new DeviceEnrichmentResult();
            var stopwatch = Stopwatch.StartNew();
            try
            {
                using var connection = new SqlConnection(_configuration.ConnectionString);
                await connection.OpenAsync();

                var rows = new List<(int Id, string Param1, string?[] Current)>();
                using (var select = new SqlCommand(@"
                    SELECT compteurLANVORIX, Param1, TVToolsVersion, Brand, DisplayFirmware, Hardware, ScheduleLevelFullPath
                    FROM Computers WHERE Param1 IS NOT NULL", connection))
                using (var reader = await select.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync())
                    {
                        var current = new string?[5];
                        for (int i = 0; i < 5; i++)
                            current[i] = reader.IsDBNull(i + 2) ? null : reader.GetString(i + 2);
                        rows.Add((reader.GetInt32(0), reader.GetString(1), current));
                    }
                }

                int[] slots = { 1, 2, 3, 4, 12 };
                foreach (var (id, param1, current) in rows)
                {
                    result.TotalDevicesProcessed++;
                    try
                    {
                        var values = new string?[5];
                        for (int i = 0; i < 5; i++)
                        {
                            string parsed = basicParametersClass.getArgument(param1, slots[i]);
                            values[i] = parsed != "" ? parsed : current[i];
                        }
                        if (values.SequenceEqual(current))
                        {
                            result.DevicesUnchanged++;
                            continue;
                        }

                        using var update = new SqlCommand(@"
                            UPDATE Computers SET TVToolsVersion = @Version, Brand = @Brand, DisplayFirmware = @Display,
                                Hardware = @Hardware, ScheduleLevelFullPath = @Path
                            WHERE compteurLANVORIX = @Id", connection);
                        update.Parameters.AddWithValue("@Id", id);
                        string[] names = { "@Version", "@Brand", "@Display", "@Hardware", "@Path" };
                        for (int i = 0; i < 5; i++)
                            update.Parameters.AddWithValue(names[i], (object?)values[i] ?? DBNull.Value);
                        await update.ExecuteNonQueryAsync();
                        result.DevicesUpdated++;
                    }
                    catch (Exception ex)
                    {
                        result.ParseErrors++;
                        result.ErrorMessages.Add($"Device {id}: {ex.Message}");
                    }
                }
                result.Success = true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[DeviceEnrichment] Error enriching devices");
                result.ErrorMessages.Add(ex.Message);
            }
            result.ElapsedMilliseconds = stopwatch.ElapsedMilliseconds;
            return result;
        }
    }
}
