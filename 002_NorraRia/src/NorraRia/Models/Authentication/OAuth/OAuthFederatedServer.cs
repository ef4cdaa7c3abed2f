namespace NorraRia.Models.Authentication.OAuth
{
    /// <summary>
    /// One row of OAuthFederatedServers: another server asked during workspace discovery. The
    /// defaults are the table's column defaults.
    /// </summary>
    public class OAuthFederatedServer
    {
        public int Id { get; set; }
        public string ServerId { get; set; } = string.Empty;
        public string WorkspaceName { get; set; } = string.Empty;
        public string? WorkspaceIcon { get; set; }
        public string ServerUrl { get; set; } = string.Empty;
        public string LookupApiKey { get; set; } = string.Empty;
        public bool IsActive { get; set; } = true;
        public int TimeoutMs { get; set; } = 5000;
        public int DisplayOrder { get; set; } = 100;
        public DateTime CreatedAt { get; set; }
        public DateTime? LastSuccessfulLookup { get; set; }
        public string? LastError { get; set; }
        public int SuccessCount { get; set; }
        public int FailureCount { get; set; }
    }
}
