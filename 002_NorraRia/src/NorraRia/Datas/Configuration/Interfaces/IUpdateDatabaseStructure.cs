namespace NorraRia.Datas.Configuration.Interfaces
{
    /// <summary>
    /// Brings the main database's tables and procedures up to date.
    /// </summary>
    public interface IUpdateDatabaseStructure
    {
        /// <summary>
        /// Returns null on success, else the message of the last failure.
        /// </summary>
        Task<string> UpdateDatabaseDefinitionSQLAsync();
    }
}
