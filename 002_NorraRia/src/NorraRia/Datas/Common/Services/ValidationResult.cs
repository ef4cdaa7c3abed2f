/*
 * Carries the outcome of a URL validation with an optional error message and metadata; the static
 * helpers build the two cases.
 */
namespace NorraRia.Datas.Common.Services
{
    /// <summary>
    /// Résultat de validation d'une URL
    /// </summary>
    public class ValidationResult
    {
        public bool IsValid { get; set; }

        public string? ErrorMessage { get; set; }

        public Dictionary<string, object>? Metadata { get; set; }
    }

    public static class ValidationResultExtensions
    {
        public static ValidationResult Success() => new ValidationResult { IsValid = true };

        /// <summary>
        /// Metadata has no default, so callers pass null when there is none; Success leaves
        /// ErrorMessage and Metadata null.
        /// </summary>
        public static ValidationResult Failure(string errorMessage, Dictionary<string, object>? metadata) =>
            new ValidationResult { IsValid = false, ErrorMessage = errorMessage, Metadata = metadata };
    }
}
