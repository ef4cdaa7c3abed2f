using NorraRia.Models.Devices;

namespace NorraRia.Datas.Common.Services.Interfaces
{
    /// <summary>
    /// Client of the legacy TVTools web service that relays commands to the players.
    /// Zero is the failure value of the id-returning calls.
    /// </summary>
    public interface ILegacyWebServiceClient
    {
        Task<int> GetCompanyIdAsync();
        Task<int> StartAdminSessionAsync(int companyId);
        /// <summary>Number of players the command was given to.</summary>
        Task<int> SendCommandAsync(int[] deviceIds, string command, int ppcSessionId);
        /// <summary>Waits for the answers of the players to the last command of the session.</summary>
        Task<LegacyCommandResult> PollCommandResultAsync(int ppcSessionId);
        Task StopSessionAsync(int ppcSessionId);
    }
}
