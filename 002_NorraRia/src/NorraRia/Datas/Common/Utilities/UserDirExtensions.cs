/*
 * Extension helpers over a list of UserDir entries. ContainsId looks only at the first entry with
 * the given Id, optionally requiring its write access. ToDisplayString joins all Ids with commas.
 * Both treat a null or empty list as holding nothing.
 */
using NorraRia.Models.Users;

namespace NorraRia.Datas.Common.Utilities;

public static class UserDirExtensions
{
    public static bool ContainsId(this IEnumerable<UserDir> userDirs, int id, bool requireWriteAccess = false)
    {
        if (userDirs == null || !userDirs.Any())
        {
            return false;
        }

        var matchedDir = userDirs.FirstOrDefault(dir => dir.Id == id);
        if (matchedDir == null)
        {
            return false;
        }

        return !requireWriteAccess || matchedDir.WriteAccess;
    }

    public static string ToDisplayString(this IEnumerable<UserDir> userDirs)
    {
        if (userDirs == null || !userDirs.Any())
        {
            return string.Empty;
        }

        return string.Join(",", userDirs.Select(dir => dir.Id.ToString()));
    }
}
