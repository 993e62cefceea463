using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using IRCUtils;

namespace monochrome.IRCScripts
{
    /// <summary>
    /// Runs once per session after login: checks the nick we got, identifies with NickServ, asks
    /// for our own host, sets the user modes, joins the configured channels and those a reconnect
    /// dropped, and sends the extra startup commands. Done lifts the hold on /join, /nick and the
    /// other startup-sensitive commands; a failure reconnects later.
    /// </summary>
    internal class ServerStartupScript
    {
        public class Param
        {
            // Already cut to the server's NICKLEN.
            public string[] NickList = [];
            public ChannelJoinEntry[] ChanList = [];
            public string NickPassword = "";
            public string NickAccount = "";
            public string UserModes = "";
            // Without it, a session that had to fall back to a nick outside NickList fails.
            public bool AllowRandomNick;
            public Dictionary<string, string> InviteHandlers = new();
            // Lines in IRC syntax, sent as they are (a leading '/' is dropped).
            public string[] ExtraStartupCommands = [];
            // False when SASL already logged us in.
            public bool ShouldAuthorize;
        }

        public ServerStartupScript(IScriptContext ctx, Param p, IRCObjectList droppedChannels)
        {
            Run(ctx, p, droppedChannels.ToArray());
        }

        private static async void Run(IScriptContext ctx, Param p, string[] droppedChannels)
        {
            try
            {
                var nick = ctx.GetOwnNick();
                if (!p.AllowRandomNick && !p.NickList.Any(n => Nicks.Equals(n, nick)))
                    throw new Exception("None of the configured nicks is available");

                if (p.ShouldAuthorize && p.NickPassword != "")
                    await Identify(ctx, p);

                ctx.Command(new IRCCommand("USERHOST", nick));

                if (p.UserModes != "")
                    ctx.Command(new IRCCommand("MODE", nick, p.UserModes));

                var joins = new List<Task>();
                foreach (var c in p.ChanList)
                    joins.Add(Join(ctx, c.Name, c.Key, p));
                foreach (var c in droppedChannels)
                    if (!p.ChanList.Any(e => Nicks.Equals(e.Name, c)))
                        joins.Add(Join(ctx, c, "", p));
                await Task.WhenAll(joins);

                foreach (var line in p.ExtraStartupCommands)
                {
                    var ev = IRCEvent.FromInput(line.TrimStart('/'));
                    ctx.Command(new IRCCommand(ev.What, ev.Data));
                }

                ctx.Done();
            }
            catch (Exception e)
            {
                ctx.Failure(e);
            }
        }

        /// <summary>
        /// Waits for NickServ's verdict, skipping its other notices. Failing to identify is
        /// reported and the startup goes on.
        /// </summary>
        private static async Task Identify(IScriptContext ctx, Param p)
        {
            try
            {
                using (var es = ctx.MakeEventStream())
                {
                    if (p.NickAccount != "")
                        ctx.Command(NickServ.Command("IDENTIFY", p.NickAccount, p.NickPassword));
                    else
                        ctx.Command(NickServ.Command("IDENTIFY", p.NickPassword));
                    Func<IRCEvent, object?> verdict = ev =>
                    {
                        var text = NickServ.Answer(ev);
                        return text != null && (Linguistics.IsMsgSuccessfullyIdentified(text)
                            || Linguistics.IsMsgPasswordIncorrect(text)
                            || Linguistics.IsMsgNickNotRegistered(text)) ? text : null;
                    };
                    var answer = (string)await es.WaitFor(verdict);
                    ctx.PrintOutput(Linguistics.IsMsgSuccessfullyIdentified(answer)
                        ? "Identified with NickServ"
                        : "Could not identify: " + answer);
                }
            }
            catch (Exception e) when (e is not ScriptAborted && e is not OperationCanceledException)
            {
                ctx.PrintOutput("Could not identify: " + e.Message);
            }
        }

        private static async Task Join(IScriptContext ctx, string channel, string key, Param p)
        {
            try
            {
                p.InviteHandlers.TryGetValue(channel, out var inviteHandler);
                await ChannelJoinScript.Join(ctx, channel, key, inviteHandler);
            }
            catch (Exception e) when (e is not ScriptAborted && e is not OperationCanceledException)
            {
                ctx.PrintOutput("Could not join " + channel + ": " + e.Message);
            }
        }
    }
}
