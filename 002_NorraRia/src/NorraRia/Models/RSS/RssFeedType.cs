namespace NorraRia.Models.RSS
{
    /// <summary>
    /// Types de flux RSS supportés par le système
    /// </summary>
    public enum RssFeedType
    {
        Unknown = 0,
        /// <summary>
        /// RSS10 and RDF are separate values even though both cover the RDF-based format.
        /// </summary>
        RSS10 = 1,  // RSS 1.0 (RDF)
        RSS20 = 2,  // RSS 2.0
        Atom = 3,   // Atom 1.0
        RDF = 4     // RDF (RSS 1.0/1.1)
    }
}
