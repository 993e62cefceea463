/*
 * Holds the state of one IRC server connection: server limits and mode specs, flood control with
 * its queue of outgoing commands, login progress, and scratch values for replies that arrive over
 * several messages. SetCurrentBanListChannel and ResetBanList handle ban-style list replies, and
 * IsChannelName and ListAvailable check names and modes against ChanTypes and ModeSpecs.
 */
using System;
using System.Collections.Generic;
using IRCUtils;

namespace monochrome
{
	public class ServerConnectionInstanceData
	{
		public IRCObjectList ExpectedWhoResponses;
		public string IdentName;
		public string CurrentWhoReplyOutput;
		public string OwnHostName;
		public string OwnIPForDCC;
		public string CurrentWhoisResponseNick;
		public bool StartupScriptFinished;
		public ServerModeSpecs ModeSpecs;
		public LinkedList<IRCCommand> FloodQueue;
		public FloodControl FloodControl;
		public ServerErrorHelper ServerErrorHelper;
		public string NameListChannel;
		public int Modes;
		public string CurrentBanListChannel;
		public LinkedList<BanDescription> CurrentBanList;
		public char CurrentBanListType;
		public int Connect_RandomNickProgress;
		public int Connect_OwnNickProgress;
		public int NickLen;
		public bool LoggedIn;
		public bool SASLSuccessful;
		public bool ReceivingNetworkSpecs;

		// '#' = RFC 1459 default.
		// Use IsChannelName() to consult this list instead of hardcoding '#','&','!','+'.
		public string ChanTypes = "#";

		/// <summary>
		/// IdentName stays null unless ident is turned on in the current preferences.
		/// </summary>
		public ServerConnectionInstanceData()
		{
			PreferencesData prefs = PreferencesManager.Current;
			ExpectedWhoResponses = new IRCObjectList();
			ModeSpecs.Prefixes = PrefixMap.Default;
			FloodControl = new FloodControl();
			FloodQueue = new LinkedList<IRCCommand>();
			if (prefs.useIdent)
			{
				IdentName = prefs.identName;
			}
			
			ServerErrorHelper = new ServerErrorHelper();
			Modes = 3;
			ModeSpecs = ServerModeSpecs.Defaults;
			NickLen = 10;
		}
		/// <summary>
		/// Keeps adding to the held list while the type and channel repeat, and starts an empty
		/// list when either changes or no list is held.
		/// </summary>
		public void SetCurrentBanListChannel(char type, string channel)
		{
			if (CurrentBanListType != type || CurrentBanList == null || CurrentBanListChannel == null || !Nicks.Equals(channel, CurrentBanListChannel))
			{
				CurrentBanList = new LinkedList<BanDescription>();
				CurrentBanListChannel = channel;				
				CurrentBanListType = type;
			}
		}
		/// <summary>
		/// CurrentBanList becomes null, so the next SetCurrentBanListChannel call always starts a
		/// new list.
		/// </summary>
		public void ResetBanList()
		{
			CurrentBanListChannel = null;
			CurrentBanList = null;
			CurrentBanListType = '\0';
		}
		public bool IsChannelName(string name)
		{
			return Nicks.IsChannel(name, ChanTypes);
		}
		/// <summary>
		/// True only when the mode character is in the first ChanModes group; a null or empty
		/// ChanModes gives false.
		/// </summary>
		public bool ListAvailable(char type)
		{
			string[] chanModes = ModeSpecs.ChanModes;
			if (chanModes == null || chanModes.Length < 1)
				return false;
			return chanModes[0].IndexOf(type) >= 0;
		}
	}
}
