using System.Text.Json.Serialization;

namespace NorraRia.Models.Authentication.OAuth
{
    /// <summary>
    /// Answer of a workspace lookup by e-mail: whether the user exists here, and how to sign in.
    /// </summary>
    public class OAuthLookupResponse
    {
        public bool Exists { get; set; }
        public string? WorkspaceName { get; set; }
        public string? WorkspaceIcon { get; set; }
        public string? AuthMethod { get; set; }
        public string? AuthorizeUrl { get; set; }
        public string? TokenUrl { get; set; }

        public static OAuthLookupResponse Found(string workspaceName, string? workspaceIcon, string authMethod, string authorizeUrl, string tokenUrl)
        {
            return new OAuthLookupResponse
            {
                Exists = true,
                WorkspaceName = workspaceName,
                WorkspaceIcon = workspaceIcon,
                AuthMethod = authMethod,
                AuthorizeUrl = authorizeUrl,
                TokenUrl = tokenUrl
            };
        }

        public static OAuthLookupResponse NotFound() => new OAuthLookupResponse { Exists = false };
    }

    /// <summary>
    /// Error body of the lookup and sync endpoints, shaped as an OAuth error.
    /// </summary>
    public class OAuthLookupErrorResponse
    {
        [JsonPropertyName("error")]
        public string Error { get; set; } = string.Empty;

        [JsonPropertyName("error_description")]
        public string? ErrorDescription { get; set; }

        public static OAuthLookupErrorResponse InvalidEmail() => Create("invalid_email", "Invalid email format");
        public static OAuthLookupErrorResponse InvalidRequest(string description) => Create("invalid_request", description);
        public static OAuthLookupErrorResponse ServerError(string description) => Create("server_error", description);

        private static OAuthLookupErrorResponse Create(string error, string description)
        {
            return new OAuthLookupErrorResponse { Error = error, ErrorDescription = description };
        }
    }

    /// <summary>
    /// What a server tells of itself to the servers that federate it.
    /// </summary>
    public class OAuthServerInfo
    {
        public string? ServerId { get; set; }
        public string? WorkspaceName { get; set; }
        public string? WorkspaceIcon { get; set; }
        public string[] SupportedAuthMethods { get; set; } = Array.Empty<string>();
        public string? AuthorizeUrl { get; set; }
        public string? TokenUrl { get; set; }
        public string? Version { get; set; }
    }

    /// <summary>
    /// The full list of OAuth clients pushed by the master server.
    /// </summary>
    public class OAuthSyncRequest
    {
        public List<OAuthClient> Clients { get; set; } = new List<OAuthClient>();
    }

    public class OAuthSyncResponse
    {
        public bool Success { get; set; }
        public int Added { get; set; }
        public int Updated { get; set; }
        public int Deleted { get; set; }
        public int TotalClients { get; set; }
    }
}
