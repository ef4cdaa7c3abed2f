using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using NorraRia.Datas.Databases.AI;
using System.Text.Json;

namespace NorraRia.Datas.Common.Services.AI
{
    /// <summary>
    /// Service de tracking des appels AI (Claude, OpenAI)
    /// </summary>
    public class AIUsageTrackingService : IAIUsageTrackingService
    {
        private readonly IAIUsageRepository _repository;
        private readonly ILogger<AIUsageTrackingService> _logger;
        // Model of each call in progress, for the costs when the result does not name it
        private readonly ConcurrentDictionary<Guid, string> _models = new();

        public AIUsageTrackingService(
            IAIUsageRepository repository,
            ILogger<AIUsageTrackingService> logger)
        {
            _repository = repository;
            _logger = logger;
        }

        /// <summary>
        /// Démarre le tracking d'un appel AI et retourne un RequestId
        /// </summary>
        public async Task<Guid> StartTrackingAsync(AIUsageContext context)
        {
            var requestId = Guid.NewGuid();
            _models[requestId] = context.Model;

            // Tracking failures are logged and never thrown. The requestId is always returned,
            // even when the insert failed, and a later completion for that id then has no row to
            // update.
            try
            {
                // Créer l'enregistrement initial
                var metric = new AIUsageMetric
                {
                    RequestId = requestId,
                    Provider = context.Provider,
                    Application = context.Application,
                    Model = context.Model,
                    RecordSetId = context.RecordSetId,
                    UserId = context.UserId,
                    RequestType = context.RequestType,
                    SourceLanguage = context.SourceLanguage,
                    TargetLanguage = context.TargetLanguage,
                    ContentLength = context.ContentLength,
                    CreatedAt = DateTime.UtcNow,
                    CreatedDate = DateTime.UtcNow.Date,
                    CreatedMonth = DateTime.UtcNow.Year * 100 + DateTime.UtcNow.Month
                };

                await _repository.InsertAsync(metric);

                _logger.LogDebug($"[AI-Tracking] Started tracking: {requestId} for {context.Provider}/{context.Model}");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[AI-Tracking] Failed to start tracking");
            }

            return requestId;
        }

        /// <summary>
        /// Complète le tracking d'un appel AI avec les résultats
        /// </summary>
        public async Task CompleteTrackingAsync(Guid requestId, AIUsageResult result)
        {
            try
            {
                _models.TryRemove(requestId, out var startModel);

                // Calculer les coûts en euros
                var (inputCost, outputCost, totalCost) = CalculateCosts(
                    result.Model ?? startModel,
                    result.InputTokens,
                    result.OutputTokens
                );

                // Mettre à jour l'enregistrement
                await _repository.UpdateAsync(requestId, new
                {
                    InputTokens = result.InputTokens,
                    OutputTokens = result.OutputTokens,
                    TotalTokens = result.InputTokens + result.OutputTokens,
                    InputCostCents = inputCost,
                    OutputCostCents = outputCost,
                    TotalCostCents = totalCost,
                    ResponseTimeMs = result.ResponseTimeMs,
                    IsSuccess = result.IsSuccess,
                    ErrorMessage = result.ErrorMessage
                });

                _logger.LogInformation(
                    $"[AI-Tracking] Completed: {requestId} - " +
                    $"Tokens: {result.InputTokens}/{result.OutputTokens}, " +
                    $"Cost: €{totalCost / 100m:F4}, " +
                    $"Time: {result.ResponseTimeMs}ms"
                );
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"[AI-Tracking] Failed to complete tracking for {requestId}");
            }
        }

        /// <summary>
        /// Enregistre les tokens réellement comptés par le provider
        /// </summary>
        public async Task UpdateTokensAsync(Guid requestId, int inputTokens, int outputTokens)
        {
            await _repository.UpdateAsync(requestId, new
            {
                InputTokens = inputTokens,
                OutputTokens = outputTokens,
                TotalTokens = inputTokens + outputTokens
            });
        }

        /// <summary>
        /// Calcule les coûts en centimes d'euro (EUR)
        /// </summary>
        private (decimal inputCost, decimal outputCost, decimal totalCost) CalculateCosts(
            string model,
            int inputTokens,
            int outputTokens)
        {
            // Prix en USD par million de tokens
            var (inputPricePerMillion, outputPricePerMillion) = model switch
            {
                // Haiku (rapide, économique)
                "claude-3-5-haiku-20241022" => (1.00m, 5.00m),

                // Sonnet 3.5 (équilibre)
                "claude-3-5-sonnet-20241022" => (3.00m, 15.00m),

                // Sonnet 4 et 4.5 (prix identique à 3.5)
                "claude-sonnet-4-5-20250929" => (3.00m, 15.00m),

                // Opus 4 et 4.1 (le plus cher)
                "claude-opus-4-1-20250805" => (15.00m, 75.00m),

                // Opus 3 (legacy)
                "claude-3-opus-20240229" => (15.00m, 75.00m),

                // Par défaut : Sonnet 4.5
                _ => (3.00m, 15.00m)
            };

            // Taux de conversion USD → EUR (approximatif)
            const decimal usdToEur = 0.92m;

            // Calcul des coûts
            var inputCost = (inputTokens / 1_000_000m) * inputPricePerMillion * usdToEur * 100; // En centimes EUR
            var outputCost = (outputTokens / 1_000_000m) * outputPricePerMillion * usdToEur * 100;
            var totalCost = inputCost + outputCost;

            return (inputCost, outputCost, totalCost);
        }

        /// <summary>
        /// Récupère les statistiques d'un jour
        /// </summary>
        public async Task<AIUsageStats> GetDailyStatsAsync(DateTime date, string? provider = null)
        {
            // Only the date part is passed on, so any time of day in the argument is ignored.
            return await _repository.GetDailyStatsAsync(date.Date, provider);
        }

        /// <summary>
        /// Récupère les statistiques d'un mois
        /// </summary>
        public async Task<AIUsageStats> GetMonthlyStatsAsync(int year, int month, string? provider = null)
        {
            return await _repository.GetMonthlyStatsAsync(year, month, provider);
        }

        /// <summary>
        /// Récupère le coût mensuel actuel
        /// </summary>
        public async Task<decimal> GetCurrentMonthCostAsync(string? provider = null)
        {
            var now = DateTime.UtcNow;
            // The current month is taken in UTC, matching how CreatedMonth is stamped.
            var stats = await GetMonthlyStatsAsync(now.Year, now.Month, provider);
            // A null result from the repository is reported as a cost of 0.
            return stats?.TotalCostEuros ?? 0m;
        }

        /// <summary>
        /// Récupère les statistiques par modèle
        /// </summary>
        public async Task<List<AIUsageByModel>> GetStatsByModelAsync(DateTime startDate, DateTime endDate)
        {
            return await _repository.GetStatsByModelAsync(startDate, endDate);
        }
    }

    // Classes de support

    /// <summary>
    /// Contexte d'un appel AI
    /// </summary>
    public class AIUsageContext
    {
        public string Provider { get; set; } = "Claude";
        public string Application { get; set; } = "Translation";
        public string Model { get; set; } = null!;
        public int? RecordSetId { get; set; }
        public int? UserId { get; set; }
        public string? RequestType { get; set; }
        public string? SourceLanguage { get; set; }
        public string? TargetLanguage { get; set; }
        public int? ContentLength { get; set; }
    }

    /// <summary>
    /// Résultat d'un appel AI
    /// </summary>
    public class AIUsageResult
    {
        public string Model { get; set; } = null!;
        public int InputTokens { get; set; }
        public int OutputTokens { get; set; }
        public int ResponseTimeMs { get; set; }
        public bool IsSuccess { get; set; } = true;
        public string? ErrorMessage { get; set; }
    }

    /// <summary>
    /// Statistiques d'utilisation AI
    /// </summary>
    public class AIUsageStats
    {
        public DateTime Date { get; set; }
        public string Provider { get; set; } = null!;
        public int TotalCalls { get; set; }
        public int SuccessfulCalls { get; set; }
        public int FailedCalls { get; set; }
        public int TotalInputTokens { get; set; }
        public int TotalOutputTokens { get; set; }
        public decimal TotalCostEuros { get; set; }
        public int AvgResponseTimeMs { get; set; }
        public int MaxResponseTimeMs { get; set; }
        public int UniqueUsers { get; set; }
        public int UniqueRecordSets { get; set; }
        public List<AIUsageByApplication>? ByApplication { get; set; }
    }

    /// <summary>
    /// Statistiques par application
    /// </summary>
    public class AIUsageByApplication
    {
        public string Application { get; set; } = null!;
        public int Calls { get; set; }
        public decimal CostEuros { get; set; }
        public int Tokens { get; set; }
    }
}
