using System.Text.Json;
using System.Text.Json.Nodes;

namespace FenleVia.Controllers;

public partial class ApiKeyManagementController
{
    /// <summary>
    /// Returns the JSON text with the value at a configuration path ("DataHub:ApiKey") set, the
    /// missing sections created on the way. The rest of the file is kept, but not its comments.
    /// </summary>
    private static string UpdateJsonKey(string json, string keyPath, string value)
    {
        var options = new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };
        JsonObject root = JsonNode.Parse(json, documentOptions: options)?.AsObject() ?? new JsonObject();

        string[] keys = keyPath.Split(':');
        JsonObject section = root;
        foreach (string key in keys[..^1])
        {
            if (section[key] is not JsonObject child)
            {
                child = new JsonObject();
                section[key] = child;
            }
            section = child;
        }
        section[keys[^1]] = value;

        return root.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
    }
}
