using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using NorraRia.Datas.Common.Security;
using NorraRia.Datas.Common.Services.AI;
using Xunit;

namespace BackEnd.Tests
{
    public class ApiKeyEncryptionTests
    {
        [Fact]
        public void PlaintextAIKeysInAppSettingsAreEncryptedAndDecryptBackToThemselves()
        {
            string dir = Directory.CreateTempSubdirectory("aikeys").FullName;
            try
            {
                string path = Path.Combine(dir, "appsettings.json");
                File.WriteAllText(path, "{ \"AIProviders\": { \"Claude\": { \"ApiKey\": \"sk-claude\", \"Model\": \"m\" }, \"OpenAI\": { \"ApiKey\": \"\" } } }");
                var configuration = new ConfigurationBuilder().AddJsonFile(path).Build();
                var keys = new ApiKeyDecryptionService(NullLogger<ApiKeyDecryptionService>.Instance);

                new AIConfigurationEncryptionService(configuration, keys, NullLogger<AIConfigurationEncryptionService>.Instance)
                    .EncryptAIKeysIfNeeded(path);

                var claude = JsonDocument.Parse(File.ReadAllText(path)).RootElement.GetProperty("AIProviders").GetProperty("Claude");
                string stored = claude.GetProperty("ApiKey").GetString()!;
                Assert.StartsWith("Encrypted:", stored);
                Assert.Equal("sk-claude", keys.DecryptApiKeyIfNeeded(stored));
                Assert.Equal("m", claude.GetProperty("Model").GetString());
                Assert.Throws<InvalidOperationException>(() => keys.DecryptApiKeyIfNeeded("Encrypted:" + Convert.ToBase64String(new byte[40])));
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }
    }
}
