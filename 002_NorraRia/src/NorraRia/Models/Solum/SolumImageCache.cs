/*
 * Describes the page cache kept for a label: up to two uploaded pages, each with its content,
 * image hash and upload time, the page currently shown, the last refresh time and an optional next
 * state. The three classes only hold data, and CurrentlyDisplayedPage starts at 1.
 */
using System;

namespace NorraRia.Models.Solum
{
    /// <summary>
    /// Cache des pages envoyées à un label, sauvegardé avec l'état ePaper
    /// </summary>
    public class SolumImageCache
    {
        public SolumPageCache? Page1 { get; set; }
        public SolumPageCache? Page2 { get; set; }
        public int CurrentlyDisplayedPage { get; set; } = 1;
        public DateTime LastRefreshAt { get; set; }
        public SolumNextStateCache? NextState { get; set; }
    }

    public class SolumPageCache
    {
        public string? Content { get; set; }
        public string? ImageHash { get; set; }
        public DateTime UploadedAt { get; set; }
    }

    public class SolumNextStateCache
    {
        public string? Title { get; set; }
        public string? Subtitle { get; set; }
        public string? Content { get; set; }
        public DateTime? DisplayUntil { get; set; }
        public DateTime? EndTime { get; set; }
    }
}
