/*
 * Runs the AI key encryption once when the host starts. StartAsync builds the path of
 * appsettings.json in the application's base directory and passes it to
 * AIConfigurationEncryptionService.EncryptAIKeysIfNeeded, logging before and after. Any exception
 * is logged and swallowed. StartAsync returns an already completed task, so the work runs
 * synchronously during startup, and StopAsync has nothing to undo.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace NorraRia.Datas.Common.Services.AI
{
    /// <summary>
    /// Service exécuté au démarrage pour chiffrer automatiquement les clés API AI
    /// </summary>
    public class AIConfigurationEncryptionHostedService : IHostedService
    {
        /// <summary>
        /// Injected service that reads, encrypts and rewrites the keys; this class only triggers it
        /// at startup.
        /// </summary>
        private readonly AIConfigurationEncryptionService _encryptionService;
        private readonly ILogger<AIConfigurationEncryptionHostedService> _logger;

        public AIConfigurationEncryptionHostedService(
            AIConfigurationEncryptionService encryptionService,
            ILogger<AIConfigurationEncryptionHostedService> logger)
        {
            _encryptionService = encryptionService;
            _logger = logger;
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            try
            {
                _logger.LogInformation("[AIEncryption] Checking AI keys encryption at startup...");

                // Chemin vers appsettings.json
                var appSettingsPath = Path.Combine(AppContext.BaseDirectory, "appsettings.json");

                // Chiffrer automatiquement les clés si elles sont en plaintext
                _encryptionService.EncryptAIKeysIfNeeded(appSettingsPath);

                _logger.LogInformation("[AIEncryption] AI keys encryption check completed successfully");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[AIEncryption] Error during AI keys encryption check");
                // Ne pas bloquer le démarrage de l'application
            }

            // The check has already finished inline when this returns, so the host does not
            // continue until it is done.
            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            return Task.CompletedTask;
        }
    }
}
