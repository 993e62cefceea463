/*
 * Decides whether a single word looks like a URL: first by a known prefix, otherwise by a host
 * ending in a short letters-only suffix before the first slash.
 */
using System;

namespace monochrome
{
    internal class URLUtils
    {
        static string[] prefixes = ["www.", "http://", "https://", "ftp://"];
        static bool looksLikeTLD(string text)
        {
            // Accepts 1 to 5 ASCII letters, as in "com". Digits or an empty part fail.
            if ((text.Length < 1) || (text.Length > 5))
            {
                return false;
            }
            foreach (char c in text)
            {
                if (!char.IsAsciiLetter(c))
                {
                    return false;
                }
            }
            return true;
        }
        public static bool IsURL(string text)
        {
            foreach (var pref in prefixes)
            {
                if (text.StartsWith(pref, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            // look for a TLD followed by slash
            // [..].TLD/.. (where TLD has between 1 and 5 letters)
            if (text.Contains('@'))
            {
                return false;
            }
            // Example: "example.com/x" has "com" after the last dot before the slash and passes.
            // "v1.2/3" gives "2" and fails, and a word with no slash fails.
            var firstSlash = text.IndexOf('/');
            if (firstSlash >= 0)
            {
                var textBeforeSlash = text.Substring(0, firstSlash);
                var lastDot = textBeforeSlash.LastIndexOf('.');
                if (lastDot >= 0)
                {
                    var textAfterDot = textBeforeSlash.Substring(lastDot + 1);
                    if (looksLikeTLD(textAfterDot))
                    {
                        return true;
                    }
                }
            }
            return false;
        }
    }
}
