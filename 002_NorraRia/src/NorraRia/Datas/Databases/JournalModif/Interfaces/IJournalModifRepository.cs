/*
 * Declares two asynchronous writes, FinChangementPourMediaItemAsync and CreateNewJobAsync. When
 * callers omit typeJob, it defaults to 0.
 */
namespace NorraRia.Datas.Databases.JournalModif.Interfaces
{
    public interface IJournalModifRepository
    {
        Task FinChangementPourMediaItemAsync(int compteurJournalModif, int done, int IDMachine, int numID, int type, string user);
        Task CreateNewJobAsync(int numID, string filename, int mustVLC, string serverFileName, int dirPictures, int typeJob = 0);
    }
}
