// SecretConfigurationHelper.cs
// Shared helper for reading secrets from IIS Environment Variables AND configSecret.xml
// This provides compatibility during the security migration

using System;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using QuaviZo.sources;

namespace NorraRia.Datas.Common.Helpers
{
    /// <summary>
    /// Helper class for reading secrets with fallback chain:
    /// 1. IIS Environment Variables (protected by NTFS permissions)
    /// 2. configSecret.xml (legacy, will be deprecated)
    /// 3. config.xml (legacy fallback)
    /// </summary>
    public static class SecretConfigurationHelper
    {
        // Cached config secret to avoid repeated file reads
        private static configurationSecret _cachedConfigSecret = null;
        /// <summary>
        /// Set after the first load attempt even when it returned null, so a missing file is never
        /// looked up again in this process.
        /// </summary>
        private static bool _configSecretChecked = false;

        /// <summary>
        /// Gets the root configurationSecret instance (configSecret.xml).
        /// Used for accessing direct properties like FCMUrl.
        /// </summary>
        private static configurationSecret GetConfigSecret()
        {
            // Not locked: two first calls at once may both load the file; the last result wins.
            if (!_configSecretChecked)
            {
                _cachedConfigSecret = configurationSecret.TryLoadFromAppDirectory();
                _configSecretChecked = true;
            }
            return _cachedConfigSecret;
        }

        /// <summary>
        /// Reads a secret with the standard 3-tier fallback chain.
        /// </summary>
        /// <param name="configuration">ASP.NET configuration (reads IIS env variables)</param>
        /// <param name="iConfigKey">Key for IConfiguration lookup</param>
        /// <param name="configSecretSelector">Selector for configurationSecret instance</param>
        /// <param name="configSelector">Selector for legacy configuration instance</param>
        /// <returns>The secret value, or null if not found</returns>
        private static string GetSecretWithFallback(
            IConfiguration configuration,
            string iConfigKey,
            Func<configurationSecret, string> configSecretSelector,
            Func<QuaviZo.sources.configuration, string> configSelector)
        {
            // 1. Try ASP.NET Configuration (reads IIS Environment Variables - SECURE)
            var secretValue = configuration?[iConfigKey];
            if (!string.IsNullOrWhiteSpace(secretValue))
            {
                return secretValue;
            }

            // 2. Try configSecret.xml (temporary fallback during migration)
            var configSecretInstance = GetConfigSecret();
            if (configSecretInstance != null)
            {
                secretValue = configSecretSelector(configSecretInstance);
                if (!string.IsNullOrWhiteSpace(secretValue))
                {
                    return secretValue;
                }
            }

            // 3. Fallback to legacy config.xml
            if (AppConfig.Configuration != null)
            {
                secretValue = configSelector(AppConfig.Configuration);
                if (!string.IsNullOrWhiteSpace(secretValue))
                {
                    return secretValue;
                }
            }

            // Null only when all three tiers are absent or blank.
            return null;
        }

        /// <summary>
        /// Gets the JWT secret key with fallback chain.
        /// </summary>
        public static string GetJwtSecretKey(IConfiguration configuration)
        {
            // Configuration keys use the "Secrets:" section, so an environment variable must be
            // named Secrets__JwtSecretKey to reach it.
            return GetSecretWithFallback(
                configuration,
                "Secrets:JwtSecretKey",
                cs => cs.secretKey,
                c => c.secretKey);
        }

        /// <summary>
        /// Gets the YouTube API key with fallback chain.
        /// </summary>
        public static string GetYouTubeApiKey(IConfiguration configuration)
        {
            return GetSecretWithFallback(
                configuration,
                "Secrets:YouTubeApiKey",
                cs => cs.youtubeApiKey,
                c => c.youtubeApiKey);
        }

        /// <summary>
        /// Gets the Google API key with fallback chain.
        /// </summary>
        public static string GetGoogleApiKey(IConfiguration configuration)
        {
            return GetSecretWithFallback(
                configuration,
                "Secrets:GoogleApiKey",
                cs => cs.googleApiKey,
                c => c.googleApiKey);
        }

        /// <summary>
        /// Gets the Google Secret ID with fallback chain.
        /// </summary>
        public static string GetGoogleSecretId(IConfiguration configuration)
        {
            return GetSecretWithFallback(
                configuration,
                "Secrets:GoogleSecretId",
                cs => cs.googleSecreteId,
                c => c.googleSecreteId);
        }

        /// <summary>
        /// Gets the Facebook App Secret with fallback chain.
        /// </summary>
        public static string GetFacebookAppSecretKey(IConfiguration configuration)
        {
            return GetSecretWithFallback(
                configuration,
                "Secrets:FacebookAppSecretKey",
                cs => cs.facebookAppSecretKey,
                c => c.facebookAppSecretKey);
        }

        /// <summary>
        /// Gets the Yammer Client ID with fallback chain.
        /// </summary>
        public static string GetYammerClientId(IConfiguration configuration)
        {
            return GetSecretWithFallback(
                configuration,
                "Secrets:YammerClientId",
                cs => cs.yammerClientId,
                c => c.yammerClientId);
        }

        /// <summary>
        /// Gets the Instagram Client ID with fallback chain.
        /// </summary>
        public static string GetInstagramClientId(IConfiguration configuration)
        {
            return GetSecretWithFallback(
                configuration,
                "Secrets:InstagramClientId",
                cs => cs.instagramClientID,
                c => c.instagramClientID);
        }

        /// <summary>
        /// Gets the Instagram Client Secret with fallback chain.
        /// </summary>
        public static string GetInstagramClientSecret(IConfiguration configuration)
        {
            return GetSecretWithFallback(
                configuration,
                "Secrets:InstagramClientSecret",
                cs => cs.instagramClientSecret,
                c => c.instagramClientSecret);
        }

        /// <summary>
        /// Gets the Office 365 Client ID with fallback chain.
        /// </summary>
        public static string GetOffice365ClientId(IConfiguration configuration)
        {
            return GetSecretWithFallback(
                configuration,
                "Secrets:Office365ClientId",
                cs => cs.office365ClientId,
                c => c.office365ClientId);
        }

        /// <summary>
        /// Gets the Office 365 Tenant ID with fallback chain.
        /// </summary>
        public static string GetOffice365Tenant(IConfiguration configuration)
        {
            return GetSecretWithFallback(
                configuration,
                "Secrets:Office365Tenant",
                cs => cs.office365Tenant,
                c => c.office365Tenant);
        }

        /// <summary>
        /// Gets the DataHub API key with fallback chain.
        /// </summary>
        public static string GetDataHubApiKey(IConfiguration configuration)
        {
            return GetSecretWithFallback(
                configuration,
                "Secrets:DataHubApiKey",
                cs => cs.dataHubApiKey,
                c => null); // Not available in legacy config.xml
        }

        /// <summary>
        /// Gets the RSS.app API key with fallback chain.
        /// </summary>
        public static string GetRssAppApiKey(IConfiguration configuration)
        {
            return GetSecretWithFallback(
                configuration,
                "Secrets:RssAppApiKey",
                cs => cs.rssAppApiKey,
                c => null); // Not available in legacy config.xml
        }

        /// <summary>
        /// Gets the source of a specific secret (for diagnostics).
        /// </summary>
        public static string GetSecretSource(IConfiguration configuration, string secretName)
        {
            string iConfigKey = $"Secrets:{secretName}";

            if (!string.IsNullOrWhiteSpace(configuration?[iConfigKey]))
            {
                return "IIS Environment Variables (🔒 SECURE)";
            }

            var configSecretInstance = GetConfigSecret();
            // Answers with the second tier whenever that file loaded, even if it lacks this
            // particular secret, so the report can differ from what GetSecretWithFallback really
            // returns.
            if (configSecretInstance != null)
            {
                return "configSecret.xml (⚠️ TEMPORARY - run Deploy-TVTools-Secrets.ps1)";
            }

            // Same here: any loaded legacy configuration is reported, whether or not it holds the
            // secret.
            if (AppConfig.Configuration != null)
            {
                return "config.xml (⚠️ LEGACY - not secure)";
            }

            return "NOT FOUND";
        }

        /// <summary>
        /// Logs the source of all secrets for diagnostics.
        /// </summary>
        public static void LogSecretsSourceDiagnostic(IConfiguration configuration, Microsoft.Extensions.Logging.ILogger logger)
        {
            logger.LogInformation("=== Secrets Configuration Diagnostic ===");
            logger.LogInformation($"JWT Secret Key: {GetSecretSource(configuration, "JwtSecretKey")}");
            logger.LogInformation($"YouTube API Key: {GetSecretSource(configuration, "YouTubeApiKey")}");
            logger.LogInformation($"Google API Key: {GetSecretSource(configuration, "GoogleApiKey")}");
            logger.LogInformation($"DataHub API Key: {GetSecretSource(configuration, "DataHubApiKey")}");
            logger.LogInformation($"RSS.app API Key: {GetSecretSource(configuration, "RssAppApiKey")}");

            var configSecretInstance = GetConfigSecret();
            if (configSecretInstance != null)
            {
                logger.LogWarning("⚠️ configSecret.xml FOUND - Run Deploy-TVTools-Secrets.ps1 to secure secrets in IIS");
            }

            logger.LogInformation("========================================");
        }
    }
}
