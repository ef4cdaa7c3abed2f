/*
 * Collects the outcome of validating a feed: errors, warnings, the detected feed type and extra
 * details. The two helper methods build each entry from a code, a message and an optional field
 * name.
 */
namespace NorraRia.Models.RSS
{
    /// <summary>
    /// Resultado da validação RSS
    /// </summary>
    public class RssValidationResult
    {
        public bool IsValid { get; set; }

        public List<RssValidationError> Errors { get; set; } = new();

        public List<RssValidationWarning> Warnings { get; set; } = new();

        public RssFeedType? FeedType { get; set; }

        public Dictionary<string, object> Details { get; set; } = new();

        /// <summary>
        /// Appends an error and forces IsValid to false. Nothing here sets it back to true, so a
        /// caller that marks the result valid must do so before adding errors.
        /// </summary>
        public void AddError(string code, string message, string field = null)
        {
            this.Errors.Add(new RssValidationError
            {
                Code = code,
                Message = message,
                Field = field
            });
            this.IsValid = false;
        }

        /// <summary>
        /// Appends a warning without changing IsValid.
        /// </summary>
        public void AddWarning(string code, string message, string field = null)
        {
            this.Warnings.Add(new RssValidationWarning
            {
                Code = code,
                Message = message,
                Field = field
            });
        }
    }

    /// <summary>
    /// Erro de validação RSS
    /// </summary>
    public class RssValidationError
    {
        public string Code { get; set; }

        public string Message { get; set; }

        public string Field { get; set; }
    }

    /// <summary>
    /// Aviso de validação RSS
    /// </summary>
    public class RssValidationWarning
    {
        public string Code { get; set; }

        public string Message { get; set; }

        public string Field { get; set; }
    }
}
