/*
 * Request and result shapes for finding which federated servers know an e-mail, and for pushing
 * the OAuth client list to every server. A FindWorkspacesRequest carries the e-mail. Each server's
 * answer is held as a FederatedLookupResult, and the servers that know the user appear as
 * WorkspaceInfo entries of a FindWorkspacesResponse. The sync side follows the same pattern: one
 * OAuthSyncServerResult per server, summed up in an OAuthSyncAllResult.
 */
namespace NorraRia.Models.Authentication.OAuth
{
    public class FindWorkspacesRequest
    {
        public string Email { get; set; } = string.Empty;
    }

    /// <summary>
    /// The workspaces that know an e-mail, gathered from every active federated server.
    /// </summary>
    public class FindWorkspacesResponse
    {
        public bool Success { get; set; }
        public string? ErrorMessage { get; set; }
        /// <summary>
        /// Starts as an empty array, so a failed search still serializes a list rather than null.
        /// </summary>
        public WorkspaceInfo[] Workspaces { get; set; } = Array.Empty<WorkspaceInfo>();
        public int ServersQueried { get; set; }
        /// <summary>
        /// Counts the servers that answered; the gap to ServersQueried is the servers that did not.
        /// </summary>
        public int ServersResponded { get; set; }
        public long TotalElapsedMs { get; set; }
    }

    public class WorkspaceInfo
    {
        public string ServerId { get; set; } = string.Empty;
        public string WorkspaceName { get; set; } = string.Empty;
        public string? WorkspaceIcon { get; set; }
        public string AuthMethod { get; set; } = "password";
        public string AuthorizeUrl { get; set; } = string.Empty;
        public string TokenUrl { get; set; } = string.Empty;
    }

    /// <summary>
    /// The lookup on one server. Success means the server answered; UserExists whether it knows the user.
    /// </summary>
    public class FederatedLookupResult
    {
        public OAuthFederatedServer Server { get; set; } = new OAuthFederatedServer();
        public bool Success { get; set; }
        /// <summary>
        /// Meaningful only when Success is true; a server that did not answer leaves it false.
        /// </summary>
        public bool UserExists { get; set; }
        public OAuthLookupResponse? LookupResponse { get; set; }
        public string? ErrorMessage { get; set; }
        public long ElapsedMs { get; set; }
    }

    public class OAuthSyncAllResult
    {
        public bool AllSuccessful { get; set; }
        public int SuccessCount { get; set; }
        public int FailureCount { get; set; }
        public List<OAuthSyncServerResult> ServerResults { get; set; } = new List<OAuthSyncServerResult>();
        public long TotalElapsedMs { get; set; }
    }

    public class OAuthSyncServerResult
    {
        public string ServerId { get; set; } = string.Empty;
        public string? ServerName { get; set; }
        public bool Success { get; set; }
        public int Added { get; set; }
        public int Updated { get; set; }
        public int Deleted { get; set; }
        public string? ErrorMessage { get; set; }
        public long ElapsedMs { get; set; }
    }
}
