using System;
using System.IO;
using System.Reflection;
using System.Xml.Serialization;

namespace QuaviZo.sources
{
    /// <summary>
    /// config.xml, read once at startup: the folders and URLs of the web application, the
    /// certificate and JWT settings, and the legacy copies of the social and Office secrets.
    /// </summary>
    [Obfuscation(Exclude = true)]
    public class configuration
    {
        public string applicationDir = "";
        public string mediasDir = "";
        public string mediasURL = "";
        public string uploadMedias = "";
        public string tvtslideURL = "";
        public string corsOrigin = "";
        public string pfxName = "";
        public string secretKey = "";
        public string issuer = "";
        public string audience = "";
        public string facebookAppSecretKey = "";
        public string googleApiKey = "";
        public string googleSecreteId = "";
        public string instagramClientID = "";
        public string instagramClientSecret = "";
        public string office365ClientId = "";
        public string office365Tenant = "";
        public string yammerClientId = "";
        public string youtubeApiKey = "";

        /// <summary>
        /// Set at startup from the certificate, never read from the file.
        /// </summary>
        [XmlIgnore]
        public string publicKeyXml = "";

        /// <summary>
        /// The reason the last load failed, "" after a good one.
        /// </summary>
        [XmlIgnore]
        public string error = "";

        /// <summary>
        /// Returns the configuration read from path. A missing or invalid file returns this
        /// instance and leaves the reason in error.
        /// </summary>
        public configuration load(string path)
        {
            error = "";
            try
            {
                using (StreamReader reader = new StreamReader(path))
                {
                    return (configuration)new XmlSerializer(typeof(configuration)).Deserialize(reader);
                }
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return this;
            }
        }
    }
}
