namespace FenleVia.Models
{
    /// <summary>
    /// Documents the answer of GetDeviceStateFromDeviceIds.
    /// </summary>
    public class DeviceStatesResponse
    {
    }
}
