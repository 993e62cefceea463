using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using monochrome;
using Xunit;

namespace IrcClient.Tests;

/// <summary>
/// The server-event side of ServerConnection, with a socket playing the server for exact lines.
/// </summary>
public class ServerEventTests
{
    [Fact]
    public void ServerPasswordIsSentBeforeRegistering()
    {
        // RFC 1459/2812: PASS comes before NICK/USER; ngircd answers a later one with 462 and
        // then refuses the login.
        TestPrefs.Set();
        using var server = new FakeServer();
        var p = TestClient.Params(server.Port, "alice");
        p.serverPassword = new PasswordRecord("sesame");
        using var c = new TestClient(p);
        server.Accept();
        Assert.Equal("PASS sesame", server.Next("PASS", "USER", "NICK"));
    }

    [Fact]
    public void HalfIgnoredChannelIsNotHighlighted()
    {
        TestPrefs.Set((ref PreferencesData p) => p.halfIgnore = "#quiet");
        using var server = new FakeServer();
        var d = new HighlightDelegate();
        using var c = new TestClient(TestClient.Params(server.Port, "alice"), d: d);
        server.LogIn(c, "alice");
        server.Send(":alice!u@h JOIN #quiet", ":alice!u@h JOIN #loud",
            ":bob!u@h PRIVMSG #quiet :alice: psst", ":bob!u@h PRIVMSG #loud :alice: hey");
        Wait.Until(() => !d.Highlighted.IsEmpty, "a highlighted line");
        Assert.EndsWith("<bob> alice: hey", Assert.Single(d.Highlighted));
    }
}

/// <summary>
/// Channel windows that keep the text of every highlighted line they print.
/// </summary>
sealed class HighlightDelegate : RecordingDelegate, IServerConnectionDelegate
{
    public readonly ConcurrentQueue<string> Highlighted = new();

    IChannelWindow IServerConnectionDelegate.NewChannelWindow(string channel, ChannelStatus status)
        => new HighlightWindow(channel, status, Highlighted);

    sealed class HighlightWindow(string name, ChannelStatus status, ConcurrentQueue<string> highlighted)
        : RecordingWindow(name, status), IChannelWindow
    {
        void IMessageWindow.PrintOutputV2(TextLine line)
        {
            if (line.Elements.All(e => e.Style.Highlight))
                highlighted.Enqueue(line.ToString());
            PrintOutputV2(line);
        }
    }
}

/// <summary>
/// A socket playing the server for one client: keeps the client's lines, sends exact lines.
/// </summary>
sealed class FakeServer : IDisposable
{
    readonly TcpListener listener = new(IPAddress.Loopback, 0);
    readonly BlockingCollection<string> received = new();
    TcpClient? tcp;
    StreamWriter? writer;

    public FakeServer() => listener.Start();

    public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

    public void Accept()
    {
        tcp = listener.AcceptTcpClient();
        writer = new StreamWriter(tcp.GetStream()) { NewLine = "\r\n", AutoFlush = true };
        var reader = new StreamReader(tcp.GetStream());
        new Thread(() =>
        {
            try
            {
                string? line;
                while ((line = reader.ReadLine()) != null)
                    received.Add(line);
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
        }) { IsBackground = true }.Start();
    }

    /// <summary>Skips client lines up to the first that starts with one of the texts.</summary>
    public string Next(params string[] starts)
    {
        while (true)
        {
            if (!received.TryTake(out var line, 15000))
                throw new TimeoutException("client line starting with " + string.Join(" or ", starts));
            if (starts.Any(line.StartsWith))
                return line;
        }
    }

    public void Send(params string[] lines)
    {
        foreach (var line in lines)
            writer!.WriteLine(line);
    }

    /// <summary>Accepts the client, registers it under the nick and waits for its startup.</summary>
    public void LogIn(TestClient c, string nick)
    {
        Accept();
        Next("NICK");
        Send(":srv 001 " + nick + " :Welcome", ":srv 376 " + nick + " :End of MOTD");
        c.WaitLoggedIn();
    }

    public void Dispose()
    {
        listener.Stop();
        tcp?.Dispose();
    }
}
