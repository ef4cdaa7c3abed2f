namespace NorraRia.Models.Scheduling
{
    /// <summary>
    /// Types de récurrence pour les tâches planifiées
    /// </summary>
    public enum RecurrenceType
    {
        /// <summary>
        /// Members are implicit from 0 while the comments count from 1, so Interval is 0 and
        /// Continuous is 5.
        /// </summary>
        Interval,      // 1. Planification Intervalle
        Daily,         // 2. Planification Quotidienne
        Weekly,        // 3. Planification Hebdomadaire
        Monthly,       // 4. Planification Mensuelle
        SpecificDates, // 5. Planification Spécifique
        Continuous     // 6. Mode Automatique Continue (intervalle = 0)
    }
}
