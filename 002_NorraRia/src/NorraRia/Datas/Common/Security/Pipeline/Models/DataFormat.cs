namespace NorraRia.Datas.Common.Security.Pipeline.Models
{
    /// <summary>
    /// Format des données externes
    /// </summary>
    public enum DataFormat
    {
        Auto,
        Rss,
        Rdf,
        Atom,
        Xml,
        Html,
        Json,
        Text
    }
}
