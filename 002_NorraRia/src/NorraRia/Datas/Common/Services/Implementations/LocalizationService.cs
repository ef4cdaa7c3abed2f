using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using NorraRia.Datas.Common.Services.Interfaces;

namespace NorraRia.Datas.Common.Services.Implementations
{
    /// <summary>
    /// Reads one JSON file per language from the localization folder ("fr.json", "en.json"...),
    /// each a flat object of key to string. A missing folder or file gives the default strings.
    /// </summary>
    public class LocalizationService : ILocalizationService
    {
        private readonly ILogger<LocalizationService> _logger;
        private readonly string _directory;
        private readonly ConcurrentDictionary<string, Dictionary<string, string>> _languages = new();

        public LocalizationService(ILogger<LocalizationService> logger, string directory)
        {
            _logger = logger;
            _directory = directory;
        }

        public string GetStringOrDefault(string key, string defaultValue)
        {
            foreach (string language in new[] { CultureInfo.CurrentUICulture.TwoLetterISOLanguageName, "en" })
            {
                if (GetLanguage(language).TryGetValue(key, out string? value))
                    return value;
            }
            return defaultValue;
        }

        private Dictionary<string, string> GetLanguage(string language)
        {
            return _languages.GetOrAdd(language, lang =>
            {
                string path = Path.Combine(_directory, lang + ".json");
                try
                {
                    if (File.Exists(path))
                        return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? new();
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Cannot read localization file {Path}", path);
                }
                return new Dictionary<string, string>();
            });
        }
    }
}
