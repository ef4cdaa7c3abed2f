using NorraRia.Models.Solum;

namespace NorraRia.Datas.Databases.Solum.Interfaces
{
    /// <summary>
    /// Interface pour le repository des sociétés Solum
    /// </summary>
    public interface ISolumCompanyRepository
    {
        /// <summary>
        /// Récupère une société par son ID
        /// </summary>
        Task<SolumCompanyModel?> GetByIdAsync(int compteur);

        /// <summary>
        /// Récupère une société par ses codes
        /// </summary>
        Task<SolumCompanyModel?> GetByCodesAsync(string companyCode, string storeCode);

        /// <summary>
        /// Récupère toutes les sociétés
        /// </summary>
        Task<List<SolumCompanyModel>> GetAllAsync();

        /// <summary>
        /// Récupère toutes les sociétés actives
        /// </summary>
        Task<List<SolumCompanyModel>> GetAllActiveAsync();

        /// <summary>
        /// Récupère les sociétés par code entreprise
        /// </summary>
        Task<List<SolumCompanyModel>> GetByCompanyCodeAsync(string companyCode);

        /// <summary>
        /// Crée une nouvelle société
        /// </summary>
        Task<int> CreateAsync(SolumCompanyModel company);

        /// <summary>
        /// Met à jour une société existante
        /// </summary>
        Task<bool> UpdateAsync(SolumCompanyModel company);

        /// <summary>
        /// Supprime une société
        /// </summary>
        Task<bool> DeleteAsync(int compteur);

        /// <summary>
        /// Vérifie si une société existe
        /// </summary>
        Task<bool> ExistsAsync(string companyCode, string storeCode);

        /// <summary>
        /// Compte le nombre total de sociétés
        /// </summary>
        Task<int> CountAllAsync();
    }
}
