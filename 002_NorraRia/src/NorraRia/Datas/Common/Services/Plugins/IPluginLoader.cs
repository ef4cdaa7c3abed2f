using TVTools.Plugins.Interfaces;

namespace NorraRia.Datas.Common.Services.Plugins
{
    /// <summary>
    /// Chargeur des plugins universels externes (DLL)
    /// </summary>
    public interface IPluginLoader
    {
        Task<IEnumerable<IRssUniversalPlugin>> LoadPluginsAsync();
    }
}
