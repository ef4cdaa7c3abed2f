namespace NorraRia.Datas.Configuration
{
    /// <summary>
    /// Configuration of the Claude (Anthropic) provider, section AIProviders:Claude
    /// </summary>
    public class ClaudeProviderConfig
    {
        public string ApiKey { get; set; } = "";

        public string BaseUrl { get; set; } = "";

        public string Model { get; set; } = "";

        public int MaxTokens { get; set; }

        public int TimeoutSeconds { get; set; }
    }

    /// <summary>
    /// Configuration of the OpenAI provider, section AIProviders:OpenAI
    /// </summary>
    public class OpenAIProviderConfig
    {
        public string ApiKey { get; set; } = "";
    }
}
