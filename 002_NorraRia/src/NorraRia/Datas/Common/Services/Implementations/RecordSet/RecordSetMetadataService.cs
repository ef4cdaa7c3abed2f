/*
 * Builds v2.0 metadata from a container configuration and merges it into metadata.json. Each
 * top-level key of the serialized model replaces the key of the same name in the file, and all
 * other keys already in the file are kept.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using NorraRia.Datas.Common.Services.Interfaces;
using NorraRia.Models.Recordset;
using NorraRia.Models.Recordset.Metadata;

namespace NorraRia.Datas.Common.Services.Implementations.RecordSet
{
    /// <summary>
    /// Métadonnées v2.0 d'un RecordSet ; les autres clés de metadata.json (mapping, Translation, ...) sont gardées
    /// </summary>
    public class RecordSetMetadataService : IRecordSetMetadataService
    {
        private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

        /// <summary>
        /// Null FieldMappings become an empty dictionary. UpdatedAt is stamped in UTC at creation
        /// time.
        /// </summary>
        public Task<RecordSetMetadataV2> CreateMetadataFromConfigurationAsync(int recordSetId, ContainerConfiguration configuration) =>
            Task.FromResult(new RecordSetMetadataV2
            {
                RecordSet = new RecordSetSection { Id = recordSetId, Title = configuration.Title, UpdatedAt = DateTime.UtcNow },
                Source = new SourceSection { Url = configuration.SourceUrl, Type = configuration.SourceType },
                FieldMapping = configuration.FieldMappings ?? new Dictionary<string, string>()
            });

        public async Task WriteMetadataAsync(RecordSetMetadataV2 metadata, string metadataPath)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(metadataPath)!);
            // An existing file whose root is not a JSON object, such as an array, is replaced by
            // an empty object, and its content is lost on write.
            var root = File.Exists(metadataPath)
                ? JsonNode.Parse(await File.ReadAllTextAsync(metadataPath)) as JsonObject ?? new JsonObject()
                : new JsonObject();

            // ToList takes a copy of the properties before iterating. DeepClone is needed because
            // a System.Text.Json node that already has a parent cannot be attached to another
            // object.
            foreach (var property in JsonSerializer.SerializeToNode(metadata)!.AsObject().ToList())
            {
                root[property.Key] = property.Value?.DeepClone();
            }

            await File.WriteAllTextAsync(metadataPath, root.ToJsonString(JsonOptions));
        }
    }
}
