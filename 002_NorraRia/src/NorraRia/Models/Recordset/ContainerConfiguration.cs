namespace NorraRia.Models.Recordset
{
    /// <summary>
    /// Configuration d'un conteneur de RecordSet enregistrée par l'assistant
    /// </summary>
    public class ContainerConfiguration
    {
        public string SourceUrl { get; set; }

        public string SourceType { get; set; }

        public string Title { get; set; }

        /// <summary>
        /// Champ du RecordSet (Title, Description, ...) vers le chemin du champ source.
        /// </summary>
        public Dictionary<string, string> FieldMappings { get; set; } = new();
    }

    /// <summary>
    /// Champ source choisi pour l'aperçu
    /// </summary>
    public class FieldSelection
    {
        public string Path { get; set; }

        public string DisplayName { get; set; }

        public bool Selected { get; set; }
    }
}
