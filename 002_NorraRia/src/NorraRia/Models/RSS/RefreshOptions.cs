/*
 * Settings for refreshing a recordset. By default the mapping is kept, media is downloaded and
 * processed, and metadata is updated, while forcing a download and keeping recent files are off.
 */
namespace NorraRia.Models.RSS
{
    /// <summary>
    /// Opções para refresh de RecordSet
    /// </summary>
    public class RefreshOptions
    {
        public bool ForceDownload { get; set; }

        public bool PreserveMapping { get; set; } = true;

        public int? MaxItems { get; set; }

        public bool DownloadMedia { get; set; } = true;

        public bool UpdateMetadata { get; set; } = true;

        public bool PreserveRecentFiles { get; set; } = false;

        public string MediasDir { get; set; } // Diretório de mídias ativo

        public bool ProcessMedia { get; set; } = true;
    }
}
