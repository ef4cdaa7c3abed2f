namespace NorraRia.Models.Devices
{
    /// <summary>
    /// Receives what the device cryptographic service reads out of a licence key.
    /// </summary>
    public class MatruDataResult
    {
    }
}
