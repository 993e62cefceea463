// TEMPORARY SKELETON (owned by the DCC helper): replace with real code, then delete.
using System;
using IRCUtils;
using static IRCUtils.DCC;

namespace monochrome
{
	public enum DCCMode { Send, Send_Translate }

	public class DCCDescription
	{
		public DCCDescription(string nick, string fileName, ushort port, DCCMode mode, string host) => throw new NotImplementedException();
		public static bool Match(DCCDescription a, DCCDescription b) => throw new NotImplementedException();
		public string Nick => throw new NotImplementedException();
		public string FileName => throw new NotImplementedException();
		public ushort Port => throw new NotImplementedException();
	}

	public class DCCReceive : IDisposable
	{
		public DCCReceive(ServerConnection conn, DCCDescription desc, IDCCReceiveDelegate del, PreferencesData prefs) => throw new NotImplementedException();
		public string? AutoAcceptFileName => throw new NotImplementedException();
		public string SaveDialogFileName => throw new NotImplementedException();
		public void Start() => throw new NotImplementedException();
		public void InitiateResume(ulong offset) => throw new NotImplementedException();
		public void Dispose() => throw new NotImplementedException();
		public DCCDescription Description => throw new NotImplementedException();
		public bool ResumeAccepted(ulong offset) => throw new NotImplementedException();
		public bool TryInitiateResume(DCCDescription d) => throw new NotImplementedException();
	}

	public class DCCSend : IDisposable
	{
		public DCCSend(ServerConnection conn, DCCDescription desc, IDCCSendDelegate del, ulong fileSize) => throw new NotImplementedException();
		public void Dispose() => throw new NotImplementedException();
		public void Resend() => throw new NotImplementedException();
		public DCCDescription Description => throw new NotImplementedException();
		public bool TryResume(ulong offset) => throw new NotImplementedException();
	}
}
