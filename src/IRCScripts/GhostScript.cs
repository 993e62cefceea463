/*
 * Frees a nick held by someone else and takes it. It sends NickServ a GHOST with the password and
 * waits for NickServ's first notice. It fails on a wrong password or an unregistered nick, and
 * otherwise sends NICK. It then waits for the server to confirm the change or to refuse it with a
 * nick error, and reports Done or Failure.
 */
using System;
using IRCUtils;

namespace monochrome.IRCScripts
{
    /// <summary>
    /// /GHOST: has NickServ disconnect whoever holds the nick, then takes the nick.
    /// </summary>
    internal class GhostScript
    {
        public GhostScript(IScriptContext ctx, string nick, string password)
        {
            // Run is async void and is not awaited, so errors reach the user only through
            // ctx.Failure.
            Run(ctx, nick, password);
        }

        private static async void Run(IScriptContext ctx, string nick, string password)
        {
            try
            {
                using (var es = ctx.MakeEventStream())
                {
                    ctx.Command(NickServ.Command("GHOST", nick, password));
                    Func<IRCEvent, object?> answer = NickServ.Answer;
                    // Only NickServ's first notice is read, and any text that is not one of the
                    // two refusals counts as the nick being freed. A 421 from a server without
                    // services throws out of this wait.
                    var text = (string)await es.WaitFor(answer);
                    if (Linguistics.IsMsgPasswordIncorrect(text) || Linguistics.IsMsgNickNotRegistered(text))
                        throw new Exception(text);

                    ctx.Command(new IRCCommand("NICK", nick));
                    Func<IRCEvent, object?> taken = ev =>
                    {
                        if (ev.Bounced)
                            return null;
                        if (ev.What == "NICK")
                            return ev.Data.Length > 0 && Nicks.Equals(ev.Data[0], nick) ? ev : null;
                        // These are the standard nick errors: no nick given, erroneous nick, nick
                        // in use, nick collision and nick unavailable.
                        return ev.What is "431" or "432" or "433" or "436" or "437" ? ev : null;
                    };
                    var reply = (IRCEvent)await es.WaitFor(taken);
                    if (reply.What != "NICK")
                        throw new Exception(reply.StatusMessage);
                }
                ctx.Done();
            }
            catch (Exception e)
            {
                ctx.Failure(e);
            }
        }
    }
}
