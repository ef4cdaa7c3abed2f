namespace NorraRia.Datas.Configuration
{
    /// <summary>
    /// Options of the section RecordSetCache:Performance (batch loading). Bound at startup; nothing
    /// reads a value yet.
    /// </summary>
    public class RecordSetPerformanceConfiguration
    {
    }
}
