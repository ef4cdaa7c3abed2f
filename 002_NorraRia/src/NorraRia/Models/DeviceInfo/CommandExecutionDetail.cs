namespace NorraRia.Models.DeviceInfo
{
    /// <summary>
    /// Outcome of one OTA command sent to a player.
    /// </summary>
    public class CommandExecutionDetail
    {
        public string CommandName { get; set; } = "";
        public bool Success { get; set; }
        public string? ErrorMessage { get; set; }
        public TimeSpan ExecutionTime { get; set; }
        public int ResponseSize { get; set; }
    }
}
