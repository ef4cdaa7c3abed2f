/*
 * Derives the path of a cached preview image, or of a companion XML, for a source file. It does
 * this by inserting a "temp" folder beside the file and reshaping the file name according to the
 * kind of content. Paths are split on backslashes only. Several variants probe the disk with
 * File.Exists to choose between a .png and a .jpg name or between two naming layouts, so their
 * result depends on what has already been written. One variant also creates the temp folder.
 * getVignetteDesignTempName, getVignetteWidgetTempName, getVignetteDatabaseTempName and
 * getVignetteWidgetXMLName return an empty string when the name lacks a backslash or an extension.
 */
namespace NorraRia.Datas.Common.Utilities;

public class ThumbnailTempNames
{
    public static string getVignetteVideoTempName(string name, bool testpng = true)
    {
        string Name = "";
        // Names already under temp\masterdb\idhigh are mapped to their id_ counterpart in place,
        // with no temp folder and no extension change. The match ignores case, while the
        // replacement of "idhigh_" is case-sensitive.
        if (name.ToLower().Contains("temp\\masterdb\\idhigh"))
        {
            name = name.Replace("idhigh_", "id_");
            return name;
        }

        int offset = name.LastIndexOf('\\');
        string dir = name.Substring(0, offset);
        dir += "\\temp";
        // Example: C:\media\clip.mp4 becomes C:\media\temp\clip_mp4.jpg. Keeping the old extension
        // in the name keeps clip.mp4 and clip.avi apart.
        Name = dir + "\\" + name.Substring(offset + 1);
        offset = Name.LastIndexOf('.');
        if (offset != -1)
        {
            string ext = Name.Substring(offset + 1);
            Name = Name.Substring(0, offset) + "_" + ext + ".jpg";
        }
        else
        {
            Name += ".jpg";
        }

        if (testpng)
        {
            // some files have been saved as .png without _png/_jpg suffix
            string testname = Name.Replace(".jpg", ".png");
            // With testpng, the .png spelling wins when it exists on disk. Otherwise the .jpg name
            // is returned whether or not that file exists.
            if (File.Exists(testname))
            {
                Name = testname;
            }
        }

        return Name;
    }

    public static string getVignetteVideoTempNameOriginalSize(string name)
    {
        string Name = "";
        int offset = name.LastIndexOf('\\');
        string dir = name.Substring(0, offset);
        dir += "\\temp";
        // This variant creates the temp folder if it is missing, with any failure swallowed by
        // TVTCreateDirectory.
        customIO.TVTCreateDirectory(dir);
        Name = dir + "\\" + name.Substring(offset + 1);
        offset = Name.LastIndexOf('.');
        // Example: C:\media\clip.mp4 gives C:\media\temp\clip_mp4_orig.jpg.
        Name = Name.Substring(0, offset) + "_" + Name.Substring(offset + 1) + "_orig.jpg";
        return Name;
    }

    public static string getVignetteVideoDirTempName(string name)
    {
        string Name = "";
        int offset = name.LastIndexOf('\\');
        string dir = name.Substring(0, offset);
        dir += "\\temp";
        Name = dir + "\\" + name.Substring(offset + 1);
        // The whole source name, with its extension or with none, is kept and .jpg is appended.
        // For example, C:\media\clip.mp4 gives C:\media\temp\clip.mp4.jpg.
        Name += ".jpg";

        // some files have been saved as .png without _png/_jpg suffix
        string testname = Name.Replace(".jpg", ".png");
        if (File.Exists(testname))
        {
            Name = testname;
        }
        else
        {
            // Fallback: any ".png" inside the source name is rewritten to ".jpg", and that path is
            // used if it exists.
            testname = Name.Replace(".png", ".jpg");
            if (File.Exists(testname))
            {
                Name = testname;
            }
        }

        return Name;
    }

    public static string getVignetteEDesignTempName(string name)
    {
        string Name = "";
        int offset = name.LastIndexOf('\\');
        string dir = name.Substring(0, offset);
        dir += "\\temp";
        Name = dir + "\\" + name.Substring(offset + 1);
        // we assume all designs are saved as png
        offset = Name.LastIndexOf('.');
        // The extension is replaced rather than kept: C:\designs\a.xml gives
        // C:\designs\temp\a.png.
        Name = Name.Substring(0, offset) + ".png";
        return Name;
    }

    public static string getVignetteDesignTempName(string name)
    {
        string Name = "";
        int offset = name.LastIndexOf('\\');
        if (offset != -1)
        {
            string strdir = name.Substring(0, offset);
            string strfile = name.Substring(offset + 1);
            offset = strfile.LastIndexOf('.');
            if (offset != -1)
            {
                strfile = strfile.Substring(0, offset);
                Name = strdir + "\\temp\\" + strfile + ".png";
                // If the flat PNG is absent, the path of 1.png inside a per-design _vign folder is
                // returned without checking that it exists.
                if (!File.Exists(Name))
                {
                    Name = strdir + "\\temp\\" + strfile + "_vign\\1.png";
                }
            }
        }

        return Name;
    }

    public static string getVignetteWidgetTempName(string name)
    {
        string Name = "";
        int offset = name.LastIndexOf('\\');
        if (offset != -1)
        {
            string strdir = name.Substring(0, offset);
            string strfile = name.Substring(offset + 1);
            offset = strfile.LastIndexOf('.');
            if (offset != -1)
            {
                strfile = strfile.Substring(0, offset);
                Name = strdir + "\\temp\\" + strfile + ".png";
            }
        }

        return Name;
    }

    public static string getVignetteDatabaseTempName(string name)
    {
        string Name = "";
        int offset = name.LastIndexOf('\\');
        if (offset != -1)
        {
            string strdir = name.Substring(0, offset);
            string strfile = name.Substring(offset + 1);
            offset = strfile.LastIndexOf('.');
            if (offset != -1)
            {
                strfile = strfile.Substring(0, offset);
                Name = strdir + "\\temp\\" + strfile + ".jpg";
                // Falls back to the _xml.jpg spelling when the plain .jpg is missing. That
                // fallback path is returned unchecked.
                if (!File.Exists(Name))
                {
                    Name = strdir + "\\temp\\" + strfile + "_xml.jpg";
                }
            }
        }

        return Name;
    }

    public static string getVignetteWidgetXMLName(string name)
    {
        string Name = "";
        int offset = name.LastIndexOf('\\');
        if (offset != -1)
        {
            string strdir = name.Substring(0, offset);
            string strfile = name.Substring(offset + 1);
            offset = strfile.LastIndexOf('.');
            if (offset != -1)
            {
                strfile = strfile.Substring(0, offset);
                // The XML sits beside the source file, not in temp: C:\w\clock.html gives
                // C:\w\clock_widget.xml.
                Name = strdir + "\\" + strfile + "_widget.xml";
            }
        }

        return Name;
    }
}
