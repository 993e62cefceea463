using System;
using System.Threading.Tasks;
using IRCUtils;

namespace monochrome.IRCScripts
{
    /// <summary>
    /// Joins one channel and waits for the server's answer. For an invite-only channel (473) with
    /// an invite handler, the handler (a service nick such as ChanServ) is asked for an invite and
    /// the join is retried once the invite arrives.
    /// </summary>
    internal class ChannelJoinScript
    {
        public ChannelJoinScript(IScriptContext ctx, string channel, string key, string? inviteHandler)
        {
            Start(ctx, channel, key, inviteHandler);
        }

        private static async void Start(IScriptContext ctx, string channel, string key, string? inviteHandler)
        {
            try
            {
                await Join(ctx, channel, key, inviteHandler);
                ctx.Done();
            }
            catch (Exception e)
            {
                ctx.Failure(e);
            }
        }

        /// <summary>
        /// Ends when we are on the channel; throws with the server's reason otherwise. The startup
        /// script awaits this directly for each of its channels.
        /// </summary>
        public static async Task Join(IScriptContext ctx, string channel, string key, string? inviteHandler)
        {
            using (var es = ctx.MakeEventStream())
            {
                var reply = await SendJoin(ctx, es, channel, key);
                if (reply.What == "473" && inviteHandler != null)
                {
                    ctx.PrintOutput(channel + " is invite only, asking " + inviteHandler + " for an invite");
                    ctx.Command(new IRCCommand("PRIVMSG", inviteHandler, "INVITE " + channel));
                    Func<IRCEvent, object?> invited = ev => !ev.Bounced && ev.What == "INVITE"
                        && ev.Data.Length > 1 && Nicks.Equals(ev.Data[1], channel) ? ev : null;
                    await es.WaitFor(invited);
                    reply = await SendJoin(ctx, es, channel, key);
                }
                if (reply.What != "JOIN")
                    throw new Exception(reply.StatusMessage);
            }
        }

        /// <summary>
        /// Returns our own JOIN of the channel, or the error numeric that names the channel.
        /// </summary>
        private static async Task<IRCEvent> SendJoin(IScriptContext ctx, EventStream es, string channel, string key)
        {
            if (key != "")
                ctx.Command(new IRCCommand("JOIN", channel, key));
            else
                ctx.Command(new IRCCommand("JOIN", channel));
            Func<IRCEvent, object?> answer = ev =>
            {
                if (ev.Bounced)
                    return null;
                if (ev.What == "JOIN")
                    return ev.Data.Length > 0 && Nicks.Equals(ev.Data[0], channel)
                        && Nicks.Equals(Nicks.Extract(ev.Source), ctx.GetOwnNick()) ? ev : null;
                return ev.IsThreeDigitCode && ev.What[0] == '4' && ev.Data.Length > 1
                    && Nicks.Equals(ev.Data[1], channel) ? ev : null;
            };
            return (IRCEvent)await es.WaitFor(answer);
        }
    }
}
