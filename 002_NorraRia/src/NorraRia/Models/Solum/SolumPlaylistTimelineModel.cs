/*
 * Holds one row of SolumPlaylistTimelines, a media item's slot between StartDateTime and
 * EndDateTime within a playlist, plus MediaItemName and MediaItemTitle filled from a join with
 * MediaItems. The class holds no logic.
 */
using System;

namespace NorraRia.Models.Solum
{
    /// <summary>
    /// Un créneau de la timeline d'une playlist Solum (table SolumPlaylistTimelines)
    /// </summary>
    public class SolumPlaylistTimelineModel
    {
        public int Compteur { get; set; }
        public int PlaylistCompteur { get; set; }
        public int MediaItemCompteur { get; set; }
        public DateTime StartDateTime { get; set; }
        public DateTime EndDateTime { get; set; }
        public int DisplayOrder { get; set; }
        /// <summary>
        /// Defaults to 1 for a new instance.
        /// </summary>
        public int MediaType { get; set; } = 1;
        public string? Description { get; set; }
        public bool IsValidated { get; set; }
        public string? Contributors { get; set; }
        public DateTime CreatedAt { get; set; }
        public int? CreatedBy { get; set; }
        public DateTime? LastModifiedAt { get; set; }
        public int? LastModifiedBy { get; set; }

        // Jointure MediaItems
        public string? MediaItemName { get; set; }
        public string? MediaItemTitle { get; set; }
    }
}
