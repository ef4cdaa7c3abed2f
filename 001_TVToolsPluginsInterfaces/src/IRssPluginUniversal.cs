using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace TVTools.Plugins.Interfaces
{
    /// <summary>
    /// Interfaz universal para plugins RSS que pueden actuar en múltiples puntos del pipeline
    /// </summary>
    public interface IRssUniversalPlugin
    {
        /// <summary>
        /// Obtiene las capacidades del plugin
        /// </summary>
        PluginCapabilities GetCapabilities();

        /// <summary>
        /// Determina si el plugin puede procesar el input dado
        /// </summary>
        bool CanProcess(object input, UniversalPluginContext context);

        /// <summary>
        /// Procesa el input y devuelve el resultado
        /// </summary>
        Task<PluginResult> ProcessAsync(object input, UniversalPluginContext context);

        /// <summary>
        /// Inicializa el plugin con la configuración proporcionada
        /// </summary>
        Task InitializeAsync(Dictionary<string, object> configuration = null);

        /// <summary>
        /// Libera los recursos del plugin
        /// </summary>
        Task DisposeAsync();

        /// <summary>
        /// Identificador único del plugin
        /// </summary>
        string PluginId { get; }

        /// <summary>
        /// Nombre comercial del plugin
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Descripción del plugin
        /// </summary>
        string Description { get; }

        /// <summary>
        /// Versión del plugin
        /// </summary>
        string Version { get; }

        /// <summary>
        /// Autor del plugin
        /// </summary>
        string Author { get; }

        /// <summary>
        /// Prioridad del plugin
        /// </summary>
        int Priority { get; }

        /// <summary>
        /// Estado de activación del plugin
        /// </summary>
        bool IsEnabled { get; set; }

        /// <summary>
        /// Etapas del pipeline que soporta el plugin
        /// </summary>
        ProcessingStage SupportedStages { get; }

        /// <summary>
        /// Etiquetas para categorizar el plugin
        /// </summary>
        string[] Tags { get; }

        /// <summary>
        /// Esquema de configuración del plugin
        /// </summary>
        string ConfigurationSchema { get; }
    }

    /// <summary>
    /// Etapas del pipeline donde un plugin puede actuar
    /// </summary>
    [Flags]
    public enum ProcessingStage
    {
        /// <summary>
        /// Flag values are powers of two so a plugin can combine several stages in SupportedStages;
        /// None is zero, so a test like (SupportedStages &amp; stage) != 0 is never true for it.
        /// </summary>
        None = 0,
        /// <summary>
        /// Antes del procesamiento (validación, transformación de URL)
        /// </summary>
        PreProcessing = 1 << 0,
        /// <summary>
        /// Después del procesamiento estándar (limpieza, extracción)
        /// </summary>
        PostProcessing = 1 << 1,
        /// <summary>
        /// Después de transformación a tabla dinámica
        /// </summary>
        PostTransformation = 1 << 2,
        /// <summary>
        /// Antes de persistencia en base de datos
        /// </summary>
        PrePersistence = 1 << 3,
        /// <summary>
        /// Antes de la descarga del feed (redirección de la URL hacia otra fuente)
        /// </summary>
        PreDownload = 1 << 4,
        /// <summary>
        /// Filtrado de los items (moderación del contenido)
        /// </summary>
        Filtering = 1 << 5,
        /// <summary>
        /// Enriquecimiento de los items tras el procesamiento (contenido de las páginas enlazadas)
        /// </summary>
        EnrichmentPostProcessing = 1 << 6,
        /// <summary>
        /// Todas las etapas
        /// </summary>
        All = PreProcessing | PostProcessing | PostTransformation | PrePersistence
    }

    /// <summary>
    /// Niveles de log disponibles para los plugins
    /// </summary>
    public enum LogLevel
    {
        /// <summary>
        /// The values rise with severity, from Trace at 0 to Critical at 5, so a numeric comparison
        /// such as level &gt;= Warning can act as a threshold.
        /// </summary>
        Trace = 0,
        Debug = 1,
        Information = 2,
        Warning = 3,
        Error = 4,
        Critical = 5
    }

    /// <summary>
    /// Capacidades específicas del plugin
    /// </summary>
    public class PluginCapabilities
    {
        /// <summary>
        /// Procesa XML
        /// </summary>
        public bool CanProcessRawData { get; set; } = false;     
        /// <summary>
        /// Format, content type and extension matching ignore case because of the OrdinalIgnoreCase
        /// comparer, so "RSS" and "rss" count as the same entry. A set that is assigned from
        /// outside replaces this comparer with its own.
        /// </summary>
        public HashSet<string> SupportedFormats { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        public HashSet<string> SupportedContentTypes { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// A list rather than a set, so neither case folding nor duplicate removal is applied to
        /// the patterns; the order they are added in is kept.
        /// </summary>
        public List<string> SupportedUrlPatterns { get; set; } = new();
        public HashSet<string> SupportedFileExtensions { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Defaults to false, so a plugin only gets this behaviour by setting it explicitly.
        /// </summary>
        public bool AlwaysProcess { get; set; } = false;
        /// <summary>
        /// Defaults to 100 when the plugin does not set a priority; this is separate from
        /// IRssUniversalPlugin.Priority.
        /// </summary>
        public int ProcessingPriority { get; set; } = 100;
        public string Description { get; set; } = string.Empty;
        /// <summary>
        /// Si el plugin proporciona nuevo contenido
        /// </summary>
        public bool ProvidesOwnContent { get; set; } = false;
        /// <summary>
        /// Si el plugin puede interceptar y reemplazar URLs
        /// </summary>
        public bool CanInterceptUrl { get; set; } = false;
    }

    /// <summary>
    /// Resultado del procesamiento del plugin
    /// </summary>
    public class PluginResult
    {
        /// <summary>
        /// Indica si el procesamiento fue exitoso
        /// </summary>
        public bool Success { get; set; }

        /// <summary>
        /// Resultado procesado (tipo depende del plugin)
        /// </summary>
        public object Output { get; set; }

        /// <summary>
        /// Mensaje de error si falló
        /// </summary>
        public string ErrorMessage { get; set; }

        /// <summary>
        /// Metadatos adicionales
        /// </summary>
        public Dictionary<string, object> Metadata { get; set; } = new();

        /// <summary>
        /// Tiempo de procesamiento
        /// </summary>
        public TimeSpan ProcessingTime { get; set; }

        /// <summary>
        /// Advertencias durante el procesamiento
        /// </summary>
        public List<string> Warnings { get; set; } = new();

        /// <summary>
        /// Logs del procesamiento
        /// </summary>
        public List<string> Logs { get; set; } = new();

        /// <summary>
        /// Alias para ErrorMessage (compatibilidad)
        /// </summary>
        public string Message { get => ErrorMessage; set => ErrorMessage = value; }
        
        /// <summary>
        /// Alias para Output (compatibilidad)
        /// </summary>
        public object ProcessedData { get => Output; set => Output = value; }
        /// <summary>
        /// This is a third name for ErrorMessage, next to Message. Writing through any one of the
        /// three overwrites the value seen by the other two.
        /// </summary>
        public string Error { get => ErrorMessage; set => ErrorMessage = value; }

        /// <summary>
        /// Throws ArgumentNullException for a null output. A success with no output therefore has
        /// to come from CreateSkipped, so a null Output together with Success can be read as a
        /// skip.
        /// </summary>
        public static PluginResult CreateSuccess(object output)
        {
            return new PluginResult
            {
                Success = true,
                Output = output ?? throw new ArgumentNullException(nameof(output))
            };
        }

        /// <summary>
        /// A null error becomes "Unknown error", so a failure created here always carries a
        /// non-null ErrorMessage. An empty string is kept as it is.
        /// </summary>
        public static PluginResult CreateFailure(string error)
        {
            return new PluginResult
            {
                Success = false,
                ErrorMessage = error ?? "Unknown error"
            };
        }

        /// <summary>
        /// A skip is reported as Success with a null Output, so callers must look at
        /// Metadata["Skipped"] to tell it apart from real output. Reason is stored even when it is
        /// null.
        /// </summary>
        public static PluginResult CreateSkipped(string reason)
        {
            return new PluginResult
            {
                Success = true,
                Output = null,
                Metadata = new Dictionary<string, object> { ["Skipped"] = true, ["Reason"] = reason }
            };
        }
    }

    /// <summary>
    /// Contexto extendido para plugins universales
    /// </summary>
    public class UniversalPluginContext
    {
        /// <summary>
        /// URL del feed RSS
        /// </summary>
        public string SourceUrl { get; set; } = "";
        
        /// <summary>
        /// Alias for SourceUrl (compatibility)
        /// </summary>
        public string FeedUrl 
        { 
            // This reads the same backing value as SourceUrl, so a plugin that sets either name
            // changes both.
            get => SourceUrl; 
            set => SourceUrl = value; 
        }
        
        /// <summary>
        /// Tipo de contenido
        /// </summary>
        public string ContentType { get; set; }
        
        /// <summary>
        /// Configuración del plugin (key-value)
        /// </summary>
        public Dictionary<string, object> Configuration { get; set; } = new();
        
        /// <summary>
        /// Servicios disponibles para el plugin
        /// </summary>
        public PluginServices Services { get; set; } = new();
        
        /// <summary>
        /// Metadatos compartidos entre plugins
        /// </summary>
        public Dictionary<string, object> SharedMetadata { get; set; } = new();
        
        /// <summary>
        /// Alias para SharedMetadata (compatibility)
        /// </summary>
        public Dictionary<string, object> Metadata 
        { 
            // This returns the same dictionary instance as SharedMetadata, so entries added
            // through Metadata are visible through SharedMetadata too. Assigning Metadata replaces
            // that shared instance.
            get => SharedMetadata; 
            set => SharedMetadata = value; 
        }
        
        /// <summary>
        /// Modo de procesamiento: New, Reload
        /// </summary>
        public string ProcessingMode { get; set; } = "New";
        
        /// <summary>
        /// Guarda un dato específico del plugin
        /// </summary>
        public void SetPluginData(string key, object value)
        {
            // The indexer overwrites any earlier value for the same key instead of throwing. A
            // null key throws, and so does a null PluginData if it has been set to null.
            PluginData[key] = value;
        }
        
        /// <summary>
        /// Datos adicionales específicos del plugin
        /// </summary>
        public Dictionary<string, object> PluginData { get; set; } = new();
        
        /// <summary>
        /// Items procesados (para PostProcessing y PostTransformation)
        /// </summary>
        public List<Models.PreviewItem> Items { get; set; } = new();
        
        /// <summary>
        /// Contenido original del feed (antes del procesamiento)
        /// </summary>
        public string RawXml { get; set; }
        
        /// <summary>
        /// Contenido procesado del feed (después del procesamiento)
        /// </summary>
        public string ProcessedXml { get; set; }
        
        /// <summary>
        /// ID del RecordSet/Plantilla RSS en la base de datos
        /// </summary>
        public int RecordSetId { get; set; }
        
        /// <summary>
        /// Información del usuario (si está autenticado)
        /// </summary>
        public PluginUserInfo UserInfo { get; set; }
        
        /// <summary>
        /// Directorio para medios (imágenes, etc.)
        /// </summary>
        public string MediasDir { get; set; }
        
        /// <summary>
        /// Token de cancelación
        /// </summary>
        public System.Threading.CancellationToken CancellationToken { get; set; }
        
        /// <summary>
        /// Etapa actual de procesamiento
        /// </summary>
        public ProcessingStage CurrentStage { get; set; }
    }

    /// <summary>
    /// Servicios proporcionados al plugin
    /// </summary>
    [Obsolete("Use PluginServicesV2 instead for full functionality. This class only provides basic logging callbacks.")]
    public class PluginServices
    {
        /// <summary>
        /// Servicio de logging
        /// </summary>
        public Action<string, LogLevel> LogMessage { get; set; }

        /// <summary>
        /// Log a message with automatic Information level
        /// </summary>
        public void Log(string message, LogLevel level = LogLevel.Information)
        {
            // The null-conditional call makes logging a silent no-op when no callback is set, so
            // plugins never need a null check before they log.
            LogMessage?.Invoke(message, level);
        }

        /// <summary>
        /// Log information message
        /// </summary>
        public void LogInformation(string message) => Log(message, LogLevel.Information);

        /// <summary>
        /// Log warning message
        /// </summary>
        public void LogWarning(string message) => Log(message, LogLevel.Warning);

        /// <summary>
        /// Log error message
        /// </summary>
        public void LogError(string message) => Log(message, LogLevel.Error);

        /// <summary>
        /// Servicio de analizador XML
        /// </summary>
        [Obsolete("Interfaces don't work across dynamically loaded DLLs. Use PluginServicesV2 for file exchange based operations.")]
        public IXmlParserService XmlParser { get; set; }

        /// <summary>
        /// Servicio de validación de URLs
        /// </summary>
        [Obsolete("Interfaces don't work across dynamically loaded DLLs. Use PluginServicesV2 for file exchange based operations.")]
        public IUrlValidatorService UrlValidator { get; set; }

        /// <summary>
        /// Servicio de sanitización HTML
        /// </summary>
        [Obsolete("Interfaces don't work across dynamically loaded DLLs. Use PluginServicesV2 for file exchange based operations.")]
        public IHtmlSanitizerService HtmlSanitizer { get; set; }

        /// <summary>
        /// Cliente HTTP
        /// </summary>
        [Obsolete("Interfaces don't work across dynamically loaded DLLs. Use PluginServicesV2 for file exchange based operations.")]
        public IPluginHttpClientService HttpClient { get; set; }

        /// <summary>
        /// Caché compartida
        /// </summary>
        [Obsolete("Interfaces don't work across dynamically loaded DLLs. Use PluginServicesV2 for file exchange based operations.")]
        public IPluginCacheService Cache { get; set; }

        /// <summary>
        /// Acceso a archivos (temp, data, extracted)
        /// </summary>
        [Obsolete("Interfaces don't work across dynamically loaded DLLs. Use PluginServicesV2 for file exchange based operations.")]
        public IPluginFileService FileService { get; set; }
    }

    /// <summary>
    /// Información del usuario autenticado
    /// </summary>
    public class PluginUserInfo
    {
        /// <summary>
        /// ID del usuario
        /// </summary>
        public string UserId { get; set; }
        
        /// <summary>
        /// Email del usuario
        /// </summary>
        public string Email { get; set; }
        
        /// <summary>
        /// ID del tenant/organización
        /// </summary>
        public string TenantId { get; set; }
        
        /// <summary>
        /// Claims del usuario
        /// </summary>
        public Dictionary<string, string> Claims { get; set; } = new();
    }

    /// <summary>
    /// Servicio de cache para plugins
    /// </summary>
    public interface IPluginCacheService
    {
        /// <summary>
        /// Obtiene un valor desde la caché, casteando a T
        /// </summary>
        Task<T> GetAsync<T>(string key) where T : class;

        /// <summary>
        /// Verifica si una clave existe en la caché
        /// </summary>
        Task<bool> ExistsAsync(string key);

        /// <summary>
        /// Obtiene un valor string desde la caché
        /// </summary>
        Task<string> GetStringAsync(string key);
    }

    /// <summary>
    /// Servicio HTTP para plugins
    /// </summary>
    public interface IPluginHttpClientService
    {
        /// <summary>
        /// Realiza una petición GET y devuelve el contenido
        /// </summary>
        Task<HttpResponse> GetAsync(string url, Dictionary<string, string> headers = null);

        /// <summary>
        /// Descarga contenido binario
        /// </summary>
        Task<byte[]> DownloadBytesAsync(string url, int maxSizeBytes = 10 * 1024 * 1024);
    }

    /// <summary>
    /// Respuesta HTTP
    /// </summary>
    public class HttpResponse
    {
        /// <summary>
        /// Indica si la petición fue exitosa
        /// </summary>
        public bool Success { get; set; }
        
        /// <summary>
        /// Contenido de la respuesta
        /// </summary>
        public string Content { get; set; }
        
        /// <summary>
        /// Código de estado HTTP
        /// </summary>
        public int StatusCode { get; set; }
        
        /// <summary>
        /// Mensaje de error si falló
        /// </summary>
        public string ErrorMessage { get; set; }
        
        /// <summary>
        /// Headers de respuesta
        /// </summary>
        public Dictionary<string, string> Headers { get; set; } = new();
    }

    /// <summary>
    /// Servicio XML para plugins
    /// </summary>
    public interface IXmlParserService
    {
        /// <summary>
        /// Parsea XML de forma segura
        /// </summary>
        System.Threading.Tasks.Task<XmlParseResult> TryParseAsync(string content);

        /// <summary>
        /// Valida si el contenido es XML válido
        /// </summary>
        bool IsValidXml(string content);

        /// <summary>
        /// Parsea XML intentando corregir errores en el contenido si falla el primer intento
        /// </summary>
        System.Threading.Tasks.Task<XmlParseResult> TryParseWithCorrectionAsync(string content);

        /// <summary>
        /// Limpia caracteres inválidos XML de forma agresiva pero segura
        /// </summary>
        string CleanInvalidCharacters(string xml);

        /// <summary>
        /// Corrige entidades HTML mal formadas
        /// </summary>
        string FixHtmlEntities(string xml);
    }

    /// <summary>
    /// Resultado de parsing XML
    /// </summary>
    public class XmlParseResult
    {
        /// <summary>
        /// Indica si el parseo fue exitoso
        /// </summary>
        public bool Success { get; set; }
        
        /// <summary>
        /// Documento XML parseado
        /// </summary>
        public System.Xml.Linq.XDocument Document { get; set; }
        
        /// <summary>
        /// Mensaje de error si falló
        /// </summary>
        public string ErrorMessage { get; set; }
        
        /// <summary>
        /// Número de línea del error (si aplica)
        /// </summary>
        public int LineNumber { get; set; }
        
        /// <summary>
        /// Posición dentro de la línea (si aplica)
        /// </summary>
        public int LinePosition { get; set; }
    }

    /// <summary>
    /// Servicio HTML para plugins
    /// </summary>
    public interface IHtmlSanitizerService
    {
        /// <summary>
        /// Sanitiza código HTML de forma segura
        /// </summary>
        System.Threading.Tasks.Task<string> SanitizeAsync(string html);

        /// <summary>
        /// Elimina todo el HTML dejando solo texto
        /// </summary>
        string StripHtml(string html);

        /// <summary>
        /// Verifica si el HTML es seguro
        /// </summary>
        bool IsHtmlSafe(string html);
    }

    /// <summary>
    /// Servicio de validación URL para plugins
    /// </summary>
    public interface IUrlValidatorService
    {
        /// <summary>
        /// Valida un URL
        /// </summary>
        bool IsValidUrl(string url);

        /// <summary>
        /// Verifica si la URL es accesible
        /// </summary>
        bool IsUrlAccessible(string url);

        /// <summary>
        /// Normaliza un URL
        /// </summary>
        string NormalizeUrl(string url);
    }

    /// <summary>
    /// Servicio de acceso a archivos para plugins
    /// </summary>
    public interface IPluginFileService
    {
        /// <summary>
        /// Lee un archivo de datos del plugin
        /// </summary>
        /// <param name="relativePath">Ruta relativa al directorio del plugin (temp/, data/, o extracted/)</param>
        /// <returns>Contenido del archivo o null si no existe</returns>
        Task<string> ReadTextAsync(string relativePath);

        /// <summary>
        /// Escribe contenido en un archivo del plugin
        /// </summary>
        /// <param name="relativePath">Ruta relativa al directorio del plugin (temp/, data/, o extracted/)</param>
        /// <param name="content">Contenido a escribir</param>
        /// <returns>True si se escribió correctamente</returns>
        Task<bool> WriteTextAsync(string relativePath, string content);

        /// <summary>
        /// Verifica si existe un archivo del plugin
        /// </summary>
        bool FileExists(string relativePath);

        /// <summary>
        /// Elimina un archivo del plugin
        /// </summary>
        /// <param name="relativePath">Ruta relativa al directorio del plugin</param>
        /// <returns>True si se eliminó correctamente</returns>
        Task<bool> DeleteAsync(string relativePath);

        /// <summary>
        /// Obtiene la ruta base del directorio del plugin
        /// </summary>
        string GetPluginDataPath();
    }
}
