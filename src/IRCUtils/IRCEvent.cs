namespace IRCUtils;

using System;
using System.Collections.Generic;
using System.Text;

/// <summary>
/// One server line: "@tags :source COMMAND middle params :trailing". The trailing parameter is
/// the last element of Data, like the middle ones.
/// </summary>
public class IRCEvent
{
    private Dictionary<string, string>? m_tags;

    public string Source { get; private set; }
    public string What { get; private set; }
    public string[] Data { get; private set; }
    /// <summary>
    /// The line as received, or as sent for a bounced command; null for events built in code.
    /// </summary>
    public string? Raw { get; private set; }
    /// <summary>
    /// True for our own commands shown as events (see BounceCommand).
    /// </summary>
    public bool Bounced { get; private set; }

    public IRCEvent(string source, string what, string[] data)
    {
        Source = source;
        What = what;
        Data = data;
    }

    /// <summary>
    /// A missing source becomes "" (a message from the server itself). A line without a command
    /// throws InvalidIRCEvent.
    /// </summary>
    public static IRCEvent FromInput(string raw)
    {
        int pos = 0;
        Dictionary<string, string>? tags = null;
        if(raw.StartsWith('@'))
        {
            string tagPart = NextWord(raw, ref pos).Substring(1);
            tags = new Dictionary<string, string>();
            foreach(string tag in tagPart.Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = tag.IndexOf('=');
                if(eq < 0)
                {
                    tags[tag] = "";
                }
                else
                {
                    tags[tag.Substring(0, eq)] = UnescapeTagValue(tag.Substring(eq + 1));
                }
            }
        }

        string source = "";
        pos += Misc.ScanSpace(raw, pos);
        if(pos < raw.Length && raw[pos] == ':')
        {
            source = NextWord(raw, ref pos).Substring(1);
        }

        pos += Misc.ScanSpace(raw, pos);
        string what = NextWord(raw, ref pos);
        if(what.Length == 0)
        {
            throw new InvalidIRCEvent("No command in line");
        }

        var data = new List<string>();
        while(true)
        {
            pos += Misc.ScanSpace(raw, pos);
            if(pos >= raw.Length)
            {
                break;
            }
            if(raw[pos] == ':')
            {
                data.Add(raw.Substring(pos + 1));
                break;
            }
            data.Add(NextWord(raw, ref pos));
        }

        return new IRCEvent(source, what, data.ToArray()) { m_tags = tags, Raw = raw };
    }

    /// <summary>
    /// Our own PRIVMSG and NOTICE come back as events from our nick, so they are shown like
    /// incoming ones. Other commands give null: the server answers them itself, and an echo would
    /// be taken for that answer.
    /// </summary>
    public static IRCEvent? BounceCommand(string ownNick, IRCCommand cmd)
    {
        if(cmd.command != "PRIVMSG" && cmd.command != "NOTICE")
        {
            return null;
        }
        return new IRCEvent(ownNick, cmd.command, cmd.parameters) { Bounced = true, Raw = cmd.MakeString() };
    }

    public bool IsThreeDigitCode
    {
        get { return What.Length == 3 && char.IsAsciiDigit(What[0]) && char.IsAsciiDigit(What[1]) && char.IsAsciiDigit(What[2]); }
    }

    /// <summary>
    /// The text of a numeric reply: its last parameter, when there is one after our nick.
    /// </summary>
    public bool StatusMessageAvailable
    {
        get { return IsThreeDigitCode && Data.Length >= 2; }
    }

    public string StatusMessage
    {
        get { return Data[Data.Length - 1]; }
    }

    /// <summary>
    /// An IRCv3 message tag; "" for a tag without value, null when absent.
    /// </summary>
    public string? Tag(string name)
    {
        if(m_tags != null && m_tags.TryGetValue(name, out string? value))
        {
            return value;
        }
        return null;
    }

    public string? OptionalParam(int index)
    {
        return index < Data.Length ? Data[index] : null;
    }

    private static string NextWord(string s, ref int pos)
    {
        string word = s.Substring(pos, Misc.ScanWord(s, pos));
        pos += word.Length;
        return word;
    }

    // "\:" is ';', "\s" a space, "\r" and "\n" the line breaks; any other escaped character
    // stands for itself.
    private static string UnescapeTagValue(string v)
    {
        var sb = new StringBuilder();
        for(int i = 0; i < v.Length; i++)
        {
            if(v[i] != '\\')
            {
                sb.Append(v[i]);
            }
            else if(++i < v.Length)
            {
                sb.Append(v[i] switch { ':' => ';', 's' => ' ', 'r' => '\r', 'n' => '\n', _ => v[i] });
            }
        }
        return sb.ToString();
    }
}

public class InvalidIRCEvent : Exception
{
    public InvalidIRCEvent() { }
    public InvalidIRCEvent(string msg) : base(msg) { }
}

public delegate object EventFilter(IRCEvent ev);

public static class Events
{
    /// <summary>
    /// 437 is sent both for a nick and for a channel; only the nick case counts here. Channel
    /// names start with a character a nick can't start with.
    /// </summary>
    public static bool IsNickTemporarilyUnavailable(IRCEvent ev)
    {
        return ev.What == "437" && ev.Data.Length >= 2 && Nicks.IsValid(ev.Data[1]);
    }
}
