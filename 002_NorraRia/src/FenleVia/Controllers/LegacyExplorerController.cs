using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System.Data;
using System.Diagnostics;
using System.Text.RegularExpressions;
using NorraRia.Datas.Configuration.Interfaces;
using NorraRia.Datas.Databases.Research.Interfaces;
using NorraRia.Datas.Databases.Research.Models;
using FenleVia.Models.DTOs;

namespace FenleVia.Controllers
{
    /// <summary>
    /// Legacy Query Explorer Controller (Research Database Only)
    /// Provides read-only SQL query execution for enhanced diagnostic capabilities
    /// Includes SELECT-only validation, rate limiting, and audit logging
    /// SECURITY: Only queries whitelisted Research database tables
    /// </summary>
    [ApiController]
    [Route("api/diagnostic")]
    [Authorize(AuthenticationSchemes = "DataHub")]
    [ApiExplorerSettings(IgnoreApi = true)]  // Hide from Swagger
    public class LegacyExplorerController : ControllerBase
    {
        private readonly IConfiguration _config;
        private readonly ITVToolsConfiguration _tvToolsConfig;
        private readonly IResearchAuditRepository _auditRepository;
        private readonly ILogger<LegacyExplorerController> _logger;
        private readonly IMemoryCache _cache;

        public LegacyExplorerController(
            IConfiguration config,
            ITVToolsConfiguration tvToolsConfig,
            IResearchAuditRepository auditRepository,
            ILogger<LegacyExplorerController> logger,
            IMemoryCache cache)
        {
            _config = config;
            _tvToolsConfig = tvToolsConfig;
            _auditRepository = auditRepository;
            _logger = logger;
            _cache = cache;
        }

        /// <summary>
        /// Execute read-only SQL query with comprehensive security layers
        /// Enables support agents to diagnose Legacy installation issues
        /// without requiring direct database access
        /// 
        /// SECURITY LAYERS:
        /// 1. IP Whitelist - Optional IP restriction for enhanced security
        /// 2. Rate Limiting - Prevents abuse (configurable queries per hour)
        /// 3. SQL Validation - SELECT-only enforcement, keyword blocking, table whitelist
        /// 4. Query Sanitization - Automatic TOP N enforcement to prevent performance issues
        /// 5. Audit Logging - Complete audit trail of all query executions
        /// </summary>
        /// <param name="request">SQL query and optional parameters</param>
        /// <returns>Query execution results with rows and columns</returns>
        /// <response code="200">Query executed successfully</response>
        /// <response code="401">IP not authorized (if whitelist enabled)</response>
        /// <response code="404">Feature disabled (check DiagnosticFeatures:LegacyExplorer:Enabled config)</response>
        /// <response code="429">Rate limit exceeded</response>
        /// <response code="400">Invalid or dangerous SQL query</response>
        /// <response code="500">Query execution failed</response>
        [HttpPost("query")]
        [ProducesResponseType(typeof(LegacyQueryResultDto), 200)]
        [ProducesResponseType(401)]
        [ProducesResponseType(403)]
        [ProducesResponseType(429)]
        [ProducesResponseType(400)]
        public async Task<IActionResult> ExecuteQuery([FromBody] LegacyQueryRequestDto request)
        {
            var startTime = Stopwatch.GetTimestamp();
            var clientIP = GetClientIP();

            try
            {
                // Check if feature is enabled
                var isEnabled = _config.GetValue<bool>("DiagnosticFeatures:LegacyExplorer:Enabled");
                if (!isEnabled)
                {
                    _logger.LogWarning("[LegacyExplorer] Access attempt while feature disabled from IP {IP}", clientIP);
                    return NotFound(); // Don't reveal feature exists when disabled
                }

                // IP Whitelist Check (optional security layer)
                var allowedIPs = _config.GetValue<string>("DiagnosticFeatures:LegacyExplorer:AllowedIPs", "");
                if (!string.IsNullOrEmpty(allowedIPs))
                {
                    var allowedIPList = allowedIPs.Split(',', StringSplitOptions.RemoveEmptyEntries)
                                                   .Select(ip => ip.Trim())
                                                   .ToArray();
                    if (!allowedIPList.Contains(clientIP))
                    {
                        _logger.LogWarning("[LegacyExplorer] Unauthorized IP access attempt: {IP}", clientIP);
                        
                        // Add delay to discourage fuzzing (5 seconds)
                        await Task.Delay(5000);
                        
                        // Log to audit
                        await LogAuditAsync(clientIP, request.Query, false, "Unauthorized IP", 0, 0);
                        
                        return Unauthorized();
                    }
                }

                // Rate Limiting (prevent abuse)
                var maxQueries = _config.GetValue<int>("DiagnosticFeatures:LegacyExplorer:MaxQueriesPerHour");
                var rateLimitKey = $"research_rate_{clientIP}";
                
                var queriesThisHour = _cache.GetOrCreate(rateLimitKey, entry =>
                {
                    entry.AbsoluteExpirationRelativeToNow = TimeSpan.FromHours(1);
                    return 0;
                });

                if (queriesThisHour >= maxQueries)
                {
                    _logger.LogWarning("[LegacyExplorer] Rate limit exceeded for IP {IP}: {Count}/{Max}", 
                        clientIP, queriesThisHour, maxQueries);

                    // Log to audit
                    await LogAuditAsync(clientIP, request.Query, false, "Rate limit exceeded", 0, 0);

                    return StatusCode(429, $"Rate limit exceeded: {queriesThisHour}/{maxQueries} queries per hour");
                }

                // SQL Sanitization and Validation
                var sanitizedQuery = SanitizeAndValidateQuery(request.Query);
                if (string.IsNullOrWhiteSpace(sanitizedQuery))
                {
                    _logger.LogWarning("[LegacyExplorer] Malicious query blocked from IP {IP}: {Query}", 
                        clientIP, request.Query);

                    // Log to audit
                    await LogAuditAsync(clientIP, request.Query, false, "Malicious query blocked", 0, 0);

                    return BadRequest("Invalid or dangerous SQL query");
                }

                // Execute read-only query
                var result = await ExecuteReadOnlyQueryAsync(sanitizedQuery);

                var elapsedMs = (int)Stopwatch.GetElapsedTime(startTime).TotalMilliseconds;

                // Update rate limit counter
                _cache.Set(rateLimitKey, queriesThisHour + 1, TimeSpan.FromHours(1));

                // Log successful execution to audit
                await LogAuditAsync(clientIP, sanitizedQuery, true, null, result.RowCount, elapsedMs);

                _logger.LogInformation("[LegacyExplorer] Query executed successfully from IP {IP}, {Rows} rows, {Ms}ms", 
                    clientIP, result.RowCount, elapsedMs);

                result.ExecutionTimeMs = elapsedMs;
                result.Message = $"Query executed successfully ({queriesThisHour + 1}/{maxQueries} queries used this hour)";

                return Ok(result);
            }
            catch (Exception ex)
            {
                var elapsedMs = (int)Stopwatch.GetElapsedTime(startTime).TotalMilliseconds;

                _logger.LogError(ex, "[LegacyExplorer] Error executing query from IP {IP}: {Message}", 
                    clientIP, ex.Message);

                // Log failed execution to audit
                await LogAuditAsync(clientIP, request.Query, false, ex.Message, 0, elapsedMs);

                return StatusCode(500, $"Query execution failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Sanitize and validate SQL query for security
        /// SECURITY: SELECT-only enforcement, keyword blocking, table whitelist, TOP N enforcement
        /// </summary>
        private string? SanitizeAndValidateQuery(string query)
        {
            if (string.IsNullOrWhiteSpace(query))
            {
                return null;
            }

            // Trim and convert to uppercase for validation
            var upperQuery = query.ToUpper().Trim();

            // SECURITY: Must start with SELECT (read-only enforcement)
            if (!upperQuery.StartsWith("SELECT"))
            {
                _logger.LogWarning("[LegacyExplorer] Query does not start with SELECT");
                return null;
            }

            // SECURITY: Block dangerous keywords (defense in depth)
            var blockedKeywords = _config.GetSection("DiagnosticFeatures:LegacyExplorer:BlockedKeywords")
                                         .Get<List<string>>() ?? new List<string>();

            foreach (var keyword in blockedKeywords)
            {
                if (upperQuery.Contains(keyword))
                {
                    _logger.LogWarning("[LegacyExplorer] Blocked keyword detected: {Keyword}", keyword);
                    return null;
                }
            }

            // SECURITY: Validate table names against whitelist (prevent access to non-research tables)
            var whitelistedTables = _config.GetSection("DiagnosticFeatures:LegacyExplorer:WhitelistedTables")
                                          .Get<List<string>>() ?? new List<string>();

            // Extract table names from query (basic parsing)
            var tableNames = ExtractTableNames(query);
            if (tableNames.Count == 0)
            {
                _logger.LogWarning("[LegacyExplorer] No tables detected in query");
                return null;
            }

            // Validate each table is whitelisted
            foreach (var tableName in tableNames)
            {
                if (!IsWhitelistedTable(tableName, whitelistedTables))
                {
                    _logger.LogWarning("[LegacyExplorer] Table not whitelisted: {Table}", tableName);
                    return null;
                }
            }

            // Enforce TOP N limit to prevent performance issues and bandwidth exhaustion
            var maxRows = _config.GetValue<int>("DiagnosticFeatures:LegacyExplorer:MaxRowsPerQuery");

            // If no TOP clause, add one (after DISTINCT, where T-SQL expects it)
            if (!Regex.IsMatch(upperQuery, @"\bTOP\b") && !Regex.IsMatch(upperQuery, @"\bLIMIT\b"))
            {
                var select = Regex.Match(query, @"SELECT(\s+DISTINCT\b)?", RegexOptions.IgnoreCase);
                query = query.Insert(select.Index + select.Length, $" TOP {maxRows}");
            }

            return query;
        }

        /// <summary>
        /// Extract table names from SQL query (basic parsing with regex)
        /// Looks for FROM and JOIN clauses to identify referenced tables
        /// </summary>
        private List<string> ExtractTableNames(string query)
        {
            var tableNames = new List<string>();

            // Pattern to match the full (possibly multi-part, bracketed or quoted) names after FROM and JOIN,
            // each name of a comma-separated FROM list included (a name may carry an alias)
            // For Schema.TableName references every part of the name is captured
            var part = @"(?:\[(?:[^\]]|\]\])+\]|""(?:[^""]|"""")+""|[a-zA-Z0-9_@#$]+)";
            var name = $@"(?<name>{part}(?:\s*\.\s*(?:{part})?)*)";
            var pattern = $@"(?:FROM|JOIN)\s+{name}(?:(?:\s+(?:AS\s+)?{part})?\s*,\s*{name})*";
            var matches = Regex.Matches(query, pattern, RegexOptions.IgnoreCase);

            foreach (Match match in matches)
            {
                foreach (Capture table in match.Groups["name"].Captures)
                {
                    var parts = Regex.Matches(table.Value, part)
                                     .Select(c => UnquoteIdentifier(c.Value));
                    tableNames.Add(string.Join(".", parts));
                }
            }

            return tableNames.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        private static string UnquoteIdentifier(string identifier)
        {
            if (identifier.Length >= 2 && identifier[0] == '[' && identifier[^1] == ']')
            {
                return identifier.Substring(1, identifier.Length - 2).Replace("]]", "]");
            }
            if (identifier.Length >= 2 && identifier[0] == '"' && identifier[^1] == '"')
            {
                return identifier.Substring(1, identifier.Length - 2).Replace("\"\"", "\"");
            }
            return identifier;
        }

        private static bool IsWhitelistedTable(string tableName, List<string> whitelistedTables)
        {
            if (whitelistedTables.Contains(tableName, StringComparer.OrdinalIgnoreCase))
            {
                return true;
            }
            // Only the default schema may prefix a whitelisted name; another schema or database is not whitelisted
            var parts = tableName.Split('.');
            return parts.Length == 2 && parts[0].Equals("dbo", StringComparison.OrdinalIgnoreCase)
                && whitelistedTables.Contains(parts[1], StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Execute SQL query against the Research database
        /// Returns column names and row values of the result set
        /// </summary>
        private async Task<LegacyQueryResultDto> ExecuteReadOnlyQueryAsync(string query)
        {
            var result = new LegacyQueryResultDto();

            // Get connection string from configuration
            var connectionString = _tvToolsConfig.ConnectionString;

            using var connection = new SqlConnection(connectionString);
            await connection.OpenAsync();

            using var command = new SqlCommand(query, connection);
            
            // Set query timeout (protection against long-running queries)
            var timeout = _config.GetValue<int>("DiagnosticFeatures:LegacyExplorer:QueryTimeoutSeconds");
            command.CommandTimeout = timeout;

            using var reader = await command.ExecuteReaderAsync();

            // Extract column metadata
            for (int i = 0; i < reader.FieldCount; i++)
            {
                result.Columns.Add(reader.GetName(i));
            }

            // Extract row data
            while (await reader.ReadAsync())
            {
                var row = new List<object?>();
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    row.Add(reader.IsDBNull(i) ? null : reader.GetValue(i));
                }
                result.Rows.Add(row);
            }

            result.RowCount = result.Rows.Count;
            return result;
        }

        /// <summary>
        /// Log query execution to the research audit log for forensic tracking
        /// </summary>
        private async Task LogAuditAsync(
            string clientIP,
            string query,
            bool success,
            string? errorMessage,
            int rowsReturned,
            int executionTimeMs)
        {
            try
            {
                var auditLog = new ResearchAuditLog
                {
                    Timestamp = DateTime.UtcNow,
                    ClientIP = clientIP,
                    Query = query,
                    Success = success,
                    ErrorMessage = errorMessage,
                    UserAgent = Request.Headers["User-Agent"].FirstOrDefault(),
                    RowsReturned = rowsReturned,
                    ExecutionTimeMs = executionTimeMs
                };

                await _auditRepository.LogQueryAsync(auditLog);
            }
            catch (Exception ex)
            {
                // Don't fail request if audit logging fails
                _logger.LogError(ex, "[LegacyExplorer] Error logging audit for IP {IP}", clientIP);
            }
        }

        /// <summary>
        /// Get client IP address (handles proxies and load balancers)
        /// </summary>
        private string GetClientIP()
        {
            // Check X-Forwarded-For header, trusted only from this machine's proxy (its last entry)
            var remoteIp = HttpContext.Connection.RemoteIpAddress;
            var forwardedFor = Request.Headers["X-Forwarded-For"].FirstOrDefault();
            if ((remoteIp == null || System.Net.IPAddress.IsLoopback(remoteIp)) && !string.IsNullOrWhiteSpace(forwardedFor))
            {
                return forwardedFor.Split(',')[^1].Trim();
            }

            // Fall back to remote IP address
            return remoteIp?.ToString() ?? "unknown";
        }
    }
}
