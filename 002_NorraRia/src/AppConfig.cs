/// <summary>
/// The configuration read from config.xml at startup, shared by the whole program.
/// </summary>
public static class AppConfig
{
    public static QuaviZo.sources.configuration Configuration { get; set; }
}
