// TEMPORARY SKELETON (owned by the IRCUtils helper): replace every type here with real code
// in its own file, then delete this file.
namespace IRCUtils;

using System;
using System.Collections.Generic;

public static class Nicks
{
    public static IEqualityComparer<string> Comparer => throw new NotImplementedException();
    public static new bool Equals(string a, string b) => throw new NotImplementedException();
    public static string Extract(string source) => throw new NotImplementedException();
    public static string ExtractUserHost(string source) => throw new NotImplementedException();
    public static string ExtractStatus(string nick, string prefixList) => throw new NotImplementedException();
    public static string Undecorate(string nick, string prefixList) => throw new NotImplementedException();
    public static bool IsChannel(string name, string chanTypes) => throw new NotImplementedException();
    public static bool IsTrigger(string word, string text, bool caseSensitive) => throw new NotImplementedException();
    public static bool IsValid(string nick) => throw new NotImplementedException();
    public static bool MaskTest(string mask, string source) => throw new NotImplementedException();
    public static string Random() => throw new NotImplementedException();
    public static string RandomEx() => throw new NotImplementedException();
    public static string RandomDerive(string baseNick, ref int progress) => throw new NotImplementedException();
    public static string Validate(string nick) => throw new NotImplementedException();
}

public static class Modes
{
    public class Mode
    {
        public bool sign;
        public char action;
        public string? param;
        public bool paramIsNick;
    }
    public static LinkedList<Mode> Parse(string modes, ServerModeSpecs specs) => throw new NotImplementedException();
    public static LinkedList<Mode> Parse(IRCEvent ev, ServerModeSpecs specs) => throw new NotImplementedException();
    public static string MakeString(LinkedList<Mode> modes, ServerModeSpecs specs, bool x) => throw new NotImplementedException();
    public static string ModeTarget(IRCEvent ev) => throw new NotImplementedException();
}

public class PrefixMap
{
    public static PrefixMap Default => throw new NotImplementedException();
    public static PrefixMap? TryParse(string s) => throw new NotImplementedException();
    public string PrefixList => throw new NotImplementedException();
    public string ResortPrefixes(string p) => throw new NotImplementedException();
    public string SimplifyPrefix(string p) => throw new NotImplementedException();
    public bool ModeToPrefix(char mode, out char prefix) => throw new NotImplementedException();
}

public struct ServerModeSpecs
{
    public PrefixMap Prefixes;
    public string[]? ChanModes;
    public static ServerModeSpecs Defaults => throw new NotImplementedException();
}

public class LineHistory
{
    public string? Previous() => throw new NotImplementedException();
    public string? Next() => throw new NotImplementedException();
    public void Add(string line) => throw new NotImplementedException();
}

public class AliasList
{
    public AliasList(string aliases) => throw new NotImplementedException();
    public object? EvalAlias(string command, string? context) => throw new NotImplementedException();
}

public class IRCEvent
{
    public IRCEvent(string source, string what, string[] data) => throw new NotImplementedException();
    public static IRCEvent FromInput(string raw) => throw new NotImplementedException();
    public static IRCEvent? BounceCommand(string ownNick, IRCCommand cmd) => throw new NotImplementedException();
    public string What => throw new NotImplementedException();
    public string Source => throw new NotImplementedException();
    public string[] Data => throw new NotImplementedException();
    public bool Bounced => throw new NotImplementedException();
    public string? Raw => throw new NotImplementedException();
    public bool IsThreeDigitCode => throw new NotImplementedException();
    public bool StatusMessageAvailable => throw new NotImplementedException();
    public string StatusMessage => throw new NotImplementedException();
    public string? Tag(string name) => throw new NotImplementedException();
    public string? OptionalParam(int index) => throw new NotImplementedException();
}

public class IRCCommand
{
    public string command;
    public string[] parameters;
    public static char[] endLineCharacters = { '\r', '\n' };
    public IRCCommand(string command, params string[] parameters) => throw new NotImplementedException();
    public bool Floodable => throw new NotImplementedException();
    public bool ExpectsServerReply => throw new NotImplementedException();
    public string MakeString() => throw new NotImplementedException();
}

public class ChannelJoinEntry
{
    public string Name = "";
    public string Key = "";
}

public static class Commands
{
    public static IRCCommand Message(string target, string text) => throw new NotImplementedException();
    public static IRCCommand CTCP(string target, string cmd) => throw new NotImplementedException();
    public static IRCCommand CTCP(string target, string cmd, string param) => throw new NotImplementedException();
    public static IRCCommand CTCPReply(string target, string cmd) => throw new NotImplementedException();
    public static IRCCommand CTCPReply(string target, string cmd, string param) => throw new NotImplementedException();
    public static IRCCommand Quit(string? msg) => throw new NotImplementedException();
    public static string EncloseFilename(string s) => throw new NotImplementedException();
    public static string ValidateTarget(string s) => throw new NotImplementedException();
    public static IEnumerable<ChannelJoinEntry> SplitChannelJoinList(string s) => throw new NotImplementedException();
}

public static class CTCP
{
    public static string Enclose(string body) => throw new NotImplementedException();
    public static string ParseDCCHost(string s) => throw new NotImplementedException();
}

public static class Events
{
    public static bool IsNickTemporarilyUnavailable(IRCEvent ev) => throw new NotImplementedException();
}

public static class Time
{
    public static DateTime IRCtoUTC(string t) => throw new NotImplementedException();
    public static long UTCtoIRC(DateTime t) => throw new NotImplementedException();
}

public struct BanDescription
{
    public string Mask;
    public string ByWhom;
    public DateTime Date;
}

public class IRCObjectList
{
    public void Add(string s) => throw new NotImplementedException();
    public bool Remove(string s) => throw new NotImplementedException();
    public bool Contains(string s) => throw new NotImplementedException();
    public void Clear() => throw new NotImplementedException();
}

public class FloodControl
{
    public bool RequestSend() => throw new NotImplementedException();
}

public class ServerErrorHelper
{
    public void OnError() => throw new NotImplementedException();
    public bool ShouldAbort => throw new NotImplementedException();
}

public static class Misc
{
    public static int ScanWord(string s, int pos) => throw new NotImplementedException();
    public static int ScanSpace(string s, int pos) => throw new NotImplementedException();
    public static bool WildCardTest(string mask, string s) => throw new NotImplementedException();
    public static string[] SplitWordWithQuotes(string s) => throw new NotImplementedException();
    public static string ProcessOutgoing(string s) => throw new NotImplementedException();
}

public delegate object EventFilter(IRCEvent ev);
public delegate void ChannelUserPrefixChangedHandler(string nick, string prefix);

public class AwayMessageFilter
{
    public bool Filter(string nick, string reason) => throw new NotImplementedException();
}

public class InvalidIRCCommand : Exception
{
    public InvalidIRCCommand() { }
    public InvalidIRCCommand(string msg) : base(msg) { }
}

public class InvalidIRCEvent : Exception
{
    public InvalidIRCEvent() { }
    public InvalidIRCEvent(string msg) : base(msg) { }
}

public static class Globals
{
    public static string VersionForCTCP => throw new NotImplementedException();
}

public static class DCC
{
    public interface IDCCReceiveDelegate { }
    public interface IDCCSendDelegate { }
    public interface IDCCFileWriter { }
    public interface IDCCFileReader { }
    public class FileWriterImpl : IDCCFileWriter { public FileWriterImpl(System.IO.FileStream fs) => throw new NotImplementedException(); }
    public class FileReaderImpl : IDCCFileReader { public static IDCCFileReader Wrap(System.IO.FileStream fs) => throw new NotImplementedException(); }
}
