namespace NorraRia.Models.Recordset
{
    /// <summary>
    /// Sévérité des alertes de cache
    /// </summary>
    public enum CacheAlertSeverity
    {
        /// <summary>
        /// No explicit values are set, so inserting a member shifts the numbers of every member
        /// after it.
        /// </summary>
        Information,
        Warning,
        Error,
        Critical
    }

    /// <summary>
    /// Types d'alertes de cache
    /// </summary>
    public enum CacheAlertType
    {
        DiskSpaceLow,
        CacheSizeExceeded,
        HighErrorRate,
        SlowPerformance,
        ExpiredItemsHigh,
        CorruptedData,
        MaintenanceRequired
    }
}
