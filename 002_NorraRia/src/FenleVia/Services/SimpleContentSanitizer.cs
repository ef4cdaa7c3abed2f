/*
 * Applies regex and prefix checks to strings: one method strips script blocks, inline
 * event-handler attributes and "javascript:" text from HTML, while the others report such
 * patterns, compare opening and closing tag counts, strip tags from decoded text, or blank URLs
 * with certain schemes. Methods share no state, and the async ones return already-completed tasks.
 */
using System.Text.RegularExpressions;
using NorraRia.Datas.Common.Security.Content;
using NorraRia.Datas.Common.Security.Pipeline.Models;
using NorraRia.Datas.Common.Services.Interfaces;

namespace FenleVia.Services
{
    /// <summary>
    /// Simple content sanitizer for basic HTML sanitization
    /// </summary>
    public class SimpleContentSanitizer : IContentSanitizer
    {
        public Task<string> SanitizeHtmlAsync(string html)
        {
            // Null or empty input yields an empty string rather than null.
            if (string.IsNullOrEmpty(html))
                return Task.FromResult(string.Empty);
            // Simple sanitization - remove script tags and dangerous attributes
            var sanitized = Regex.Replace(html, @"<script\b[^<]*(?:(?!<\/script>)<[^<]*)*<\/script>", string.Empty, RegexOptions.IgnoreCase);
            // Removes double-quoted or unquoted handlers such as onclick="x" or onload=x;
            // single-quoted values are handled by the next pattern.
            sanitized = Regex.Replace(sanitized, @"\son\w+\s*=\s*(?:""[^""]*""|[^\s>'""]+)", string.Empty, RegexOptions.IgnoreCase);
            sanitized = Regex.Replace(sanitized, @"\son\w+\s*=\s*'[^']*'", string.Empty, RegexOptions.IgnoreCase);
            // Only the scheme text is removed, so an attribute value "javascript:alert(1)" becomes
            // "alert(1)".
            sanitized = Regex.Replace(sanitized, @"javascript\s*:", string.Empty, RegexOptions.IgnoreCase);

            return Task.FromResult(sanitized);
        }

        public Task<bool> IsSafeContentAsync(string content)
        {
        	if (string.IsNullOrEmpty(content))
        		return Task.FromResult(true);

        	// Check for dangerous patterns
        	var hasScript = content.Contains("<script", StringComparison.OrdinalIgnoreCase);
        	var hasJavaScript = content.Contains("javascript:", StringComparison.OrdinalIgnoreCase);
        	var hasEventHandlers = Regex.IsMatch(content, @"\son\w+\s*=", RegexOptions.IgnoreCase);

        	return Task.FromResult(!hasScript && !hasJavaScript && !hasEventHandlers);
        }

        public Task<SecurityValidationResult> ValidateHtmlAsync(string html)
        {
        	if (string.IsNullOrEmpty(html))
        		return Task.FromResult(new SecurityValidationResult { IsValid = true });

        	// Basic validation - check for matching tags
        	var openTags = Regex.Matches(html, @"<[^/>]+>").Count;
        	var closeTags = Regex.Matches(html, @"</[^>]+>").Count;

        	// Tolerance is half the opening count, divided as integers: 4 open and 2 close gives 2
        	// <= 2, valid; 3 open and 1 close gives 2 <= 1, invalid; with zero open tags, any
        	// closing tag fails.
        	var isValid = Math.Abs(openTags - closeTags) <= openTags / 2; // Allow some tolerance

        	var result = new SecurityValidationResult { IsValid = isValid };
        	if (!isValid)
        		result.Errors.Add("HTML structure seems invalid");
        	return Task.FromResult(result);
        }

        public string SanitizeText(string text)
        {
            if (string.IsNullOrEmpty(text))
                return string.Empty;

            // Decode HTML entities, then remove HTML tags, so encoded markup cannot come back as tags
            var sanitized = System.Net.WebUtility.HtmlDecode(text);
            // "&lt;b&gt;hi" decodes to "<b>hi" and ends as "hi".
            sanitized = Regex.Replace(sanitized, @"<[^>]*>", string.Empty);
            return sanitized;
        }

        public bool ContainsJavaScript(string content)
        {
            if (string.IsNullOrEmpty(content))
                return false;

            // Check for JavaScript patterns
            return content.Contains("javascript:", StringComparison.OrdinalIgnoreCase) ||
                   content.Contains("<script", StringComparison.OrdinalIgnoreCase) ||
                   Regex.IsMatch(content, @"\son\w+\s*=", RegexOptions.IgnoreCase);
        }

        public string SanitizeUrl(string url)
        {
            if (string.IsNullOrEmpty(url))
                return string.Empty;

            // Basic URL sanitization
            if (url.StartsWith("javascript:", StringComparison.OrdinalIgnoreCase) ||
                url.StartsWith("data:", StringComparison.OrdinalIgnoreCase) ||
                url.StartsWith("vbscript:", StringComparison.OrdinalIgnoreCase))
            {
                return string.Empty; // Block dangerous URLs
            }

            return url;
        }
    }
}
