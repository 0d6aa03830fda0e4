/*
 * String helpers that cut one table row out of HTML text and strip characters that are not allowed
 * in file names or paths.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;

namespace Utilities
{
    public static class StringUtility
    {
        public static string GetRowFromHtmlTable(this string html, string identifier, string endIdentifier = "</tr>")
        {
            var start = html.IndexOf(identifier, StringComparison.OrdinalIgnoreCase);
            if (start < 0) throw new InvalidOperationException($"identifier {identifier} missing from html");

            var end = html.IndexOf(endIdentifier, start, StringComparison.OrdinalIgnoreCase);
            if (end < 0) throw new InvalidOperationException($"identifier {endIdentifier} missing from html");

            // The slice runs from the start of identifier through the end of the end marker; both
            // are matched case-insensitively, and the end marker is searched only from the start
            // position onward.
            return html.Substring(start, end - start + endIdentifier.Length);
        }

        public static string RemoveIllegalCharactersFromFileName(string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
                return "";

            string invalidChars = new string(Path.GetInvalidFileNameChars()) +
                                  new string(Path.GetInvalidPathChars());

            // Every invalid character is escaped and placed in one character class, so each
            // occurrence is removed; null or empty input returns an empty string.
            var regex = new Regex("[" + Regex.Escape(invalidChars) + "]");
            return regex.Replace(fileName, "");
        }
    }
}
