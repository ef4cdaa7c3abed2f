namespace NorraRia.Datas.Databases.Deployments.Interfaces
{
    /// <summary>
    /// Devices of the rings of an OTA deployment (no caller in this tree uses a member yet).
    /// </summary>
    public interface IDeploymentRingDeviceRepository
    {
    }
}
