/*
 * Holds one row of the SolumLabels table, with hardware description, network and battery status,
 * placement, assignment and the record of the last image sent, and uses that record to decide
 * whether a media item must be sent again. NeedsImageResend compares the stored media id and
 * source modification time with the ones passed in. It returns false only when the id matches and
 * the stored time is set and not older than the source, so both stored values must be updated
 * after each send for later checks to skip it.
 */
using System;

namespace NorraRia.Models.Solum
{
    /// <summary>
    /// Une étiquette e-paper Solum (table SolumLabels)
    /// </summary>
    public class SolumLabelModel
    {
        public int Compteur { get; set; }
        public string LabelCode { get; set; } = string.Empty;
        public int CompanyCompteur { get; set; }
        public int? GatewayCompteur { get; set; }
        public string? LabelName { get; set; }
        public string? ModelType { get; set; }
        public string? FirmwareVersion { get; set; }
        public int? ImageWidth { get; set; }
        public int? ImageHeight { get; set; }
        public bool IsColor { get; set; }
        public string? ColorDepth { get; set; }
        public string? ColorType { get; set; }
        /// <summary>
        /// Defaults to 1 rather than 0, so a new instance counts as having a single page.
        /// </summary>
        public int MaxPages { get; set; } = 1;
        public bool SupportsDithering { get; set; }
        public bool NetworkStatus { get; set; }
        public string? UpdateStatus { get; set; }
        public string? Battery { get; set; }
        public string? BatteryLevel { get; set; }
        public string? Signal { get; set; }
        public int? DataChannelRssi { get; set; }
        public int? Temperature { get; set; }
        public DateTime? LastResponseTime { get; set; }
        public string? Floor { get; set; }
        public string? ShelfId { get; set; }
        public int? ShelfFloor { get; set; }
        public int? DisplayOrder { get; set; }
        public string? ArticleId { get; set; }
        public string? ArticleName { get; set; }
        public string? TemplateName { get; set; }
        public int? BookingFileId { get; set; }
        public bool IsRailTag { get; set; }
        public bool IsWifiTag { get; set; }
        public string? Ssid { get; set; }
        public string? AdditionalBattery { get; set; }
        public string? AdditionalBatteryLevel { get; set; }
        public string? ErrorStatus { get; set; }
        public bool IsActive { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime? LastSyncAt { get; set; }

        // Assignation (article ou rayon)
        public string? AssignmentType { get; set; }
        public int? AssignmentId { get; set; }
        public string? AssignmentName { get; set; }

        // Dernière image envoyée
        public int? LastSentMediaItemId { get; set; }
        /// <summary>
        /// Compared with the source time in NeedsImageResend; DateTime comparison ignores Kind, so
        /// both times must use the same time reference for the result to hold.
        /// </summary>
        public DateTime? LastSentMediaLastModified { get; set; }
        public string? LastSentImageHash { get; set; }
        public DateTime? LastSentAt { get; set; }

        /// <summary>
        /// Vrai si le média n'a jamais été envoyé sur ce label, si un autre média a été envoyé
        /// depuis, ou si la source a été modifiée après le dernier envoi
        /// </summary>
        public bool NeedsImageResend(int mediaItemId, DateTime sourceLastModified)
        {
            // Example: stored id 12 modified at 10:00; a call with (12, 09:00) gives false, (12,
            // 10:05) gives true, (13, any time) gives true. An equal time gives false since the
            // test is strict, and a null stored time always gives true.
            return LastSentMediaItemId != mediaItemId
                || !LastSentMediaLastModified.HasValue
                || sourceLastModified > LastSentMediaLastModified.Value;
        }
    }
}
