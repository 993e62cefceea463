namespace IRCUtils;

using System;
using System.Collections.Generic;

/// <summary>
/// Nick and channel names under the rfc1459 case mapping: besides A-Z, the characters []\^ are
/// the upper case of {}|~.
/// </summary>
public static class Nicks
{
    private class NickComparer : IEqualityComparer<string>
    {
        public bool Equals(string? a, string? b)
        {
            return a == null || b == null ? a == b : ToLower(a) == ToLower(b);
        }

        public int GetHashCode(string s)
        {
            return ToLower(s).GetHashCode();
        }
    }

    public static IEqualityComparer<string> Comparer { get; } = new NickComparer();

    public static bool Equals(string a, string b)
    {
        return Comparer.Equals(a, b);
    }

    private static string ToLower(string s)
    {
        var chars = s.ToCharArray();
        for(int i = 0; i < chars.Length; i++)
        {
            char c = chars[i];
            if(c >= 'A' && c <= '^')
            {
                // 'A'..'Z' and '['..'^' lie 32 below 'a'..'z' and '{'..'~'.
                chars[i] = (char)(c + 32);
            }
        }
        return new string(chars);
    }

    /// <summary>
    /// The nick of "nick!user@host"; a source without '!' (a server, or a bare nick) is returned
    /// whole.
    /// </summary>
    public static string Extract(string source)
    {
        int i = source.IndexOf('!');
        return i < 0 ? source : source.Substring(0, i);
    }

    /// <summary>
    /// The "user@host" of "nick!user@host", or "" when there is none.
    /// </summary>
    public static string ExtractUserHost(string source)
    {
        int i = source.IndexOf('!');
        return i < 0 ? "" : source.Substring(i + 1);
    }

    /// <summary>
    /// The leading status prefixes of a name-list entry such as "@+nick".
    /// </summary>
    public static string ExtractStatus(string nick, string prefixList)
    {
        return nick.Substring(0, StatusLength(nick, prefixList));
    }

    public static string Undecorate(string nick, string prefixList)
    {
        return nick.Substring(StatusLength(nick, prefixList));
    }

    private static int StatusLength(string nick, string prefixList)
    {
        int n = 0;
        while(n < nick.Length && prefixList.IndexOf(nick[n]) >= 0)
        {
            n++;
        }
        return n;
    }

    public static bool IsChannel(string name, string chanTypes)
    {
        return name.Length > 0 && chanTypes.IndexOf(name[0]) >= 0;
    }

    private const string Specials = "[]\\`_^{|}";

    private static bool IsNickChar(char c)
    {
        return char.IsAsciiLetterOrDigit(c) || c == '-' || Specials.IndexOf(c) >= 0;
    }

    /// <summary>
    /// True when word appears in text with no nick character right before or after it, so "bob"
    /// triggers on "bob: hi" but not on "bobby" or "bob_".
    /// </summary>
    public static bool IsTrigger(string word, string text, bool caseSensitive)
    {
        var comparison = caseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        for(int i = text.IndexOf(word, comparison); i >= 0; i = text.IndexOf(word, i + 1, comparison))
        {
            int end = i + word.Length;
            if((i == 0 || !IsNickChar(text[i - 1])) && (end == text.Length || !IsNickChar(text[end])))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// RFC 2812: a letter or special first, then letters, digits, specials and '-'.
    /// </summary>
    public static bool IsValid(string nick)
    {
        if(nick.Length == 0 || !(char.IsAsciiLetter(nick[0]) || Specials.IndexOf(nick[0]) >= 0))
        {
            return false;
        }
        foreach(char c in nick)
        {
            if(!IsNickChar(c))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Returns the nick, or throws when it is not a valid one.
    /// </summary>
    public static string Validate(string nick)
    {
        if(!IsValid(nick))
        {
            throw new InvalidIRCCommand("Invalid nick: " + nick);
        }
        return nick;
    }

    /// <summary>
    /// Tests "nick!user@host" against a mask with * and ?. A mask without '!' and '@' is a nick
    /// ("nick!*@*"); one with '@' but no '!' is a user@host ("*!user@host").
    /// </summary>
    public static bool MaskTest(string mask, string source)
    {
        if(mask.IndexOf('!') < 0)
        {
            mask = mask.IndexOf('@') < 0 ? mask + "!*@*" : "*!" + mask;
        }
        return Misc.WildCardTest(ToLower(mask), ToLower(source));
    }

    private static readonly Random s_random = new Random();

    /// <summary>
    /// Eight random lower-case letters.
    /// </summary>
    public static string Random()
    {
        var chars = new char[8];
        for(int i = 0; i < chars.Length; i++)
        {
            chars[i] = (char)('a' + s_random.Next(26));
        }
        return new string(chars);
    }

    /// <summary>
    /// A random letter and seven random letters or digits; also fit as an ident.
    /// </summary>
    public static string RandomEx()
    {
        const string pool = "abcdefghijklmnopqrstuvwxyz0123456789";
        var chars = Random().ToCharArray();
        for(int i = 1; i < chars.Length; i++)
        {
            chars[i] = pool[s_random.Next(pool.Length)];
        }
        return new string(chars);
    }

    /// <summary>
    /// The next nick to try once the configured ones are taken: first baseNick with "_", then
    /// its first five characters and four random digits. The short form still differs after the
    /// server's NICKLEN cuts it, so callers that retry until the nick changes get there.
    /// </summary>
    public static string RandomDerive(string baseNick, ref int progress)
    {
        if(progress++ == 0)
        {
            return baseNick + "_";
        }
        return baseNick.Substring(0, Math.Min(baseNick.Length, 5)) + s_random.Next(1000, 10000);
    }
}

/// <summary>
/// A set of channel or nick names compared with the IRC case rules.
/// </summary>
public class IRCObjectList : HashSet<string>
{
    public IRCObjectList() : base(Nicks.Comparer) { }
}
