namespace NorraRia.Models.Devices
{
    /// <summary>
    /// Answers of the players to a command relayed by the legacy web service, one per player.
    /// </summary>
    public class LegacyCommandResult
    {
        public bool Success { get; set; }
        public string? Error { get; set; }
        public string[]? DeviceMessages { get; set; }
    }
}
