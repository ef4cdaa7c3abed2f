namespace NorraRia.Datas.Common.Services.Interfaces
{
    /// <summary>
    /// Where the current work comes from, so the logs of API users, of scheduled tasks and of the
    /// system go to separate files.
    /// </summary>
    public enum ExecutionSource
    {
        System,
        Interactive,
        Scheduled
    }

    /// <summary>
    /// The context of the current request or task.
    /// </summary>
    public class ExecutionContextInfo
    {
        public ExecutionSource Source { get; set; } = ExecutionSource.System;
        public string CorrelationId { get; set; } = Guid.NewGuid().ToString("N");
        public string? UserId { get; set; }
        public string? UserName { get; set; }

        public override string ToString()
        {
            return string.IsNullOrEmpty(UserName) ? $"{Source}:{CorrelationId}" : $"{Source}:{UserName}:{CorrelationId}";
        }
    }

    public interface IExecutionContextService
    {
        /// <summary>
        /// The context set for the current flow, or a System context when none was set.
        /// </summary>
        ExecutionContextInfo GetContext();

        void SetContext(ExecutionContextInfo context);
    }
}
