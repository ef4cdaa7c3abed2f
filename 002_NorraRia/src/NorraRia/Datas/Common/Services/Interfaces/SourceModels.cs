/*
 * Plain data types for what the analysis of a source found: the fields it offers and a summary of
 * its content. Neither type has logic or initializers, so its string properties start null.
 */
namespace NorraRia.Datas.Common.Services.Interfaces
{
    /// <summary>
    /// Champ trouvé dans une source
    /// </summary>
    public class FieldDefinition
    {
        public string Path { get; set; }

        public string DisplayName { get; set; }

        public string DataType { get; set; }

        public bool DefaultSelected { get; set; }

        /// <summary>
        /// A string whatever DataType says, and null by default.
        /// </summary>
        public string SampleValue { get; set; }
    }

    /// <summary>
    /// Description d'une source analysée
    /// </summary>
    public class SourceInfo
    {
        public string Title { get; set; }

        public string Description { get; set; }

        public int ItemCount { get; set; }

        public bool HasImages { get; set; }

        public int ImageCount { get; set; }

        public string FirstItemExample { get; set; }

        public bool UsedTolerantParser { get; set; }
    }
}
