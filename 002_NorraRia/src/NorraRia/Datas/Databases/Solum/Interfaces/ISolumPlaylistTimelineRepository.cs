using NorraRia.Models.Solum;

namespace NorraRia.Datas.Databases.Solum.Interfaces
{
    /// <summary>
    /// Interface pour le repository de la timeline des playlists Solum
    /// </summary>
    public interface ISolumPlaylistTimelineRepository
    {
        /// <summary>
        /// Récupère un créneau par son ID
        /// </summary>
        Task<SolumPlaylistTimelineModel?> GetByIdAsync(int compteur);

        /// <summary>
        /// Récupère tous les créneaux d'une playlist
        /// </summary>
        Task<List<SolumPlaylistTimelineModel>> GetByPlaylistAsync(int playlistCompteur);

        /// <summary>
        /// Récupère le créneau actif à une date/heure donnée pour une playlist
        /// </summary>
        Task<SolumPlaylistTimelineModel?> GetActiveSlotAsync(int playlistCompteur, DateTime currentTime);

        /// <summary>
        /// Récupère le prochain créneau pour une playlist
        /// </summary>
        Task<SolumPlaylistTimelineModel?> GetNextSlotAsync(int playlistCompteur, DateTime afterTime);

        /// <summary>
        /// Crée un nouveau créneau
        /// </summary>
        Task<int> CreateAsync(SolumPlaylistTimelineModel slot);

        /// <summary>
        /// Met à jour un créneau
        /// </summary>
        Task<bool> UpdateAsync(SolumPlaylistTimelineModel slot);

        /// <summary>
        /// Supprime un créneau
        /// </summary>
        Task<bool> DeleteAsync(int compteur);

        /// <summary>
        /// Vérifie les conflits de créneaux horaires pour une playlist
        /// </summary>
        Task<bool> HasOverlappingSlotAsync(int playlistCompteur, DateTime startDateTime, DateTime endDateTime, int? excludeCompteur = null);

        /// <summary>
        /// Compte les créneaux pour une playlist
        /// </summary>
        Task<int> CountByPlaylistAsync(int playlistCompteur);
    }
}
