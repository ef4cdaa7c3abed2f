using Microsoft.Extensions.Logging;
using System;
using System.Security.Cryptography;
using System.Text;

namespace NorraRia.Datas.Common.Security
{
    /// <summary>
    /// Service de décryptage des clés API cryptées avec DPAPI
    /// </summary>
    public class ApiKeyDecryptionService
    {
        /// <summary>
        /// Keys marked with the prefix are stored as the Base64 form of a DPAPI LocalMachine blob.
        /// They can only be decrypted on the machine that encrypted them, and any process on that
        /// machine can decrypt them.
        /// </summary>
        private readonly ILogger<ApiKeyDecryptionService> _logger;
        private const string EncryptedPrefix = "Encrypted:";

        public ApiKeyDecryptionService(ILogger<ApiKeyDecryptionService> logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Décrypte une clé API si elle est cryptée, sinon retourne la clé telle quelle
        /// </summary>
        /// <param name="apiKey">Clé API (cryptée ou non)</param>
        /// <returns>Clé API décryptée</returns>
        public string DecryptApiKeyIfNeeded(string apiKey)
        {
            // Null, empty and whitespace input is returned unchanged and not treated as an error,
            // so callers still have to check for a missing key.
            if (string.IsNullOrWhiteSpace(apiKey))
                return apiKey;

            // Vérifier si la clé est encryptée
            if (!apiKey.StartsWith(EncryptedPrefix, StringComparison.OrdinalIgnoreCase))
            {
                // A key without the prefix is passed through as plaintext. The prefix check
                // ignores case, so "encrypted:" is also treated as an encrypted value.
                _logger.LogDebug("API Key is plaintext (no Encrypted: prefix)");
                return apiKey;
            }

            // Extraire la partie encryptée
            string encryptedData = apiKey.Substring(EncryptedPrefix.Length);

            // Both failure paths are rethrown as InvalidOperationException with the original as
            // inner exception, so callers only need to catch one type. A key with only the prefix
            // and nothing after it decodes to an empty byte array, and what happens next is up to
            // Unprotect.
            try
            {
                // Décoder depuis Base64
                byte[] encryptedBytes = Convert.FromBase64String(encryptedData);

                // Décrypter avec DPAPI (même scope que l'utilitaire d'encryption)
                byte[] decryptedBytes = ProtectedData.Unprotect(
                    encryptedBytes,
                    null,
                    DataProtectionScope.LocalMachine
                );

                // Convertir en string UTF8
                string decryptedKey = Encoding.UTF8.GetString(decryptedBytes);
                
                _logger.LogInformation("API Key successfully decrypted using DPAPI");
                return decryptedKey;
            }
            catch (CryptographicException ex)
            {
                // The scope, the null entropy and UTF-8 must stay the same as in EncryptApiKey. If
                // any of them changes, previously stored keys stop decrypting.
                _logger.LogError(ex, "Failed to decrypt API Key - Invalid encrypted key or wrong machine. Keys encrypted with DPAPI can only be decrypted on the machine where they were encrypted.");
                throw new InvalidOperationException($"Failed to decrypt API Key. Ensure the key was encrypted on this machine using DPAPI LocalMachine scope.", ex);
            }
            catch (FormatException ex)
            {
                _logger.LogError(ex, "Failed to decode encrypted API Key - Invalid Base64 format");
                throw new InvalidOperationException($"Failed to decrypt API Key. The encrypted value is not valid Base64.", ex);
            }
        }

        /// <summary>
        /// Crypte une clé API en utilisant DPAPI (pour éventuellement recrypter)
        /// </summary>
        /// <param name="plainKey">Clé API en clair</param>
        /// <returns>Clé API cryptée avec préfixe</returns>
        public string EncryptApiKey(string plainKey)
        {
            // Encrypting is stricter than decrypting and rejects blank input outright.
            if (string.IsNullOrWhiteSpace(plainKey))
                throw new ArgumentException("API Key cannot be null or empty", nameof(plainKey));

            try
            {
                // Convertir la string en bytes UTF8
                byte[] keyBytes = Encoding.UTF8.GetBytes(plainKey);

                // Crypter avec DPAPI
                byte[] encryptedBytes = ProtectedData.Protect(
                    keyBytes,
                    null,
                    DataProtectionScope.LocalMachine
                );

                // Convertir en Base64
                string encryptedBase64 = Convert.ToBase64String(encryptedBytes);
                
                _logger.LogInformation("API Key successfully encrypted using DPAPI");
                // The output always starts with the prefix, so DecryptApiKeyIfNeeded and
                // IsEncrypted will recognise it.
                return EncryptedPrefix + encryptedBase64;
            }
            catch (CryptographicException ex)
            {
                _logger.LogError(ex, "Failed to encrypt API Key using DPAPI");
                throw new InvalidOperationException("Failed to encrypt API Key using DPAPI", ex);
            }
        }

        /// <summary>
        /// Vérifie si une chaîne est une clé API cryptée
        /// </summary>
        public bool IsEncrypted(string apiKey)
        {
            // This only looks at the prefix. It does not check that the rest is valid Base64 or a
            // valid DPAPI blob.
            return !string.IsNullOrWhiteSpace(apiKey) && 
                   apiKey.StartsWith(EncryptedPrefix, StringComparison.OrdinalIgnoreCase);
        }
    }
}
