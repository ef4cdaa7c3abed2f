/*
 * Finds AI API keys stored in plaintext and rewrites appsettings.json with encrypted values.
 * EncryptAIKeysIfNeeded checks three configuration entries in turn: AIProviders:Claude:ApiKey,
 * AIProviders:OpenAI:ApiKey and the legacy Translation:ClaudeApiKey. For each non-blank value that
 * ApiKeyDecryptionService.IsEncrypted rejects, it encrypts the value and patches the in-memory
 * JSON text through UpdateJsonKeyInSection. The file is written once, only if at least one key
 * changed, after a timestamped backup copy. Errors are logged, never thrown.
 */
using System;
using System.IO;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using NorraRia.Datas.Common.Security;

namespace NorraRia.Datas.Common.Services.AI
{
    /// <summary>
    /// Service pour chiffrer automatiquement les clés API AI dans appsettings.json au démarrage
    /// </summary>
    public partial class AIConfigurationEncryptionService
    {
        /// <summary>
        /// Source of the key values checked below. They are read through IConfiguration rather than
        /// parsed out of jsonContent, so the value tested and encrypted is whatever the
        /// configuration supplies, while the rewrite only touches the text of the file at
        /// appSettingsPath.
        /// </summary>
        private readonly IConfiguration _configuration;
        private readonly ApiKeyDecryptionService _apiKeyDecryptionService;
        private readonly ILogger<AIConfigurationEncryptionService> _logger;

        public AIConfigurationEncryptionService(
            IConfiguration configuration,
            ApiKeyDecryptionService apiKeyDecryptionService,
            ILogger<AIConfigurationEncryptionService> logger)
        {
            _configuration = configuration;
            _apiKeyDecryptionService = apiKeyDecryptionService;
            _logger = logger;
        }

        /// <summary>
        /// Vérifie et chiffre les clés API en plaintext dans appsettings.json
        /// </summary>
        /// <param name="appSettingsPath">Chemin vers appsettings.json</param>
        public void EncryptAIKeysIfNeeded(string appSettingsPath)
        {
            try
            {
                // A missing file ends the method with a warning before any key is read, and
                // nothing changes.
                if (!File.Exists(appSettingsPath))
                {
                    _logger.LogWarning("[AIEncryption] appsettings.json not found at {Path}", appSettingsPath);
                    return;
                }

                _logger.LogInformation("[AIEncryption] Reading appsettings.json from: {Path}", appSettingsPath);

                // Set by any of the three encrypting branches below; it alone decides whether the
                // file is backed up and rewritten.
                var modified = false;
                // The whole file is kept as one string and patched key by key, so each
                // UpdateJsonKeyInSection call works on the text returned by the previous one.
                var jsonContent = File.ReadAllText(appSettingsPath);

                // Lire la configuration actuelle
                var currentClaudeKey = _configuration.GetValue<string>("AIProviders:Claude:ApiKey");
                // Only presence and length are logged, never the key itself; for example, a
                // missing key logs False and 0 through the null-conditional fallback.
                _logger.LogInformation("[AIEncryption] AIProviders:Claude:ApiKey found: {HasValue}, Length: {Length}",
                    !string.IsNullOrWhiteSpace(currentClaudeKey), currentClaudeKey?.Length ?? 0);

                // Chiffrer Claude API Key si en plaintext
                if (!string.IsNullOrWhiteSpace(currentClaudeKey) &&
                    !_apiKeyDecryptionService.IsEncrypted(currentClaudeKey))
                {
                    _logger.LogWarning("[AIEncryption] AIProviders:Claude:ApiKey is plaintext - encrypting...");
                    var encryptedKey = _apiKeyDecryptionService.EncryptApiKey(currentClaudeKey);
                    // The section name selects which ApiKey property to replace, since the same
                    // property name also exists under AIProviders:OpenAI; the helper's returned
                    // text replaces jsonContent.
                    jsonContent = UpdateJsonKeyInSection(jsonContent, "ApiKey", encryptedKey, "Claude");
                    modified = true;
                    _logger.LogInformation("[AIEncryption] AIProviders:Claude:ApiKey encrypted successfully");
                }
                else if (!string.IsNullOrWhiteSpace(currentClaudeKey))
                {
                    // Reached only for a non-blank value that IsEncrypted accepts; a blank or
                    // absent key logs nothing in either branch.
                    _logger.LogInformation("[AIEncryption] AIProviders:Claude:ApiKey already encrypted");
                }

                // Lire OpenAI API Key
                var currentOpenAIKey = _configuration.GetValue<string>("AIProviders:OpenAI:ApiKey");
                _logger.LogInformation("[AIEncryption] AIProviders:OpenAI:ApiKey found: {HasValue}, Length: {Length}",
                    !string.IsNullOrWhiteSpace(currentOpenAIKey), currentOpenAIKey?.Length ?? 0);

                // Chiffrer OpenAI API Key si en plaintext
                if (!string.IsNullOrWhiteSpace(currentOpenAIKey) &&
                    !_apiKeyDecryptionService.IsEncrypted(currentOpenAIKey))
                {
                    _logger.LogWarning("[AIEncryption] AIProviders:OpenAI:ApiKey is plaintext - encrypting...");
                    var encryptedKey = _apiKeyDecryptionService.EncryptApiKey(currentOpenAIKey);
                    jsonContent = UpdateJsonKeyInSection(jsonContent, "ApiKey", encryptedKey, "OpenAI");
                    modified = true;
                    _logger.LogInformation("[AIEncryption] AIProviders:OpenAI:ApiKey encrypted successfully");
                }
                else if (!string.IsNullOrWhiteSpace(currentOpenAIKey))
                {
                    _logger.LogInformation("[AIEncryption] AIProviders:OpenAI:ApiKey already encrypted");
                }

                // Lire les clés Translation (legacy)
                var currentTranslationClaudeKey = _configuration.GetValue<string>("Translation:ClaudeApiKey");

                // Chiffrer Translation:ClaudeApiKey si en plaintext (legacy)
                if (!string.IsNullOrWhiteSpace(currentTranslationClaudeKey) &&
                    !_apiKeyDecryptionService.IsEncrypted(currentTranslationClaudeKey))
                {
                    _logger.LogWarning("[AIEncryption] Translation:ClaudeApiKey is plaintext - encrypting...");
                    var encryptedKey = _apiKeyDecryptionService.EncryptApiKey(currentTranslationClaudeKey);
                    // The legacy entry uses the property name ClaudeApiKey inside the Translation
                    // section, unlike the two provider entries.
                    jsonContent = UpdateJsonKeyInSection(jsonContent, "ClaudeApiKey", encryptedKey, "Translation");
                    modified = true;
                    _logger.LogInformation("[AIEncryption] Translation:ClaudeApiKey encrypted successfully");
                }
                else if (!string.IsNullOrWhiteSpace(currentTranslationClaudeKey))
                {
                    // Runs only for a non-blank value already accepted as encrypted; an absent key
                    // skips both branches without logging.
                    _logger.LogInformation("[AIEncryption] Translation:ClaudeApiKey already encrypted or not present");
                }

                // Sauvegarder si modifié
                if (modified)
                {
                    // Créer une copie de sauvegarde
                    var backupPath = $"{appSettingsPath}.backup.{DateTime.UtcNow:yyyyMMdd_HHmmss}";
                    // The backup is copied before the write and removed once the write has
                    // succeeded, so the plaintext original does not remain on disk.
                    File.Copy(appSettingsPath, backupPath, overwrite: true);
                    // The UTC timestamp, to the second, names the copy; overwrite: true lets a
                    // second run within the same second reuse that name.
                    _logger.LogInformation("[AIEncryption] Backup created: {BackupPath}", backupPath);

                    // Écrire le nouveau fichier
                    File.WriteAllText(appSettingsPath, jsonContent);
                    // If WriteAllText throws, this delete is skipped and the backup stays beside
                    // the file while the catch below logs the error.
                    File.Delete(backupPath);
                    _logger.LogInformation("[AIEncryption] appsettings.json updated with encrypted AI keys");
                }
                else
                {
                    _logger.LogDebug("[AIEncryption] No plaintext AI keys found - no changes needed");
                }
            }
            catch (Exception ex)
            {
                // Failures from file access, encryption or JSON patching are logged and swallowed,
                // so the startup caller continues.
                _logger.LogError(ex, "[AIEncryption] Error encrypting AI keys in appsettings.json");
            }
        }
    }
}
