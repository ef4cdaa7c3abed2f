namespace NorraRia.Models.DataHub
{
    /// <summary>
    /// Outcome of a DataHub operation: the value on success, else an error code of
    /// DataHubErrorCodes (or the caller's own, such as NOT_FOUND or DISABLED) and a message.
    /// </summary>
    public class DataHubResult<T>
    {
        public bool Success { get; private set; }
        public T? Value { get; private set; }
        public string? ErrorCode { get; private set; }
        public string? ErrorMessage { get; private set; }
        public Exception? Exception { get; private set; }

        public static DataHubResult<T> Ok(T? value) => new() { Success = true, Value = value };

        public static DataHubResult<T> Fail(string errorCode, string errorMessage, Exception? exception = null)
            => new() { ErrorCode = errorCode, ErrorMessage = errorMessage, Exception = exception };

        public static DataHubResult<T> FromException(Exception exception, string errorCode)
            => Fail(errorCode, exception.Message, exception);
    }
}
