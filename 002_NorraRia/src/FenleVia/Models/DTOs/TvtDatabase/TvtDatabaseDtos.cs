namespace FenleVia.Models.DTOs.TvtDatabase
{
    /// <summary>
    /// A new database under the folder ParentId; Title defaults to Name.
    /// </summary>
    public class TvtDatabaseCreateDto
    {
        public int ParentId { get; set; }
        public string Name { get; set; } = "";
        public string? Title { get; set; }
    }

    public class TvtDatabaseCreateResultDto
    {
        public bool Success { get; set; }
        public int DatabaseId { get; set; }
        public string Name { get; set; } = "";
        public string Title { get; set; } = "";
    }

    /// <summary>
    /// A new playlist under the folder ParentId; Title defaults to Name.
    /// </summary>
    public class TvtPlaylistCreateDto
    {
        public int ParentId { get; set; }
        public string Name { get; set; } = "";
        public string? Title { get; set; }
    }

    public class TvtPlaylistCreateResultDto
    {
        public bool Success { get; set; }
        public int PlaylistLevelId { get; set; }
        public int MasterDbId { get; set; }
        public string Name { get; set; } = "";
        public string Title { get; set; } = "";
    }

    public class TvtDatabaseSchemaDto
    {
        public int Id { get; set; }
        public string? Name { get; set; }
        public TvtDatabaseMetadataDto? Metadata { get; set; }
        public List<TvtFieldDefinitionDto> Fields { get; set; } = new();
    }

    /// <summary>
    /// Metadata read, or sent with a schema update, where a missing value keeps the stored one.
    /// AutoIncrementCounter, RecordCount and Extended are read-only.
    /// </summary>
    public class TvtDatabaseMetadataDto
    {
        public string? Title { get; set; }
        public int? TypeBdd { get; set; }
        public int? TypeVue { get; set; }
        public int? RowHeight { get; set; }
        public int? MaxWidth { get; set; }
        public int AutoIncrementCounter { get; set; }
        public int? Var2 { get; set; }
        public int? Var3 { get; set; }
        public int? Var4 { get; set; }
        public int? Var5 { get; set; }
        public int? OptionsFlag { get; set; }
        public int? Flag2 { get; set; }
        public string? Param1 { get; set; }
        public string? Param2 { get; set; }
        public string? Param3 { get; set; }
        public int? SpecialType { get; set; }
        public int RecordCount { get; set; }
        public TvtDatabaseExtendedMetadataDto? Extended { get; set; }
    }

    public class TvtDatabaseExtendedMetadataDto
    {
        public int ScreenType { get; set; }
        public int ScreenWidth { get; set; }
        public int ScreenHeight { get; set; }
        public int CanvaType { get; set; }
        public string BackgroundColor { get; set; } = "";
        public string Theme { get; set; } = "";
        public int ThemeId { get; set; }
        public string ModelSource { get; set; } = "";
        public int ModelId { get; set; }
        public int SoundLevel { get; set; }
        public string SynchroParams { get; set; } = "";
        public string WeightList { get; set; } = "";
        public string TvtCond { get; set; } = "";
        public string SpecialTypeParameter { get; set; } = "";
        public string PublishedDate { get; set; } = "";
        public string StartDate { get; set; } = "";
        public string EndDate { get; set; } = "";
        public string PlayListIds { get; set; } = "";
        public string OPType { get; set; } = "";
        public string Hairdressers { get; set; } = "";
    }

    /// <summary>
    /// The whole new column list; Metadata is optional.
    /// </summary>
    public class TvtDatabaseSchemaUpdateDto
    {
        public TvtDatabaseMetadataDto? Metadata { get; set; }
        public List<TvtFieldDefinitionDto>? Fields { get; set; }
    }

    /// <summary>
    /// One column; TypeName and DisplayOrder are output only.
    /// </summary>
    public class TvtFieldDefinitionDto
    {
        public string Name { get; set; } = "";
        public int Type { get; set; }
        public string TypeName { get; set; } = "";
        public string? ColumnTitle { get; set; }
        public int ColumnWidth { get; set; }
        public int ColumnMinWidth { get; set; }
        public string? DefaultValue { get; set; }
        public bool NotVisibleTvt { get; set; }
        public bool NotVisibleWeb { get; set; }
        public bool NotEditWeb { get; set; }
        public bool HideColumnWeb { get; set; }
        public bool Heritage { get; set; }
        public bool Obligatoire { get; set; }
        public int? NumList { get; set; }
        public int? TableId { get; set; }
        public string? TableName { get; set; }
        public string? TableField { get; set; }
        public int DisplayOrder { get; set; }
    }

    /// <summary>
    /// One row, by field name.
    /// </summary>
    public class TvtRecordDto : Dictionary<string, object?>
    {
    }

    public class TvtRecordListResponseDto
    {
        public int DatabaseId { get; set; }
        public string? DatabaseName { get; set; }
        public List<TvtRecordDto> Records { get; set; } = new();
        public int TotalCount { get; set; }
        public int Page { get; set; }
        public int PageSize { get; set; }
        public int TotalPages { get; set; }
        public bool HasNextPage { get; set; }
        public bool HasPreviousPage { get; set; }
        public List<TvtFieldDefinitionDto>? Fields { get; set; }
    }

    /// <summary>
    /// Values by field name; InsertAtOrder places the row, else it goes last.
    /// </summary>
    public class TvtRecordCreateDto
    {
        public Dictionary<string, object?>? Values { get; set; }
        public int? InsertAtOrder { get; set; }
    }

    /// <summary>
    /// Only the fields given are changed.
    /// </summary>
    public class TvtRecordUpdateDto
    {
        public Dictionary<string, object?>? Values { get; set; }
    }

    public class TvtRecordOperationResultDto
    {
        public bool Success { get; set; }
        public TvtRecordDto? Record { get; set; }
    }

    /// <summary>
    /// DeleteAll wins over RecordIds.
    /// </summary>
    public class TvtRecordBulkDeleteDto
    {
        public bool DeleteAll { get; set; }
        public List<int>? RecordIds { get; set; }
    }

    /// <summary>
    /// Direction is up, down, top or bottom.
    /// </summary>
    public class TvtRecordMoveDto
    {
        public string Direction { get; set; } = "";
    }

    /// <summary>
    /// Record ids in their new order.
    /// </summary>
    public class TvtRecordsOrderDto
    {
        public List<int>? RecordIds { get; set; }
    }
}
