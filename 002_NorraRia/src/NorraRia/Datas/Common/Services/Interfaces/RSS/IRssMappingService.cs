using NorraRia.Models.Container;

namespace NorraRia.Datas.Common.Services.Interfaces.RSS
{
    /// <summary>
    /// Mapping des champs d'un flux (lu et écrit dans metadata.json du RecordSet)
    /// </summary>
    public interface IRssMappingService
    {
        Task<RssMappingModel?> LoadMappingAsync(int recordSetId);

        Task SaveMappingAsync(int recordSetId, RssMappingModel mapping);

        RssMappingModel CreateDefaultMapping(string sourceType);

        Task<RssMappingModel?> DetectOptimalMappingAsync(string sourceXml);

        RssMappingModel MergeWithDefaults(RssMappingModel? customMapping, RssMappingModel? defaultMapping);
    }
}
