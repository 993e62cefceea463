using System;
using System.Text;
using System.Threading.Tasks;
using IRCUtils;

namespace monochrome.IRCScripts
{
    internal static class Auth
    {
        /// <summary>
        /// SASL PLAIN after the server acknowledged "CAP REQ :sasl". Registration stays suspended
        /// until CAP END, which is sent whether the login worked or not. A failed login throws, so
        /// the caller leaves SASLSuccessful false and the startup script identifies with NickServ.
        /// </summary>
        public static class SASL
        {
            public static async Task Run(IScriptContext ctx, string account, string password)
            {
                try
                {
                    using (var es = ctx.MakeEventStream())
                    {
                        try
                        {
                            ctx.Command(new IRCCommand("AUTHENTICATE", "PLAIN"));
                            Func<IRCEvent, object?> prompt = ev => ev.What == "AUTHENTICATE" && ev.Data.Length > 0 && ev.Data[0] == "+" ? ev : null;
                            await es.WaitFor(prompt);

                            var token = Convert.ToBase64String(Encoding.UTF8.GetBytes(account + "\0" + account + "\0" + password));
                            ctx.Command(new IRCCommand("AUTHENTICATE", token));
                            // 903 is success; 902, 904, 905 and 906 end the exchange without a login.
                            Func<IRCEvent, object?> result = ev => ev.What is "903" or "902" or "904" or "905" or "906" ? ev : null;
                            var reply = (IRCEvent)await es.WaitFor(result);
                            if (reply.What != "903")
                                throw new Exception(reply.StatusMessage);
                        }
                        finally
                        {
                            ctx.Command(new IRCCommand("CAP", "END"));
                        }
                    }
                    ctx.DoneQuiet();
                }
                catch (Exception e)
                {
                    ctx.Failure(e);
                    throw;
                }
            }
        }
    }
}
