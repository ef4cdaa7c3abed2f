/*
 * Forces a fresh authentication and turns the outcome into a SolumOperationResult instead of
 * throwing. When authentication fails with a message that looks like a network problem, it falls
 * back to the token currently held and reports success if that token is non-empty. Every other
 * failure, a failed fallback and any exception raised by the authentication all become an error
 * result carrying the original message.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using NorraRia.Models.Solum;
using Microsoft.Extensions.Logging;
using NorraRia.Datas.Configuration.Interfaces;

namespace NorraRia.Datas.Common.Services.Solum
{
    public partial class SolumEslService : ISolumEslService
    {
        #region Token & Auth
        /// <summary>
        /// ✅ v2.26.5 - SOLUM_TOKEN_CACHED_FALLBACK_FIX
        /// Distingue "pas de token" (legitimate) vs "token invalide mais reseau KO" (fallback cache)
        /// Evite l'erreur "Solum token not found" quand c'est juste le reseau qui est intermittent
        /// </summary>
        public async Task<SolumOperationResult> ForceRefreshTokenAsync()
        {
            _centralLogger.LogInformation("[SOLUM_AUTH] 🔄 FORCE REFRESH token Solum");

            // This call sits outside the try block, so an exception here reaches the caller
            // instead of becoming an error result; only the code is written to the log.
            var (savedCode, savedPassword) = await GetSavedCredentialsAsync();
            _centralLogger.LogInformation("[SOLUM_AUTH] 🔑 Identifiants récupérés: Code={Code}", savedCode);

            try
            {
                // AuthenticateAsync performs the actual re-authentication, and its Success flag
                // alone decides between the immediate success and the fallback path below.
                var authResult = await AuthenticateAsync();

                if (authResult.Success)
                {
                    _centralLogger.LogInformation("[SOLUM_AUTH] ✅ Force refresh réussi");
                    return SolumOperationResult.CreateSuccess("Token Solum renouvelé avec succès");
                }

                // ✅ v2.26.5 - SOLUM_TOKEN_CACHED_FALLBACK_FIX
                // Si reseau KO, essayer d'utiliser le token cache comme fallback
                string errorDetail = authResult.ErrorMessage ?? "";
                // Network failures are recognised by lowercase substring matching on the error
                // text, e.g. "DNS lookup failed" becomes "dns lookup failed", which contains
                // "dns". A null message was turned into "" above, matches nothing and goes
                // straight to the error return.
                bool isNetworkError = errorDetail.ToLower().Contains("network") ||
                                     errorDetail.ToLower().Contains("dns") ||
                                     errorDetail.ToLower().Contains("timeout") ||
                                     errorDetail.ToLower().Contains("connection") ||
                                     errorDetail.ToLower().Contains("reseau");

                // Only network-like failures try the cached token; a failure whose message
                // contains none of the keywords skips straight to the error return.
                if (isNetworkError)
                {
                    _centralLogger.LogWarning("[SOLUM_AUTH_FALLBACK] ⚠️ Force refresh échoué (Network error)" +
                        ", mais tentative d'utiliser token cache en fallback...");

                    try
                    {
                        // Any non-empty token counts as usable, so the caller gets a success
                        // result even though the refresh itself failed; the message tells the two
                        // kinds of success apart.
                        var currentToken = await GetSolumTokenGloballyAsync();
                        if (!string.IsNullOrEmpty(currentToken))
                        {
                            _centralLogger.LogInformation("[SOLUM_AUTH_FALLBACK] ✅ Fallback réussi: Utilisation du token cache" +
                                " (force refresh échoué mais network intermittent)");
                            return SolumOperationResult.CreateSuccess(
                                "Token Solum utilisé depuis cache (force refresh échoué, réseau intermittent)");
                        }
                        else
                        {
                            _centralLogger.LogError("[SOLUM_AUTH_FALLBACK] ❌ Fallback échoué: Token cache aussi vide");
                        }
                    }
                    catch (Exception fallbackEx)
                    {
                        // The fallback exception is logged and swallowed, so control falls through
                        // to the error return, which still reports the authentication message
                        // rather than this exception.
                        _centralLogger.LogError(fallbackEx, "[SOLUM_AUTH_FALLBACK] ❌ Fallback exception: {Err}", fallbackEx.Message);
                    }
                }

                _centralLogger.LogError("[SOLUM_AUTH] ❌ Force refresh token échoué: {Err}", errorDetail);
                return SolumOperationResult.CreateError($"Erreur force refresh token: {errorDetail}");
            }
            catch (Exception ex)
            {
                _centralLogger.LogError(ex, "[SOLUM_AUTH] ❌ Exception force refresh: {Err}", ex.Message);
                return SolumOperationResult.CreateError($"Exception force refresh: {ex.Message}");
            }
        }
        #endregion
    }
}
