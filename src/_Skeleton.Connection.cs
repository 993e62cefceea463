// TEMPORARY SKELETON (owned by the connection helper): replace with real code, then delete.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using IRCUtils;

namespace monochrome
{
	public class NetStreamArg
	{
		public string remoteHost = "";
		public int remotePort;
		public bool useSSL;
		public bool verifySSL;
	}
}

namespace monochrome.MonoSys
{
	internal static class IdentManager
	{
		public static void Bump(string identName) => throw new NotImplementedException();
	}
}

namespace monochrome.IRCScripts
{
	public class ScriptAborted : Exception { }

	internal class ChannelJoinScript
	{
		public ChannelJoinScript(IScriptContext ctx, string channel, string key, string? inviteHandler) => throw new NotImplementedException();
	}

	internal class GhostScript
	{
		public GhostScript(IScriptContext ctx, string nick, string password) => throw new NotImplementedException();
	}

	internal static class Auth
	{
		public static class SASL
		{
			public static Task Run(IScriptContext ctx, string account, string password) => throw new NotImplementedException();
		}
	}

	internal static class HelloScript
	{
		public static void Run(IScriptContext ctx, string target) => throw new NotImplementedException();
	}

	internal class ServerStartupScript
	{
		public class Param
		{
			public string[] NickList = [];
			public ChannelJoinEntry[] ChanList = [];
			public string NickPassword = "";
			public string NickAccount = "";
			public string UserModes = "";
			public bool AllowRandomNick;
			public Dictionary<string, string> InviteHandlers = new();
			public string[] ExtraStartupCommands = [];
			public bool ShouldAuthorize;
		}
		public ServerStartupScript(IScriptContext ctx, Param p, IRCObjectList droppedChannels) => throw new NotImplementedException();
	}
}
