namespace NorraRia.Models.Solum
{
    /// <summary>
    /// Mode d'exécution d'une sync Solum
    /// </summary>
    public enum SolumExecutionMode
    {
        Normal = 1,
        FirstLaunch = 2,
        TemplateChanged = 3,
        ForceRefresh = 4
    }
}
