/*
 * Serves three admin-gated endpoints under the DataHub authentication scheme that let a calling
 * server discover this workspace and mirror OAuth clients into it. Lookup checks whether an email
 * belongs to a local user and, if it does, returns the workspace name, icon, auth method, and the
 * authorize and token URLs. Server-info returns the same workspace data without needing a user.
 * SyncClients makes the local client table match a posted list by deleting, updating and creating
 * rows keyed by ClientId. The private helpers read IConfiguration through fallback chains. The
 * caller's ServerId claim is read only for logging.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using NorraRia.Datas.Databases.Authentication.Interfaces;
using NorraRia.Datas.Databases.Users.Interfaces;
using NorraRia.Models.Authentication.OAuth;
using NorraRia.Models.Users;
using FenleVia.Authentication;

namespace FenleVia.Controllers;

/// <summary>
/// OAuth lookup endpoint for client workspace discovery.
/// </summary>
[ApiController]
[Route("api/oauth")]
[Authorize(AuthenticationSchemes = "DataHub")]
public class OAuthLookupController : ControllerBase
{
    private readonly ITVTUserRepository _userRepository;
    private readonly IOAuthRepository _oauthRepository;
    private readonly IConfiguration _configuration;
    private readonly ILogger<OAuthLookupController> _logger;

    public OAuthLookupController(
        ITVTUserRepository userRepository,
        IOAuthRepository oauthRepository,
        IConfiguration configuration,
        ILogger<OAuthLookupController> logger)
    {
        _userRepository = userRepository ?? throw new ArgumentNullException(nameof(userRepository));
        _oauthRepository = oauthRepository ?? throw new ArgumentNullException(nameof(oauthRepository));
        _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Lookup user by email and return workspace info.
    /// </summary>
    /// <param name="email">User email address.</param>
    /// <returns>Workspace info and authentication configuration if user found.</returns>
    [HttpGet("lookup")]
    [RequireAccessLevel("OAuthLookup", "Admin")]
    [ProducesResponseType(typeof(OAuthLookupResponse), 200)]
    [ProducesResponseType(typeof(OAuthLookupErrorResponse), 400)]
    [ProducesResponseType(401)]
    [ProducesResponseType(403)]
    public async Task<IActionResult> Lookup([FromQuery] string email)
    {
        // The caller is identified by its ServerId claim, or "unknown" if the principal has none;
        // the value appears only in log messages.
        var calledBy = User.FindFirst("ServerId")?.Value ?? "unknown";
        // Every log line in this method passes the email through MaskEmail rather than writing it
        // in full.
        _logger.LogInformation(
            "[OAuthLookup] Lookup request for email={Email} from server={ServerId}",
            MaskEmail(email), calledBy);

        try
        {
            // Validate email format
            if (string.IsNullOrWhiteSpace(email) || !email.Contains("@") || !email.Contains("."))
            {
                // Reached when the email is blank or lacks "@" or "." anywhere in it; character
                // positions are not checked, so "x.y@z" passes.
                _logger.LogWarning("[OAuthLookup] Invalid email format: {Email}", MaskEmail(email));
                return BadRequest(OAuthLookupErrorResponse.InvalidEmail());
            }

            // Look up user by email
            var user = await _userRepository.GetUserAsync(email.Trim().ToLowerInvariant());
            
            if (user == null)
            {
                _logger.LogDebug("[OAuthLookup] User not found: {Email}", MaskEmail(email));
                // An unknown email yields 200 with a NotFound body rather than a 404 status.
                return Ok(OAuthLookupResponse.NotFound());
            }

            // Get workspace configuration
            var workspaceName = GetWorkspaceName();
            var workspaceIcon = GetWorkspaceIcon();
            // GetUserAuthMethod ignores the user, so every found user reports "password".
            var authMethod = GetUserAuthMethod(user);
            var authorizeUrl = GetAuthorizeUrl();
            var tokenUrl = GetTokenUrl();

            _logger.LogInformation(
                "[OAuthLookup] User found: {Email}, workspace={Workspace}, authMethod={AuthMethod}",
                MaskEmail(email), workspaceName, authMethod);

            // Both URLs are built from the same base URL, but each appends its own configured path
            // segment.
            return Ok(OAuthLookupResponse.Found(
                workspaceName, 
                workspaceIcon, 
                authMethod,
                authorizeUrl, 
                tokenUrl));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[OAuthLookup] Error during lookup for {Email}", MaskEmail(email));
            return StatusCode(500, OAuthLookupErrorResponse.ServerError("Internal server error"));
        }
    }

    /// <summary>
    /// Get server information for OAuth workspace discovery.
    /// </summary>
    [HttpGet("server-info")]
    [RequireAccessLevel("OAuthLookup", "Admin")]
    [ProducesResponseType(typeof(OAuthServerInfo), 200)]
    [ProducesResponseType(401)]
    [ProducesResponseType(403)]
    public IActionResult ServerInfo()
    {
        var calledBy = User.FindFirst("ServerId")?.Value ?? "unknown";
        _logger.LogInformation("[OAuthLookup] Server info request from server={ServerId}", calledBy);

        try
        {
            // ServerId is null when DataHub:ServerId is not configured, and Version is the fixed
            // string "1.0".
            var serverInfo = new OAuthServerInfo
            {
                WorkspaceName = GetWorkspaceName(),
                WorkspaceIcon = GetWorkspaceIcon(),
                SupportedAuthMethods = GetSupportedAuthMethods(),
                AuthorizeUrl = GetAuthorizeUrl(),
                TokenUrl = GetTokenUrl(),
                ServerId = _configuration["DataHub:ServerId"],
                Version = "1.0"
            };

            return Ok(serverInfo);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[OAuthLookup] Error getting server info");
            return StatusCode(500, OAuthLookupErrorResponse.ServerError("Internal server error"));
        }
    }

    /// <summary>
    /// Sync OAuth clients from master DataHub to this client.
    /// </summary>
    [HttpPost("sync-clients")]
    [RequireAccessLevel("OAuthLookup", "Admin")]
    [ProducesResponseType(typeof(OAuthSyncResponse), 200)]
    [ProducesResponseType(typeof(OAuthLookupErrorResponse), 400)]
    [ProducesResponseType(401)]
    [ProducesResponseType(403)]
    public async Task<IActionResult> SyncClients([FromBody] OAuthSyncRequest request)
    {
        var calledBy = User.FindFirst("ServerId")?.Value ?? "unknown";
        _logger.LogInformation(
            "[OAuthLookup] Sync clients request from server={ServerId}, clients count={Count}",
            calledBy, request?.Clients?.Count ?? 0);

        try
        {
            // A null body or a null Clients list returns 400 before any repository call, including
            // table creation.
            if (request?.Clients == null)
            {
                return BadRequest(OAuthLookupErrorResponse.InvalidRequest("Clients list is required"));
            }

            // Get existing clients on client database and build lookup set of ClientIds
            await _oauthRepository.EnsureTablesExistAsync();
            // Both passes below rely on this snapshot taken before any change: the delete pass
            // checks the posted set, and the upsert pass checks the snapshot set.
            var existingClients = await _oauthRepository.GetAllClientsAsync();
            var existingClientIds = existingClients.Select(c => c.ClientId).ToHashSet();
            var receivedClientIds = request.Clients.Select(c => c.ClientId).ToHashSet();

            int added = 0, updated = 0, deleted = 0;

            // Delete clients that are no longer on master
            foreach (var existingClient in existingClients)
            {
                // Deletions run before upserts. With local {A,B} and posted {B,C}, A is deleted, B
                // is updated and C is created, giving added=1, updated=1, deleted=1.
                if (!receivedClientIds.Contains(existingClient.ClientId))
                {
                    await _oauthRepository.DeleteClientAsync(existingClient.ClientId);
                    deleted++;
                    _logger.LogInformation("[OAuthLookup] Deleted OAuth client: {ClientId}", existingClient.ClientId);
                }
            }

            // Add or update clients from master
            foreach (var existingClient in request.Clients)
            {
                // Presence in the pre-sync snapshot decides the path: known ClientIds go to
                // UpdateClientAsync and all others go to CreateClientAsync.
                if (existingClientIds.Contains(existingClient.ClientId))
                {
                    await _oauthRepository.UpdateClientAsync(existingClient);
                    updated++;
                    _logger.LogInformation("[OAuthLookup] Updated OAuth client: {ClientId}", existingClient.ClientId);
                }
                else
                {
                    await _oauthRepository.CreateClientAsync(existingClient);
                    added++;
                    _logger.LogInformation("[OAuthLookup] Added OAuth client: {ClientId}", existingClient.ClientId);
                }
            }

            _logger.LogInformation(
                "[OAuthLookup] Sync completed: added={Added}, updated={Updated}, deleted={Deleted}",
                added, updated, deleted);

            // TotalClients is the number of entries posted, not a count re-read from the database.
            return Ok(new OAuthSyncResponse
            {
                Success = true,
                Added = added,
                Updated = updated,
                Deleted = deleted,
                TotalClients = request.Clients.Count
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[OAuthLookup] Error syncing OAuth clients");
            return StatusCode(500, OAuthLookupErrorResponse.ServerError("Sync failed: " + ex.Message));
        }
    }

    #region Configuration Helpers

    /// <summary>
    /// Get workspace display name from configuration.
    /// </summary>
    private string GetWorkspaceName()
    {
        // The first non-null key wins. For example, with only DataHub:ClientName set, that value
        // is used, and with none set, the literal "TVTools Cloud" is returned.
        return _configuration["OAuth:WorkspaceName"] 
            ?? _configuration["DataHub:ClientName"]
            ?? _configuration["TVTools:WorkspaceName"]
            ?? "TVTools Cloud";
    }

    /// <summary>
    /// Get workspace icon URL from configuration.
    /// </summary>
    private string? GetWorkspaceIcon()
    {
        // Returns null when neither key is set, so callers may receive no icon.
        return _configuration["OAuth:WorkspaceIcon"]
            ?? _configuration["DataHub:WorkspaceIcon"];
    }

    /// <summary>
    /// Determine which authentication method a user should use.
    /// </summary>
    private string GetUserAuthMethod(TVTUser user)
    {
        // The user parameter is never read; the result is "password" for every user.
        return "password";
    }

    /// <summary>
    /// Get list of supported authentication methods for this workspace.
    /// </summary>
    private string[] GetSupportedAuthMethods()
    {
        // "password" always comes first, and each SSO entry is appended only when its config value
        // is non-empty; with both set, the result is [password, microsoft_sso, adfs].
        var methods = new List<string> { "password" };
        
        // Check if Microsoft SSO is configured
        if (!string.IsNullOrEmpty(_configuration["Authentication:Microsoft:ClientId"]))
        {
            methods.Add("microsoft_sso");
        }
        
        // Check if ADFS is configured
        if (!string.IsNullOrEmpty(_configuration["Authentication:ADFS:MetadataAddress"]))
        {
            methods.Add("adfs");
        }
        
        return methods.ToArray();
    }

    /// <summary>
    /// Get OAuth authorize URL for this workspace.
    /// </summary>
    private string GetAuthorizeUrl()
    {
        // Falls back to the current request's scheme and host, so the URL then reflects whatever
        // host the caller used to reach this server.
        var baseUrl = _configuration["OAuth:BaseUrl"] 
            ?? _configuration["TVTools:BaseUrl"]
            ?? $"{Request.Scheme}://{Request.Host}";
        
        var blazorPath = _configuration["OAuth:BlazorPath"] ?? "/TVToolsBlazor";
        return $"{baseUrl.TrimEnd('/')}{blazorPath}/oauth/authorize";
    }

    /// <summary>
    /// Get OAuth token URL for this workspace.
    /// </summary>
    private string GetTokenUrl()
    {
        var baseUrl = _configuration["OAuth:BaseUrl"] 
            ?? _configuration["TVTools:BaseUrl"]
            ?? $"{Request.Scheme}://{Request.Host}";
        
        var apiPath = _configuration["OAuth:ApiPath"] ?? "/FenleVia";
        return $"{baseUrl.TrimEnd('/')}{apiPath}/oauth/token";
    }

    /// <summary>
    /// Mask email for logging privacy.
    /// </summary>
    private static string MaskEmail(string? email)
    {
        // A null or empty email is logged as "[empty]".
        if (string.IsNullOrEmpty(email)) return "[empty]";
        
        var atIndex = email.IndexOf('@');
        // Covers an email with no "@" (index -1), one starting with "@" (0) and a one-character
        // local part (1); all of these log as "***@***".
        if (atIndex <= 1) return "***@***";
        
        return email[0] + "***@" + email[(atIndex + 1)..];
    }

    #endregion
}
