namespace NorraRia.Datas.Common.Services.Interfaces
{
    /// <summary>
    /// MapBox maps: registered service that no caller in this tree uses yet.
    /// </summary>
    public interface IMapBoxService
    {
    }
}
