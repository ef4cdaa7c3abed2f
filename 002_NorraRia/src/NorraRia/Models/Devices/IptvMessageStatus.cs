namespace NorraRia.Models.Devices
{
    /// <summary>
    /// Statuts des messages IPTV basés sur les codes MySQL
    /// </summary>
    public enum IptvMessageStatus
    {
        /// <summary>
        /// The explicit values are the stored status codes and must not be renumbered.
        /// </summary>
        Pending = 0,
        Received = 1,
        Deleted = 2
    }
}
