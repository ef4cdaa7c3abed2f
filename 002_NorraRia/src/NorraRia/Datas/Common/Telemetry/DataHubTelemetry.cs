/*
 * Creates client activities for DataHub bundle downloads and tags them with ids, bundle size,
 * entry count, duration and outcome through extension methods.
 */
using System.Diagnostics;

namespace NorraRia.Datas.Common.Telemetry
{
    /// <summary>
    /// Activities of the DataHub client (source "NorraRia.DataHub"); null when nothing listens.
    /// </summary>
    public static class DataHubTelemetry
    {
        private static readonly ActivitySource Source = new("NorraRia.DataHub");

        public static Activity? StartDownloadBundleActivity(int remoteRecordSetId, int localRecordSetId)
        {
            var activity = Source.StartActivity("DataHub.DownloadBundle", ActivityKind.Client);
            activity?.SetTag("datahub.remote_recordset_id", remoteRecordSetId);
            activity?.SetTag("datahub.local_recordset_id", localRecordSetId);
            return activity;
        }

        /// <summary>
        /// These extensions need a non-null activity, so callers check the possibly null result of
        /// StartDownloadBundleActivity or call them with ?. on it.
        /// </summary>
        public static void RecordCacheStats(this Activity activity, int entryCount, long bundleBytes)
        {
            activity.SetTag("datahub.bundle.entries", entryCount);
            activity.SetTag("datahub.bundle.bytes", bundleBytes);
        }

        public static void RecordSuccess(this Activity activity, long elapsedMs, long? bundleBytes, int entryCount)
        {
            activity.SetTag("datahub.elapsed_ms", elapsedMs);
            // These are the same keys as in RecordCacheStats, so these values replace earlier
            // ones. A null bundleBytes removes the bytes tag, as Activity.SetTag does for null
            // values.
            activity.SetTag("datahub.bundle.bytes", bundleBytes);
            activity.SetTag("datahub.bundle.entries", entryCount);
            activity.SetStatus(ActivityStatusCode.Ok);
        }

        public static void RecordFailure(this Activity activity, Exception exception, string? errorCode)
        {
            // Without an error code the exception's type name is used, e.g. TimeoutException.
            activity.SetTag("datahub.error_code", errorCode ?? exception.GetType().Name);
            activity.SetStatus(ActivityStatusCode.Error, exception.Message);
        }
    }
}
