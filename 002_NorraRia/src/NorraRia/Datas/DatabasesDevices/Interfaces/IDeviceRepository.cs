using NorraRia.Models.Devices;

namespace NorraRia.Datas.DatabasesDevices.Interfaces
{
    /// <summary>
    /// Repository pour la gestion de la table DeviceDevices dans DeviceAPP.db
    /// </summary>
    public interface IDeviceRepository
    {
        /// <summary>
        /// Récupère un device par son ID
        /// </summary>
        Task<Device?> GetByIdAsync(int id);

        /// <summary>
        /// Récupère un device par son ID et code machine
        /// </summary>
        Task<Device?> GetByIdAndMachineCodeAsync(int id, string machineCode);

        /// <summary>
        /// Retourne un device trouvé par son nom et son type
        /// </summary>
        Task<Device?> FindByNameAndTypeAsync(string name, int type);

        /// <summary>
        /// Récupère le nombre de périphérique avec un certain type
        /// </summary>
        Task<int> CountByTypeAsync(int type);

        /// <summary>
        /// Récupère tous les devices
        /// </summary>
        Task<List<Device>> GetAllAsync();

        /// <summary>
        /// Récupère les devices d'une ou plusieurs sociétés
        /// </summary>
        Task<List<Device>> GetByCompanyIdsAsync(int[] companyIds);

        /// <summary>
        /// Récupère les devices avec un niveau de planification spécifique
        /// </summary>
        Task<List<Device>> FindByScheduleLevelAsync(int scheduleLevel);

        /// <summary>
        /// Récupère une liste de devices par une liste de leurs ids
        /// </summary>
        Task<List<Device>> FindByIdsAsync(List<int> ids);

        /// <summary>
        /// Crée un nouveau device
        /// </summary>
        Task<int> InsertAsync(Device device);

        /// <summary>
        /// Met à jour un device existant
        /// </summary>
        Task<bool> UpdateAsync(Device device);

        /// <summary>
        /// Met à jour le nom d'un device
        /// </summary>
        Task<bool> UpdateNameAsync(int id, string name);

        /// <summary>
        /// Met à jour le niveau de planification d'un device
        /// </summary>
        Task<bool> UpdateScheduleLevelAsync(int id, int level, string levelName);

        /// <summary>
        /// Met à jour l'état d'activité et la date de dernier contact d'un device
        /// </summary>
        Task<bool> UpdateLastActivityAsync(int id, bool stopped);

        /// <summary>
        /// Vérifie si un nom de device different de 'AA' existe
        /// </summary>
        Task<bool> DoesDeviceNameExistAsync(string name, int excludeId = 0);

        /// <summary>
        /// Génère un code d'enregistrement pour un device
        /// D'abord vérifie si des codes expirés sont disponibles (RegistrationStatus = -1),
        /// puis utilise ce code s'il y en a un, sinon utilise le nom temporaire
        /// </summary>
        Task<string> GenerateRegistrationCodeAsync(string machineCode, string ipAddress, int deviceType,
            int ScheduleLevelId, string ScheduleLevelName, string DeviceName, int expirationMinutes = 15);

        /// <summary>
        /// Vérifie si un code d'enregistrement existe
        /// </summary>
        Task<bool> DoesRegistrationCodeExistAsync(string registrationCode);

        /// <summary>
        /// Récupère la liste des enregistrements en attente
        /// </summary>
        Task<List<PendingDeviceRegistration>> GetPendingDeviceRegistrationsAsync(string? registrationCode = null, bool includeValidated = false);

        /// <summary>
        /// Marque un enregistrement comme terminé
        /// </summary>
        Task<bool> CompleteDeviceRegistrationAsync(string registrationCode, int deviceId, string? deviceName = null, int? scheduleLevelId = null,
            string? scheduleLevelName = null);

        /// <summary>
        /// Met à jour le statut d'enregistrement d'un code
        /// </summary>
        Task<bool> UpdateRegistrationCodeStatusAsync(string registrationCode, int status);

        /// <summary>
        /// Supprime les codes d'enregistrement expirés
        /// </summary>
        Task CleanupExpiredRegistrationCodesAsync();
    }
}
