namespace IRCUtils;

using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

/// <summary>
/// The user's aliases, from the "aliases" preference: one alias per line, "name=replacement";
/// other lines are ignored. Typing "/name ..." runs the replacement, in which $1 to $9 stand for
/// the words after the name ("" when missing), $* for all of the text after it, and $chan for the
/// window's channel or nick ("" in the server window). A replacement starting with '/' is a
/// command line; any other is a raw IRC line (e.g. "PRIVMSG $chan :hello all").
/// </summary>
public class AliasList
{
    private readonly Dictionary<string, string> m_aliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    public AliasList(string aliasesPref)
    {
        foreach(string line in aliasesPref.Split(IRCCommand.endLineCharacters, StringSplitOptions.RemoveEmptyEntries))
        {
            int eq = line.IndexOf('=');
            if(eq > 0)
            {
                m_aliases[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }
    }

    /// <summary>
    /// The expansion of a typed command line: a command line string, an IRCCommand for a raw IRC
    /// line, or null when the command is no alias.
    /// </summary>
    public object? EvalAlias(string command, string? context)
    {
        if(!command.StartsWith('/'))
        {
            return null;
        }
        int nameEnd = Misc.ScanWord(command, 0);
        if(!m_aliases.TryGetValue(command.Substring(1, nameEnd - 1), out string? replacement))
        {
            return null;
        }
        string rest = command.Substring(nameEnd + Misc.ScanSpace(command, nameEnd));
        string[] words = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);

        string expanded = Regex.Replace(replacement, @"\$(\*|chan|[1-9])", m => m.Groups[1].Value switch
        {
            "*" => rest,
            "chan" => context ?? "",
            string d => d[0] - '1' < words.Length ? words[d[0] - '1'] : "",
        });
        if(expanded.StartsWith('/'))
        {
            return expanded;
        }
        IRCEvent line = IRCEvent.FromInput(expanded);
        return new IRCCommand(line.What, line.Data);
    }
}
