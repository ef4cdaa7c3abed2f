/*
 * Holds the outcome of an RSS transform: success flag, transformed XML, preview items, a details
 * dictionary, the recordset identifier and any error message.
 */
namespace NorraRia.Models.RSS
{
    /// <summary>
    /// Resultado da transformação RSS
    /// </summary>
    public class RssTransformResult
    {
        public bool Success { get; set; }

        public string TransformedXml { get; set; }

        public List<TVTools.Plugins.Interfaces.Models.PreviewItem> Items { get; set; } = new();

        public Dictionary<string, object> Details { get; set; } = new();

        public int RecordSetId { get; set; }

        public string ErrorMessage { get; set; }
    }
}
