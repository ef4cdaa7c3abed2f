namespace NorraRia.Localization
{
    /// <summary>
    /// Audit types of the logs table written by the planning (logs.type). The value is not given
    /// by the code; it is kept apart from the types the other repositories write (3, 5, 9, 10, 12)
    /// and from 0, which the log queries read as "every type".
    /// </summary>
    public enum TPlanningTypeAction
    {
        /// <summary>Mise à jour d'un niveau de planification (nom, niveau).</summary>
        TPA_MAJScheduleLevels = 11
    }
}
