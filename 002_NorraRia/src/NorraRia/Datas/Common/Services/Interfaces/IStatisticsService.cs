namespace NorraRia.Datas.Common.Services.Interfaces
{
    /// <summary>
    /// Statistics: registered service that no caller in this tree uses yet.
    /// </summary>
    public interface IStatisticsService
    {
    }
}
