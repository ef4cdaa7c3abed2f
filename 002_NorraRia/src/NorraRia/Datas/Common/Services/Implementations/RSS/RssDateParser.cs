using System.Globalization;
using System.Text.RegularExpressions;

namespace NorraRia.Datas.Common.Services.Implementations.RSS
{
    /// <summary>
    /// Lecture des dates des flux (RFC 822 des flux RSS, ISO 8601 des flux Atom, formats usuels)
    /// </summary>
    public static class RssDateParser
    {
        private static readonly string[] Formats =
        {
            "ddd, d MMM yyyy HH:mm:ss zzz",
            "ddd, d MMM yyyy HH:mm zzz",
            "d MMM yyyy HH:mm:ss zzz",
            "ddd, d MMM yyyy HH:mm:ss",
            "yyyy-MM-dd'T'HH:mm:ssK",
            "yyyy-MM-dd'T'HH:mm:ss.FFFFFFFK",
            "yyyy-MM-dd HH:mm:ss",
            "yyyy-MM-dd",
            "dd/MM/yyyy HH:mm:ss",
            "dd/MM/yyyy"
        };

        /// <summary>
        /// Fuseaux nommés de la RFC 822, remplacés par leur décalage.
        /// </summary>
        private static readonly Dictionary<string, string> Zones = new(StringComparer.OrdinalIgnoreCase)
        {
            ["GMT"] = "+00:00", ["UT"] = "+00:00", ["UTC"] = "+00:00", ["Z"] = "+00:00",
            ["EST"] = "-05:00", ["EDT"] = "-04:00", ["CST"] = "-06:00", ["CDT"] = "-05:00",
            ["MST"] = "-07:00", ["MDT"] = "-06:00", ["PST"] = "-08:00", ["PDT"] = "-07:00",
            ["CET"] = "+01:00", ["CEST"] = "+02:00"
        };

        /// <summary>
        /// Date en UTC, ou null si la valeur est vide ou illisible.
        /// </summary>
        public static DateTime? ParseDate(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            var text = Regex.Replace(value.Trim(), @"\s+", " ");
            var zone = Regex.Match(text, @" ([A-Za-z]{1,4})$");
            if (zone.Success && Zones.TryGetValue(zone.Groups[1].Value, out var offset))
            {
                text = text.Substring(0, zone.Index) + " " + offset;
            }
            else
            {
                // +0200 -> +02:00, forme attendue par zzz
                text = Regex.Replace(text, @" ([+-]\d{2})(\d{2})$", " $1:$2");
            }

            const DateTimeStyles styles = DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal;
            if (DateTime.TryParseExact(text, Formats, CultureInfo.InvariantCulture, styles, out var exact))
            {
                return exact;
            }

            return DateTime.TryParse(text, CultureInfo.InvariantCulture, styles, out var loose) ? loose : null;
        }
    }
}
