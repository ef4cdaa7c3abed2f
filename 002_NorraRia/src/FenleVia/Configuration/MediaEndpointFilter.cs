/*
 * Rewrites parts of the built Swagger document. For each API description whose route starts with
 * Media and that binds a form file, it finds the document path by route shape and the operation by
 * HTTP method. It then replaces that operation's request body with a multipart schema built from
 * the form parameters. RouteShape makes the route text on both sides comparable.
 */
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.OpenApi.Models;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace FenleVia.Configuration
{
    /// <summary>
    /// Documents the Media routes that take an uploaded file as a multipart/form-data body: each
    /// file field as binary and each other form field as a string, the files required.
    /// </summary>
    public class MediaEndpointFilter : IDocumentFilter
    {
        public void Apply(OpenApiDocument swaggerDoc, DocumentFilterContext context)
        {
            foreach (var description in context.ApiDescriptions)
            {
                // Only Media routes with at least one form-file parameter are touched, and the
                // prefix test ignores case, so a route starting with "media" counts too.
                if (description.RelativePath == null || description.HttpMethod == null
                    || !description.RelativePath.StartsWith("Media", StringComparison.OrdinalIgnoreCase)
                    || !description.ParameterDescriptions.Any(p => p.Source == BindingSource.FormFile))
                    continue;

                // Both sides go through RouteShape because document keys start with "/" and may
                // differ in constraint text. For example, the key "/Media/{id}" and the route
                // "Media/{id:int}" both become "/media/{}". The first matching path wins.
                var path = swaggerDoc.Paths.FirstOrDefault(p => RouteShape(p.Key) == RouteShape("/" + description.RelativePath)).Value;
                // A method such as "POST" parses case-insensitively to OperationType.Post. An
                // unknown method, or an operation missing from the path, skips the description.
                if (path == null || !Enum.TryParse(description.HttpMethod, true, out OperationType method)
                    || !path.Operations.TryGetValue(method, out var operation))
                    continue;

                var schema = new OpenApiSchema { Type = "object" };
                // Route, query and other parameter sources get no property in the schema.
                foreach (var parameter in description.ParameterDescriptions)
                {
                    if (parameter.Source == BindingSource.FormFile)
                    {
                        schema.Properties[parameter.Name] = new OpenApiSchema { Type = "string", Format = "binary" };
                        schema.Required.Add(parameter.Name);
                    }
                    else if (parameter.Source == BindingSource.Form)
                    {
                        schema.Properties[parameter.Name] = new OpenApiSchema { Type = "string" };
                    }
                }

                // Any body the generator already set is replaced, not merged.
                operation.RequestBody = new OpenApiRequestBody
                {
                    Content = { ["multipart/form-data"] = new OpenApiMediaType { Schema = schema } }
                };
            }
        }

        // The route with its parameters reduced to "{}", so constraints and catch-alls compare equal.
        private static string RouteShape(string route)
        {
            return Regex.Replace(route.TrimEnd('/'), "{[^}]*}", "{}").ToLowerInvariant();
        }
    }
}
