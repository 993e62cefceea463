namespace IRCUtils;

using System;
using System.Collections.Generic;

/// <summary>
/// The channel user prefixes of ISUPPORT PREFIX, e.g. "(ov)@+": mode o gives '@', v gives '+',
/// highest rank first.
/// </summary>
public class PrefixMap
{
    private readonly string m_modes;
    private readonly string m_prefixes;

    private PrefixMap(string modes, string prefixes)
    {
        m_modes = modes;
        m_prefixes = prefixes;
    }

    public static PrefixMap Default { get; } = new PrefixMap("ov", "@+");

    /// <summary>
    /// Null unless the value is "(modes)prefixes" with as many prefixes as modes.
    /// </summary>
    public static PrefixMap? TryParse(string s)
    {
        int close = s.IndexOf(')');
        if(!s.StartsWith('(') || close < 0 || s.Length - close - 1 != close - 1)
        {
            return null;
        }
        return new PrefixMap(s.Substring(1, close - 1), s.Substring(close + 1));
    }

    public string PrefixList
    {
        get { return m_prefixes; }
    }

    /// <summary>
    /// The given prefixes in rank order, e.g. "+@" gives "@+"; unknown characters are dropped.
    /// </summary>
    public string ResortPrefixes(string prefixes)
    {
        string res = "";
        foreach(char c in m_prefixes)
        {
            if(prefixes.IndexOf(c) >= 0)
            {
                res += c;
            }
        }
        return res;
    }

    /// <summary>
    /// Only the highest of the given prefixes, or "" for none.
    /// </summary>
    public string SimplifyPrefix(string prefixes)
    {
        string sorted = ResortPrefixes(prefixes);
        return sorted.Length > 0 ? sorted.Substring(0, 1) : "";
    }

    public bool ModeToPrefix(char mode, out char prefix)
    {
        int i = m_modes.IndexOf(mode);
        prefix = i >= 0 ? m_prefixes[i] : '\0';
        return i >= 0;
    }
}

/// <summary>
/// What the server announced about channel modes: the user prefixes and the four CHANMODES groups
/// (null until announced).
/// </summary>
public struct ServerModeSpecs
{
    public PrefixMap Prefixes;
    public string[]? ChanModes;

    public static ServerModeSpecs Defaults
    {
        get { return new ServerModeSpecs { Prefixes = PrefixMap.Default }; }
    }
}

public static class Modes
{
    public class Mode
    {
        public bool sign;
        public char action;
        public string? param;
        public bool paramIsNick;
    }

    // The RFC 1459 modes, used until the server announces CHANMODES.
    private static readonly string[] s_defaultChanModes = { "b", "k", "l", "imnpst" };

    /// <summary>
    /// A mode string with its parameters, e.g. "+ntk-l key". Letters before any sign count as '+'.
    /// </summary>
    public static LinkedList<Mode> Parse(string modes, ServerModeSpecs specs)
    {
        return Parse(modes.Split(' ', StringSplitOptions.RemoveEmptyEntries), 0, specs);
    }

    /// <summary>
    /// A MODE event: the target, then the mode letters and their parameters.
    /// </summary>
    public static LinkedList<Mode> Parse(IRCEvent ev, ServerModeSpecs specs)
    {
        return Parse(ev.Data, 1, specs);
    }

    /// <summary>
    /// Parameters go to the letters in order: prefix modes and CHANMODES groups A and B always
    /// take one, group C only when set, group D and unknown letters none. A missing parameter
    /// leaves param null.
    /// </summary>
    private static LinkedList<Mode> Parse(string[] words, int start, ServerModeSpecs specs)
    {
        var res = new LinkedList<Mode>();
        if(words.Length <= start)
        {
            return res;
        }
        string[] groups = specs.ChanModes ?? s_defaultChanModes;
        int next = start + 1;
        bool sign = true;
        foreach(char c in words[start])
        {
            if(c == '+' || c == '-')
            {
                sign = c == '+';
                continue;
            }
            bool isPrefix = specs.Prefixes.ModeToPrefix(c, out _);
            bool takesParam = isPrefix || groups[0].IndexOf(c) >= 0 || groups[1].IndexOf(c) >= 0
                || (sign && groups[2].IndexOf(c) >= 0);
            string? param = null;
            if(takesParam && next < words.Length)
            {
                param = words[next++];
            }
            res.AddLast(new Mode { sign = sign, action = c, param = param, paramIsNick = isPrefix });
        }
        return res;
    }

    /// <summary>
    /// The inverse of Parse: a sign is written only where it changes, the parameters follow the
    /// letters when withParams is set.
    /// </summary>
    public static string MakeString(LinkedList<Mode> modes, ServerModeSpecs specs, bool withParams)
    {
        string letters = "";
        string parameters = "";
        bool? sign = null;
        foreach(Mode m in modes)
        {
            if(sign != m.sign)
            {
                letters += m.sign ? '+' : '-';
                sign = m.sign;
            }
            letters += m.action;
            if(withParams && m.param != null)
            {
                parameters += " " + m.param;
            }
        }
        return letters + parameters;
    }

    public static string ModeTarget(IRCEvent ev)
    {
        return ev.Data[0];
    }
}

/// <summary>
/// One entry of a channel's ban, exception or invite list.
/// </summary>
public struct BanDescription
{
    public string Mask { get; set; }
    public string ByWhom;
    public DateTime Date;
}

public delegate void ChannelUserPrefixChangedHandler(string nick, string prefix);
