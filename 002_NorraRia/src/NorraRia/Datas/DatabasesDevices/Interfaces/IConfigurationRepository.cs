using NorraRia.Models.Devices;

namespace NorraRia.Datas.DatabasesDevices.Interfaces
{
    /// <summary>
    /// Repository pour la gestion de la base de données DeviceConfiguration.db
    /// Base séparée dédiée aux configurations et clés de licence
    /// </summary>
    public interface IConfigurationRepository
    {
		/// <summary>    
		/// Authentifie une entreprise avec son nom et mot de passe
		/// </summary>
		/// <param name="companyName">Nom de l'entreprise</param>
		/// <param name="password">Mot de passe</param>
		/// <returns>Clé de licence si authentification réussie, chaîne vide sinon</returns>
		Task<string> AuthenticateCompanyAsync(string companyName, string password);

        /// <summary>
        /// Récupère la configuration d'une entreprise (clé et mot de passe associés via CompanyID)
        /// </summary>
        /// <param name="companyId">ID de l'entreprise</param>
        /// <returns>Configuration de l'entreprise ou null</returns>
        Task<CompanyConfiguration?> GetCompanyConfigurationAsync(int companyId);

        /// <summary>
        /// Met à jour la configuration d'une entreprise
        /// </summary>
        /// <param name="configuration">Configuration à mettre à jour</param>
        /// <returns>True si succès</returns>
        Task<bool> UpdateCompanyConfigurationAsync(CompanyConfiguration configuration);

        /// <summary>
        /// Met à jour seulement la clé de licence d'une entreprise
        /// </summary>
        /// <param name="companyId">ID de l'entreprise</param>
        /// <param name="licenseKey">Nouvelle clé de licence</param>
        /// <returns>True si succès</returns>
        Task<bool> UpdateCompanyLicenseKeyAsync(int companyId, string licenseKey);

        /// <summary>
        /// Recherche une entreprise par nom et met à jour tous ses identifiants et mot de passe
        /// </summary>
        /// <param name="companyName">Nom de l'entreprise à rechercher</param>
        /// <param name="password">Nouveau mot de passe</param>
        /// <returns>Nombre de réplications mises à jour</returns>
        Task<int> UpdateCompanyAuthenticationAsync(int companyId, string companyName, string password);

        // === CONFIGURATION METHODS ===

        /// <summary>
        /// Change la clé pour un ID donné
        /// </summary>
        Task<string> ChangeKeyAsync(int id, string key);

        /// <summary>
        /// Recherche la clé pour un ID donné
        /// </summary>
        Task<string> SearchKeyAsync(int id);

        /// <summary>
        /// Récupère la configuration de licence IPTV d'un device (accounts, streams, playlists)
        /// </summary>
        /// <param name="deviceId">ID du device</param>
        /// <returns>Configuration IPTV du device ou null</returns>
        Task<DeviceIptvConfiguration?> GetDeviceIptvConfigurationAsync(int deviceId);
        
        // === MASTER DB METHODS ===
        
        /// <summary>
        /// Met à jour la version de la base de donnees master
        /// param cur :
        ///			1 : DeviceConfiguration
        ///			2 : MasterLibInstall
        ///			3 : MasterAuth
        ///			4 : DeviceDevices
        ///			5 : DeviceApp
        ///			6 : MasterRecordSet
        ///			7 : MasterStats
        ///			8 : MasterCrudsParam
        ///			9 : MasterSsp 
        /// </summary>
        /// <param name="count">param count : Nombre total de DB</param>
        /// <returns>Version actuelle ou chaîne vide</returns>
        Task<string> UpdateMasterDBVersionAsync(int id, int count, int cur);

        /// <summary>
        /// Returns a string; takes the company id along with the new name and password.
        /// </summary>
        Task<string> UpdateCompanyNameAndPasswordAsync(int companyId, string companyName, string password);
    }
}
