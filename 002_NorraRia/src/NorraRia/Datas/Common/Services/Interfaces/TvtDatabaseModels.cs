/*
 * Result and input types exchanged with the database service. Most results carry Success plus an
 * ErrorMessage that starts as an empty string, not null, and the service fills in the rest.
 * Records travel as dictionaries keyed by field name, and metadata changes use nullable members so
 * a change can name only some values.
 */
namespace NorraRia.Datas.Common.Services.Interfaces
{
    /// <summary>
    /// Outcome of a schema or record change; AffectedCount is the number of rows touched.
    /// </summary>
    public class TvtDatabaseOperationResult
    {
        public bool Success { get; set; }
        /// <summary>
        /// Empty rather than null by default, so it can be read without a null check even on
        /// success.
        /// </summary>
        public string ErrorMessage { get; set; } = "";
        public int AffectedCount { get; set; }
    }

    /// <summary>
    /// Outcome of creating a database, with the new database's id, name and title; the strings
    /// start empty and the id starts at 0.
    /// </summary>
    public class TvtDatabaseCreateResult
    {
        public bool Success { get; set; }
        public string ErrorMessage { get; set; } = "";
        public int DatabaseId { get; set; }
        public string Name { get; set; } = "";
        public string Title { get; set; } = "";
    }

    /// <summary>
    /// A playlist is a level MediaItem holding its masterDb.xml MediaItem.
    /// </summary>
    public class TvtPlaylistCreateResult
    {
        public bool Success { get; set; }
        public string ErrorMessage { get; set; } = "";
        /// <summary>
        /// Two ids, because a playlist is made of two MediaItems: the level, and the masterDb.xml
        /// inside it.
        /// </summary>
        public int PlaylistLevelId { get; set; }
        public int MasterDbId { get; set; }
        public string Name { get; set; } = "";
        public string Title { get; set; } = "";
    }

    /// <summary>
    /// Summary of one database: its location and title, and the sizes of its schema and its data.
    /// </summary>
    public class TvtDatabaseSummaryResult
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
        public string Path { get; set; } = "";
        public string Title { get; set; } = "";
        public int FieldCount { get; set; }
        public int RecordCount { get; set; }
    }

    /// <summary>
    /// Metadata and Fields are null by default, so a failed lookup can carry just Success and
    /// ErrorMessage.
    /// </summary>
    public class TvtDatabaseSchemaResult
    {
        public bool Success { get; set; }
        public string ErrorMessage { get; set; } = "";
        public int Id { get; set; }
        public string? Name { get; set; }
        public TvtDatabaseMetadataResult? Metadata { get; set; }
        public List<TvtFieldDefinitionResult>? Fields { get; set; }
    }

    /// <summary>
    /// The header of the XML file; Extended is filled only when all metadata is asked for.
    /// </summary>
    public class TvtDatabaseMetadataResult
    {
        public string Title { get; set; } = "";
        /// <summary>
        /// Raw int codes from the XML header, passed through as they stand with no enum.
        /// </summary>
        public int TypeBdd { get; set; }
        public int TypeVue { get; set; }
        public int RowHeight { get; set; }
        public int MaxWidth { get; set; }
        /// <summary>
        /// Read-only through this API: TvtDatabaseMetadataInput has no counterpart, so a schema
        /// update cannot set it.
        /// </summary>
        public int AutoIncrementCounter { get; set; }
        public int Var2 { get; set; }
        public int Var3 { get; set; }
        public int Var4 { get; set; }
        public int Var5 { get; set; }
        public int OptionsFlag { get; set; }
        public int Flag2 { get; set; }
        public string Param1 { get; set; } = "";
        public string Param2 { get; set; } = "";
        public string Param3 { get; set; } = "";
        public int SpecialType { get; set; }
        /// <summary>
        /// Like AutoIncrementCounter, it has no member in the input type and cannot be written
        /// through a metadata update.
        /// </summary>
        public int RecordCount { get; set; }
        public TvtDatabaseExtendedMetadataResult? Extended { get; set; }
    }

    /// <summary>
    /// Layout, theme and scheduling values from the header. The date values such as PublishedDate,
    /// StartDate and EndDate are typed as strings, not DateTime, and every string here starts
    /// empty.
    /// </summary>
    public class TvtDatabaseExtendedMetadataResult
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
    /// Metadata to write; a null value keeps the stored one.
    /// </summary>
    public class TvtDatabaseMetadataInput
    {
        /// <summary>
        /// Every member is nullable, including the ints, so a zero sent by the caller differs from
        /// a value left out.
        /// </summary>
        public string? Title { get; set; }
        public int? TypeBdd { get; set; }
        public int? TypeVue { get; set; }
        public int? RowHeight { get; set; }
        public int? MaxWidth { get; set; }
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
    }

    /// <summary>
    /// One column of the schema as read back; compared with TvtFieldDefinitionInput it adds
    /// TypeName and DisplayOrder.
    /// </summary>
    public class TvtFieldDefinitionResult
    {
        public string Name { get; set; } = "";
        public int Type { get; set; }
        public string TypeName { get; set; } = "";
        public string ColumnTitle { get; set; } = "";
        public int ColumnWidth { get; set; }
        public int ColumnMinWidth { get; set; }
        /// <summary>
        /// Starts empty rather than null, unlike DefaultValue in the input type.
        /// </summary>
        public string DefaultValue { get; set; } = "";
        public bool NotVisibleTvt { get; set; }
        public bool NotVisibleWeb { get; set; }
        public bool NotEditWeb { get; set; }
        public bool HideColumnWeb { get; set; }
        public bool Heritage { get; set; }
        public bool Obligatoire { get; set; }
        /// <summary>
        /// NumList and the Table members are nullable and null by default.
        /// </summary>
        public int? NumList { get; set; }
        public int? TableId { get; set; }
        public string? TableName { get; set; }
        public string? TableField { get; set; }
        public int DisplayOrder { get; set; }
    }

    /// <summary>
    /// One column to write; Type is the index in the service's field type names.
    /// </summary>
    public class TvtFieldDefinitionInput
    {
        /// <summary>
        /// Name starts empty and is the only string here that is not nullable.
        /// </summary>
        public string Name { get; set; } = "";
        public int Type { get; set; }
        /// <summary>
        /// ColumnTitle and DefaultValue may be null here, while in the result type they start
        /// empty.
        /// </summary>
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
    }

    /// <summary>
    /// One row, by field name: id and tvtorder hold plain values, other fields a TvtFieldValueWithId.
    /// </summary>
    public class TvtRecordResult : Dictionary<string, object?>
    {
    }

    /// <summary>
    /// A cell's value with the media id stored beside it.
    /// </summary>
    public class TvtFieldValueWithId
    {
        /// <summary>
        /// Typed as object, so the cell's value keeps whatever runtime type it was given.
        /// </summary>
        public object? Value { get; set; }
        /// <summary>
        /// An int, so it is 0 when it is never set.
        /// </summary>
        public int Id { get; set; }
    }

    /// <summary>
    /// One page of records plus the paging figures for the whole set, as the service fills them.
    /// </summary>
    public class TvtRecordListResult
    {
        public bool Success { get; set; }
        public string ErrorMessage { get; set; } = "";
        public int DatabaseId { get; set; }
        public string? DatabaseName { get; set; }
        /// <summary>
        /// Starts as an empty list, so a failed call still yields a non-null, empty Records list
        /// unless the service replaces it.
        /// </summary>
        public List<TvtRecordResult> Records { get; set; } = new();
        public int TotalCount { get; set; }
        public int Page { get; set; }
        public int PageSize { get; set; }
        public int TotalPages { get; set; }
        public bool HasNextPage { get; set; }
        public bool HasPreviousPage { get; set; }
        /// <summary>
        /// Null by default, unlike Records; it is the one list here that the caller may find
        /// missing.
        /// </summary>
        public List<TvtFieldDefinitionResult>? Fields { get; set; }
    }

    public class TvtRecordOperationResult
    {
        public bool Success { get; set; }
        public string ErrorMessage { get; set; } = "";
        /// <summary>
        /// Null by default; DeleteRecordAsync returns TvtDatabaseOperationResult instead, so this
        /// type is used only for create and update.
        /// </summary>
        public TvtRecordResult? Record { get; set; }
        /// <summary>
        /// Maps a field name to its message, the same shape as TvtValidationResult.Errors but null
        /// by default rather than empty.
        /// </summary>
        public Dictionary<string, string>? ValidationErrors { get; set; }
    }

    /// <summary>
    /// Errors holds one message per field name.
    /// </summary>
    public class TvtValidationResult
    {
        /// <summary>
        /// Defaults to false, so a result counts as valid only once it is set so explicitly.
        /// </summary>
        public bool IsValid { get; set; }
        public Dictionary<string, string> Errors { get; set; } = new();
    }
}
