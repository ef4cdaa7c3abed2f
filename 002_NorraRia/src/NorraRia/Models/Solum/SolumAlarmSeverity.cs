namespace NorraRia.Models.Solum
{
    /// <summary>
    /// Sévérité des alarmes Solum
    /// </summary>
    public enum SolumAlarmSeverity
    {
        /// <summary>
        /// Values start at 1 here, unlike ErrorSeverity, which starts at 0.
        /// </summary>
        Info = 1,
        Warning = 2,
        Critical = 3
    }
}
