/*
 * Contract of a plugin that checks whether it can handle a parsed RSS document and its source URL,
 * then transforms that document asynchronously using a context.
 */
using System.Xml.Linq;

namespace NorraRia.Datas.Common.Services.Interfaces.RSS.Plugins
{
    /// <summary>
    /// Plugin de transformation d'un document RSS (gestionnaire RSS historique)
    /// </summary>
    public interface IRssTransformPlugin
    {
        string PluginId { get; }

        string Name { get; }

        string Description { get; }

        string Version { get; }

        int Priority { get; }

        bool IsEnabled { get; }

        /// <summary>
        /// Takes the source URL as well as the document, so a plugin can decide from either one.
        /// </summary>
        bool CanTransform(XDocument document, string sourceUrl);

        Task<RssTransformResult> TransformAsync(XDocument document, RssTransformContext context);
    }
}
