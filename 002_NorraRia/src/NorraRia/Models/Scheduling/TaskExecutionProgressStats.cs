/*
 * Holds progress counts for a scheduled task run, plus recent device and recordset entries, and
 * rebuilds them from a JSON string through ParseFromJson. Parsing reads each known property by
 * exact name and fills absent ones with defaults. It returns null both for empty input and for any
 * failure, so callers get either a full object or nothing.
 */
namespace NorraRia.Models.Scheduling
{
    public class TaskExecutionProgressStats
    {
        public int TotalDevices { get; set; }
        public int ProcessedDevices { get; set; }
        public int SuccessCount { get; set; }
        public int FailureCount { get; set; }
        public int SkippedCount { get; set; }
        public int ChangesCount { get; set; }
        public int WorkerCount { get; set; }
        public int ProgressPercent { get; set; }
        public List<DeviceInfo.ProcessedDeviceInfo> RecentDevices { get; set; } = new List<DeviceInfo.ProcessedDeviceInfo>();
        public List<Recordset.ProcessedRecordSetInfo> RecentRecordSets { get; set; } = new List<Recordset.ProcessedRecordSetInfo>();

        /// <summary>
        /// Returns null for null, empty or whitespace input. Through the catch it also returns null
        /// for any exception during parsing, such as malformed JSON, a root that is not an object,
        /// a number outside the Int32 range, or a non-string where a string is read. One bad entry
        /// therefore discards the whole result.
        /// </summary>
        public static TaskExecutionProgressStats ParseFromJson(string executionDetails)
        {
            if (string.IsNullOrWhiteSpace(executionDetails))
                return null;

            try
            {
                // Disposed when the method returns; the values are read out into the result before
                // that.
                using var doc = System.Text.Json.JsonDocument.Parse(executionDetails);
                var root = doc.RootElement;

                // TryGetProperty matches names case-sensitively, so a key written as
                // "totalDevices" would be missed and the field left at 0.
                var stats = new TaskExecutionProgressStats
                {
                    TotalDevices = root.TryGetProperty("TotalDevices", out var td) ? td.GetInt32() : 0,
                    ProcessedDevices = root.TryGetProperty("ProcessedDevices", out var pd) ? pd.GetInt32() : 0,
                    SuccessCount = root.TryGetProperty("SuccessCount", out var sc) ? sc.GetInt32() : 0,
                    FailureCount = root.TryGetProperty("FailureCount", out var fc) ? fc.GetInt32() : 0,
                    SkippedCount = root.TryGetProperty("SkippedCount", out var sk) ? sk.GetInt32() : 0,
                    ChangesCount = root.TryGetProperty("ChangesCount", out var cc) ? cc.GetInt32() : 0,
                    WorkerCount = root.TryGetProperty("WorkerCount", out var wc) ? wc.GetInt32() : 0,
                    ProgressPercent = root.TryGetProperty("ProgressPercent", out var pp) ? pp.GetInt32() : 0
                };

                // Parse RecentDevices
                if (root.TryGetProperty("RecentDevices", out var recentDevicesElement) && recentDevicesElement.ValueKind == System.Text.Json.JsonValueKind.Array)
                {
                    // Runs only when RecentDevices is present and is an array; otherwise the list
                    // stays empty.
                    foreach (var deviceElement in recentDevicesElement.EnumerateArray())
                    {
                        // Missing or JSON-null names and statuses become empty strings.
                        // ProcessedAt text is parsed with DateTime.TryParse under the current
                        // culture, and a missing, null or unparsable value falls back to
                        // DateTime.UtcNow. A JSON-null ErrorMessage stays null.
                        var device = new DeviceInfo.ProcessedDeviceInfo
                        {
                            DeviceId = deviceElement.TryGetProperty("DeviceId", out var di) ? di.GetInt32() : 0,
                            DeviceName = deviceElement.TryGetProperty("DeviceName", out var dn) ? dn.GetString() ?? "" : "",
                            Status = deviceElement.TryGetProperty("Status", out var st) ? st.GetString() ?? "" : "",
                            ProcessedAt = deviceElement.TryGetProperty("ProcessedAt", out var pa) ? DateTime.TryParse(pa.GetString(), out var pat) ? pat : DateTime.UtcNow : DateTime.UtcNow,
                            ChangesCount = deviceElement.TryGetProperty("ChangesCount", out var ccd) ? ccd.GetInt32() : 0,
                            ErrorMessage = deviceElement.TryGetProperty("ErrorMessage", out var em) && em.ValueKind != System.Text.Json.JsonValueKind.Null ? em.GetString() : null
                        };
                        stats.RecentDevices.Add(device);
                    }
                }

                // Parse RecentRecordSets
                if (root.TryGetProperty("RecentRecordSets", out var recentRecordSetsElement) && recentRecordSetsElement.ValueKind == System.Text.Json.JsonValueKind.Array)
                {
                    // Follows the same rule as the devices: skipped unless RecentRecordSets is an
                    // array.
                    foreach (var recordSetElement in recentRecordSetsElement.EnumerateArray())
                    {
                        // Follows the device rules. For example, an entry holding only
                        // {"RecordSetId":5} yields id 5, an empty title, status and source type,
                        // zero items, a null error, and the time of parsing as ProcessedAt.
                        var recordSet = new Recordset.ProcessedRecordSetInfo
                        {
                            RecordSetId = recordSetElement.TryGetProperty("RecordSetId", out var rsi) ? rsi.GetInt32() : 0,
                            RecordSetTitle = recordSetElement.TryGetProperty("RecordSetTitle", out var rst) ? rst.GetString() ?? "" : "",
                            Status = recordSetElement.TryGetProperty("Status", out var rss) ? rss.GetString() ?? "" : "",
                            ProcessedAt = recordSetElement.TryGetProperty("ProcessedAt", out var rpa) ? DateTime.TryParse(rpa.GetString(), out var rpat) ? rpat : DateTime.UtcNow : DateTime.UtcNow,
                            ItemsCount = recordSetElement.TryGetProperty("ItemsCount", out var ic) ? ic.GetInt32() : 0,
                            SourceType = recordSetElement.TryGetProperty("SourceType", out var src) ? src.GetString() ?? "" : "",
                            ErrorMessage = recordSetElement.TryGetProperty("ErrorMessage", out var rrem) && rrem.ValueKind != System.Text.Json.JsonValueKind.Null ? rrem.GetString() : null
                        };
                        stats.RecentRecordSets.Add(recordSet);
                    }
                }

                return stats;
            }
            catch
            {
                // Catches every exception, so the caller cannot tell malformed JSON from empty
                // input.
                return null;
            }
        }
    }
}
