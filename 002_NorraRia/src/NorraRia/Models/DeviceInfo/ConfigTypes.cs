namespace NorraRia.Models.DeviceInfo
{
    /// <summary>
    /// Types de configuration supportés par DeviceInfo API
    /// </summary>
    public static class ConfigTypes
    {
        /// <summary>
        /// Type pour les fichiers .ini du dossier config
        /// </summary>
        public const string IniFile = "IniFile";

        /// <summary>
        /// Type pour les informations de licence
        /// </summary>
        public const string License = "License";

        /// <summary>
        /// Type pour les informations d'identification du device
        /// </summary>
        public const string DeviceInfo = "DeviceInfo";
    }
}
