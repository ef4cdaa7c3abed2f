using System;
using System.Threading.Tasks;
using NorraRia.Datas.Common.Services.EpaperBooking.Models;

namespace NorraRia.Datas.Common.Services.EpaperBooking.Interfaces
{
    /// <summary>
    /// Calcul de l'état d'un écran ePaper à partir de son fichier booking
    /// </summary>
    public interface IBookingScreenProcessor
    {
        Task<EpaperState> CalculateStateAsync(int screenId, DateTime referenceTime);
    }
}
