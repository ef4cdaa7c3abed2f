namespace NorraRia.Datas.Common.Services.Interfaces
{
    /// <summary>
    /// Localized strings for the current UI culture.
    /// </summary>
    public interface ILocalizationService
    {
        /// <summary>
        /// The string of key in the current UI language, else in English, else defaultValue.
        /// </summary>
        string GetStringOrDefault(string key, string defaultValue);
    }
}
