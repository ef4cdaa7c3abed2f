using System;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;

namespace NorraRia.Datas.Common.Services.AI
{
    public partial class AIConfigurationEncryptionService
    {
        /// <summary>
        /// Sets <paramref name="key"/> to <paramref name="value"/> in the first object named
        /// <paramref name="section"/>, at any depth, and returns the rewritten JSON text. Names
        /// match without case, as configuration keys do; the key is added if the section lacks it.
        /// </summary>
        private string UpdateJsonKeyInSection(string json, string key, string value, string section)
        {
            var root = JsonNode.Parse(json, documentOptions: new JsonDocumentOptions
            {
                CommentHandling = JsonCommentHandling.Skip,
                AllowTrailingCommas = true
            });

            var target = FindSection(root, section);
            if (target == null)
            {
                _logger.LogWarning("[AIEncryption] Section {Section} not found in appsettings.json", section);
                return json;
            }

            string name = key;
            foreach (var property in target)
            {
                if (string.Equals(property.Key, key, StringComparison.OrdinalIgnoreCase))
                    name = property.Key;
            }
            target[name] = value;

            return root!.ToJsonString(new JsonSerializerOptions
            {
                WriteIndented = true,
                Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
            });
        }

        private static JsonObject? FindSection(JsonNode? node, string section)
        {
            if (node is not JsonObject obj)
                return null;

            foreach (var property in obj)
            {
                if (property.Value is JsonObject child &&
                    string.Equals(property.Key, section, StringComparison.OrdinalIgnoreCase))
                    return child;

                var found = FindSection(property.Value, section);
                if (found != null)
                    return found;
            }

            return null;
        }
    }
}
