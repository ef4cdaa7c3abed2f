using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using NorraRia.Datas.Common.Services.Interfaces;

namespace FenleVia.Middleware
{
    /// <summary>
    /// Marks each API request as Interactive work, with its trace id and the authenticated caller,
    /// so its logs go to the interactive log file. The context holds for the rest of the request.
    /// </summary>
    public class ApiExecutionContextMiddleware
    {
        private readonly RequestDelegate _next;
        private readonly IExecutionContextService _executionContextService;

        public ApiExecutionContextMiddleware(RequestDelegate next, IExecutionContextService executionContextService)
        {
            _next = next;
            _executionContextService = executionContextService;
        }

        public async Task InvokeAsync(HttpContext context)
        {
            _executionContextService.SetContext(new ExecutionContextInfo
            {
                Source = ExecutionSource.Interactive,
                CorrelationId = context.TraceIdentifier,
                UserId = context.User.FindFirst(ClaimTypes.NameIdentifier)?.Value,
                UserName = context.User.Identity?.Name
            });

            await _next(context);
        }
    }
}
