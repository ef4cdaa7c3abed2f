/*
 * Classifies and screens uploaded file data: it sniffs a MIME type from the first 256 bytes of a
 * file, checks extensions and MIME types against fixed allow lists, and checks names against
 * character rules. GetMimeFromFile yields the kind of type string that CheckMimeTypeValid pairs
 * with a file's extension, while CheckFileExtensionValid screens the name alone. The string
 * checkers return 0 for accepted and -1 for rejected; the directory checker returns a bool. No
 * state is shared, because every list is rebuilt inside the method that uses it.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace NorraRia.Datas.Common.Utilities
{
    public class MimeTypeHelper
    {
        /// <summary>
        /// Binding to the Windows URL moniker sniffing function; the string it hands back through
        /// ppwzMimeOut is allocated with CoTaskMemAlloc, so the caller must free it with
        /// Marshal.FreeCoTaskMem.
        /// </summary>
        [DllImport(@"urlmon.dll", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = false)]
        static extern int FindMimeFromData(
            IntPtr pBC,
            [MarshalAs(UnmanagedType.LPWStr)] string pwzUrl,
            [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.I1, SizeParamIndex = 3)]
            byte[] pBuffer,
            int cbSize,
            [MarshalAs(UnmanagedType.LPWStr)] string pwzMimeProposed,
            int dwMimeFlags,
            out IntPtr ppwzMimeOut,
            int dwReserved);

        /// <summary>
        /// Returns the sniffed type, or "unknown/unknown" when no pointer comes back or the call
        /// throws anything other than DllNotFoundException. A missing file throws before any
        /// reading, and errors while opening the stream also propagate, since they occur outside
        /// the try.
        /// </summary>
        public static string GetMimeFromFile(string filename)
        {
            if (!File.Exists(filename))
                throw new FileNotFoundException(filename + " not found");

            // A file shorter than 256 bytes leaves the tail of the buffer at zero, and those zeros
            // are still sniffed because the size passed below is the literal 256.
            byte[] buffer = new byte[256];
            using (var fs = new FileStream(filename, FileMode.Open, FileAccess.Read))
            {
                fs.Read(buffer, 0, Math.Min(256, (int)fs.Length));
            }
            try
            {
                // The returned HRESULT is ignored and success is judged only by the output
                // pointer; with no URL and no proposed type, the result rests on the bytes alone.
                FindMimeFromData(IntPtr.Zero, null, buffer, 256, null, 0, out IntPtr mimetype, 0);
                if (mimetype == IntPtr.Zero)
                    return "unknown/unknown";

                // The native string must be copied into managed memory before the free below,
                // since the pointer is invalid afterwards.
                string mime = Marshal.PtrToStringUni(mimetype);
                Marshal.FreeCoTaskMem(mimetype);
                return mime ?? "unknown/unknown";
            }
            catch (DllNotFoundException)
            {
                // No urlmon.dll outside Windows: the managed stand-in sniffs the same bytes.
                return UrlMon.Urlmon.FindMimeFromData(buffer, 256);
            }
            catch (Exception)
            {
                return "unknown/unknown";
            }
        }

        /// <summary>
        /// Returns -1 as soon as any listed character appears, else 0; null or empty gives 0 only
        /// when canbeNullOrEmpty is true. Example: "a&amp;b" fails at the '&amp;' check, "Report 2"
        /// returns 0.
        /// </summary>
        public static int validateString(string name, bool canbeNullOrEmpty = false)
        {
            if (name == null || name == "")
            {
                if (canbeNullOrEmpty)
                    return 0;
                else
                    return -1;
            }

            if (name.Contains('>'))
                return -1;
            if (name.Contains('<'))
                return -1;
            if (name.Contains('%'))
                return -1;
            if (name.Contains('&'))
                return -1;
            if (name.Contains('\''))
                return -1;
            if (name.Contains('/'))
                return -1;
            if (name.Contains('"'))
                return -1;
            if (name.Contains('#'))
                return -1;
            if (name.Contains('¤'))
                return -1;

            return 0;
        }

        /// <summary>
        /// Accepts a file name whose base part holds only ASCII letters, digits, underscore and
        /// space, returning 0, else -1. Separators are rejected before the extension is stripped,
        /// because the stripping also drops any directory part, so "a/b.txt" would otherwise reduce
        /// to "b" and pass.
        /// </summary>
        public static int validateString1(string name)
        {
            if (name == null || name == "")
                return -1;

            if (name.Contains('/'))
                return -1;
            if (name.Contains('\\'))
                return -1;

            // Only the last extension is removed: "report 1.pdf" becomes "report 1" and passes,
            // "a.b.pdf" becomes "a.b" and fails the dot check, and ".pdf" becomes empty and fails
            // the length check.
            name = Path.GetFileNameWithoutExtension(name);

            if (name.Contains('.'))
                return -1;

            var nLength = name.Length;
            if (nLength == 0)
                return -1;

            for (int n = 0; n < nLength; n++)
            {
                bool bValidChar = false;
                var aChar = name[n];
                if (aChar >= '0' && aChar <= '9')
                    bValidChar = true;
                if (aChar >= 'a' && aChar <= 'z')
                    bValidChar = true;
                if (aChar >= 'A' && aChar <= 'Z')
                    bValidChar = true;
                if (aChar == '_' || aChar == ' ')
                    bValidChar = true;

                if (bValidChar == false)
                    return -1;
            }
            return 0;
        }

        /// <summary>
        /// The whole name is lowercased so the comparison ignores case: "photo.JPG" yields ".jpg"
        /// and passes. Matching is exact, so a name without an extension gives "" and fails.
        /// </summary>
        public static bool CheckFileExtensionValid(string fileName)
        {
            fileName = fileName.ToLower();
            string[] extTab = {
                ".zip",
                ".jpg",
                ".jpeg",
                ".gif",
                ".png",
                ".mp4",
                ".mpg",
                ".mov",
                ".webp",
                ".avi",
                ".wav",
                ".wmv",
                ".webm",
                ".xls",
                ".xlsx",
                ".xlsm",
                ".txt",
                ".xml",
                ".doc",
                ".docx",
                ".pdf",
                ".mp3",
                ".psd",
                ".svg",
                ".emi",
                ".apk",
                ".tvt",
            };

            string fileExtension = Path.GetExtension(fileName);
            bool status = extTab.Any(ext => fileExtension == ext);
            if (!status)
                return false;
            return true;
        }
        /// <summary>
        /// Two stages: the MIME type must contain one of the allowed entries, then the exact
        /// extension and MIME pair must appear in pairTab. When no pair matches, a plain
        /// application/octet-stream is still accepted for any extension other than .jpg.
        /// </summary>
        public static bool CheckMimeTypeValid(string mimeType, string fileName)
        {
            mimeType = mimeType.ToLower();
            string[] mimeTab =
            {
                "application/zip",
                "application/x-zip-compressed",
                "image/jpeg",
                "image/pjpeg",
                "image/jpeg",
                "image/pjpeg",
                "image/gif",
                "image/png",
                "image/x-png",
                "audio/mpeg",
                "video/mpeg",
                "video/quicktime",
                "application/excel",
                "application/vnd.ms-excel",
                "application/x-excel",
                "application/x-msexcel",
                "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
                "text/plain",
                "application/xml",
                "text/xml",
                "application/msword",
                "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
                "application/pdf",
                "audio/mpeg3",
                "audio/x-mpeg3",
                "video/mpeg",
                "video/x-mpeg",
                "application/octet-stream",
                "application/mp4",
                "audio/mp4",
                "audio/wav",
                "video/mp4",
                "video/webm",
                "image/webp",
                "video/x-msvideo",
                "video/x-ms-asf",
                "image/x-png",
                "application/octet-stream",
                "application/vnd.android.package-archive",
            };

            // A substring test, not equality: "image/jpeg; q=1" passes here because it contains
            // "image/jpeg", but it matches no pair exactly below and so ends false.
            bool statusMime = mimeTab.Any(ext => mimeType.LastIndexOf(ext) > -1);
            if (!statusMime)
                return false;

            //-- on vérifie la compatabilité extension et mime
            string[] pairTab =
            {
                ".zip;application/zip",
                ".zip;application/x-zip-compressed",
                ".jpg;application/octet-stream",
                ".jpg;image/x-png",
                ".jpeg;image/jpeg",
                ".jpeg;image/pjpeg",
                ".jpg;image/jpeg",
                ".jpg;image/pjpeg",
                ".gif;image/gif",
                ".png;application/octet-stream",
                ".png;image/png",
                ".png;image/x-png",
                ".png;image/pjpeg",
                ".mpg;audio/mpeg",
                ".mpg;video/mpeg",
                ".mov;application/octet-stream",
                ".mov;video/quicktime",
                ".xls;application/x-zip-compressed",
                ".xlsx;application/x-zip-compressed",
                ".xlsm;application/x-zip-compressed",
                ".xls;application/excel",
                ".xls;application/vnd.ms-excel",
                ".xls;application/x-excel",
                ".xls;application/x-msexcel",
                ".xlsx;application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
                ".txt;text/plain",
                ".xml;application/xml",
                ".svg;text/xml",
                ".xml;text/xml",
                ".doc;application/x-zip-compressed",
                ".doc;application/msword",
                ".docx;application/x-zip-compressed",
                ".docx;application/vnd.openxmlformats-officedocument.wordprocessingml.document",
                ".pdf;application/pdf",
                ".mp3;application/octet-stream",
                ".mp3;audio/mpeg3",
                ".mp3;audio/x-mpeg3",
                ".mp3;video/mpeg",
                ".mp3;video/x-mpeg",
                ".psd;application/octet-stream",
                ".mp4;application/octet-stream",
                ".mp4;application/mp4",
                ".mp4;audio/mp4",
                ".mp4;video/mp4",
                ".webm;application/octet-stream",
                ".webm;video/webm",
                ".webp;application/octet-stream",
                ".webp;image/webp",
                ".avi;video/x-msvideo",
                ".wav;audio/wav",
                ".wmv;video/x-ms-asf",
                ".apk;application/vnd.android.package-archive",
                ".emi;application/octet-stream",
                ".tvt;application/zip",
                ".tvt;application/x-zip-compressed",
            };

            // Lowercased here because fileName, unlike mimeType, is not lowercased on entry.
            var nFileExtension = Path.GetExtension(fileName);
            nFileExtension = nFileExtension.ToLower();
            for (int n = 0; n < pairTab.Count(); n++)
            {
                // StartsWith alone would let ".jp" select ".jpg;..." entries, and an empty
                // extension starts every entry; the exact comparison of subTab[0] below rules both
                // out, leaving them to the octet-stream rule.
                if (pairTab[n].StartsWith(nFileExtension))
                {
                    var subTab = pairTab[n].Split(';').ToList();
                    if (subTab != null && subTab.Count > 0)
                    {
                        if (subTab[0] == nFileExtension) //-- .jpg;image/gif
                        {
                            if (subTab[1] == mimeType)
                            {
                                // Overrides the listed .jpg and application/octet-stream pair;
                                // returning false inside the loop also keeps the fallback after it
                                // from accepting this case.
                                if (subTab[0] == ".jpg" && subTab[1] == "application/octet-stream")
                                {
                                    return false;
                                }
                                return true;
                            }
                        }
                    }
                }
            }

            // Reached only when no pair matched exactly; for example ".iso" with
            // "application/octet-stream" returns true here, while ".iso" with "text/plain" returns
            // false.
            if (mimeType == "application/octet-stream")
                return true;
            return false;
        }

        /// <summary>
        /// Returns false for a name containing a slash or backslash or equal to "..", then checks
        /// the lowercased base name for letters a-z, digits, space, underscore and hyphen. The text
        /// after the last dot is dropped first, so "photos.v2!" passes as "photos" while "my dir!"
        /// fails at '!'.
        /// </summary>
        public static bool valideNomDirectory(string name)
        {
            bool bisValide = true;
            if (name != null && (name.IndexOfAny(new[] { '/', '\\' }) >= 0 || name == ".."))
                return false;
            var nNomSansExtension = System.IO.Path.GetFileNameWithoutExtension(name);
            try
            {
                string lower_name = nNomSansExtension.ToLower();
                var k = lower_name.Length;
                for (int i = 0; i < k; ++i)
                {
                    char c = lower_name[i];
                    if (c >= 'a' && c <= 'z' || c >= '0' && c <= '9' || c == ' ' || c == '_' || c == '-')
                        continue;
                    bisValide = false;
                    break;
                }
            }
            catch (Exception)
            {
            }

            return bisValide;
        }

    }


}
