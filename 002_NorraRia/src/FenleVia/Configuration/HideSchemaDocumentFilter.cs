using Microsoft.OpenApi.Models;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace FenleVia.Configuration
{
    /// <summary>
    /// Leaves the model schemas out of the Swagger document, so it lists the routes only.
    /// </summary>
    public class HideSchemaDocumentFilter : IDocumentFilter
    {
        public void Apply(OpenApiDocument swaggerDoc, DocumentFilterContext context)
        {
            swaggerDoc.Components?.Schemas?.Clear();
        }
    }
}
