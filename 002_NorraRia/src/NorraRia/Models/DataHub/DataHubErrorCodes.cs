/*
 * Turns the failures of hub calls into the short error codes used by DataHubResult.
 */
using System.Net.Http;

namespace NorraRia.Models.DataHub
{
    /// <summary>
    /// Error codes of DataHubResult for exceptions and for the HTTP answers of the central server.
    /// </summary>
    public static class DataHubErrorCodes
    {
        /// <summary>
        /// Arms are matched in order by type, so a subclass takes its base type's code; an
        /// ArgumentNullException, for example, gives INVALID_DATA.
        /// </summary>
        public static string FromException(Exception ex) => ex switch
        {
            TimeoutException or TaskCanceledException => "TIMEOUT",
            HttpRequestException => "NETWORK_ERROR",
            IOException => "IO_ERROR",
            System.Text.Json.JsonException or Newtonsoft.Json.JsonException or FormatException or ArgumentException => "INVALID_DATA",
            _ => "INTERNAL_ERROR"
        };

        /// <summary>
        /// 504 is caught by the TIMEOUT arm before the &gt;= 500 arm; 503 gives SERVER_ERROR and
        /// 302 gives HTTP_ERROR.
        /// </summary>
        public static string FromHttpStatusCode(int statusCode) => statusCode switch
        {
            400 or 422 => "INVALID_DATA",
            401 or 403 => "AUTH_FAILED",
            404 => "NOT_FOUND",
            408 or 504 => "TIMEOUT",
            >= 500 => "SERVER_ERROR",
            _ => "HTTP_ERROR"
        };
    }
}
