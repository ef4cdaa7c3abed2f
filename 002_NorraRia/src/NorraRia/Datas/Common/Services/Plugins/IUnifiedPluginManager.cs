using TVTools.Plugins.Interfaces;

namespace NorraRia.Datas.Common.Services.Plugins
{
    /// <summary>
    /// Gestionnaire des plugins universels internes et externes
    /// </summary>
    public interface IUnifiedPluginManager
    {
        Task InitializeAsync();

        IEnumerable<IRssUniversalPlugin> GetAllInternalPlugins();
    }
}
