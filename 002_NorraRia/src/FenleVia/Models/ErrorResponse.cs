namespace FenleVia.Models
{
    /// <summary>
    /// Error body of the API.
    /// </summary>
    public class ErrorResponse
    {
        public string Message { get; set; }

        public ErrorResponse(string message)
        {
            Message = message;
        }
    }
}
