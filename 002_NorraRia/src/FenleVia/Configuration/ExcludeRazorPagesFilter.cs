using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.OpenApi.Models;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace FenleVia.Configuration
{
    /// <summary>
    /// Keeps the Swagger document to the API controllers: any path described by another kind of
    /// action, such as a Razor page, is removed.
    /// </summary>
    public class ExcludeRazorPagesFilter : IDocumentFilter
    {
        public void Apply(OpenApiDocument swaggerDoc, DocumentFilterContext context)
        {
            foreach (var description in context.ApiDescriptions)
            {
                if (description.ActionDescriptor is not ControllerActionDescriptor)
                    swaggerDoc.Paths.Remove("/" + description.RelativePath?.TrimEnd('/'));
            }
        }
    }
}
