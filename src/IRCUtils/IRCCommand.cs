namespace IRCUtils;

using System;
using System.Collections.Generic;

/// <summary>
/// A command to send: the command word and its parameters, written as one line by MakeString.
/// </summary>
public class IRCCommand
{
    public string command;
    public string[] parameters;
    public static char[] endLineCharacters = { '\r', '\n' };

    public IRCCommand(string command, params string[] parameters)
    {
        this.command = command;
        this.parameters = parameters;
    }

    /// <summary>
    /// PONG answers the server's PING and QUIT ends the session; neither may wait in the flood
    /// queue. Everything else counts against the send budget.
    /// </summary>
    public bool Floodable
    {
        get { return command != "PONG" && command != "QUIT"; }
    }

    /// <summary>
    /// The server answers every command except messages, notices and PONG, so only those don't
    /// start the reply timeout.
    /// </summary>
    public bool ExpectsServerReply
    {
        get { return command != "PRIVMSG" && command != "NOTICE" && command != "PONG"; }
    }

    /// <summary>
    /// The last parameter gets the trailing ':' when it is empty, holds a space or starts with
    /// ':', since only then the server would read it otherwise.
    /// </summary>
    public string MakeString()
    {
        string res = command;
        for(int i = 0; i < parameters.Length; i++)
        {
            string p = parameters[i];
            bool trailing = i == parameters.Length - 1 && (p.Length == 0 || p.Contains(' ') || p[0] == ':');
            res += trailing ? " :" + p : " " + p;
        }
        return res;
    }
}

public class InvalidIRCCommand : Exception
{
    public InvalidIRCCommand() { }
    public InvalidIRCCommand(string msg) : base(msg) { }
}

/// <summary>
/// A channel to join with its key ("" for none).
/// </summary>
public class ChannelJoinEntry
{
    public string Name = "";
    public string Key = "";
}

public static class Commands
{
    public static IRCCommand Message(string target, string text)
    {
        return new IRCCommand("PRIVMSG", target, text);
    }

    public static IRCCommand CTCP(string target, string cmd)
    {
        return new IRCCommand("PRIVMSG", target, IRCUtils.CTCP.Enclose(cmd));
    }

    /// <summary>
    /// An empty param adds nothing, so the body is the bare command word.
    /// </summary>
    public static IRCCommand CTCP(string target, string cmd, string param)
    {
        return CTCP(target, param.Length > 0 ? cmd + " " + param : cmd);
    }

    public static IRCCommand CTCPReply(string target, string cmd)
    {
        return new IRCCommand("NOTICE", target, IRCUtils.CTCP.Enclose(cmd));
    }

    public static IRCCommand CTCPReply(string target, string cmd, string param)
    {
        return CTCPReply(target, param.Length > 0 ? cmd + " " + param : cmd);
    }

    /// <summary>
    /// Without a message the QUIT has no parameter.
    /// </summary>
    public static IRCCommand Quit(string? msg)
    {
        if(string.IsNullOrEmpty(msg))
        {
            return new IRCCommand("QUIT");
        }
        return new IRCCommand("QUIT", msg);
    }

    /// <summary>
    /// File names in DCC offers are quoted, so they may hold spaces (Misc.SplitWordWithQuotes reads
    /// them back).
    /// </summary>
    public static string EncloseFilename(string s)
    {
        return "\"" + s + "\"";
    }

    /// <summary>
    /// One nick or channel name; empty input, or more than one word, throws.
    /// </summary>
    public static string ValidateTarget(string s)
    {
        string target = s.Trim();
        if(target.Length == 0 || target.IndexOfAny(new[] { ' ', '\r', '\n' }) >= 0)
        {
            throw new InvalidIRCCommand("Invalid target: " + s);
        }
        return target;
    }

    /// <summary>
    /// The JOIN syntax: "#a,#b key1,key2". Keys pair with channels in order; channels past the
    /// last key get "".
    /// </summary>
    public static IEnumerable<ChannelJoinEntry> SplitChannelJoinList(string s)
    {
        string[] words = s.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var result = new List<ChannelJoinEntry>();
        if(words.Length == 0)
        {
            return result;
        }
        string[] channels = words[0].Split(',', StringSplitOptions.RemoveEmptyEntries);
        string[] keys = words.Length > 1 ? words[1].Split(',') : new string[0];
        for(int i = 0; i < channels.Length; i++)
        {
            result.Add(new ChannelJoinEntry { Name = channels[i], Key = i < keys.Length ? keys[i] : "" });
        }
        return result;
    }
}

public static class CTCP
{
    public static string Enclose(string body)
    {
        return "\u0001" + body + "\u0001";
    }

    /// <summary>
    /// The inverse of Formatting.formatDCCIP: a number is an IPv4 address in host order. Any other
    /// form, e.g. an IPv6 address, is used as given.
    /// </summary>
    public static string ParseDCCHost(string s)
    {
        if(!UInt32.TryParse(s, out UInt32 addr))
        {
            return s;
        }
        return (addr >> 24) + "." + ((addr >> 16) & 255) + "." + ((addr >> 8) & 255) + "." + (addr & 255);
    }
}
