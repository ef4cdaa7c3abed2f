namespace NorraRia.Models.Authentication.OAuth
{
    /// <summary>
    /// One row of OAuthClients. RedirectUris holds a JSON array of URIs.
    /// </summary>
    public class OAuthClient
    {
        public string ClientId { get; set; } = string.Empty;
        public string ClientSecret { get; set; } = string.Empty;
        public string ClientName { get; set; } = string.Empty;
        public string RedirectUris { get; set; } = "[]";
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
        public bool IsActive { get; set; } = true;
        /// <summary>Not stored: set for the clients made from a redirect URI of another site.</summary>
        public bool IsExternalApp { get; set; }
    }
}
