using NorraRia.Models.Solum;

namespace NorraRia.Datas.Databases.Solum.Interfaces
{
    /// <summary>
    /// Repository pour l'historique des opérations sur les étiquettes Solum
    /// </summary>
    public interface ISolumLabelHistoryRepository
    {
        /// <summary>
        /// Ajoute une entrée dans l'historique
        /// </summary>
        Task<int> AddAsync(SolumLabelHistoryModel history);

        /// <summary>
        /// Récupère l'historique pour une étiquette
        /// </summary>
        Task<List<SolumLabelHistoryModel>> GetByLabelCodeAsync(string labelCode, int limit = 50);

        /// <summary>
        /// Récupère l'historique pour une étiquette sur une période
        /// </summary>
        Task<List<SolumLabelHistoryModel>> GetByLabelCodeAndDateRangeAsync(string labelCode, DateTime startDate, DateTime endDate);

        /// <summary>
        /// Récupère une entrée d'historique par son ID
        /// </summary>
        Task<SolumLabelHistoryModel?> GetByIdAsync(int id);

        /// <summary>
        /// Supprime les anciennes entrées (nettoyage)
        /// </summary>
        Task<int> DeleteOlderThanAsync(DateTime beforeDate);

        /// <summary>
        /// Compte les opérations réussies pour une étiquette
        /// </summary>
        Task<int> CountSuccessfulOperationsAsync(string labelCode, SolumOperationType? operationType = null);

        /// <summary>
        /// Récupère la dernière opération pour une étiquette
        /// </summary>
        Task<SolumLabelHistoryModel?> GetLastOperationAsync(string labelCode, SolumOperationType? operationType = null);
    }
}
