using NorraRia.Models.RSS;

namespace NorraRia.Datas.Common.Services.Interfaces.RSS
{
    /// <summary>
    /// Transformation d'un flux source vers le format RecordSet
    /// </summary>
    public interface IRssTransformService
    {
        Task<TransformResult> TransformAsync(TransformRequest request);
    }
}
