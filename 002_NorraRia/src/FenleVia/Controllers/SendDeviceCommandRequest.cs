/*
 * Holds a device number and command code to send, with waiting for a reply on by default.
 */
namespace FenleVia.Controllers
{
    // ── DTOs ──────────────────────────────────────────────────────────────────
    public class SendDeviceCommandRequest
    {
        public int DeviceId { get; set; }
        public string CommandCode { get; set; }
        public bool WaitForResponse { get; set; } = true;
    }
}
