// Stand-in for urlmon.dll's FindMimeFromData, a Windows API that Linux lacks. It reads the
// signature at the head of the data and answers with the type names that urlmon gives: data it
// does not know is "text/plain" when it is text and "application/octet-stream" when it is not.
using System;
using System.Linq;
using System.Text;

namespace UrlMon
{
    public static class Urlmon
    {
        private static readonly (byte[] Signature, string Mime)[] Signatures =
        {
            (new byte[] { 0xFF, 0xD8, 0xFF }, "image/pjpeg"),
            (new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }, "image/x-png"),
            (Encoding.ASCII.GetBytes("GIF87a"), "image/gif"),
            (Encoding.ASCII.GetBytes("GIF89a"), "image/gif"),
            (Encoding.ASCII.GetBytes("BM"), "image/bmp"),
            (new byte[] { 0x49, 0x49, 0x2A, 0x00 }, "image/tiff"),
            (new byte[] { 0x4D, 0x4D, 0x00, 0x2A }, "image/tiff"),
            (Encoding.ASCII.GetBytes("%PDF"), "application/pdf"),
            (Encoding.ASCII.GetBytes("%!"), "application/postscript"),
            (new byte[] { 0x50, 0x4B, 0x03, 0x04 }, "application/x-zip-compressed"),
            (new byte[] { 0x1F, 0x8B }, "application/x-gzip-compressed"),
            (Encoding.ASCII.GetBytes("MZ"), "application/x-msdownload"),
            (new byte[] { 0x00, 0x00, 0x01, 0xBA }, "video/mpeg"),
            (new byte[] { 0x00, 0x00, 0x01, 0xB3 }, "video/mpeg"),
        };

        /// <summary>
        /// The type of the first size bytes of buffer. Zero bytes at the end are taken as padding.
        /// </summary>
        public static string FindMimeFromData(byte[] buffer, int size)
        {
            var data = buffer.AsSpan(0, Math.Min(size, buffer.Length));
            int end = data.Length;
            while (end > 0 && data[end - 1] == 0)
                end--;
            data = data.Slice(0, end);

            foreach (var (signature, mime) in Signatures)
                if (data.StartsWith(signature))
                    return mime;
            if (data.Length >= 12 && data.StartsWith("RIFF"u8))
            {
                if (data.Slice(8, 4).SequenceEqual("AVI "u8)) return "video/avi";
                if (data.Slice(8, 4).SequenceEqual("WAVE"u8)) return "audio/wav";
            }
            if (data.IsEmpty || data.ToArray().Any(b => b < 0x20 && b != 0x09 && b != 0x0A && b != 0x0D))
                return "application/octet-stream";

            var text = Encoding.UTF8.GetString(data).TrimStart('\uFEFF', ' ', '\t', '\r', '\n').ToLowerInvariant();
            if (text.StartsWith("<?xml") || text.StartsWith("<svg"))
                return "text/xml";
            if (text.StartsWith("<!doctype html") || text.StartsWith("<html"))
                return "text/html";
            return "text/plain";
        }
    }
}
