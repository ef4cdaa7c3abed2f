using PuppeteerSharp;
using NorraRia.Datas.Databases.Scheduling.Interfaces;
using QuaviZo.sources;

namespace NorraRia.Datas.Databases.Scheduling.Interfaces
{
    /// <summary>
    /// Interface pour le service de gestion des calendriers et plannings
    /// </summary>
    public interface ISchedulingServices
    {
        /// <summary>
        /// Repository pour la gestion des niveaux de planification
        /// </summary>
        IScheduleLevelRepository ScheduleLevels { get; }


    }
}
