namespace NorraRia.Models.Solum
{
    /// <summary>
    /// Type d'alarme Solum
    /// </summary>
    public enum SolumAlarmType
    {
        /// <summary>
        /// The numbering starts at 1, so 0 is not a valid member in any of the Solum enums.
        /// </summary>
        TokenExpired = 1,      // HTTP 401
        HighFailureRate = 2,
        LowSkipRate = 3,
        HighApiLatency = 4
    }
}
