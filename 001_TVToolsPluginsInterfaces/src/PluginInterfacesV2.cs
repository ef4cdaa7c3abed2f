using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace TVTools.Plugins.Interfaces
{
    /// <summary>
    /// Services available to plugins (v2 - file exchange based).
    /// All parameters and results use serializable structures suitable for File Exchange.
    /// </summary>
    public class PluginServicesV2
    {
        /// <summary>
        /// Log message callback
        /// </summary>
        public Action<string, LogLevel> LogMessage { get; set; }

        /// <summary>
        /// Log a message with automatic Information level
        /// </summary>
        public void Log(string message, LogLevel level = LogLevel.Information)
        {
            // With no callback assigned, Log does nothing instead of throwing.
            LogMessage?.Invoke(message, level);
        }

        /// <summary>
        /// Log information message
        /// </summary>
        public void LogInformation(string message) => Log(message, LogLevel.Information);

        /// <summary>
        /// Log warning message
        /// </summary>
        public void LogWarning(string message) => Log(message, LogLevel.Warning);

        /// <summary>
        /// Log error message
        /// </summary>
        public void LogError(string message) => Log(message, LogLevel.Error);

        /// <summary>
        /// Validates if a URL is properly formatted and valid
        /// </summary>
        public Func<string, bool> ValidateUrl { get; set; }
        
        /// <summary>
        /// Checks if a string is valid XML content
        /// </summary>
        public Func<string, bool> IsValidXml { get; set; }
        
        /// <summary>
        /// Checks if a file exists
        /// </summary>
        public Func<string, bool> FileExists { get; set; }
        
        /// <summary>
        /// Sends a service request and returns a request ID for tracking
        /// </summary>
        public Func<ServiceRequest, Task<Guid>> SendRequestAsync { get; set; }
        
        /// <summary>
        /// Gets the response for a previously sent request
        /// </summary>
        public Func<Guid, Task<ServiceResponse>> GetResponseAsync { get; set; }
        
        /// <summary>
        /// Helper method to execute a service operation from plugin code
        /// </summary>
        public async Task<ServiceResponse> ExecuteAsync(string operation, Dictionary<string, object> parameters = null)
        {
            // Both delegates must be present because a request id is useless without a way to
            // fetch its response. When either one is missing, this returns a failed response
            // instead of throwing.
            if (SendRequestAsync == null || GetResponseAsync == null)
            {
                return new ServiceResponse { Success = false, Error = "Service not available" };
            }
            
            // Null parameters become an empty dictionary, so the host side always receives a
            // non-null Parameters.
            var request = new ServiceRequest
            {
                Operation = operation,
                Parameters = parameters ?? new Dictionary<string, object>()
            };
            
            // Any exception from sending or fetching is turned into a failed ServiceResponse whose
            // Error is the exception message. Callers of ExecuteAsync therefore only need to check
            // Success.
            try
            {
                // The response is requested only after the send has returned its id, so the two
                // steps run one after the other and never overlap.
                var requestId = await SendRequestAsync(request);
                return await GetResponseAsync(requestId);
            }
            catch (Exception ex)
            {
                return new ServiceResponse { Success = false, Error = ex.Message };
            }
        }
        
        /// <summary>
        /// Parses XML content and returns the result (simplified, serializable)
        /// </summary>
        public async Task<SimpleXmlResult> TryParseXmlAsync(string xml)
        {
            // The host is expected to answer with the parsed text under the "result" key in Data.
            var response = await ExecuteAsync("ParseXml", new Dictionary<string, object> { ["xml"] = xml });
            if (!response.Success)
            {
                return new SimpleXmlResult { Success = false, ErrorMessage = response.Error };
            }
            // A response that succeeded but has no Data or no "result" key is treated as a
            // failure. A "result" key that holds null still counts as a success, with a null
            // XmlString.
            if (response.Data != null && response.Data.TryGetValue("result", out var result))
            {
                return new SimpleXmlResult { Success = true, XmlString = result?.ToString() };
            }
            return new SimpleXmlResult { Success = false, ErrorMessage = "Invalid response format" };
        }
        
        /// <summary>
        /// Sanitizes HTML content
        /// </summary>
        public async Task<string> SanitizeHtmlAsync(string html)
        {
            // Returns null both on failure and when the "sanitized" key is missing, so callers
            // cannot tell these two cases apart.
            var response = await ExecuteAsync("SanitizeHtml", new Dictionary<string, object> { ["html"] = html });
            // The == true comparison is needed because Data?.TryGetValue returns bool?. With a
            // null Data the whole test is false rather than throwing.
            return response.Success && response.Data?.TryGetValue("sanitized", out var sanitized) == true ? sanitized?.ToString() : null;
        }
        
        /// <summary>
        /// Performs an HTTP GET request
        /// </summary>
        public async Task<string> HttpGetAsync(string url)
        {
            // Returns null on any failure or when the "content" key is missing. No status code or
            // error text is passed back to the caller.
            var response = await ExecuteAsync("HttpGet", new Dictionary<string, object> { ["url"] = url });
            return response.Success && response.Data?.TryGetValue("content", out var content) == true ? content?.ToString() : null;
        }
    }
    
    /// <summary>
    /// Serializable request for service operations
    /// </summary>
    public class ServiceRequest
    {
        public string Operation { get; set; } = string.Empty;
        public Dictionary<string, object> Parameters { get; set; } = new();
        /// <summary>
        /// The timestamp is taken in UTC when the request is built, not when it is sent.
        /// </summary>
        public DateTime Timestamp { get; set; } = DateTime.UtcNow;
    }
    
    /// <summary>
    /// Serializable response from service operations
    /// </summary>
    public class ServiceResponse
    {
        public bool Success { get; set; }
        /// <summary>
        /// Data can be null even when Success is true, so readers must guard against null before
        /// they look up keys.
        /// </summary>
        public Dictionary<string, object> Data { get; set; }
        public string Error { get; set; }
        public DateTime Timestamp { get; set; } = DateTime.UtcNow;
    }
    
    /// <summary>
    /// Simplified XML parsing result
    /// </summary>
    public class SimpleXmlResult
    {
        public bool Success { get; set; }
        public string XmlString { get; set; }
        public string ErrorMessage { get; set; }
    }
}
