namespace NorraRia.Datas.Databases.Deployments.Interfaces
{
    /// <summary>
    /// OTA deployment configurations (registered; no caller in this tree uses a member yet).
    /// </summary>
    public interface IDeploymentRepository
    {
    }
}
