using System.Collections.Generic;
using System.Threading.Tasks;
using QuaviZo.sources;

namespace NorraRia.Datas.DatabasesDevices.Interfaces
{
    /// <summary>
    /// Interface du repository pour les commandes PPC
    /// Gestion de la table PPCInfo dans PostgreSQL
    /// </summary>
    public interface IPPCCommandRepository
    {
        /// <summary>
        /// Récupère une commande PPC par ID
        /// </summary>
        Task<PPCCommand> GetPPCCommandAsync(int ppcId);

        /// <summary>
        /// Récupère toutes les commandes PPC en attente (uniquement état Pending)
        /// </summary>
        Task<List<PPCCommand>> GetAllPPCCommandsAsync();

        /// <summary>
        /// Insère ou met à jour une commande PPC
        /// </summary>
        Task<bool> InsertOrUpdatePPCCommandAsync(PPCCommand ppcCommand);

        /// <summary>
        /// Supprime une commande PPC par ID
        /// </summary>
        Task<bool> DeletePPCCommandAsync(int ppcId);

        /// <summary>
        /// Vérifie si une commande PPC existe (optimisé - ne charge pas les données)
        /// </summary>
        Task<bool> PPCCommandExistsAsync(int ppcId);

        /// <summary>
        /// Met à jour uniquement l'état d'une commande PPC (Pending/Completed/Error)
        /// </summary>
        Task<bool> UpdatePPCCommandStateAsync(int ppcId, int targetSessionId, int state, string message);

        /// <summary>
        /// Compte les commandes PPCInfo actives (state=0 seulement).
        /// Retourne un compte unique pour améliorer les performances.
        /// </summary>
        Task<int> CountActivePPCCommandsAsync();

        /// <summary>
        /// Récupère toutes les commandes PPC pour une entreprise donnée
        /// Utilisé pour synchroniser un Server aux modifications faites sur un autre Server
        /// </summary>
        Task<List<PPCCommand>> GetPPCCommandsByCompanyAsync(int companyId);

        /// <summary>
        /// Marque toutes les commandes PPCInfo en attente (state=0) comme Completed.
        /// Utilisé lors du report de license : la licence invalide bloquait le traitement PPCInfo.
        /// </summary>
        /// <returns>Nombre de commandes mises à jour</returns>
        Task<int> MarkAllCommandsAsCompletedAsync();
    }
}
