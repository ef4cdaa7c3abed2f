/*
 * Contract for a registry of RSS transform plugins: plugins are registered, matched against a
 * document and its source URL, and then applied with a report for each plugin.
 */
using System.Xml.Linq;

namespace NorraRia.Datas.Common.Services.Interfaces.RSS.Plugins
{
    /// <summary>
    /// Gestionnaire des plugins de transformation RSS
    /// </summary>
    public interface IRssPluginManager
    {
        void RegisterPlugin(IRssTransformPlugin plugin);

        IList<IRssTransformPlugin> FindApplicablePlugins(XDocument document, string sourceUrl);

        Task<RssTransformReport> ApplyTransformsWithReportAsync(XDocument document, RssTransformContext context);
    }
}
