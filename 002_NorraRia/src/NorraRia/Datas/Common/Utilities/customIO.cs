/*
 * Creates directories while ignoring every error. TVTCreateDirectory makes one folder if it is
 * missing. creeTousDirectory walks a file path segment by segment and creates each parent folder
 * of the file in turn.
 */
namespace NorraRia.Datas.Common.Utilities;

public static class customIO
{
    public static void TVTCreateDirectory(string dir)
    {
        try
        {
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }
        }
        catch { }
    }

    public static void creeTousDirectory(string filename)
    {
        try
        {
            string fn = filename;
            int idx;
            if (fn.StartsWith(@"\\", StringComparison.OrdinalIgnoreCase))
            {
                idx = fn.IndexOf('\\', 2);
            }
            else
            {
                idx = fn.IndexOf('\\');
            }
            string newfn = fn.Substring(0, idx);
            fn = fn.Substring(idx + 1);
            idx = fn.IndexOf('\\');
            // For \\server\share\a\b.txt, server and share are joined before any folder is
            // created, so the first folder made is \\server\share\a. For C:\a\b.txt the first
            // folder made is C:\a. The final segment, the file name, is never created. A name with
            // no backslash makes Substring throw, which is swallowed, so nothing is created.
            if (idx != -1 && newfn.StartsWith(@"\\", StringComparison.OrdinalIgnoreCase))
            {
                newfn = newfn + "\\" + fn.Substring(0, idx);
                fn = fn.Substring(idx + 1);
                idx = fn.IndexOf('\\');
            }
            while (idx != -1)
            {
                newfn = newfn + "\\" + fn.Substring(0, idx);
                fn = fn.Substring(idx + 1);
                TVTCreateDirectory(newfn);
                idx = fn.IndexOf('\\');
            }
        }
        catch (Exception)
        { }
    }
}
