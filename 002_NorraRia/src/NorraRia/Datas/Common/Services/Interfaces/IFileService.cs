namespace NorraRia.Datas.Common.Services.Interfaces
{
    /// <summary>
    /// Files: registered service that no caller in this tree uses yet.
    /// </summary>
    public interface IFileService
    {
    }
}
