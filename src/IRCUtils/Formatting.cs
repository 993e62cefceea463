/*
 * Static helpers that build styled TextLine output for IRC events and convert a dotted IPv4
 * address into the decimal form DCC uses. Several formatMiscAction overloads feed into one main
 * overload, which lays out a "* nick (user@host) content (reason)" line. formatPrintMode shows
 * mode changes in compact form and falls back to the raw parameters when it cannot parse them.
 */
namespace IRCUtils;

using System;

internal class Formatting
{
    public static string formatDCCIP(string ipv4)
    {
        // Only exactly four tokens are accepted; a token that is not a number makes UInt32.Parse
        // throw.
        string[] tokens = ipv4.Split('.');
        if(tokens.Length != 4)
        {
            throw new ArgumentException();
        }

        // we store the address in host order
        UInt32 addr = 0;
        for(int i = 0; i < 4; i++)
        {
            addr = (addr * 256) + UInt32.Parse(tokens[i]);
        }

        return addr.ToString();
    }

    public static monochrome.TextLine formatNickChange(string source, string newNick)
    {
        monochrome.TextStyle s = monochrome.TextStyle.NickChange;
        // Shown as a misc action with no reason, such as "* old (user@host) is now known as new".
        return formatMiscAction(source, monochrome.TextLine.Simple("is now known as ", s) + monochrome.TextLine.UserNameEx(newNick, s), null);
    }

    public static monochrome.TextLine formatMiscAction(string source, string content, string? reason, monochrome.TextStyle style)
    {
        return formatMiscAction(source, monochrome.TextLine.FromIRC(content, style), reason, style);
    }

    public static monochrome.TextLine formatMiscAction(string source, string content, string? reason)
    {
        return formatMiscAction(source, content, reason, monochrome.TextStyle.Gray);
    }

    public static monochrome.TextLine formatMiscAction(string source, monochrome.TextLine content, string? reason)
    {
        return formatMiscAction(source, content, reason, monochrome.TextStyle.Gray);
    }

    /// <summary>
    /// The other overloads end here, and Gray is the default style.
    /// </summary>
    public static monochrome.TextLine formatMiscAction(string source, monochrome.TextLine content, string? reason, monochrome.TextStyle style)
    {
        monochrome.TextStyle nameStyle = monochrome.TextStyle.NickEx(style);
        Nicks.Extract(source);
        monochrome.TextLine nick = monochrome.TextLine.Simple(Nicks.Extract(source), nameStyle);
        string userhost = Nicks.ExtractUserHost(source);
        // The user@host part is added only when the source contains one.
        if(userhost != "")
        {
            nick = nick + monochrome.TextLine.Simple(" (", style) + monochrome.TextLine.Simple(userhost, nameStyle) + monochrome.TextLine.Simple(")", style);
        }

        monochrome.TextLine result = monochrome.TextLine.Simple("* ", style) + nick + monochrome.TextLine.Simple(" ", style) + content;
        if(reason != null && reason.Length > 0)
        {
            monochrome.TextStyle reasonStyle = style;
            // The reason text is styled with DoNotMerge set, and an empty or null reason adds
            // nothing.
            reasonStyle.DoNotMerge = true;
            result = result + monochrome.TextLine.Simple(" (", style) + monochrome.TextLine.FromIRC(reason, reasonStyle) + monochrome.TextLine.Simple(")", style);
        }

        return result;
    }

    public static monochrome.TextLine formatPrintMode(IRCEvent ev, monochrome.ServerConnection OwningServer)
    {
        monochrome.TextStyle style = monochrome.TextStyle.Gray;
        monochrome.TextStyle nameStyle = monochrome.TextStyle.NickEx(style);
        monochrome.TextLine modesLine = new monochrome.TextLine();

        bool useRawMode = false;
        // Targets that are not channels skip parsing and show the raw parameters.
        if(!Nicks.IsChannel(Modes.ModeTarget(ev), OwningServer.InstanceData.ChanTypes))
        {
            useRawMode = true;
        }
        else
        {
            try
            {
                monochrome.TextLine modeParams = new monochrome.TextLine();

                string actions = "";
                bool actionSign = false;
                bool bActionsStarted = false;
                foreach(Modes.Mode m in Modes.Parse(ev, OwningServer.InstanceData.ModeSpecs))
                {
                    // A sign is written only when it changes, so +o alice, +v bob, -b mask become
                    // "+ov-b alice bob mask".
                    if(!bActionsStarted || actionSign != m.sign)
                    {
                        actions += m.sign ? '+' : '-';
                        actionSign = m.sign;
                        bActionsStarted = true;
                    }
                    actions += m.action;
                    if(m.param != null)
                    {
                        // Parameters that are nicks get the name style, and other parameters keep
                        // the plain style.
                        modeParams += monochrome.TextLine.Simple(" ", style) + monochrome.TextLine.Simple(m.param, m.paramIsNick ? nameStyle : style);
                    }
                }

                modesLine = monochrome.TextLine.Simple(actions, style) + modeParams;
            }
            catch
            {
                // Any parse failure drops to the raw form rather than losing the line.
                useRawMode = true;
            }
        }

        if(useRawMode)
        {
            string modes = "";
            // Starts at index 1, skipping the target in Data[0], and joins the rest with single
            // spaces.
            for(int i = 1; i < ev.Data.Length; i++)
            {
                if(i > 1)
                {
                    modes += " ";
                }
                modes += ev.Data[i];
            }
            modesLine = monochrome.TextLine.Simple(modes, style);
        }

        return monochrome.TextLine.Simple("Mode: [", style) + modesLine + monochrome.TextLine.Simple("] by ", style) + monochrome.TextLine.Simple(Nicks.Extract(ev.Source), nameStyle);
    }
}
