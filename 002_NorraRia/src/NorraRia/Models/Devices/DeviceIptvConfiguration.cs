namespace NorraRia.Models.Devices
{
    /// <summary>
    /// IPTV settings of one device, read from its S2 parameters.
    /// </summary>
    public class DeviceIptvConfiguration
    {
        public bool HasIptv { get; set; }
        public string? IptvTariff { get; set; }
        public string? KodiLanguage { get; set; }
        public string? ChannelsUrl { get; set; }
    }
}
