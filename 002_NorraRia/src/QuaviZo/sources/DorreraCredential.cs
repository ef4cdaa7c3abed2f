namespace QuaviZo.sources
{
    /// <summary>
    /// Item of HeadDorreraCredentials.credentials, written as a DorreraCredential element.
    /// </summary>
    public class DorreraCredential
    {
        public string cloud = "";
        public string user = "";
        public string password = "";
    }
}
