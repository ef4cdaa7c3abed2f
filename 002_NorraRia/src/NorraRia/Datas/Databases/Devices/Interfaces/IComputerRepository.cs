namespace NorraRia.Datas.Databases.Devices.Interfaces
{
    /// <summary>
    /// Computers of the main database (registered; no caller in this tree uses a member yet).
    /// </summary>
    public interface IComputerRepository
    {
    }
}
