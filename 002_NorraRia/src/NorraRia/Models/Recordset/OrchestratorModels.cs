namespace NorraRia.Models.Recordset
{
    /// <summary>
    /// Options du traitement d'une source JSON
    /// </summary>
    public class JsonProcessingOptions
    {
        public string RootPath { get; set; }

        public string ItemsPath { get; set; }

        public int MaxItems { get; set; }

        public string Encoding { get; set; }
    }

    /// <summary>
    /// Options du rafraîchissement d'une source JSON (relues dans metadata.json)
    /// </summary>
    public class JsonRefreshOptions : JsonProcessingOptions
    {
    }

    /// <summary>
    /// Mapping des champs d'une source JSON
    /// </summary>
    public class JsonMappingConfiguration
    {
    }

    /// <summary>
    /// Résultat du traitement d'une source JSON
    /// </summary>
    public class JsonProcessingResult
    {
        public bool Success { get; set; }

        public string Message { get; set; }

        public string Error { get; set; }

        public int ItemsProcessed { get; set; }

        public string OutputPath { get; set; }
    }

    /// <summary>
    /// Validation d'un contenu JSON
    /// </summary>
    public class JsonValidationResult
    {
        public bool IsValid { get; set; }

        public string[] Errors { get; set; } = Array.Empty<string>();

        public bool IsArray { get; set; }

        public int ItemCount { get; set; }

        public string[] DetectedPaths { get; set; } = Array.Empty<string>();
    }

    /// <summary>
    /// Options du traitement d'une source XML
    /// </summary>
    public class XmlProcessingOptions
    {
        public string XPath { get; set; }

        public int MaxItems { get; set; }

        public string Encoding { get; set; }
    }

    /// <summary>
    /// Options du rafraîchissement d'une source XML
    /// </summary>
    public class XmlRefreshOptions : XmlProcessingOptions
    {
    }

    /// <summary>
    /// Résultat du traitement d'une source XML
    /// </summary>
    public class XmlProcessingResult
    {
        public bool Success { get; set; }

        public string Message { get; set; }

        public string Error { get; set; }

        public int ItemsProcessed { get; set; }

        public string OutputPath { get; set; }
    }

    /// <summary>
    /// Validation d'un contenu XML
    /// </summary>
    public class XmlValidationResult
    {
        public bool IsValid { get; set; }

        public string[] Errors { get; set; } = Array.Empty<string>();

        public int ItemCount { get; set; }

        public string RootElement { get; set; }
    }
}
