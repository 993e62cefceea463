using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using IRCUtils;

namespace monochrome
{
    /// <summary>
    /// One server preset: where to connect and what to do once connected.
    /// </summary>
    public class ServerParams
    {
        /// <summary>
        /// Decodes incoming lines that are not valid in the server's own encoding.
        /// </summary>
        public static string fallbackCharEncodingName = "windows-1252";

        static ServerParams()
        {
            // The Windows code pages (the fallback, and presets stored with one) are not built in.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }

        public bool autoConnect;
        public string hostName = "";
        public int hostPort = 6667;
        public bool useSSL;
        public bool verifySSL = true;
        public bool useSASL;
        public bool allowRandomNick = true;
        public string[] nickList = [];
        public PasswordRecord nickPassword;
        public PasswordRecord serverPassword;
        public string nickAccount = "";
        public string serverUser = "";
        public string userModes = "";
        public Encoding textEncoding = Encoding.UTF8;
        public List<ChannelJoinEntry> autoJoinChannelsList = new();
        /// <summary>
        /// One line per channel: the channel, then its invite handler (see ChannelJoinScript).
        /// </summary>
        public string inviteHandlers = "";
        /// <summary>
        /// Command lines sent after logging in, one a line.
        /// </summary>
        public string extraStartupCommands = "";

        public void Process(IPreferencesIO io)
        {
            io.Process(ref autoConnect, "autoConnect");
            io.Process(ref hostName, "hostName");
            io.Process(ref hostPort, "hostPort");
            io.Process(ref useSSL, "useSSL");
            io.Process(ref verifySSL, "verifySSL");
            io.Process(ref useSASL, "useSASL");
            io.Process(ref allowRandomNick, "allowRandomNick");

            string nicks = string.Join(" ", nickList);
            io.Process(ref nicks, "nickList");
            nickList = nicks.Split(' ', StringSplitOptions.RemoveEmptyEntries);

            io.Process(ref nickPassword, "nickPassword");
            io.Process(ref serverPassword, "serverPassword");
            io.Process(ref nickAccount, "nickAccount");
            io.Process(ref serverUser, "serverUser");
            io.Process(ref userModes, "userModes");

            string encoding = textEncoding.WebName;
            io.Process(ref encoding, "textEncoding");
            try
            {
                textEncoding = Encoding.GetEncoding(encoding);
            }
            catch (ArgumentException) { }

            // Stored as a JOIN list ("#a,#b keyA"): the channels with keys come first, since keys
            // go to the channels in order.
            var keyedFirst = autoJoinChannelsList.OrderBy(e => e.Key == "").ToList();
            string channels = string.Join(",", keyedFirst.Select(e => e.Name));
            string keys = string.Join(",", keyedFirst.Where(e => e.Key != "").Select(e => e.Key));
            string joinList = keys == "" ? channels : channels + " " + keys;
            io.Process(ref joinList, "autoJoinChannels");
            autoJoinChannelsList = Commands.SplitChannelJoinList(joinList).ToList();

            io.Process(ref inviteHandlers, "inviteHandlers");
            io.Process(ref extraStartupCommands, "extraStartupCommands");
        }

        /// <summary>
        /// A preset can connect only with a host, a port and at least one nick.
        /// </summary>
        public bool isValid()
        {
            return hostName.Trim() != "" && hostPort > 0 && hostPort <= 65535 && nickList.Length > 0;
        }

        /// <summary>
        /// Channel name to invite handler, from inviteHandlers.
        /// </summary>
        public Dictionary<string, string> GetInviteHandlers()
        {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string line in inviteHandlers.Split(IRCCommand.endLineCharacters, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] parts = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 2)
                    result[parts[0]] = parts[1].Trim();
            }
            return result;
        }

        public string[] GetExtraStartupCommands()
        {
            return extraStartupCommands.Split(IRCCommand.endLineCharacters, StringSplitOptions.RemoveEmptyEntries);
        }
    }
}
