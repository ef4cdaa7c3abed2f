/*
 * Builds the v2.0 metadata of a RecordSet from a container configuration, and writes such a
 * metadata object to a file path the caller picks.
 */
using NorraRia.Models.Recordset;
using NorraRia.Models.Recordset.Metadata;

namespace NorraRia.Datas.Common.Services.Interfaces
{
    /// <summary>
    /// Métadonnées v2.0 d'un RecordSet (metadata.json)
    /// </summary>
    public interface IRecordSetMetadataService
    {
        Task<RecordSetMetadataV2> CreateMetadataFromConfigurationAsync(int recordSetId, ContainerConfiguration configuration);

        Task WriteMetadataAsync(RecordSetMetadataV2 metadata, string metadataPath);
    }
}
