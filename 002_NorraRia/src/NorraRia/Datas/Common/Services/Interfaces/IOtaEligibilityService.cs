using NorraRia.Models.Devices;

namespace NorraRia.Datas.Common.Services.Interfaces
{
    /// <summary>
    /// Computes the eligibility columns of Computers (OTA, reports, alarms).
    /// </summary>
    public interface IOtaEligibilityService
    {
        Task<OtaEligibilityUpdateResult> UpdateEligibilityColumnsAsync();
    }
}
