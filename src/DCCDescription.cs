using IRCUtils;

namespace monochrome;

/// <summary>
/// Send_Translate is an offer made with TSEND.
/// </summary>
public enum DCCMode { Send, Send_Translate }

/// <summary>
/// One offer of a file: the other side's nick, the file name, the port it listens on, and its
/// host ("" for an offer of our own).
/// </summary>
public class DCCDescription
{
    public DCCDescription(string nick, string fileName, ushort port, DCCMode mode, string host)
    {
        Nick = nick;
        FileName = fileName;
        Port = port;
        Mode = mode;
        Host = host;
    }

    public string Nick { get; }
    public string FileName { get; }
    public ushort Port { get; }
    public DCCMode Mode { get; }
    public string Host { get; }

    /// <summary>
    /// The same file offered by the same nick, whatever port and host the offer names this time.
    /// </summary>
    public static bool Match(DCCDescription a, DCCDescription b)
    {
        return Nicks.Equals(a.Nick, b.Nick) && a.FileName == b.FileName && a.Mode == b.Mode;
    }
}
