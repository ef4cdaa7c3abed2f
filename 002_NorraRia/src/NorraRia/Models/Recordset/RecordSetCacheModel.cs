/*
 * Holds one row of the RecordSetCache table as plain settable properties, with no logic of its
 * own. Alongside the table columns it carries Mode and AccessLevel, described as read from the
 * cache's config.json, and the IsNew flag. IsActive is the only property given a default other
 * than its type's own, so a newly built instance counts as active.
 */
namespace NorraRia.Models.Recordset
{
    /// <summary>
    /// Ligne de la table RecordSetCache
    /// </summary>
    public class RecordSetCacheModel
    {
        public int Id { get; set; }

        public string SourceUrl { get; set; }

        public string UrlHash { get; set; }

        public string CachePath { get; set; }

        public DateTime LastFetch { get; set; }

        public DateTime LastAccess { get; set; }

        public int RefCount { get; set; }

        /// <summary>
        /// Nullable, so a row may carry no expiry date; the other nullable dates below likewise
        /// stay null until a value is stored.
        /// </summary>
        public DateTime? ExpiresAt { get; set; }

        public string SourceType { get; set; }

        public int? UpdateFrequency { get; set; }

        public string Title { get; set; }

        public bool IsPrivate { get; set; }

        public int? MediaRootId { get; set; }

        public string MediaRootPath { get; set; }

        public int? CreatorUserId { get; set; }

        /// <summary>
        /// Starts true, so an instance built in code rather than filled from a row stays active
        /// unless something sets it false.
        /// </summary>
        public bool IsActive { get; set; } = true;

        public DateTime? LastDeviceAccess { get; set; }

        public DateTime? DeactivatedDate { get; set; }

        public string DeactivationReason { get; set; }

        public string DeactivationType { get; set; }

        public DateTime? ScheduledDeletionDate { get; set; }

        public int ConsecutiveFailures { get; set; }

        public string LastErrorMessage { get; set; }

        public DateTime? LastErrorDate { get; set; }

        public bool IsFeatured { get; set; }

        public int? FeaturedOrder { get; set; }

        public DateTime? FeaturedDate { get; set; }

        public int? FeaturedByUserId { get; set; }

        /// <summary>
        /// Lus dans config.json du cache, pas dans la table.
        /// </summary>
        public string Mode { get; set; }

        public string AccessLevel { get; set; }

        /// <summary>
        /// Vrai quand la ligne vient d'être créée par GetOrCreateRecordSetAsync.
        /// </summary>
        public bool IsNew { get; set; }
    }
}
