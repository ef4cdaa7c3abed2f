namespace NorraRia.Datas.Common.Services.Shared
{
    /// <summary>
    /// Options that control how a preview is rendered
    /// </summary>
    public class PreviewRenderOptions
    {
        /// <summary>
        /// The ID of the recordset (for API calls)
        /// </summary>
        public int? RecordSetId { get; set; }

        /// <summary>
        /// Maximum number of items to preview
        /// </summary>
        public int MaxItems { get; set; } = 5;

        /// <summary>
        /// Whether to show images in the preview
        /// </summary>
        public bool ShowImages { get; set; } = true;

        /// <summary>
        /// Whether to show description in the preview
        /// </summary>
        public bool ShowDescription { get; set; } = true;

        /// <summary>
        /// HTML/CSS to use for missing images
        /// </summary>
        public string NoImagePlaceholder { get; set; } = "<i class='fas fa-image'></i>";

        /// <summary>
        /// CSS class(es) to apply to the preview container
        /// </summary>
        public string CssClass { get; set; } = "";

        /// <summary>
        /// Whether to use local cached images (vs direct external URLs)
        /// </summary>
        public bool UseLocalImages { get; set; } = true;
    }
}
