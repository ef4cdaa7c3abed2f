/*
 * Fans one email lookup, or one push of OAuth client records, out over HTTP to every active
 * federated server from the repository, then folds the per-server answers into a single report.
 * FindWorkspacesAsync runs LookupOnServerAsync for each server at once, builds a sorted workspace
 * list and starts a stats update per server. SyncClientsToAllServersAsync does the same with
 * SyncClientsToServerAsync and counts successes and failures. The per-server methods catch every
 * exception and return a failed result instead, so one bad server cannot fault the shared
 * Task.WhenAll. TestServerAsync probes one server's info endpoint. Each request sends that
 * server's own key in a header.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using Microsoft.Extensions.Logging;
using NorraRia.Datas.Common.Services.Authentication.Interfaces;
using NorraRia.Datas.Databases.Authentication.Interfaces;
using NorraRia.Models.Authentication.OAuth;

namespace NorraRia.Datas.Common.Services.Authentication.Implementations
{
    public class OAuthRouterService : IOAuthRouterService
    {
        /// <summary>
        /// Supplies the list of active servers, and receives lookup statistics after each server
        /// answers.
        /// </summary>
        private readonly IOAuthFederatedServerRepository _serverRepository;
        private readonly IHttpClientFactory _httpClientFactory;
        private readonly ILogger<OAuthRouterService> _logger;

        /// <summary>
        /// Each dependency is checked here, so a missing registration fails when the service is
        /// built and not partway through a request.
        /// </summary>
        public OAuthRouterService(
            IOAuthFederatedServerRepository serverRepository,
            IHttpClientFactory httpClientFactory,
            ILogger<OAuthRouterService> logger)
        {
            _serverRepository = serverRepository ?? throw new ArgumentNullException(nameof(serverRepository));
            _httpClientFactory = httpClientFactory ?? throw new ArgumentNullException(nameof(httpClientFactory));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// Returns Success = false only when no active server exists or an unexpected exception
        /// escapes. Failures of single servers only lower ServersResponded and leave the overall
        /// response successful.
        /// </summary>
        public async Task<FindWorkspacesResponse> FindWorkspacesAsync(string email)
        {
            var stopwatch = Stopwatch.StartNew();
            _logger.LogInformation("[OAuthRouter] Finding workspaces for email {Email}", MaskEmail(email));

            try
            {
                // Get all active servers
                var servers = await _serverRepository.GetAllServersAsync(activeOnly: true);

                // With no servers, ServersQueried is 0, Workspaces is left unset and
                // ServersResponded keeps its default.
                if (servers.Count == 0)
                {
                    _logger.LogWarning("[OAuthRouter] No active federated servers configured");
                    return new FindWorkspacesResponse
                    {
                        Success = false,
                        ErrorMessage = "No federated servers configured",
                        ServersQueried = 0,
                        TotalElapsedMs = stopwatch.ElapsedMilliseconds
                    };
                }

                _logger.LogInformation("[OAuthRouter] Querying {Count} servers in parallel", servers.Count);

                // Query all servers in parallel with timeout
                var tasks = servers.Select(server => LookupOnServerAsync(server, email));
                // Every lookup is started before any is awaited, so the wait is set by the slowest
                // server. That is bounded by the largest TimeoutMs, because each lookup uses its
                // own client timeout.
                var results = await Task.WhenAll(tasks);

                // The timer is stopped before aggregation, so TotalElapsedMs covers the repository
                // read and the network round trips but not the loop and sort below.
                stopwatch.Stop();

                // Aggregate results
                var workspaces = new List<WorkspaceInfo>();
                var successCount = 0;

                // Each result, successful or not, also triggers a stats update that is not
                // awaited. The method may therefore return before those writes finish, and their
                // exceptions never reach this method.
                foreach (var result in results)
                {
                    // Success means a 2xx answer with a parsed body. The user may still be absent
                    // from that server.
                    if (result.Success)
                    {
                        successCount++;

                        // LookupResponse is null when the body was the JSON literal null.
                        // UserExists is then already false, so the second check only guards the
                        // member accesses below.
                        if (result.UserExists && result.LookupResponse != null)
                        {
                            // A configured server name wins over the name the server reports, and
                            // "TVTools" is used when both are empty. The icon follows the same
                            // order but may end up null. A missing AuthMethod becomes "password",
                            // and missing URLs become empty strings.
                            workspaces.Add(new WorkspaceInfo
                            {
                                ServerId = result.Server.ServerId,
                                WorkspaceName = string.IsNullOrWhiteSpace(result.Server.WorkspaceName)
                                    ? result.LookupResponse.WorkspaceName ?? "TVTools"
                                    : result.Server.WorkspaceName,
                                WorkspaceIcon = !string.IsNullOrWhiteSpace(result.Server.WorkspaceIcon)
                                    ? result.Server.WorkspaceIcon
                                    : result.LookupResponse.WorkspaceIcon,
                                AuthMethod = result.LookupResponse.AuthMethod ?? "password",
                                AuthorizeUrl = result.LookupResponse.AuthorizeUrl ?? "",
                                TokenUrl = result.LookupResponse.TokenUrl ?? ""
                            });
                        }
                    }
                    else
                    {
                        // Failed servers are only logged. They add nothing to the workspace list.
                        _logger.LogWarning("[OAuthRouter] Server {ServerId} failed: {Error}",
                            result.Server.ServerId, result.ErrorMessage);
                    }

                    // Update stats (fire and forget)
                    _ = _serverRepository.UpdateLookupStatsAsync(result.Server.Id, result.Success, result.ErrorMessage);
                }

                // Sort by display order
                workspaces = workspaces
                    .OrderBy(w => servers.FirstOrDefault(s => s.ServerId == w.ServerId)?.DisplayOrder ?? 100)
                    .ThenBy(w => w.WorkspaceName)
                    .ToList();

                // By this point workspaces are ordered by the matching server's DisplayOrder, with
                // 100 when no server matches, and then by name. For example, orders 2, 100 and 2
                // with names "B", "A" and "A" give 2/A, 2/B, 100/A.
                _logger.LogInformation("[OAuthRouter] Found {WorkspaceCount} workspaces across {SuccessCount}/{TotalCount} servers in {ElapsedMs}ms",
                    workspaces.Count, successCount, servers.Count, stopwatch.ElapsedMilliseconds);

                // Success is true even if every server failed. Callers must read ServersResponded
                // or the empty Workspaces array to tell the difference.
                return new FindWorkspacesResponse
                {
                    Success = true,
                    Workspaces = workspaces.ToArray(),
                    ServersQueried = servers.Count,
                    ServersResponded = successCount,
                    TotalElapsedMs = stopwatch.ElapsedMilliseconds
                };
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[OAuthRouter] Error finding workspaces");
                // This path mostly covers a failing repository read. ServersQueried and
                // ServersResponded keep their defaults here.
                return new FindWorkspacesResponse
                {
                    Success = false,
                    ErrorMessage = "Internal error querying servers",
                    TotalElapsedMs = stopwatch.ElapsedMilliseconds
                };
            }
        }

        /// <summary>
        /// Never lets an exception out to the caller: timeouts, transport errors, non-2xx codes and
        /// parse errors all become a result with Success = false and an ErrorMessage. ElapsedMs
        /// measures only this server's call.
        /// </summary>
        public async Task<FederatedLookupResult> LookupOnServerAsync(OAuthFederatedServer server, string email)
        {
            var stopwatch = Stopwatch.StartNew();

            try
            {
                // A new client is created for each call and disposed when the method returns, so
                // the timeout set on it affects only this request.
                using var client = _httpClientFactory.CreateClient();
                // For example, a TimeoutMs of 3000 gives a 3 second limit. Running out raises the
                // TaskCanceledException handled below.
                client.Timeout = TimeSpan.FromMilliseconds(server.TimeoutMs);

                var url = $"{server.ServerUrl.TrimEnd('/')}/FenleVia/api/oauth/lookup?email={Uri.EscapeDataString(email)}";

                var request = new HttpRequestMessage(HttpMethod.Get, url);
                // The key is taken from the server record, so each server is called with its own
                // credential.
                request.Headers.Add("X-DataHub-API-Key", server.LookupApiKey);

                _logger.LogDebug("[OAuthRouter] Querying server {ServerId} at {Url}", server.ServerId, url);

                // The timer stops once the response arrives, so JSON parsing is not counted in
                // ElapsedMs.
                var response = await client.SendAsync(request);
                stopwatch.Stop();

                // The body is read only for the log. The returned ErrorMessage holds just the
                // status code and reason phrase, for example "HTTP 401: Unauthorized".
                if (!response.IsSuccessStatusCode)
                {
                    var errorContent = await response.Content.ReadAsStringAsync();
                    _logger.LogWarning("[OAuthRouter] Server {ServerId} returned {StatusCode}: {Error}",
                        server.ServerId, (int)response.StatusCode, errorContent);

                    return new FederatedLookupResult
                    {
                        Server = server,
                        Success = false,
                        ErrorMessage = $"HTTP {(int)response.StatusCode}: {response.ReasonPhrase}",
                        ElapsedMs = stopwatch.ElapsedMilliseconds
                    };
                }

                // A literal null body gives a null response, which is treated as "user not found"
                // rather than as a failure. A malformed body throws and ends in the general catch.
                var lookupResponse = await response.Content.ReadFromJsonAsync<OAuthLookupResponse>();

                _logger.LogDebug("[OAuthRouter] Server {ServerId} responded: exists={Exists} in {ElapsedMs}ms",
                    server.ServerId, lookupResponse?.Exists ?? false, stopwatch.ElapsedMilliseconds);

                return new FederatedLookupResult
                {
                    Server = server,
                    Success = true,
                    UserExists = lookupResponse?.Exists ?? false,
                    LookupResponse = lookupResponse,
                    ElapsedMs = stopwatch.ElapsedMilliseconds
                };
            }
            catch (TaskCanceledException)
            {
                // Reached when the client timeout expires, so ElapsedMs is about the server's
                // TimeoutMs.
                stopwatch.Stop();
                _logger.LogWarning("[OAuthRouter] Server {ServerId} timed out after {ElapsedMs}ms",
                    server.ServerId, stopwatch.ElapsedMilliseconds);

                return new FederatedLookupResult
                {
                    Server = server,
                    Success = false,
                    ErrorMessage = "Request timed out",
                    ElapsedMs = stopwatch.ElapsedMilliseconds
                };
            }
            catch (HttpRequestException ex)
            {
                // Covers transport failures such as a refused connection or a name lookup error.
                // The exception text is kept in the result.
                stopwatch.Stop();
                _logger.LogWarning("[OAuthRouter] Server {ServerId} connection error: {Error}",
                    server.ServerId, ex.Message);

                return new FederatedLookupResult
                {
                    Server = server,
                    Success = false,
                    ErrorMessage = "Connection error: " + ex.Message,
                    ElapsedMs = stopwatch.ElapsedMilliseconds
                };
            }
            catch (Exception ex)
            {
                // Catches anything else, such as a JSON parse error, and still returns a result so
                // the caller's Task.WhenAll completes.
                stopwatch.Stop();
                _logger.LogError(ex, "[OAuthRouter] Error querying server {ServerId}", server.ServerId);

                return new FederatedLookupResult
                {
                    Server = server,
                    Success = false,
                    ErrorMessage = ex.Message,
                    ElapsedMs = stopwatch.ElapsedMilliseconds
                };
            }
        }

        /// <summary>
        /// Returns a tuple rather than a result object and writes no log. Unlike the other methods,
        /// its error text includes the response body rather than the reason phrase, and every
        /// exception is reduced to its message.
        /// </summary>
        public async Task<(bool success, string? error, OAuthServerInfo? info)> TestServerAsync(OAuthFederatedServer server)
        {
            try
            {
                using var client = _httpClientFactory.CreateClient();
                client.Timeout = TimeSpan.FromMilliseconds(server.TimeoutMs);

                var url = $"{server.ServerUrl.TrimEnd('/')}/FenleVia/api/oauth/server-info";

                var request = new HttpRequestMessage(HttpMethod.Get, url);
                request.Headers.Add("X-DataHub-API-Key", server.LookupApiKey);

                var response = await client.SendAsync(request);

                if (!response.IsSuccessStatusCode)
                {
                    var errorContent = await response.Content.ReadAsStringAsync();
                    return (false, $"HTTP {(int)response.StatusCode}: {errorContent}", null);
                }

                // A literal null body still reports success, with a null info.
                var info = await response.Content.ReadFromJsonAsync<OAuthServerInfo>();
                return (true, null, info);
            }
            catch (Exception ex)
            {
                return (false, ex.Message, null);
            }
        }

        /// <summary>
        /// Having no active servers counts as all successful with zero counts. The exception path
        /// reports AllSuccessful = false, also with zero counts, and leaves ServerResults unset.
        /// </summary>
        public async Task<OAuthSyncAllResult> SyncClientsToAllServersAsync(List<OAuthClient> clients)
        {
            var stopwatch = Stopwatch.StartNew();
            _logger.LogInformation("[OAuthRouter] Syncing {Count} OAuth clients to all federated servers", clients.Count);

            try
            {
                // Get all active servers
                var servers = await _serverRepository.GetAllServersAsync(activeOnly: true);

                if (servers.Count == 0)
                {
                    _logger.LogWarning("[OAuthRouter] No active federated servers to sync to");
                    return new OAuthSyncAllResult
                    {
                        AllSuccessful = true,
                        SuccessCount = 0,
                        FailureCount = 0,
                        TotalElapsedMs = stopwatch.ElapsedMilliseconds
                    };
                }

                _logger.LogInformation("[OAuthRouter] Syncing to {Count} servers in parallel", servers.Count);

                // Sync to all servers in parallel
                var tasks = servers.Select(server => SyncClientsToServerAsync(server, clients));
                // Each server gets the same clients list. The per-server method catches every
                // exception, so this await always yields one result per server.
                var results = await Task.WhenAll(tasks);

                stopwatch.Stop();

                // These two counts always add up to servers.Count, so AllSuccessful is true only
                // when every server accepted the sync.
                var successCount = results.Count(r => r.Success);
                var failureCount = results.Count(r => !r.Success);

                _logger.LogInformation("[OAuthRouter] Sync completed: {SuccessCount}/{TotalCount} servers successful in {ElapsedMs}ms",
                    successCount, servers.Count, stopwatch.ElapsedMilliseconds);

                return new OAuthSyncAllResult
                {
                    AllSuccessful = failureCount == 0,
                    SuccessCount = successCount,
                    FailureCount = failureCount,
                    ServerResults = results.ToList(),
                    TotalElapsedMs = stopwatch.ElapsedMilliseconds
                };
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[OAuthRouter] Error syncing OAuth clients to servers");
                return new OAuthSyncAllResult
                {
                    AllSuccessful = false,
                    SuccessCount = 0,
                    FailureCount = 0,
                    TotalElapsedMs = stopwatch.ElapsedMilliseconds
                };
            }
        }

        /// <summary>
        /// Posts the whole client list in one request and reports the counts the server returns.
        /// Any failure becomes a result with Success = false, as in the lookup method.
        /// </summary>
        public async Task<OAuthSyncServerResult> SyncClientsToServerAsync(OAuthFederatedServer server, List<OAuthClient> clients)
        {
            var stopwatch = Stopwatch.StartNew();

            try
            {
                // The limit is twice the lookup timeout, so a TimeoutMs of 5000 allows 10 seconds.
                using var client = _httpClientFactory.CreateClient();
                // Use a longer timeout for sync operations
                client.Timeout = TimeSpan.FromMilliseconds(server.TimeoutMs * 2);

                var url = $"{server.ServerUrl.TrimEnd('/')}/FenleVia/api/oauth/sync-clients";

                var request = new HttpRequestMessage(HttpMethod.Post, url);
                request.Headers.Add("X-DataHub-API-Key", server.LookupApiKey);
                // The list is serialized as JSON, wrapped in an OAuthSyncRequest under Clients.
                request.Content = JsonContent.Create(new OAuthSyncRequest { Clients = clients });

                _logger.LogDebug("[OAuthRouter] Syncing to server {ServerId} at {Url}", server.ServerId, url);

                var response = await client.SendAsync(request);
                stopwatch.Stop();

                if (!response.IsSuccessStatusCode)
                {
                    var errorContent = await response.Content.ReadAsStringAsync();
                    _logger.LogWarning("[OAuthRouter] Server {ServerId} sync failed with {StatusCode}: {Error}",
                        server.ServerId, (int)response.StatusCode, errorContent);

                    return new OAuthSyncServerResult
                    {
                        ServerId = server.ServerId,
                        ServerName = server.WorkspaceName,
                        Success = false,
                        ErrorMessage = $"HTTP {(int)response.StatusCode}: {response.ReasonPhrase}",
                        ElapsedMs = stopwatch.ElapsedMilliseconds
                    };
                }

                // A null body still counts as success, with Added, Updated and Deleted all
                // reported as 0.
                var syncResponse = await response.Content.ReadFromJsonAsync<OAuthSyncResponse>();

                _logger.LogInformation("[OAuthRouter] Server {ServerId} sync successful: added={Added}, updated={Updated}, deleted={Deleted} in {ElapsedMs}ms",
                    server.ServerId, syncResponse?.Added ?? 0, syncResponse?.Updated ?? 0, syncResponse?.Deleted ?? 0, stopwatch.ElapsedMilliseconds);

                return new OAuthSyncServerResult
                {
                    ServerId = server.ServerId,
                    ServerName = server.WorkspaceName,
                    Success = true,
                    Added = syncResponse?.Added ?? 0,
                    Updated = syncResponse?.Updated ?? 0,
                    Deleted = syncResponse?.Deleted ?? 0,
                    ElapsedMs = stopwatch.ElapsedMilliseconds
                };
            }
            catch (TaskCanceledException)
            {
                // Raised when the doubled timeout expires, so ElapsedMs is about twice TimeoutMs.
                stopwatch.Stop();
                _logger.LogWarning("[OAuthRouter] Server {ServerId} sync timed out after {ElapsedMs}ms",
                    server.ServerId, stopwatch.ElapsedMilliseconds);

                return new OAuthSyncServerResult
                {
                    ServerId = server.ServerId,
                    ServerName = server.WorkspaceName,
                    Success = false,
                    ErrorMessage = "Request timed out",
                    ElapsedMs = stopwatch.ElapsedMilliseconds
                };
            }
            catch (HttpRequestException ex)
            {
                // Transport failures keep their exception text after the "Connection error: "
                // prefix.
                stopwatch.Stop();
                _logger.LogWarning("[OAuthRouter] Server {ServerId} sync connection error: {Error}",
                    server.ServerId, ex.Message);

                return new OAuthSyncServerResult
                {
                    ServerId = server.ServerId,
                    ServerName = server.WorkspaceName,
                    Success = false,
                    ErrorMessage = "Connection error: " + ex.Message,
                    ElapsedMs = stopwatch.ElapsedMilliseconds
                };
            }
            catch (Exception ex)
            {
                // Anything else, such as a malformed response body, is logged with its stack trace
                // and returned as a plain message.
                stopwatch.Stop();
                _logger.LogError(ex, "[OAuthRouter] Error syncing to server {ServerId}", server.ServerId);

                return new OAuthSyncServerResult
                {
                    ServerId = server.ServerId,
                    ServerName = server.WorkspaceName,
                    Success = false,
                    ErrorMessage = ex.Message,
                    ElapsedMs = stopwatch.ElapsedMilliseconds
                };
            }
        }

        private static string MaskEmail(string email)
        {
            if (string.IsNullOrEmpty(email))
                return "[empty]";

            var atIndex = email.IndexOf('@');
            if (atIndex <= 1)
                return "***@***";

            return email[0] + "***@" + email[(atIndex + 1)..];
        }
    }
}
