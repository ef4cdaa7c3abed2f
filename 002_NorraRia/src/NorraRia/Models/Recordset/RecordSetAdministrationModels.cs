namespace NorraRia.Models.Recordset
{
    /// <summary>
    /// Résultat d'une opération sur un RecordSet
    /// </summary>
    public class RecordSetOperationResult
    {
        public bool Success { get; set; }

        public string Message { get; set; }

        public string ErrorMessage { get; set; }

        public int RecordSetId { get; set; }
    }

    /// <summary>
    /// Liste des RecordSets avec leurs totaux
    /// </summary>
    public class RecordSetListResult
    {
        public bool Success { get; set; }

        public string ErrorMessage { get; set; }

        public List<RecordSetCacheModel> RecordSets { get; set; } = new();

        public int TotalCount { get; set; }

        public int ActiveCount { get; set; }

        public string TotalSize { get; set; }
    }

    /// <summary>
    /// Données d'un RecordSet lues dans son cache
    /// </summary>
    public class RecordSetDataResult
    {
        public bool Success { get; set; }

        public string ErrorMessage { get; set; }

        public List<RecordSetDataItem> Items { get; set; } = new();

        public string CacheDirectory { get; set; }
    }

    /// <summary>
    /// Élément d'un RecordSet avec ses champs et ses médias
    /// </summary>
    public class RecordSetDataItem
    {
        public Dictionary<string, object> Fields { get; set; } = new();

        public Dictionary<string, string> MediaFields { get; set; } = new();

        public bool HasThumbnail { get; set; }

        public string ThumbnailPath { get; set; }

        public string ThumbnailUrl { get; set; }
    }

    /// <summary>
    /// Configuration lue pour un RecordSet existant
    /// </summary>
    public class ExistingRecordSetConfiguration
    {
        public string SourceType { get; set; }

        public string RepeatElement { get; set; }
    }
}
