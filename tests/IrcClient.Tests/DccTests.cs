using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using monochrome;
using Xunit;
using static IRCUtils.DCC;

namespace IrcClient.Tests;

/// <summary>
/// Files sent between two connections through ngircd, with the DCC pages played by TransferPage.
/// </summary>
public class DccTests
{
    /// <summary>
    /// Seeded with the size, so the same size always gives the same bytes.
    /// </summary>
    static byte[] Data(int size)
    {
        var data = new byte[size];
        new Random(size).NextBytes(data);
        return data;
    }

    [Fact]
    public void FileCrossesBetweenConnections()
    {
        using var net = new DccNet();
        var data = Data(300_000);
        var (send, recv) = net.Offer("two words.bin", data);
        // A file name with a space has to survive the offer intact.
        Assert.Equal("two words.bin", recv.Receive!.Description.FileName);
        Assert.Equal((ulong)data.Length, recv.FileSize);

        var path = Path.Combine(net.Dir, "received.bin");
        net.B.Loop.Invoke(() => recv.Accept(path));
        // A null outcome means the transfer succeeded.
        Assert.Null(send.WaitResult(0));
        Assert.Null(recv.WaitResult(0));
        Assert.Equal(data, File.ReadAllBytes(path));
        Assert.Equal(100u, send.Percent);
        Assert.Equal(100u, recv.Percent);
    }

    [Fact]
    public void ResumeCompletesPartialFile()
    {
        using var net = new DccNet();
        var data = Data(200_000);
        var path = Path.Combine(net.Dir, "partial.bin");
        // 70,000 of the 200,000 bytes are already on disk, so the resume fetches the other 130,000
        // and appends them.
        File.WriteAllBytes(path, data.Take(70_000).ToArray());
        var (send, recv) = net.Offer("partial.bin", data);

        // As the Resume button does.
        net.B.Loop.Invoke(() =>
        {
            recv.SaveName = path;
            recv.Receive!.InitiateResume(70_000);
        });
        Assert.Null(send.WaitResult(0));
        Assert.Null(recv.WaitResult(0));
        Assert.Equal(data, File.ReadAllBytes(path));
    }

    [Fact]
    public void ResendAfterFailureResumesTheReceive()
    {
        using var net = new DccNet();
        var data = Data(100_000);
        var (send, recv) = net.Offer("again.bin", data);
        // Fails only the first open. The resend opens normally.
        send.FailOpen = true;
        var path = Path.Combine(net.Dir, "again.bin");
        net.B.Loop.Invoke(() => recv.Accept(path));
        Assert.NotNull(send.WaitResult(0));
        Assert.NotNull(recv.WaitResult(0));

        // The new offer goes to the receive that failed, not to a new page.
        net.A.Loop.Invoke(() => send.Send!.Resend());
        // Index 1 is the second outcome on the same pages.
        Assert.Null(send.WaitResult(1));
        Assert.Null(recv.WaitResult(1));
        Assert.Single(net.B.Delegate.Pages);
        Assert.Equal(data, File.ReadAllBytes(path));
    }

    /// <summary>
    /// Cases: the mask matches and the folder exists; another mask; the mask matches but the folder
    /// is missing.
    /// </summary>
    [Theory]
    [InlineData("dcca!*@*", true, true)]
    [InlineData("other!*@*", true, false)]
    [InlineData("dcca!*@*", false, false)]
    public void AutoAccept(string aaUsers, bool dirExists, bool accepted)
    {
        var dir = Directory.CreateTempSubdirectory("dcc-aa-").FullName;
        if (!dirExists)
            Directory.Delete(dir);
        using var net = new DccNet((ref PreferencesData p) =>
        {
            p.xferAAUsers = aaUsers;
            p.xferDefaultDirectory = dir;
        });
        var data = Data(50_000);
        var (send, recv) = net.Offer("auto.bin", data);
        // SaveName is set only by Accept.
        Assert.Equal(accepted, recv.SaveName != null);
        if (accepted)
        {
            Assert.Null(recv.WaitResult(0));
            Assert.Null(send.WaitResult(0));
            Assert.Equal(data, File.ReadAllBytes(Path.Combine(dir, "auto.bin")));
        }
        if (dirExists)
            Directory.Delete(dir, true);
    }

    [Fact]
    public void RefusedConnectionReportsError()
    {
        using var net = new DccNet();
        var (send, recv) = net.Offer("gone.bin", Data(1000));
        // The sender's page is closed before the offer is taken: nobody listens any more.
        net.A.Loop.Invoke(() => send.Send!.Dispose());
        // The listener stops a moment later, once the cancelled wait is back on A's thread.
        var port = send.Send!.Description.Port;
        Wait.Until(() => !System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties()
            .GetActiveTcpListeners().Any(l => l.Port == port), "the listener to stop");
        net.B.Loop.Invoke(() => recv.Accept(Path.Combine(net.Dir, "gone.bin")));
        Assert.IsAssignableFrom<System.Net.Sockets.SocketException>(recv.WaitResult(0));
        // The closed sender reports no outcome.
        Assert.Empty(send.Results);
    }
}

/// <summary>
/// Does what DCCSendPage and DCCReceivePage do for a transfer, and records the outcomes.
/// </summary>
class TransferPage : IDCCSendDelegate, IDCCReceiveDelegate
{
    public DCCSend? Send;
    public DCCReceive? Receive;
    public FileStream? Source;
    public string? SaveName;
    public bool FailOpen;
    public uint Percent;
    readonly List<Exception?> results = new();

    public string MainText { get; set; } = "";
    public string StatusText { get; set; } = "";
    public ulong FileSize { get; set; }

    /// <summary>
    /// Copied under the lock, since outcomes are added from the connection's side while the test
    /// reads them.
    /// </summary>
    public Exception?[] Results { get { lock (results) return results.ToArray(); } }

    /// <summary>The outcome of the index-th transfer.</summary>
    public Exception? WaitResult(int index)
    {
        Wait.Until(() => Results.Length > index, "transfer end, status: " + StatusText);
        return Results[index];
    }

    public void Accept(string fileName)
    {
        SaveName = fileName;
        Receive!.Start();
    }

    /// <summary>
    /// Without an await, the throw comes back as a faulted task.
    /// </summary>
    public async Task<IDCCFileReader> OpenFile()
    {
        if (FailOpen)
        {
            FailOpen = false;
            throw new IOException("cannot read");
        }
        return FileReaderImpl.Wrap(Source!);
    }

    /// <summary>
    /// Create starts the file over. Append continues a partial file for a resume.
    /// </summary>
    public async Task<IDCCFileWriter> CreateFile() => new FileWriterImpl(File.Create(SaveName!));
    public async Task<IDCCFileWriter> AppendFile() => new FileWriterImpl(File.Open(SaveName!, FileMode.Append));
    public void SetPercentDone(uint percentDone) => Percent = percentDone;
    public void SetProgress(ulong bytesTransferred) { }
    public void ToggleRunning(bool bRunning) { }

    // Success releases the transfer and the file, as on the pages.
    public void OnFinished(Exception? e)
    {
        lock (results) results.Add(e);
        // After a failure the transfer and file stay open, so Resend can reuse this page.
        if (e == null)
        {
            Send?.Dispose();
            Source?.Dispose();
            Receive?.Dispose();
        }
    }
}

/// <summary>
/// PageServer's part: /sendfile picks SendPath, offers open TransferPages, auto-accept as on
/// DCCReceivePage.
/// </summary>
class DccDelegate : RecordingDelegate, IServerConnectionDelegate
{
    public ServerConnection Conn = null!;
    public string SendPath = "";
    readonly List<TransferPage> pages = new();

    public TransferPage[] Pages { get { lock (pages) return pages.ToArray(); } }

    TransferPage Add(TransferPage page)
    {
        lock (pages) pages.Add(page);
        return page;
    }

    /// <summary>
    /// The class lists IServerConnectionDelegate again, so these "new" members, not the base ones,
    /// implement the interface.
    /// </summary>
    public new void OpenFileForDCCSend(Action<object, string> callMe, IMessageWindow context) => callMe(SendPath, Path.GetFileName(SendPath));

    public new void BeginDCCSend(object pathObj, DCCDescription desc)
    {
        // The source stays open until OnFinished sees success.
        var page = new TransferPage { Source = File.OpenRead((string)pathObj) };
        page.Send = new DCCSend(Conn, desc, page, (ulong)page.Source.Length);
        Add(page);
    }

    public new void BeginDCCReceive(DCCDescription desc, ulong fileSize, PreferencesData prefs, bool autoAccept)
    {
        var page = new TransferPage { FileSize = fileSize };
        page.Receive = new DCCReceive(Conn, desc, page, prefs);
        // A null AutoAcceptFileName, as with a missing folder, leaves the offer waiting.
        if (autoAccept && page.Receive.AutoAcceptFileName is string path)
            page.Accept(path);
        Add(page);
    }
}

sealed class DccClient : IDisposable
{
    public readonly SingleThreadContext Loop = new();
    public readonly DccDelegate Delegate = new();
    public readonly ServerConnection Conn;

    public DccClient(int port, string nick)
    {
        Conn = Loop.Invoke(() => Delegate.Conn = new ServerConnection(Delegate, new RecordingWindow("(server)"), TestClient.Params(port, nick), "testnet"));
        // Offers need the own IP, not just a login.
        Wait.Until(() => Loop.Invoke(() => Conn.IsLoggedIn && Conn.DCCIPString != null), "login and own IP");
    }

    public void Dispose()
    {
        // The connection is disposed on its own loop before the loop stops. Loop errors are
        // checked last.
        Loop.Invoke(() => ((IDisposable)Conn).Dispose());
        Loop.Dispose();
        Assert.Empty(Loop.Errors);
    }
}

/// <summary>
/// ngircd with A ("dcca") and B ("dccb") on it, transfer ports from a free range, files in a
/// temp folder.
/// </summary>
sealed class DccNet : IDisposable
{
    readonly Ngircd server = new();
    public readonly string Dir = Directory.CreateTempSubdirectory("dcc-").FullName;
    public readonly DccClient A, B;

    public DccNet(PrefsChange? change = null)
    {
        // Ten ports from FreePort make the transfer range for both clients.
        var port = Ngircd.FreePort();
        // Must be set before the clients are made, since they read the preferences.
        TestPrefs.Set((ref PreferencesData p) =>
        {
            p.xferPortRange = $"{port}-{port + 9}";
            change?.Invoke(ref p);
        });
        try
        {
            A = new DccClient(server.Port, "dcca");
            B = new DccClient(server.Port, "dccb");
        }
        catch
        {
            // No Dispose follows a throwing constructor: stop the server and its folders here.
            A?.Dispose();
            server.Dispose();
            Directory.Delete(Dir, true);
            throw;
        }
    }

    /// <summary>A sends the data as a file of that name to B; returns both pages once B has the offer.</summary>
    public (TransferPage send, TransferPage recv) Offer(string name, byte[] data)
    {
        var src = Path.Combine(Dir, "out", name);
        Directory.CreateDirectory(Path.GetDirectoryName(src)!);
        File.WriteAllBytes(src, data);
        A.Delegate.SendPath = src;
        A.Loop.Invoke(() => A.Conn.runCommand("/sendfile dccb", A.Conn.ServerWindow));
        // Exactly one page on each side, so index 0 is this offer.
        Wait.Until(() => A.Delegate.Pages.Length == 1 && B.Delegate.Pages.Length == 1, "the offer");
        return (A.Delegate.Pages[0], B.Delegate.Pages[0]);
    }

    public void Dispose()
    {
        // Clients are disposed before the server they are connected to.
        A.Dispose();
        B.Dispose();
        server.Dispose();
        Directory.Delete(Dir, true);
    }
}
