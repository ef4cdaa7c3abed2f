/*
 * Declares lookups, counts and writes for Solum gateway records. A gateway is found by its numeric
 * compteur or by its gateway code, and gateways are grouped under a company compteur.
 */
using NorraRia.Models.Solum;

namespace NorraRia.Datas.Databases.Solum.Interfaces
{
    /// <summary>
    /// Interface pour le repository des passerelles Solum
    /// </summary>
    public interface ISolumGatewayRepository
    {
        /// <summary>
        /// Both single lookups return a nullable model, so callers must handle the case where no
        /// gateway is found.
        /// </summary>
        Task<SolumGatewayModel?> GetByIdAsync(int compteur);
        Task<SolumGatewayModel?> GetByGatewayCodeAsync(string gatewayCode);
        Task<List<SolumGatewayModel>> GetAllAsync();
        Task<List<SolumGatewayModel>> GetByCompanyAsync(int companyCompteur);
        /// <summary>
        /// Limits the per-company list to online gateways.
        /// </summary>
        Task<List<SolumGatewayModel>> GetOnlineGatewaysAsync(int companyCompteur);
        Task<int> CreateAsync(SolumGatewayModel gateway);
        Task<bool> UpdateAsync(SolumGatewayModel gateway);
        Task<bool> DeleteAsync(int compteur);
        Task<bool> ExistsAsync(string gatewayCode);
        Task<int> CountByCompanyAsync(int companyCompteur);
    }
}
