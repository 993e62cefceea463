using System;
using IRCUtils;

namespace monochrome.IRCScripts
{
    /// <summary>
    /// Talking to NickServ through the NICKSERV command, as /IDENTIFY does.
    /// </summary>
    internal static class NickServ
    {
        public static IRCCommand Command(params string[] args)
        {
            return new IRCCommand("NICKSERV", args);
        }

        /// <summary>
        /// Event filter: the text of a notice from NickServ. A server without services refuses
        /// the NICKSERV command (421), which throws out of the wait.
        /// </summary>
        public static string? Answer(IRCEvent ev)
        {
            if (ev.Bounced || ev.Data.Length < 2)
                return null;
            if (ev.What == "NOTICE" && Nicks.Equals(Nicks.Extract(ev.Source), "NickServ"))
                return ev.Data[1];
            if (ev.What == "421" && string.Equals(ev.Data[1], "NICKSERV", StringComparison.OrdinalIgnoreCase))
                throw new Exception(ev.StatusMessage);
            return null;
        }
    }
}
