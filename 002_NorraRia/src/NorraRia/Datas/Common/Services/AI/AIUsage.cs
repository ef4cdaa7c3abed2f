using System.Collections.Generic;

namespace NorraRia.Datas.Common.Services.AI
{
    /// <summary>
    /// Requests that the AI providers hand to IAIUsageTrackingService, under the providers' own
    /// field names; each field stands for the context or result field that the tracking reads.
    /// </summary>
    public static class AIUsage
    {
        public class AIUsageStartRequest : AIUsageContext
        {
            public string? FunctionType { get => RequestType; set => RequestType = value; }
            public string? Language { get => SourceLanguage; set => SourceLanguage = value; }
            /// <summary>
            /// Estimate made before the call; the real counts come with UpdateTokensAsync.
            /// </summary>
            public int PromptSentTokens { get; set; }
            public int MaxTokens { get; set; }
            public Dictionary<string, string> Metadata { get; } = new();
        }

        public class AIUsageCompleteRequest : AIUsageResult
        {
            public bool Success { get => IsSuccess; set => IsSuccess = value; }
            public int? HttpStatusCode { get; set; }
            public long DurationMs { get => ResponseTimeMs; set => ResponseTimeMs = (int)value; }
            public int? PromptSentTokens { get => InputTokens; set => InputTokens = value ?? 0; }
            public int? PromptReceivedTokens { get => OutputTokens; set => OutputTokens = value ?? 0; }
        }
    }
}
