using System.Globalization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Headers;

namespace FenleVia.Middleware
{
    /// <summary>
    /// Sets the UI culture of the request from its Accept-Language header, so ILocalizationService
    /// answers in the caller's language. The first language, by quality, that names a known culture
    /// wins; without one the culture is left as it is.
    /// </summary>
    public class LocalizationMiddleware
    {
        private readonly RequestDelegate _next;

        public LocalizationMiddleware(RequestDelegate next)
        {
            _next = next;
        }

        public async Task InvokeAsync(HttpContext context)
        {
            RequestHeaders headers = context.Request.GetTypedHeaders();
            foreach (var language in headers.AcceptLanguage.OrderByDescending(l => l.Quality ?? 1))
            {
                try
                {
                    CultureInfo.CurrentUICulture = CultureInfo.GetCultureInfo(language.Value.ToString());
                    break;
                }
                catch (CultureNotFoundException)
                {
                }
            }

            await _next(context);
        }
    }
}
