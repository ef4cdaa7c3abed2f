using NorraRia.Models.Solum;

namespace NorraRia.Datas.Databases.Solum.Interfaces
{
    /// <summary>
    /// Interface pour le repository des étiquettes électroniques Solum
    /// </summary>
    public interface ISolumLabelRepository
    {
        /// <summary>
        /// Récupère une étiquette par son ID
        /// </summary>
        Task<SolumLabelModel?> GetByIdAsync(int compteur);

        /// <summary>
        /// Récupère une étiquette par son code
        /// </summary>
        Task<SolumLabelModel?> GetByLabelCodeAsync(string labelCode);

        /// <summary>
        /// Récupère toutes les étiquettes
        /// </summary>
        Task<List<SolumLabelModel>> GetAllAsync();

        /// <summary>
        /// Récupère les étiquettes actives
        /// </summary>
        Task<List<SolumLabelModel>> GetAllActiveAsync();

        /// <summary>
        /// Récupère les étiquettes d'une société
        /// </summary>
        Task<List<SolumLabelModel>> GetByCompanyAsync(int companyCompteur);

        /// <summary>
        /// Récupère les étiquettes d'une passerelle
        /// </summary>
        Task<List<SolumLabelModel>> GetByGatewayAsync(int gatewayCompteur);

        /// <summary>
        /// Récupère les étiquettes assignées à un booking file
        /// Utilisation: Table SolumLabels filtrée par BookingFileId et IsActive = 1
        /// Pour: Filtrage des écrans assignés notamment pour l'envoi des flux
        /// </summary>
        /// <param name="bookingFileId">ID du booking file</param>
        /// <returns>Liste des étiquettes assignées au booking file</returns>
        Task<List<SolumLabelModel>> GetByBookingFileIdAsync(int bookingFileId);

        /// <summary>
        /// Crée une nouvelle étiquette
        /// </summary>
        Task<int> CreateAsync(SolumLabelModel label);

        /// <summary>
        /// Met à jour une étiquette existante
        /// </summary>
        Task<bool> UpdateAsync(SolumLabelModel label);

        /// <summary>
        /// Met à jour le booking_file_id d'une étiquette (pour rollback en cas d'échec d'envoi)
        /// </summary>
        Task<bool> UpdateBookingFileIdAsync(int compteur, int? bookingFileId);

        /// <summary>
        /// Met à jour le template/bookingFileId d'une étiquette (pour enregistrer la config d'activation)
        /// </summary>
        Task<bool> UpdateLabelConfigAsync(int compteur, string? templateName, int? bookingFileId);

        /// <summary>
        /// Supprime une étiquette (soft delete: IsActive = 0)
        /// </summary>
        Task<bool> DeleteAsync(int compteur);

        /// <summary>
        /// Supprime une étiquette physiquement
        /// </summary>
        Task<bool> DeleteByLabelCodeAsync(string labelCode);

        /// <summary>
        /// Supprime les étiquettes qui ne sont plus dans la liste fournie pour une société
        /// </summary>
        Task<int> DeleteLabelsNotInListAsync(int companyCompteur, List<string> labelCodes);

        /// <summary>
        /// Vérifie si une étiquette existe
        /// </summary>
        Task<bool> ExistsAsync(string labelCode);

        /// <summary>
        /// Compte le nombre d'étiquettes d'une société
        /// </summary>
        Task<int> CountByCompanyAsync(int companyCompteur);

        /// <summary>
        /// Compte le nombre d'étiquettes en ligne d'une société
        /// </summary>
        Task<int> CountOnlineAsync(int companyCompteur);

        /// <summary>
        /// Met à jour les informations du dernier envoi d'un média sur l'étiquette
        /// </summary>
        /// <param name="labelCode">Code de l'étiquette</param>
        /// <param name="mediaItemId">ID du MediaItem (CompteurElement)</param>
        /// <param name="mediaLastModified">Date de modification du média</param>
        /// <param name="imageHash">Hash MD5 de l'image</param>
        /// <returns>True si la mise à jour a réussi</returns>
        Task<bool> UpdateLastSentInfoAsync(string labelCode, int mediaItemId, DateTime mediaLastModified, string imageHash);

        /// <summary>
        /// Efface les informations du dernier envoi (forcer un renvoi)
        /// </summary>
        /// <param name="labelCode">Code de l'étiquette</param>
        /// <returns>True si la mise à jour a réussi</returns>
        Task<bool> ClearLastSentInfoAsync(string labelCode);

        /// <summary>
        /// Met à jour l'assignation d'un média à un support (trading ou étiquette)
        /// </summary>
        Task<bool> UpdateAssignmentAsync(string labelCode, string assignmentType, int? assignmentId, string? assignmentName);
    }
}
