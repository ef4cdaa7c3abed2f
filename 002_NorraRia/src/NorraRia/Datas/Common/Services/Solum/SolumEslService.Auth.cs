using Microsoft.Extensions.Logging;
using NorraRia.Models.Solum;

namespace NorraRia.Datas.Common.Services.Solum
{
    /// <summary>
    /// Authentification Solum : identifiants enregistrés, renouvellement et token en cache
    /// </summary>
    public partial class SolumEslService
    {
        /// <summary>
        /// Journal des opérations d'authentification (celui du service)
        /// </summary>
        private ILogger _centralLogger => _logger;

        /// <summary>
        /// Identifiants enregistrés dans appsettings.json (section Solum) : le code company et le
        /// refresh token qui sert de secret pour obtenir un nouveau token
        /// </summary>
        private Task<(string? Code, string? Password)> GetSavedCredentialsAsync()
        {
            var code = _configuration["Solum:CompanyCode"] ?? _config.CompanyCode;
            var password = _configuration["Solum:RefreshToken"] ?? _config.RefreshToken;
            return Task.FromResult((code, password));
        }

        /// <summary>
        /// Obtient un nouveau token d'accès avec le refresh token enregistré
        /// </summary>
        private async Task<SolumOperationResult> AuthenticateAsync()
        {
            if (await RefreshTokenAsync())
                return SolumOperationResult.CreateSuccess("Token Solum renouvelé");

            return SolumOperationResult.CreateError("Renouvellement du token Solum refusé ou impossible (voir les logs)");
        }

        /// <summary>
        /// Token d'accès en cours : celui du service, sinon le dernier enregistré dans appsettings.json
        /// </summary>
        private Task<string?> GetSolumTokenGloballyAsync()
        {
            lock (_tokenLock)
            {
                var token = !string.IsNullOrEmpty(_config.AccessToken) ? _config.AccessToken : _configuration["Solum:AccessToken"];
                return Task.FromResult(token);
            }
        }
    }
}
