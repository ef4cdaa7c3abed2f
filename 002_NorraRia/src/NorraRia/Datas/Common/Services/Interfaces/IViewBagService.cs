using NorraRia.Datas.Configuration.Interfaces;
using NorraRia.Models.ViewBag;

namespace NorraRia.Datas.Common.Services.Interfaces
{
    /// <summary>
    /// Builds the ViewBag of the user who makes the current request.
    /// </summary>
    public interface IViewBagService
    {
        ITVToolsConfiguration Configuration { get; }

        /// <summary>
        /// Null when the request carries no known user.
        /// </summary>
        Task<myViewBag?> GetViewBagAsync();
    }
}
