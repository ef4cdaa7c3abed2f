/*
 * Reports whether persisting an RSS recordset succeeded, with its identifier, any error message
 * and the file path.
 */
namespace NorraRia.Models.RSS
{
    /// <summary>
    /// Resultado da persistência RSS
    /// </summary>
    public class RssPersistenceResult
    {
        public bool Success { get; set; }

        public int RecordSetId { get; set; }

        public string ErrorMessage { get; set; }

        public string FilePath { get; set; }
    }
}
