namespace NorraRia.Datas.Common.Services.Implementations.RSS.Pipeline
{
    /// <summary>
    /// Étape du pipeline RSS. L'orchestrateur exécute les étapes enregistrées par ordre croissant.
    /// </summary>
    public interface IRssProcessingStep
    {
        string StepName { get; }

        int Order { get; }

        bool CanSkip(RssProcessingContext context);

        Task<StepResult> ExecuteAsync(RssProcessingContext context);
    }

    /// <summary>
    /// Résultat d'une étape du pipeline
    /// </summary>
    public class StepResult
    {
        public bool Success { get; set; }

        public string Message { get; set; }

        public string ErrorCode { get; set; }

        public long ElapsedMilliseconds { get; set; }

        /// <summary>
        /// Un échec arrête le pipeline, sauf si l'étape demande de continuer.
        /// </summary>
        public bool ContinuePipeline { get; set; }
    }
}
