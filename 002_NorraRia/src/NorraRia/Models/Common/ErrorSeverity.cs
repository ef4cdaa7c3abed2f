namespace NorraRia.Models.Common
{
    /// <summary>
    /// Severite de l'erreur
    /// </summary>
    public enum ErrorSeverity
    {
        /// <summary>
        /// The numbers rise with severity, so severities can be compared as integers.
        /// </summary>
        Info = 0,
        Warning = 1,
        Error = 2,
        Critical = 3
    }
}
