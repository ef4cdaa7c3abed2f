using NorraRia.Models.RSS.Tracing;

namespace NorraRia.Datas.Common.Services.DataHub.Interfaces
{
    /// <summary>
    /// Tests of the RSS hub: feeds, test environment, cache folders and device commands.
    /// </summary>
    public interface IDataHubTestService
    {
    }

    public class RssTestResult
    {
        public string Url { get; set; } = string.Empty;
        public bool Success { get; set; }
        public string? ErrorMessage { get; set; }
        public string? ErrorCode { get; set; }
        public int ItemCount { get; set; }
        public List<string> DetectedFields { get; set; } = new();
        public bool IsHtml { get; set; }
        public long ProcessingTimeMs { get; set; }
        public int RecordSetId { get; set; }
        public string? CachePath { get; set; }
        public bool WasSaved { get; set; }
        public List<string> DebugLogs { get; set; } = new();
        public ExecutionTrace? ExecutionTrace { get; set; }
        public bool HasExecutionTrace { get; set; }
    }

    public class TestCaseResult
    {
        public string Url { get; set; } = string.Empty;
        public bool ExpectedToWork { get; set; }
        public bool ActualSuccess { get; set; }
        public bool TestPassed { get; set; }
        public string? ErrorMessage { get; set; }
        public int RecordSetId { get; set; }
        public int ItemCount { get; set; }
    }

    public class TestSuiteResult
    {
        public int TotalTests { get; set; }
        public int Passed { get; set; }
        public int Failed { get; set; }
        public long TotalTimeMs { get; set; }
        public bool WasReset { get; set; }
        public List<TestCaseResult> Results { get; set; } = new();
    }

    public class ResetResult
    {
        public bool Success { get; set; }
        public string Message { get; set; } = string.Empty;
        public int RecordSetsDeleted { get; set; }
        public int CacheFoldersDeleted { get; set; }
        public int DataHubMappingsDeleted { get; set; }
        public bool CountersReset { get; set; }
    }

    public class TestEnvironmentStatus
    {
        public string LastTestRun { get; set; } = string.Empty;
        public int TotalRecordSets { get; set; }
        public int TemporaryRecordSets { get; set; }
        public int PermanentRecordSets { get; set; }
        public int FailedFeeds { get; set; }
        public List<FailedFeedInfo> FailedFeedDetails { get; set; } = new();
        public int CacheFoldersCount { get; set; }
    }

    public class FailedFeedInfo
    {
        public int RecordSetId { get; set; }
        public string SourceUrl { get; set; } = string.Empty;
        public string? LastErrorMessage { get; set; }
        public int ConsecutiveFailures { get; set; }
    }

    public class CacheInspectionResult
    {
        public int RecordSetId { get; set; }
        public string CachePath { get; set; } = string.Empty;
        public bool Exists { get; set; }
        public List<CacheFileInfo> Files { get; set; } = new();
        public bool HasMetadata { get; set; }
        public string? MetadataContent { get; set; }
        public bool HasRecordset { get; set; }
        public int ItemCount { get; set; }
        public bool HasSource { get; set; }
    }

    public class CacheFileInfo
    {
        public string FileName { get; set; } = string.Empty;
        public long SizeBytes { get; set; }
        public string LastModified { get; set; } = string.Empty;
    }

    public class DeviceCommandResult
    {
        public int DeviceId { get; set; }
        public string CommandCode { get; set; } = string.Empty;
        public bool WaitedForResponse { get; set; }
        public bool Success { get; set; }
        public bool CommandSent { get; set; }
        public int PpcSessionId { get; set; }
        public string? RawResponse { get; set; }
        public string? ParsedResponse { get; set; }
        public string? Error { get; set; }
        public long ElapsedMs { get; set; }
    }
}
