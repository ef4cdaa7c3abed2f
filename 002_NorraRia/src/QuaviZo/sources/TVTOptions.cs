using System.Reflection;
using System.Xml.Serialization;

namespace QuaviZo.sources
{
    /// <summary>
    /// QuaviZoOptions.xml. encrypted holds a TVTOptionsSecure encrypted with the crypto service;
    /// once its values are moved here it is set to "new".
    /// </summary>
    [Obfuscation(Exclude = true)]
    [XmlRoot("TVTOptions")]
    public class TVTOptions
    {
        public string encrypted = "";
        public string serverURL = "";
        public string serverPassword = "";
        public string serverCompany = "";
        public string EVWserverPassword = "";
        public string EVWserverCompany = "";
        public string EVWVNCPassword = "";
        public string LANVORIXTeamViewerPassword = "";
        public string LANVORIXChunkPassword = "";
        public string proxyUser = "";
        public string proxyPassword = "";
        public string serviceUser = "";
        public string servicePassword = "";
        public string sqlName = "";
        public string sqlOptions = "";
        public string sqlPrefix = "";
    }

    /// <summary>
    /// The sensitive part of the options, stored encrypted in TVTOptions.encrypted.
    /// </summary>
    [Obfuscation(Exclude = true)]
    [XmlRoot("TVTOptionsSecure")]
    public class TVTOptionsSecure
    {
        public string serverPassword = "";
        public string serverCompany = "";
        public string EVWserverPassword = "";
        public string EVWserverCompany = "";
        public string EVWVNCPassword = "";
        public string LANVORIXTeamViewerPassword = "";
        public string LANVORIXChunkPassword = "";
        public string proxyUser = "";
        public string proxyPassword = "";
        public string serviceUser = "";
        public string servicePassword = "";
        public string sqlName = "";
        public string sqlOptions = "";
        public string sqlPrefix = "";
    }

    /// <summary>
    /// The mainOptions row of the devices database.
    /// </summary>
    [Obfuscation(Exclude = true)]
    public class TVTOptionsDevices
    {
        public int optionsNumber = 30;
        public int[] bufVX = new int[30];
        public string[] bufSX = new string[30];
    }
}
