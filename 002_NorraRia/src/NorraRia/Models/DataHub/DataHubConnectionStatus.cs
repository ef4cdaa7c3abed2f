namespace NorraRia.Models.DataHub
{
    /// <summary>
    /// State of a client server's link to the central server.
    /// </summary>
    public class DataHubConnectionStatus
    {
        public bool IsConnected { get; set; }
        public string ServerUrl { get; set; } = string.Empty;
        public DateTime? LastSuccessfulConnection { get; set; }
        public int FailedAttempts { get; set; }
        public string? LastError { get; set; }
    }
}
