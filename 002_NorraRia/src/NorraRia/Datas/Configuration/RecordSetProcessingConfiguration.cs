namespace NorraRia.Datas.Configuration
{
    /// <summary>
    /// Options of the section RecordSetCache:Processing. Bound at startup; nothing reads a value yet.
    /// </summary>
    public class RecordSetProcessingConfiguration
    {
    }
}
