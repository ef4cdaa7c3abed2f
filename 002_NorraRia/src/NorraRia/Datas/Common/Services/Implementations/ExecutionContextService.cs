using System.Threading;
using NorraRia.Datas.Common.Services.Interfaces;

namespace NorraRia.Datas.Common.Services.Implementations
{
    /// <summary>
    /// Keeps the execution context per asynchronous flow, so each request or task sees its own.
    /// </summary>
    public class ExecutionContextService : IExecutionContextService
    {
        private static readonly AsyncLocal<ExecutionContextInfo?> _current = new AsyncLocal<ExecutionContextInfo?>();

        public ExecutionContextInfo GetContext()
        {
            return _current.Value ?? new ExecutionContextInfo();
        }

        public void SetContext(ExecutionContextInfo context)
        {
            _current.Value = context;
        }
    }
}
