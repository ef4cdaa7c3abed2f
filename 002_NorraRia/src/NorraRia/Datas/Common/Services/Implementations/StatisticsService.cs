using NorraRia.Datas.Common.Services.Interfaces;

namespace NorraRia.Datas.Common.Services.Implementations
{
    /// <summary>
    /// Statistics: registered service that no caller in this tree uses yet.
    /// </summary>
    public class StatisticsService : IStatisticsService
    {
    }
}
