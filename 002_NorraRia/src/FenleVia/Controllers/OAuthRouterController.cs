/*
 * Exposes HTTP endpoints for a federated email-to-workspace lookup and for managing the federated
 * server records behind it. Lookup calls are normalized and passed to the router service. The
 * admin endpoints read and write server records through the repository, and call the router
 * service's connectivity test when a server is added or tested. Each action logs who called it,
 * checks its input or the record's existence, then delegates the work. Errors are returned as
 * anonymous objects carrying an error code and, usually, a description.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using NorraRia.Datas.Common.Services.Authentication.Interfaces;
using NorraRia.Datas.Databases.Authentication.Interfaces;
using NorraRia.Models.Authentication.OAuth;
using FenleVia.Authentication;

namespace FenleVia.Controllers;

/// <summary>
/// OAuth Router Controller for federated email lookup
/// Uses the DataHub authentication scheme
/// </summary>
[ApiController]
[Route("api/oauth/router")]
[Authorize(AuthenticationSchemes = "DataHub")]
public class OAuthRouterController : ControllerBase
{
    /// <summary>
    /// Serves the workspace lookup and the connectivity tests. It is shared by FindWorkspaces,
    /// AddServer, TestServer and TestNewServer.
    /// </summary>
    private readonly IOAuthRouterService _routerService;
    /// <summary>
    /// Stores the federated server records that every admin endpoint reads or changes.
    /// </summary>
    private readonly IOAuthFederatedServerRepository _serverRepository;
    private readonly ILogger<OAuthRouterController> _logger;

    public OAuthRouterController(
        IOAuthRouterService routerService,
        IOAuthFederatedServerRepository serverRepository,
        ILogger<OAuthRouterController> logger)
    {
        // The null guards make a missing dependency fail when the controller is constructed rather
        // than inside a request.
        _routerService = routerService ?? throw new ArgumentNullException(nameof(routerService));
        _serverRepository = serverRepository ?? throw new ArgumentNullException(nameof(serverRepository));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Find all workspaces for an email address (called by DataHubs)
    /// Performs BLIND lookup across all federated workspace servers
    /// Requires OAuthLookup access level
    /// </summary>
    [HttpPost("find-workspaces")]
    [RequireAccessLevel("OAuthLookup", "Admin")]
    [ProducesResponseType(typeof(FindWorkspacesResponse), 200)]
    [ProducesResponseType(400)]
    [ProducesResponseType(401)]
    [ProducesResponseType(403)]
    public async Task<IActionResult> FindWorkspaces([FromBody] FindWorkspacesRequest request)
    {
        // The ServerId claim of the calling DataHub is only used for logging here. It falls back
        // to "unknown" when the claim is absent.
        var serverId = User.FindFirst("ServerId")?.Value;
        _logger.LogInformation("[OAuthRouter] FindWorkspaces request from server={ServerId}, IP={IP}", 
            serverId ?? "unknown", GetClientIpAddress());

        // Validate request
        if (request == null || string.IsNullOrWhiteSpace(request.Email))
        {
            // A null body and an empty or whitespace email both end here, before any normalization
            // runs.
            return BadRequest(new { error = "email_required", error_description = "Email is required" });
        }

        // Validate email format
        var email = request.Email.Trim().ToLowerInvariant();
        // This is only a loose shape check: the trimmed, lowercased email must contain some "@"
        // and some "." anywhere. "x@y" is rejected for lacking a dot, while "x.y@z" passes.
        if (!email.Contains("@") || !email.Contains("."))
        {
            return BadRequest(new { error = "invalid_email", error_description = "Invalid email format" });
        }

        // The service receives the normalized form, so emails that differ only in case or
        // surrounding spaces are looked up the same way.
        var response = await _routerService.FindWorkspacesAsync(email);
        return Ok(response);
    }

    /// <summary>
    /// Get all federated servers (admin only)
    /// </summary>
    [HttpGet("servers")]
    [Authorize] // Uses default DataHub authentication for admin portal
    [ProducesResponseType(typeof(OAuthFederatedServer[]), 200)]
    [ProducesResponseType(401)]
    public async Task<IActionResult> GetServers([FromQuery] bool includeInactive = false)
    {
        _logger.LogInformation("[OAuthRouter] GetServers request from {User}", User.Identity?.Name ?? "unknown");

        // includeInactive is inverted into activeOnly, so the default false returns only active
        // servers. Before returning, each key is masked: a 12-character key shows its first 8
        // characters plus "...", and a key of 8 characters or fewer becomes "***".
        var servers = await _serverRepository.GetAllServersAsync(activeOnly: !includeInactive);
        
        // Don't expose full API keys in response
        var sanitized = servers.Select(s => new
        {
            s.Id,
            s.ServerId,
            s.WorkspaceName,
            s.WorkspaceIcon,
            s.ServerUrl,
            LookupApiKey = s.LookupApiKey.Length > 8 
                ? s.LookupApiKey.Substring(0, 8) + "..." 
                : "***",
            s.IsActive,
            s.TimeoutMs,
            s.DisplayOrder,
            s.CreatedAt,
            s.LastSuccessfulLookup,
            s.LastError,
            s.SuccessCount,
            s.FailureCount
        });

        return Ok(sanitized);
    }

    /// <summary>
    /// Add a new federated server (admin only)
    /// </summary>
    [HttpPost("servers")]
    [Authorize]
    [RequireAccessLevel("Admin")]
    [ProducesResponseType(typeof(object), 201)]
    [ProducesResponseType(400)]
    [ProducesResponseType(401)]
    public async Task<IActionResult> AddServer([FromBody] OAuthFederatedServer server)
    {
        _logger.LogInformation("[OAuthRouter] AddServer request for {ServerId} from {User}", 
            server?.ServerId, User.Identity?.Name ?? "unknown");

        // The log call above already used server?.ServerId, so it tolerates a null body. The null
        // check happens only here.
        if (server == null)
        {
            return BadRequest(new { error = "invalid_request", error_description = "Server data required" });
        }

        if (string.IsNullOrWhiteSpace(server.ServerId))
        {
            return BadRequest(new { error = "invalid_request", error_description = "ServerId is required" });
        }

        if (string.IsNullOrWhiteSpace(server.ServerUrl))
        {
            return BadRequest(new { error = "invalid_request", error_description = "ServerUrl is required" });
        }

        if (string.IsNullOrWhiteSpace(server.LookupApiKey))
        {
            return BadRequest(new { error = "invalid_request", error_description = "LookupApiKey is required" });
        }

        // Check for duplicate ServerId
        var existing = await _serverRepository.GetServerByServerIdAsync(server.ServerId);
        // ServerId must be unique, and the duplicate check runs before the network test so a known
        // id never triggers a remote call.
        if (existing != null)
        {
            return BadRequest(new { error = "already_exists", error_description = $"Server {server.ServerId} already exists" });
        }

        // Test connectivity before saving
        var (success, message, info) = await _routerService.TestServerAsync(server);
        // A server is only saved if the live test succeeds. On failure the message from the
        // service is passed back to the caller in the error description.
        if (!success)
        {
            return BadRequest(new { error = "connection_failed", error_description = $"Could not connect to server: {message}" });
        }

        // Update server info from response
        if (string.IsNullOrWhiteSpace(server.WorkspaceName) && info != null)
        {
            // The name reported by the server fills the record only when the admin left
            // WorkspaceName blank. A supplied name is kept.
            server.WorkspaceName = info.WorkspaceName;
        }

        var id = await _serverRepository.AddServerAsync(server);

        _logger.LogInformation("[OAuthRouter] Added server {ServerId} with ID {Id}", server.ServerId, id);
        // The 201 response points its location at GetServers with the new id as a route value. The
        // body carries only the id and ServerId.
        return CreatedAtAction(nameof(GetServers), new { id }, new { id, server.ServerId });
    }

    /// <summary>
    /// Update a federated server (admin only)
    /// </summary>
    [HttpPut("servers/{id}")]
    [Authorize]
    [RequireAccessLevel("Admin")]
    [ProducesResponseType(200)]
    [ProducesResponseType(400)]
    [ProducesResponseType(401)]
    [ProducesResponseType(404)]
    public async Task<IActionResult> UpdateServer(int id, [FromBody] OAuthFederatedServer server)
    {
        _logger.LogInformation("[OAuthRouter] UpdateServer request for ID {Id} from {User}", 
            id, User.Identity?.Name ?? "unknown");

        if (server == null)
        {
            return BadRequest(new { error = "invalid_request" });
        }

        // Looking the record up first is what separates a 404 for an unknown id from the generic
        // update_failed result below.
        var existing = await _serverRepository.GetServerByIdAsync(id);
        if (existing == null)
        {
            return NotFound(new { error = "not_found" });
        }

        // The route id overwrites any Id in the body, so the URL alone decides which record is
        // written.
        server.Id = id;
        var success = await _serverRepository.UpdateServerAsync(server);

        if (success)
        {
            return Ok(new { message = "Server updated" });
        }

        return BadRequest(new { error = "update_failed" });
    }

    /// <summary>
    /// Delete a federated server (admin only)
    /// </summary>
    [HttpDelete("servers/{id}")]
    [Authorize]
    [RequireAccessLevel("Admin")]
    [ProducesResponseType(200)]
    [ProducesResponseType(401)]
    [ProducesResponseType(404)]
    public async Task<IActionResult> DeleteServer(int id)
    {
        _logger.LogInformation("[OAuthRouter] DeleteServer request for ID {Id} from {User}", 
            id, User.Identity?.Name ?? "unknown");

        // The record is fetched before deletion so its ServerId is still available for the log
        // line once it is gone.
        var existing = await _serverRepository.GetServerByIdAsync(id);
        if (existing == null)
        {
            return NotFound(new { error = "not_found" });
        }

        var success = await _serverRepository.DeleteServerAsync(id);

        if (success)
        {
            _logger.LogInformation("[OAuthRouter] Deleted server {ServerId}", existing.ServerId);
            return Ok(new { message = "Server deleted" });
        }

        return BadRequest(new { error = "delete_failed" });
    }

    /// <summary>
    /// Toggle server active status (admin only)
    /// </summary>
    [HttpPost("servers/{id}/toggle")]
    [Authorize]
    [RequireAccessLevel("Admin")]
    [ProducesResponseType(200)]
    [ProducesResponseType(401)]
    [ProducesResponseType(404)]
    public async Task<IActionResult> ToggleServer(int id, [FromQuery] bool active)
    {
        _logger.LogInformation("[OAuthRouter] ToggleServer request for ID {Id} active={Active} from {User}", 
            id, active, User.Identity?.Name ?? "unknown");

        var existing = await _serverRepository.GetServerByIdAsync(id);
        if (existing == null)
        {
            return NotFound(new { error = "not_found" });
        }

        // Only the active flag is changed. The record stays in place, and GetServers hides it by
        // default when it is inactive.
        var success = await _serverRepository.ToggleServerActiveAsync(id, active);

        if (success)
        {
            return Ok(new { message = $"Server {(active ? "activated" : "deactivated")}" });
        }

        return BadRequest(new { error = "toggle_failed" });
    }

    /// <summary>
    /// Test connectivity to a specific federated server (admin only)
    /// </summary>
    [HttpPost("servers/{id}/test")]
    [Authorize]
    [ProducesResponseType(typeof(OAuthServerInfo), 200)]
    [ProducesResponseType(400)]
    [ProducesResponseType(401)]
    [ProducesResponseType(404)]
    public async Task<IActionResult> TestServer(int id)
    {
        _logger.LogInformation("[OAuthRouter] TestServer request for ID {Id} from {User}", 
            id, User.Identity?.Name ?? "unknown");

        var server = await _serverRepository.GetServerByIdAsync(id);
        if (server == null)
        {
            return NotFound(new { error = "not_found" });
        }

        // The stored record, including its full key, is tested as it is. Unlike AddServer, nothing
        // from the result is written back to the record.
        var (success, message, info) = await _routerService.TestServerAsync(server);

        if (success)
        {
            return Ok(new { success = true, info });
        }

        return BadRequest(new { success = false, message });
    }

    /// <summary>
    /// Test connectivity to a new server before adding (admin only)
    /// </summary>
    [HttpPost("servers/test")]
    [Authorize]
    [RequireAccessLevel("Admin")]
    [ProducesResponseType(typeof(OAuthServerInfo), 200)]
    [ProducesResponseType(400)]
    [ProducesResponseType(401)]
    public async Task<IActionResult> TestNewServer([FromBody] OAuthFederatedServer server)
    {
        _logger.LogInformation("[OAuthRouter] TestNewServer request from {User}", 
            User.Identity?.Name ?? "unknown");

        // Only the URL and key are required here, because nothing is persisted. ServerId and the
        // duplicate check only matter in AddServer.
        if (server == null || string.IsNullOrWhiteSpace(server.ServerUrl) || string.IsNullOrWhiteSpace(server.LookupApiKey))
        {
            return BadRequest(new { error = "invalid_request", error_description = "ServerUrl and LookupApiKey required" });
        }

        var (success, message, info) = await _routerService.TestServerAsync(server);

        if (success)
        {
            return Ok(new { success = true, info });
        }

        return BadRequest(new { success = false, message });
    }

    /// <summary>
    /// Returns the address used in the lookup log line. A forwarded header is preferred over the
    /// socket address.
    /// </summary>
    private string GetClientIpAddress()
    {
        var forwardedFor = Request.Headers["X-Forwarded-For"].FirstOrDefault();
        if (!string.IsNullOrEmpty(forwardedFor))
        {
            // X-Forwarded-For may list several comma-separated hops. Only the first entry is kept,
            // trimmed, so "first, second" yields "first".
            return forwardedFor.Split(',')[0].Trim();
        }
        // Without the header, the connection's remote address is used. When that is null too,
        // "unknown" is returned.
        return HttpContext.Connection.RemoteIpAddress?.ToString() ?? "unknown";
    }
}
