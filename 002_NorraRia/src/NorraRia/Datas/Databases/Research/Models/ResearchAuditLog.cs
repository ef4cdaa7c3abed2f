namespace NorraRia.Datas.Databases.Research.Models
{
    /// <summary>
    /// Represents an audit log entry for a SQL query.
    /// Tracks what was queried, when, from which IP, and the outcome.
    /// </summary>
    public class ResearchAuditLog
    {
        /// <summary>
        /// Identifier for this log entry.
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// Timestamp of when the query was executed.
        /// </summary>
        public DateTime Timestamp { get; set; }

        /// <summary>
        /// The client's IP address.
        /// </summary>
        public string ClientIP { get; set; } = string.Empty;

        /// <summary>
        /// The SQL query text submitted by the client.
        /// </summary>
        public string Query { get; set; } = string.Empty;

        /// <summary>
        /// Indicates whether the query was executed successfully.
        /// </summary>
        public bool Success { get; set; }

        /// <summary>
        /// The error message if the query failed, otherwise null.
        /// </summary>
        public string? ErrorMessage { get; set; }

        /// <summary>
        /// The client's User-Agent header value.
        /// </summary>
        public string? UserAgent { get; set; }

        /// <summary>
        /// The number of rows returned by the query, if applicable.
        /// </summary>
        public int? RowsReturned { get; set; }

        /// <summary>
        /// How long the query took to execute, in milliseconds.
        /// </summary>
        public int? ExecutionTimeMs { get; set; }
    }
}
