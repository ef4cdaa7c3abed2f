/*
 * Holds the keys read from configSecret.xml, including two API keys that config.xml does not
 * carry. TryLoadFromAppDirectory finds the file through the loaded configuration's directory and
 * turns every failure into null, so callers must test for null.
 */
using System;
using System.IO;
using System.Reflection;
using System.Xml.Serialization;

namespace QuaviZo.sources
{
    /// <summary>
    /// configSecret.xml, beside config.xml's applicationDir: the secrets kept out of config.xml.
    /// </summary>
    [Obfuscation(Exclude = true)]
    public class configurationSecret
    {
        public string secretKey = "";
        public string facebookAppSecretKey = "";
        public string googleApiKey = "";
        public string googleSecreteId = "";
        public string instagramClientID = "";
        public string instagramClientSecret = "";
        public string office365ClientId = "";
        public string office365Tenant = "";
        public string yammerClientId = "";
        public string youtubeApiKey = "";
        public string dataHubApiKey = "";
        public string rssAppApiKey = "";

        /// <summary>
        /// Reads configSecret.xml from the application directory; null when it is missing or
        /// cannot be read.
        /// </summary>
        public static configurationSecret TryLoadFromAppDirectory()
        {
            try
            {
                // The null-conditional read lets this run before config.xml is loaded; a missing
                // or empty directory falls back to the application's base directory.
                string dir = AppConfig.Configuration?.applicationDir;
                if (string.IsNullOrEmpty(dir))
                    dir = AppContext.BaseDirectory;
                string path = Path.Combine(dir, "configSecret.xml");
                // A missing file gives null without trying to open it.
                if (!File.Exists(path))
                    return null;
                using (StreamReader reader = new StreamReader(path))
                {
                    return (configurationSecret)new XmlSerializer(typeof(configurationSecret)).Deserialize(reader);
                }
            }
            catch
            {
                // Unreadable files and malformed XML also end here as null, and the cause is
                // discarded.
                return null;
            }
        }
    }
}
