namespace NorraRia.Datas.Configuration
{
    /// <summary>
    /// Configuration for AI translation providers
    /// </summary>
    public class AIProvidersConfiguration
    {
        /// <summary>
        /// Claude (Anthropic) configuration
        /// </summary>
        public ClaudeProviderConfig Claude { get; set; } = new();

        /// <summary>
        /// OpenAI configuration
        /// </summary>
        public OpenAIProviderConfig OpenAI { get; set; } = new();
    }

    /// <summary>
    /// Configuration for retry policy
    /// </summary>
    public class RetryPolicyConfig
    {
        /// <summary>
        /// Maximum number of retries
        /// </summary>
        public int MaxRetries { get; set; } = 3;

        /// <summary>
        /// Delay in milliseconds between retries
        /// </summary>
        public int DelayMilliseconds { get; set; } = 1000;
    }
}
