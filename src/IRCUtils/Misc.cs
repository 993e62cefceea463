namespace IRCUtils;

using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

public static class Misc
{
    /// <summary>
    /// The number of characters from pos up to the next space or the end.
    /// </summary>
    public static int ScanWord(string s, int pos)
    {
        int i = pos;
        while(i < s.Length && s[i] != ' ')
        {
            i++;
        }
        return i - pos;
    }

    /// <summary>
    /// The number of spaces from pos on.
    /// </summary>
    public static int ScanSpace(string s, int pos)
    {
        int i = pos;
        while(i < s.Length && s[i] == ' ')
        {
            i++;
        }
        return i - pos;
    }

    /// <summary>
    /// Case-insensitive match of the whole string, where * stands for any run of characters and ?
    /// for one.
    /// </summary>
    public static bool WildCardTest(string mask, string s)
    {
        return Regex.IsMatch(s, monochrome.BSFilter.WildcardToRegex(mask), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }

    /// <summary>
    /// Splits on spaces; a word in double quotes may hold spaces and is returned without the
    /// quotes, e.g. SEND "my file.txt" 1 2 gives SEND, my file.txt, 1, 2.
    /// </summary>
    public static string[] SplitWordWithQuotes(string s)
    {
        var words = new List<string>();
        int pos = 0;
        while(true)
        {
            pos += ScanSpace(s, pos);
            if(pos >= s.Length)
            {
                break;
            }
            if(s[pos] == '"')
            {
                int end = s.IndexOf('"', pos + 1);
                if(end < 0)
                {
                    end = s.Length;
                }
                words.Add(s.Substring(pos + 1, end - pos - 1));
                pos = end + 1;
            }
            else
            {
                int len = ScanWord(s, pos);
                words.Add(s.Substring(pos, len));
                pos += len;
            }
        }
        return words.ToArray();
    }

    /// <summary>
    /// The typed text as the connection's command runners take it. A command ("/...") is one
    /// line, so the line breaks typed with Ctrl+Enter become spaces; otherwise they would end the
    /// IRC line early and send the rest as a raw command. Plain text keeps its line breaks and is
    /// sent as one message per line.
    /// </summary>
    public static string ProcessOutgoing(string input)
    {
        if(!input.StartsWith('/'))
        {
            return input;
        }
        return string.Join(' ', input.Split(IRCCommand.endLineCharacters, StringSplitOptions.RemoveEmptyEntries));
    }
}

/// <summary>
/// IRC times are unix seconds (e.g. the 333 topic time and the 367 ban time).
/// </summary>
public static class Time
{
    public static DateTime IRCtoUTC(string ircTime)
    {
        return DateTimeOffset.FromUnixTimeSeconds(long.Parse(ircTime)).UtcDateTime;
    }

    public static long UTCtoIRC(DateTime utc)
    {
        return new DateTimeOffset(utc).ToUnixTimeSeconds();
    }
}

public static class Globals
{
    /// <summary>
    /// The program's version, for the CTCP VERSION reply.
    /// </summary>
    public static string VersionForCTCP
    {
        get { return typeof(Globals).Assembly.GetName().Version?.ToString() ?? ""; }
    }
}
