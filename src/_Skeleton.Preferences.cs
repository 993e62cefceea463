// TEMPORARY SKELETON (owned by the preferences helper): replace with real code, then delete.
using System;
using System.Collections.Generic;
using System.Xml;

namespace PreferencesXMLIO { }

namespace monochrome
{
	public interface IPreferencesIO
	{
		void Process(ref string v, string name);
		void Process(ref bool v, string name);
		void Process(ref ColorDesc v, string name);
		void Process(ref int v, string name);
		void Process(ref PasswordRecord v, string name);
	}

	public static class PreferencesManager
	{
		public static PreferencesData Current => throw new NotImplementedException();
		public static event Action<PreferencesData>? Notify;
		public static void Set(PreferencesData p) { Notify?.Invoke(p); throw new NotImplementedException(); }
		public static PreferencesStore OpenStore() => throw new NotImplementedException();
		public static void SetPreferencesXML(XmlDocument doc) => throw new NotImplementedException();
		public static string AdditionalFilePath(string fileName) => throw new NotImplementedException();
		public static string? AppPath => throw new NotImplementedException();
		public static string? MasterPassword => throw new NotImplementedException();
		public static void SetMasterPassword(string p) => throw new NotImplementedException();
		public static bool SupplyMasterPassword(string p) => throw new NotImplementedException();
	}

	internal static class XmlHelper
	{
		public static Dictionary<string, string> ReadStructFields(XmlNode n) => throw new NotImplementedException();
		public static void WipeStruct(XmlNode n) => throw new NotImplementedException();
		public static void WriteStructField(XmlDocument d, XmlNode n, string name, string value) => throw new NotImplementedException();
	}

	public static class NetUtils
	{
		public class PortRange
		{
			public static bool IsValidString(string s) => throw new NotImplementedException();
		}
	}

	public class ServerParams
	{
		public static string fallbackCharEncodingName = "";
		public bool autoConnect;
		public string hostName = "";
		public int hostPort;
		public bool useSSL;
		public bool verifySSL;
		public bool useSASL;
		public bool allowRandomNick;
		public string[] nickList = [];
		public PasswordRecord nickPassword;
		public PasswordRecord serverPassword;
		public string nickAccount = "";
		public string? serverUser;
		public string userModes = "";
		public System.Text.Encoding textEncoding = System.Text.Encoding.UTF8;
		public List<IRCUtils.ChannelJoinEntry> autoJoinChannelsList = new();
		public void Process(IPreferencesIO io) => throw new NotImplementedException();
		public bool isValid() => throw new NotImplementedException();
		public Dictionary<string, string> GetInviteHandlers() => throw new NotImplementedException();
		public string[] GetExtraStartupCommands() => throw new NotImplementedException();
	}
}
