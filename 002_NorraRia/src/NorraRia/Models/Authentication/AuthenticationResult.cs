namespace NorraRia.Models.Authentication
{
    /// <summary>
    /// Result of a sign-in or a refresh: the tokens on success, else the error text.
    /// </summary>
    public class AuthenticationResult
    {
        public bool Success { get; set; }
        public string? Error { get; set; }
        public string? AccessToken { get; set; }
        public string? RefreshToken { get; set; }
        /// <summary>Lifetime of the access token, in seconds.</summary>
        public int ExpiresIn { get; set; }
        public int UserId { get; set; }
        public string? UserEmail { get; set; }
    }
}
